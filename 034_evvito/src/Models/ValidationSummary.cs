namespace evvito.Models;

/// <summary>
/// The diagnostic messages of a validation; valid when none of them is an error.
/// </summary>
public class ValidationSummary
{
    public ValidationSummary(IEnumerable<DiagnosticMsg> messages)
    {
        Messages = messages.ToArray();
    }

    public bool IsValid => Messages.All(m => m.Type != DiagnosticMsg.MsgType.Error);
    public DiagnosticMsg[] Messages { get; }

    /// <summary>The error messages as one line of text.</summary>
    public string BuildErrorString()
    {
        return string.Join("; ", Messages.Where(m => m.Type == DiagnosticMsg.MsgType.Error).Select(m => $"{m.Name}: {m.Description}"));
    }
}
