/*
 * Posts an InvalidEnumValueDiagnosticMsg, carrying the property's id and raw programming value,
 * for each enum-format property whose resolved Value is null.
 */
using evvito.Models;
using evvito.Services.ValidationService.Contracts;

namespace evvito.Services.ValidationService.Rules;

/// <summary>
/// This rule checks if the property has no value even though it's an Enum
/// </summary>
public class EnumValueRule : IValidationRule
{
    public void Validate(IDiagnosticMessageStore messageStore, ValidationContext context)
    {
        foreach (var property in context.Properties)
        {
            var format = property.Format;

            if (format == Format.EnumValues)
            {
                ValidateEnumProperty(messageStore, property);
            }
        }
    }

    private void ValidateEnumProperty(IDiagnosticMessageStore messageStore, InternalProperty property)
    {
        // Only null is flagged; an empty string or any other non-null value passes.
        if (property.Value == null)
        {
            messageStore.PostDiagnosticMessage(new InvalidEnumValueDiagnosticMsg(property.Id, property.ProgrammingValue));
        }
    }
}
