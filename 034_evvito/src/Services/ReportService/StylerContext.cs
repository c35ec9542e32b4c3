/*
 * Carries a fixed list of lum-info report values, set once at construction.
 */
namespace evvito.Services.ReportService
{
    public class StylerContext
    {
        public List<ReportValue> LumInfoValues { get; }

        public StylerContext(List<ReportValue> lumInfoValues)
        {
            LumInfoValues = lumInfoValues;
        }
    }
}
