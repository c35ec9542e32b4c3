/*
 * When the cur feature exists and is enabled, posts RatedCurrentWarning if cur.0 lies outside the
 * range from RatedMinNominalCurrent to RatedMaxNominalCurrent, with both ends inclusive.
 */
using evvito.Models;
using evvito.Services.ValidationService.Contracts;

namespace evvito.Services.ValidationService.Rules;

public class OperatingCurrentRule : IValidationRule
{
    public void Validate(IDiagnosticMessageStore messageStore, ValidationContext context)
    {
        if (context.IsFeatureExistingAndEnabled("cur"))
        {
            int minRatedNominalCurrent = context.GetConstantAsInt("RatedMinNominalCurrent") ?? 0;
            int maxRatedNominalCurrent = context.GetConstantAsInt("RatedMaxNominalCurrent") ?? int.MaxValue;
            int operatingCurrent = (int)context.GetPropertyValueAsLongOrDefault("cur.0", 0);
            // Missing constants widen the range to 0 and int.MaxValue; example: a range of 100 to
            // 700 warns for 750 and 50 but not for 700.
            if (operatingCurrent < minRatedNominalCurrent || operatingCurrent > maxRatedNominalCurrent)
            {
                messageStore.PostDiagnosticMessage(new RatedCurrentWarning(context.GetPropertyIds("cur.0"), minRatedNominalCurrent.ToString(), maxRatedNominalCurrent.ToString()));
            }
        }
    }
}
