namespace RentaVik.CommonWpf.Views;

/// <summary>
/// Specifies different types of report views.
/// </summary>
public enum ReportViewTypeEnum
{
    /// <summary>
    /// Default report for read, write and find tag methods from the nfcReader.
    /// </summary>
    DefaultReport,

    /// <summary>
    /// Report from methods used in the SimpleTool, Write, Read and Scan
    /// </summary>
    SimpleToolReport
}
