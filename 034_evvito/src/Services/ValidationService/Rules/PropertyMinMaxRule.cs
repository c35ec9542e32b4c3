/*
 * Posts a MinMaxViolationDiagnosticMsg for each scale-format property whose programmed number lies
 * outside its scale bounds, skipping properties whose Value is the scale's off value, compared
 * without regard to case.
 */
using evvito.Models;
using evvito.Services.ValidationService.Contracts;

namespace evvito.Services.ValidationService.Rules;

public class PropertyMinMaxRule : IValidationRule
{
    public void Validate(IDiagnosticMessageStore messageStore, ValidationContext context)
    {
        foreach (var property in context.Properties)
        {
            var format = property.Format;

            if (format == Format.Scale)
            {
                ValidateScaleProperty(messageStore, property);
            }
        }
    }

    private void ValidateScaleProperty(IDiagnosticMessageStore messageStore, InternalProperty property)
    {
        var value = property.ProgrammingValue;

        if (property.Value.Equals(ScalePropertyValue.OffValue, StringComparison.InvariantCultureIgnoreCase))
        {
            return;
        }

        var numBerVal = decimal.Parse(value);
        var min = (decimal)property.ScaleValue.Min;
        var max = property.ScaleValue.Max;

        // The bounds come from ScaleValue and are inclusive, while the message reports the
        // ValueMeta bounds; example: a scale of 10 to 100 flags 5 and 101 but not 10.
        if (numBerVal < min || numBerVal > max)
        {
            messageStore.PostDiagnosticMessage(new MinMaxViolationDiagnosticMsg(property.Id, property.ValueMeta.Min, property.ValueMeta.Max));
        }
    }
}
