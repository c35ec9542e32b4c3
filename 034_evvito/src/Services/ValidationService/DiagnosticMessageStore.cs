using evvito.Models;
using evvito.Services.ValidationService.Contracts;

namespace evvito.Services.ValidationService;

/// <summary>
/// The diagnostic messages posted during one request; an equal message is kept once.
/// </summary>
public class DiagnosticMessageStore : IDiagnosticMessageStore
{
    private readonly List<DiagnosticMsg> _messages = new();

    public void PostDiagnosticMessage(DiagnosticMsg message)
    {
        if (message != null && !_messages.Contains(message))
            _messages.Add(message);
    }

    public void PostDiagnosticMessage(IEnumerable<DiagnosticMsg> messages)
    {
        foreach (var message in messages)
            PostDiagnosticMessage(message);
    }

    public ValidationSummary GetValidationResult()
    {
        return new ValidationSummary(_messages);
    }
}
