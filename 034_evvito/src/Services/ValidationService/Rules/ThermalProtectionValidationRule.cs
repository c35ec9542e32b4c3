/*
 * Checks thermal protection thresholds once the tp feature exists and is enabled. Temperature
 * order is checked only in mode "1", while the resistance thresholds are checked in every mode,
 * and shutdown thresholds are compared only when their property is not set to off. A missing tp
 * property throws, since every lookup here indexes the maps directly.
 */
using evvito.Models;
using evvito.Services.ValidationService.Contracts;

namespace evvito.Services.ValidationService.Rules;

public class ThermalProtectionValidationRule : IValidationRule
{
    public void Validate(IDiagnosticMessageStore messageStore, ValidationContext context)
    {
        if (!context.IsFeatureExistingAndEnabled("tp"))
        {
            return;
        }

        string thermalProtectionMode = context.PropertyMap["tp.mo"].ProgrammingValue;
        if (thermalProtectionMode == "1")
        {
            long protectionStartTemperature = context.GetPropertyValueAsLong("tp.st");
            long protectionEndTemperature = context.GetPropertyValueAsLong("tp.et");
            // The start temperature must be strictly below the end temperature, and the end
            // temperature must not exceed the shutdown temperature.
            if (protectionStartTemperature >= protectionEndTemperature)
            {
                messageStore.PostDiagnosticMessage(new ThermalProtectionTemperatureError(
                    context.GetPropertyIds(
                        "tp.st",
                        "tp.et")));
            }

            if (context.PropertyIsNotOff("tp.ot"))
            {
                long shutdownTemperature = context.GetPropertyValueAsLong("tp.ot");
                if (protectionEndTemperature > shutdownTemperature)
                {
                    messageStore.PostDiagnosticMessage(new ThermalProtectionShutDownTemperatureError(
                        context.GetPropertyIds(
                            "tp.et",
                            "tp.ot")));
                }
            }
        }

        long thermalProtectionStartResistance = context.GetPropertyValueAsLong("tp.sr");
        long thermalProtectionEndResistance = context.GetPropertyValueAsLong("tp.er");
        // Start resistance must exceed end resistance by more than 24: with tp.er at 76, a tp.sr
        // of 100 fails (100 <= 100) and 101 passes.
        if (thermalProtectionStartResistance <= (thermalProtectionEndResistance + 24))
        {
            messageStore.PostDiagnosticMessage(new ThermalProtectionResistanceError(
                context.GetPropertyIds(
                    "tp.sr",
                    "tp.er")));
        }

        if (context.PropertyIsNotOff("tp.or"))
        {
            long shutdownResistance = context.GetPropertyValueAsLong("tp.or");
            // The same margin of more than 24 applies between end resistance and shutdown
            // resistance.
            if (thermalProtectionEndResistance <= (shutdownResistance + 24))
            {
                messageStore.PostDiagnosticMessage(new ThermalProtectionShutDownResistanceError(
                    context.GetPropertyIds(
                        "tp.er",
                        "tp.or")));
            }
        }
    }
}
