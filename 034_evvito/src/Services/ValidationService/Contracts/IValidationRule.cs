/*
 * A single rule checks a ValidationContext and receives the store that it posts its diagnostics
 * to.
 */
namespace evvito.Services.ValidationService.Contracts;

public interface IValidationRule
{
    void Validate(IDiagnosticMessageStore messageStore, ValidationContext context);
}
