/*
 * Converts an uploaded production file into one for other drivers of the same family, or only
 * checks whether that conversion works. Each public path imports the file as a project and runs
 * MapToDrivers. MapToDrivers pairs the project's drivers with the requested targets by position,
 * checks each pair against the family file from the DD store, swaps drivers through ReplaceDriver
 * and validates. Generation then builds a production file and copies it out. The temporary project
 * is deleted in a finally block on success and on exception alike.
 */
using evvito.Models;
using evvito.Services.DriverService.Contracts;
using evvito.Services.FeatureService.Contracts;
using evvito.Services.ProductionFileService.Contracts;
using evvito.Services.ProjectService.Contracts;
using evvito.Services.PropertyService.Contracts;
using evvito.Services.ValidationService.Contracts;

namespace evvito.Services.FamilyProgService;

/// <summary>
/// Family programming: the uploaded production file is imported as a temporary project, each of
/// its drivers is replaced by the requested driver of the same family (devices.xml of the DD store:
/// same family, equal or higher generation; a rebranded GTIN is looked up by its original one),
/// taking over the operating mode, the features and the property values, and the project is then
/// validated and, for a conversion, written as a new production file. Requested drivers are given
/// as "gtin,fw,hw" entries separated by ';' (as 007 FamilyProgrammingCloud sends them); none means
/// the file's own drivers.
/// </summary>
public class FamilyProgService : IFamilyProgService
{
    private readonly IProductionFileImportService _importService;
    private readonly IProjectDriversService _projectDriversService;
    private readonly IPropertyService _propertyService;
    private readonly IFeatureService _featureService;
    private readonly IOperatingModeService _operatingModeService;
    private readonly IValidationService _validationService;
    private readonly IProductionFileGeneratorService _generatorService;
    private readonly IProductionFileStorageService _storageService;
    private readonly IProjectInfoService _projectInfoService;
    private readonly IDDStoreClient _ddStoreClient;

    public FamilyProgService(IProductionFileImportService importService, IProjectDriversService projectDriversService, IPropertyService propertyService,
        IFeatureService featureService, IOperatingModeService operatingModeService, IValidationService validationService,
        IProductionFileGeneratorService generatorService, IProductionFileStorageService storageService, IProjectInfoService projectInfoService,
        IDDStoreClient ddStoreClient)
    {
        _importService = importService;
        _projectDriversService = projectDriversService;
        _propertyService = propertyService;
        _featureService = featureService;
        _operatingModeService = operatingModeService;
        _validationService = validationService;
        _generatorService = generatorService;
        _storageService = storageService;
        _projectInfoService = projectInfoService;
        _ddStoreClient = ddStoreClient;
    }

    public Task<Stream> GenerateFamilyProgrammingPf(Stream prodFile, string gtin, string fwVersion, string hwVersion, string oemId)
    {
        return GenerateFamilyProgrammingPf(prodFile, DriverInfo(gtin, fwVersion, hwVersion), oemId);
    }

    public async Task<Stream> GenerateFamilyProgrammingPf(Stream prodFile, string driverInfos, string oemId)
    {
        // Imported with temporary true; the id is used only inside the try, and the finally
        // deletes it.
        var projectId = _importService.ImportPf("family", prodFile, oemId, true);
        try
        {
            // The converted file keeps the luminaire name of the file it was made from.
            var project = _projectInfoService.GetProject(projectId);
            // Only the name changes here; order code, customer and description are written back as
            // read.
            _projectInfoService.UpdateProject(projectId, _importService.LuminaireName ?? project.Name, project.OrderCode, project.Customer, project.Description);
            var (summary, targets) = MapToDrivers(projectId, driverInfos);
            // An invalid summary stops before any file is generated; the finally still removes the
            // project.
            if (!summary.IsValid)
            {
                throw new FamilyProgrammingException(summary.BuildErrorString());
            }
            // The two false arguments are includeDecryptedKeys and useOldLedModuleId. The targets
            // go in as expectedDrivers, in the same order as the project's drivers.
            var downloadId = await _generatorService.GenerateProductionFile(projectId, false, false, targets);
            // The file is copied into memory and rewound so the caller can read it after the
            // storage stream is disposed and the project deleted.
            var result = new MemoryStream();
            using (var data = _storageService.GetProductionFile(projectId, downloadId).data)
            {
                data.CopyTo(result);
            }
            result.Position = 0;
            return result;
        }
        finally
        {
            _projectInfoService.DeleteProject(projectId);
        }
    }

    public ValidationSummary ValidateFamilyProgrammingPf(Stream prodFile, string gtin, string fwVersion, string hwVersion, string oemId)
    {
        return ValidateFamilyProgrammingPf(prodFile, DriverInfo(gtin, fwVersion, hwVersion), oemId);
    }

    public ValidationSummary ValidateFamilyProgrammingPf(Stream prodFile, string driverInfos, string oemId)
    {
        var projectId = _importService.ImportPf("family", prodFile, oemId, true);
        try
        {
            // The drivers are still swapped in the temporary project, so the messages come from a
            // real conversion; everything is then discarded.
            return MapToDrivers(projectId, driverInfos).summary;
        }
        finally
        {
            _projectInfoService.DeleteProject(projectId);
        }
    }

    /// <summary>
    /// Unlike the other entries, this one imports with temporary false and hands back the project
    /// id, deleting nothing.
    /// </summary>
    public long GenerateFamilyProgrammingImport(string fileName, Stream prodFile, string oemId)
    {
        return _importService.ImportPf(fileName, prodFile, oemId, false);
    }

    private static string DriverInfo(string gtin, string fwVersion, string hwVersion)
    {
        // A blank GTIN gives null, which MapToDrivers reads as "keep the file's own drivers". GTIN
        // "A", FW "2" and HW "1" give "A,2,1".
        return string.IsNullOrWhiteSpace(gtin) ? null : $"{gtin},{fwVersion},{hwVersion}";
    }

    private (ValidationSummary summary, List<DdInfo> targets) MapToDrivers(long projectId, string driverInfos)
    {
        var drivers = _projectDriversService.GetDriversDDInfo(projectId).ToList();
        // "A,2;B;;" parses to {A,2,""} and {B,"",""}; empty entries are dropped and each part is
        // trimmed.
        var targets = string.IsNullOrWhiteSpace(driverInfos)
            ? drivers
            : driverInfos.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(d => d.Split(',')).Select(d => new DdInfo
            {
                Gtin = d[0].Trim(),
                FwVersion = d.Length > 1 ? d[1].Trim() : "",
                HwVersion = d.Length > 2 ? d[2].Trim() : "",
            }).ToList();
        // Targets are matched by index, so the counts must agree. Two drivers with one requested
        // entry throws here.
        if (targets.Count != drivers.Count)
        {
            throw new FamilyProgrammingException($"The production file holds {drivers.Count} driver(s), {targets.Count} were requested.");
        }

        // The family file is fetched once per call and shared by the whole loop.
        var familyInfo = FamilyMappingLoader.Load(_ddStoreClient.Api.DdFileApi.GetFamilyFile().ToString());
        var mapper = new FamilyMapper(familyInfo);
        var messages = new List<DiagnosticMsg>();
        for (var i = 0; i < drivers.Count; i++)
        {
            var target = targets[i];
            // This is a reverse lookup: it finds the key whose value is the requested GTIN. With
            // no match, the default pair has a null Key and the requested GTIN is kept.
            var storeGtin = familyInfo.Syrovio2InvGtinMapping.FirstOrDefault(m => m.Value == target.Gtin).Key ?? target.Gtin;
            var storeTarget = new DdInfo { Gtin = storeGtin, FwVersion = target.FwVersion, HwVersion = target.HwVersion };
            // A driver that already is the target is left untouched. FW must match exactly, while
            // an empty requested HW accepts any hardware version.
            if (drivers[i].Gtin == storeGtin && drivers[i].FwVersion == target.FwVersion && (target.HwVersion == "" || drivers[i].HwVersion == target.HwVersion))
            {
                continue;
            }
            // Compatibility is checked with the store GTIN, but the message shows the GTIN as
            // requested.
            if (!mapper.CheckIfDriversAreCompatible(drivers[i], storeTarget))
            {
                throw new FamilyProgrammingException($"No family programming from driver {drivers[i].Gtin} FW {drivers[i].FwVersion} to {target.Gtin} FW {target.FwVersion}.");
            }
            messages.AddRange(ReplaceDriver(projectId, drivers[i].DriverId, storeTarget));
        }
        // Validation runs once over the whole project after all swaps, so unchanged drivers are
        // checked too.
        messages.AddRange(_validationService.Validate(projectId).Messages);
        return (new ValidationSummary(messages), targets);
    }

    /// <summary>
    /// Replaces the driver and carries its settings over; what the new driver cannot take is
    /// reported.
    /// </summary>
    private IEnumerable<DiagnosticMsg> ReplaceDriver(long projectId, long driverId, DdInfo target)
    {
        var messages = new List<DiagnosticMsg>();
        // All old state is read before ChangeDriver; everything after it works on the id that
        // ChangeDriver returns.
        var oldProperties = _propertyService.GetPropertiesDetached(projectId, driverId).ToList();
        var oldFeatures = _featureService.GetCurrentOperatingModeFeatures(projectId, driverId).Select(f => f.Name).ToList();
        var oldMode = _operatingModeService.GetCurrentOperatingMode(projectId, driverId);
        var multiplicity = _projectDriversService.GetDriverMultiplicity(projectId, driverId);

        var newId = _projectDriversService.ChangeDriver(projectId, driverId, target.Gtin, target.FwVersion, target.HwVersion);
        // Only a multiplicity above 1 is copied to the new driver.
        if (multiplicity > 1)
        {
            _projectDriversService.SetDriverMultiplicity(projectId, newId, multiplicity);
        }
        // Modes are matched by name. With no match, the new driver keeps whatever mode it has and
        // a message is added.
        var mode = _operatingModeService.GetOperatingModes(projectId, newId).FirstOrDefault(m => m.Name == oldMode.Name);
        if (mode == null)
        {
            messages.Add(new FamilyOperatingModeNotSupported(oldMode.Name));
        }
        else
        {
            _operatingModeService.SetOperatingMode(projectId, newId, mode.Id);
        }
        var newFeatures = _featureService.GetFeatures(projectId, newId).Select(f => f.Name).ToHashSet();
        // Features of the old current mode that the new driver lacks are only reported; nothing
        // here switches features on.
        messages.AddRange(oldFeatures.Where(f => !newFeatures.Contains(f)).Select(f => new FamilyFeatureCannotBeMapped(f)));

        var newProperties = _propertyService.GetProperties(projectId, newId).ToDictionary(p => p.Info.Name);
        foreach (var old in oldProperties)
        {
            // Properties the new driver does not have are skipped silently, as are those whose
            // programming value already agrees.
            if (!newProperties.TryGetValue(old.Info.Name, out var property) || property.ProgrammingValue == old.ProgrammingValue)
            {
                continue;
            }
            if (property.Format != Format.EnumValues)
            {
                // Non-enum properties receive the old display Value rather than the programming
                // value.
                _propertyService.SetProperty(property, old.Value);
                continue;
            }
            // An enum value the new driver lacks takes the nearest value it has.
            var values = property.EnumValue.AvailableValues;
            // An exact match by programming value is tried first and produces no message.
            var match = values.FirstOrDefault(v => v.Value == old.ProgrammingValue);
            if (match == null)
            {
                // Old value "7" with available "5" and "10" gives distances 2 and 3, so "5" wins.
                // On a tie, the first listed value wins because OrderBy is stable. A non-numeric
                // old value, or no numeric candidates, gives null.
                match = long.TryParse(old.ProgrammingValue, out var oldValue)
                    ? values.Where(v => long.TryParse(v.Value, out _)).OrderBy(v => Math.Abs(long.Parse(v.Value) - oldValue)).FirstOrDefault()
                    : null;
                // Either outcome is reported; with no match the property is left as the new driver
                // set it.
                messages.Add(match == null ? new FamilyEnumValueNoMatch(old.Info.Name, old.Value) : new FamilyEnumValueBestMatch(old.Info.Name, old.Value, match.Label));
            }
            if (match != null)
            {
                // SetProperty is given the label of the chosen value, not its raw value.
                _propertyService.SetProperty(property, match.Label);
            }
        }
        return messages;
    }
}
