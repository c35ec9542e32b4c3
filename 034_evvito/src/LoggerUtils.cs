/*
 * Turns the error cases that controllers map to HTTP status codes into log lines. Each named
 * extension method passes its own fixed description to Log, which writes a warning with that
 * description, the status code and only the exception's message. UnexpectedException logs at error
 * level instead and hands over the whole exception. The caller picks the status code; these
 * methods only record it.
 */
namespace evvito;

/// <summary>
/// Log lines for the errors that the controllers turn into HTTP status codes.
/// </summary>
public static class LoggerUtils
{
    /// <summary>
    /// Each of these one-liners differs only in the description text, so a new case is one more
    /// line of the same shape.
    /// </summary>
    public static void ProjectNotFound(this ILogger logger, Exception e, int statusCode) => Log(logger, e, statusCode, "Project not found");
    public static void ProjectDriverNotFound(this ILogger logger, Exception e, int statusCode) => Log(logger, e, statusCode, "Project driver not found");
    public static void DriverXmlNotFound(this ILogger logger, Exception e, int statusCode) => Log(logger, e, statusCode, "Driver XML not found");
    public static void DriverDataParsingFailed(this ILogger logger, Exception e, int statusCode) => Log(logger, e, statusCode, "Driver data parsing failed");
    public static void DriverNotUniquelyIdentifiedException(this ILogger logger, Exception e, int statusCode) => Log(logger, e, statusCode, "Driver not uniquely identified");
    public static void FeatureForDriverNotFound(this ILogger logger, Exception e, int statusCode) => Log(logger, e, statusCode, "Feature for driver not found");
    public static void OperatingModeNotFound(this ILogger logger, Exception e, int statusCode) => Log(logger, e, statusCode, "Operating mode not found");
    public static void NoLumInfo(this ILogger logger, Exception e, int statusCode) => Log(logger, e, statusCode, "No luminaire info for this driver");
    public static void UnsupportedLumInfo(this ILogger logger, Exception e, int statusCode) => Log(logger, e, statusCode, "Unsupported luminaire info type");
    public static void ProductionFileNotFound(this ILogger logger, Exception e, int statusCode) => Log(logger, e, statusCode, "Production file not found");
    public static void ProductionFileInvalid(this ILogger logger, Exception e, int statusCode) => Log(logger, e, statusCode, "Production file invalid");
    public static void ProjectLuminaireImageNotFound(this ILogger logger, Exception e, int statusCode) => Log(logger, e, statusCode, "Project luminaire image not found");
    public static void ProjectLuminaireImageFileInvalid(this ILogger logger, Exception e, int statusCode) => Log(logger, e, statusCode, "Project luminaire image file invalid");
    public static void TooManyDriversForProject(this ILogger logger, Exception e, int statusCode) => Log(logger, e, statusCode, "Too many drivers for project");

    /// <summary>
    /// Only this method passes the exception object itself to the logger, so its stack trace is
    /// kept; the warnings keep just e.Message.
    /// </summary>
    public static void UnexpectedException(this ILogger logger, Exception e, int statusCode)
    {
        logger.LogError(e, "Unexpected exception, returning {StatusCode}", statusCode);
    }

    /// <summary>
    /// e must not be null because e.Message is read; What, StatusCode and Message become structured
    /// log fields, filled in that order.
    /// </summary>
    private static void Log(ILogger logger, Exception e, int statusCode, string what)
    {
        logger.LogWarning("{What}, returning {StatusCode}: {Message}", what, statusCode, e.Message);
    }
}
