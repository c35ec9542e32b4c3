namespace evvito.Services.FamilyProgService;

/// <summary>No family programming is available for the given driver.</summary>
public class FamilyProgrammingException : Exception
{
    public FamilyProgrammingException(string message) : base(message)
    {
    }
}
