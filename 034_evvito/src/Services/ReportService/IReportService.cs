using System.Xml.Linq;
using evvito.Database.Contracts;
using evvito.Middlewares;
using evvito.Models;
using evvito.Services.DriverService.Contracts;
using evvito.Services.FeatureService.Contracts;
using evvito.Services.LumInfoService.Contracts;
using evvito.Services.MidnightShiftService;
using evvito.Services.PermissionService.Contracts;
using evvito.Services.PropertyService.Contracts;
using evvito.Services.TranslationService;
using evvito.Utils;

namespace evvito.Services.ReportService;

/// <summary>The public surface of <see cref="ReportService"/> that its callers use.</summary>
public interface IReportService
{
    /// <summary>
    /// Optional defaults are compiled into callers, so changing the locale or key defaults only
    /// takes effect once callers are rebuilt.
    /// </summary>
    Task<Stream> GenerateReport(long projectId, string locale = "", string? masterKey = null, string? serviceKey = null);
    void FixPropertyNamesIfInstanced(List<InternalProperty> properties);
}
