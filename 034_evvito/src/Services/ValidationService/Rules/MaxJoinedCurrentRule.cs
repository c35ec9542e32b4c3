/*
 * For the listed operating modes with the cur feature enabled, posts MaxJoinedCurrentError when
 * cur.0 plus cur.1 exceeds the MaxJoinedCurrent constant; without that constant nothing is
 * checked.
 */
using evvito.Models;
using evvito.Services.ValidationService.Contracts;

namespace evvito.Services.ValidationService.Rules;

public class MaxJoinedCurrentRule : IValidationRule
{
    /// <summary>
    /// Exact, case-sensitive operating mode names that get the summed-current check.
    /// </summary>
    private static string[] _validOpModes = new string[]
    {
        "dali_dual",
        "2dali_sso",
        "dali_sso_dual",
        "2dali",
        "td_dual",
        "td_2but",
        "cf_dual"
    };

    public void Validate(IDiagnosticMessageStore messageStore, ValidationContext context)
    {
        if (_validOpModes.Contains(context.OperatingMode.Name))
        {
            if (context.IsFeatureExistingAndEnabled("cur"))
            {
                var maxCurrent = context.GetConstantAsInt("MaxJoinedCurrent");
                if (maxCurrent.HasValue)
                {
                    int lSetCurrent = (int)context.GetPropertyValueAsLong("cur.0"); //Current setting value
                    int sSetCurrent = (int)context.GetPropertyValueAsLong("cur.1"); //Current setting value

                    // Example: cur.0 300 and cur.1 250 against a limit of 500 give 550 > 500 and
                    // an error; a sum of exactly 500 passes.
                    if (lSetCurrent + sSetCurrent > maxCurrent.Value)
                    {
                        messageStore.PostDiagnosticMessage(new MaxJoinedCurrentError(context.GetPropertyIds("cur.0", "cur.1"), maxCurrent.Value));
                    }
                }
            }
        }
    }
}
