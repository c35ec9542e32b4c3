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
    SimpleToolReport,

    /// <summary>
    /// The name the production tool uses for the default report (it loads a production file).
    /// </summary>
    EasyReport = DefaultReport
}
