/*
 * Compares the DALI address and enabled settings of channel 0 with those of channel 1 and posts an
 * error on channel 0's property when they clash. Each check runs only when the channel 1 property
 * exists in a numeric format, since otherwise it reads as -1.
 */
using evvito.Models;
using evvito.Services.ValidationService.Contracts;

namespace evvito.Services.ValidationService.InstanceRules;

public class DaliInstanceAdrRule : IValidationRule
{
    public void Validate(IDiagnosticMessageStore messageStore, ValidationContext context)
    {
        long daliChannel1_Address = context.GetPropertyValueAsLongOrDefault("dadr.adr_1", -1);
        if (daliChannel1_Address >= 0)
        {
            var daliChannel0_Address = context.GetPropertyValueAsLongOrDefault("dadr.adr_0", -1);
            // Equal addresses are reported only below 64, so two channels that are both at 64 or
            // higher pass.
            if (daliChannel0_Address == daliChannel1_Address && daliChannel0_Address < 64)
            {
                messageStore.PostDiagnosticMessage(new DaliAddressError(
                    context.GetPropertyIds("dadr.adr_0")));
            }
        }

        long daliChannel1_Enabled = context.GetPropertyValueAsLongOrDefault("dadr.en_1", -1);
        if (daliChannel1_Enabled >= 0 && context.FeatureMap.TryGetValue("dadr", out Feature feature))
        {
            if (feature.InstanceCount <= 1)
            {
                // don't check for 1-channel solutions
                return;
            }

            var daliChannel0_Enabled = context.GetPropertyValueAsLongOrDefault("dadr.en_0", -1);
            // Any difference in enabled state is flagged, including channel 0 reading -1 while
            // channel 1 is set.
            if (daliChannel0_Enabled != daliChannel1_Enabled)
            {
                messageStore.PostDiagnosticMessage(new DaliAddressEnebledError(
                    context.GetPropertyIds("dadr.en_0")));
            }
        }
    }
}
