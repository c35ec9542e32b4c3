/*
 * Pairs programming selections, held as one string, with their validation summary.
 */
namespace evvito.Models
{
    public class ProgrammingSelectionResult
    {
        public string ProgrammingSelections { get; set; }
        public ValidationSummary ValidationSummary { get; set; }
    }
}
