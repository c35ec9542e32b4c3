/*
 * When the md feature exists and is enabled, checks two pairs and posts an error against both
 * properties of a failing pair: the start voltage must be at least 20 above the end voltage, and
 * the start level must be strictly above the end level.
 */
using evvito.Models;
using evvito.Services.ValidationService.Contracts;

namespace evvito.Services.ValidationService.Rules;

public class MainsDimRule : IValidationRule
{
    public void Validate(IDiagnosticMessageStore messageStore, ValidationContext context)
    {
        //Check if feature is existing and enabled?
        if (context.IsFeatureExistingAndEnabled("md"))
        {
            //Check voltages Sv >= Ev + 20, for Start and End Voltage
            long mainsDimStartVoltage = context.GetPropertyValueAsLong("md.sv");
            long mainsDimEndVoltage = context.GetPropertyValueAsLong("md.ev");
            // Example: an end voltage of 200 and a start of 215 give 220 > 215, which is an error;
            // a start of 220 passes.
            if ((mainsDimEndVoltage + 20) > mainsDimStartVoltage)
            {
                messageStore.PostDiagnosticMessage(new MainsDimVoltageError(context.GetPropertyIds("md.sv", "md.ev")));
            }

            //Also check lvl
            long mainsDimStartLvl = context.GetPropertyValueAsLong("md.sl");
            long mainsDimEndLvl = context.GetPropertyValueAsLong("md.el");
            // Equal levels fail as well.
            if (mainsDimEndLvl >= mainsDimStartLvl)
            {
                messageStore.PostDiagnosticMessage(new MainsDimLevelError(context.GetPropertyIds("md.sl", "md.el")));
            }
        }
    }
}
