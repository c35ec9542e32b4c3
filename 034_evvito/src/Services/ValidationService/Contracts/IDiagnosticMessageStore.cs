/*
 * Collects diagnostic messages one at a time or in batches, and exposes the result as a
 * ValidationSummary.
 */
using evvito.Models;

namespace evvito.Services.ValidationService.Contracts;

public interface IDiagnosticMessageStore
{
    void PostDiagnosticMessage(DiagnosticMsg message);
    void PostDiagnosticMessage(IEnumerable<DiagnosticMsg> messages);
    ValidationSummary GetValidationResult();
}
