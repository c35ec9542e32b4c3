using evvito.Models;
using evvito.Services.ValidationService.Contracts;

namespace evvito.Services.ValidationService.Rules;

/// <summary>
///     validate t&w rule: if any led-feature is existing and enabled, an assigned led-module is mandatory
/// </summary>
public class TWRule : IValidationRule
{
    public void Validate(IDiagnosticMessageStore messageStore, ValidationContext context)
    {
        if (!context.OperatingMode.FeatureSet.Contains("led") || !context.IsFeatureExistingAndEnabled("led"))
        {
            return;
        }

        // A missing "led.id", or one in an unsupported format, yields -1 and skips the check. Only
        // 0 counts as unassigned.
        long ledModuleId = context.GetPropertyValueAsLongOrDefault("led.id", -1);
        if (ledModuleId < 0)
        {
            return;
        }

        if (ledModuleId == 0)
        {
            messageStore.PostDiagnosticMessage(
                new MissingLedModuleAssignment(
                    context.GetPropertyIds("led.id")[0]));
        }
    }
}
