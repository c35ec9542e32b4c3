using evvito.Models;
using evvito.Services.ValidationService.Contracts;

namespace evvito.Services.ValidationService.Rules;

public class TuningFactorRule : IValidationRule
{
    public void Validate(IDiagnosticMessageStore messageStore, ValidationContext context)
    {
        InternalProperty? tfEnabled = context.Properties.SingleOrDefault(x => x.Info.Name == "tf.en");
        InternalProperty? tfSet = context.Properties.SingleOrDefault(x => x.Info.Name == "tf.set");

        // Only an explicit "0" counts as disabled. The set value must then be exactly "100". A
        // missing "tf.set" is not reported.
        if (tfEnabled?.ProgrammingValue == "0")
        {
            if (tfSet != null && tfSet.ProgrammingValue != "100")
            {
                // note: don't change tfSet in a `tf.en`-context change to prevent deadlock
                messageStore.PostDiagnosticMessage(new TuningFactorInconsistencyDiagnosticMsg(
                    tfEnabled.Id,
                    tfSet.Id));
            }
        }
    }
}
