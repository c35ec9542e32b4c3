/*
 * When the em feature exists and is enabled, posts an EmergencyLockdaliWarning on em.ld if em.ld
 * is true, unless em.nd is true, which suppresses it; either flag reads as false when missing.
 */
using evvito.Models;
using evvito.Services.ValidationService.Contracts;

namespace evvito.Services.ValidationService.Rules;
public class EmergencyDaliLockRule : IValidationRule
{
    public void Validate(IDiagnosticMessageStore messageStore, ValidationContext context)
    {
        if (context.IsFeatureExistingAndEnabled("em"))
        {
            if (context.PropertyIsTrueOrDefault("em.nd", false))
            {
                return;
            }

            if (context.PropertyIsTrueOrDefault("em.ld", false))
            {
                messageStore.PostDiagnosticMessage(new EmergencyLockdaliWarning(context.GetPropertyIds("em.ld")));
            }
        }
    }
}
