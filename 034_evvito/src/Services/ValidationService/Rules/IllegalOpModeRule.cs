/*
 * Posts an IllegalOpModeError whenever the operating mode's name is illom; no property or constant
 * is consulted.
 */
using evvito.Models;
using evvito.Services.ValidationService.Contracts;

namespace evvito.Services.ValidationService.Rules;

public class IllegalOpModeRule : IValidationRule
{
    public void Validate(IDiagnosticMessageStore messageStore, ValidationContext context)
    {
        if (context.OperatingMode.Name == "illom")
        {
            messageStore.PostDiagnosticMessage(new IllegalOpModeError());
        }
    }
}
