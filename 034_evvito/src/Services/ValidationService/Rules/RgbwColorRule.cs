/*
 * Checks the rgbw.pcol and rgbw.scol colour values as hex strings when an rgbw feature exists, and
 * posts an RgbwColorError for a wrong length or for non-hex characters. Properties that are absent
 * are skipped.
 */
using evvito.Models;
using evvito.Services.LumInfoService;
using evvito.Services.ValidationService.Contracts;

namespace evvito.Services.ValidationService.Rules;

public class RgbwColorRule : IValidationRule
{
    public void Validate(IDiagnosticMessageStore messageStore, ValidationContext context)
    {
        if (context.IsFeatureExisting("rgbw"))
        {
            ValidateChannelColorValues(context, messageStore, "rgbw.pcol");
            ValidateChannelColorValues(context, messageStore, "rgbw.scol");
        }
    }

    private void ValidateChannelColorValues(ValidationContext context, IDiagnosticMessageStore messageStore,
        string property)
    {
        InternalProperty? prop = context.GetPropertyOrDefault(property);
        if (prop is null)
        {
            return;
        }

        string hexString = prop.Value;
        var channelValueLength = (int)prop.HexBytesValue.Lenght;
        // Two hex characters encode one byte, so a Lenght of 3 expects exactly 6 characters.
        if (hexString.Length != (channelValueLength * 2))
        {
            messageStore.PostDiagnosticMessage(new RgbwColorError(
                $"Invalid hex string length, expected {(channelValueLength * 2)} chars.",
                prop.Id));
            return;
        }

        try
        {
            // A thrown conversion is what marks invalid hex characters, and since a length error
            // already returned, at most one error is posted per property.
            byte[] bytes = LumInfoManipulator.HexStringToByteArray(hexString);
        }
        catch (Exception)
        {
            messageStore.PostDiagnosticMessage(new RgbwColorError(
                "Invalid hex chars in value.",
                prop.Id));
        }
    }
}
