/*
 * Checks astro submode properties against the operating mode name: for names starting with
 * "2astro" both channel submodes must match, and for names ending in "_ast" channel 1 must not use
 * submode 2. The context must carry an OperatingMode, since its Name is read without a null check.
 */
using evvito.Models;
using evvito.Services.ValidationService.Contracts;

namespace evvito.Services.ValidationService.InstanceRules;

public class Astro2D6InstanceRule : IValidationRule
{
    public void Validate(IDiagnosticMessageStore messageStore, ValidationContext context)
    {
        if (context.OperatingMode.Name.StartsWith("2astro"))
        {
            // Missing properties read as -1, so when both are absent they count as equal and
            // nothing is posted.
            long astroModeFeature1 = context.GetPropertyValueAsLongOrDefault("ast.mo_0", -1);
            long astroModeFeature2 = context.GetPropertyValueAsLongOrDefault("ast.mo_1", -1);
            if (astroModeFeature1 != astroModeFeature2)
            {
                messageStore.PostDiagnosticMessage(new AstroSubmodeInstanceError(
                    context.GetPropertyIds(
                        "ast.mo_0",
                        "ast.mo_1")));
            }
        }

        if (context.OperatingMode.Name.EndsWith("_ast"))
        {
            long astroSubmode = context.GetPropertyValueAsLongOrDefault("ast.mo_1", -1);
            if (astroSubmode == 2)
            {
                messageStore.PostDiagnosticMessage(new AstroCh2SubmodeError(
                    context.GetPropertyIds(
                        "ast.mo_1")));
            }
        }
    }
}
