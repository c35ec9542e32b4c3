/*
 * Posts a LampFailureMaskWarning on ctrl.chn whenever its value is greater than zero; a missing
 * property reads as 0 and posts nothing.
 */
using evvito.Models;
using evvito.Services.ValidationService.Contracts;

namespace evvito.Services.ValidationService.Rules;

public class LampFailureMaskRule : IValidationRule
{
    public void Validate(IDiagnosticMessageStore messageStore, ValidationContext context)
    {
        long lampFailureMaskPropertyValue = context.GetPropertyValueAsLongOrDefault("ctrl.chn", 0);

        if (lampFailureMaskPropertyValue > 0)
        {
            messageStore.PostDiagnosticMessage(new LampFailureMaskWarning(context.GetPropertyIds("ctrl.chn")));
        }
    }
}
