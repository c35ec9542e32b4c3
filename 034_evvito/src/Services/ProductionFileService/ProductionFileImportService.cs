using System.IO.Compression;
using System.Xml.Linq;
using evvito.Services.CryptographyService.Contracts;
using evvito.Services.DriverService;
using evvito.Services.DriverService.Contracts;
using evvito.Services.ProductionFileService.Contracts;
using evvito.Services.ProjectService.Contracts;
using evvito.Services.PropertyService.Contracts;
using evvito.Utils;

namespace evvito.Services.ProductionFileService;

/// <summary>
/// Imports a production file (.osrtup, as ProductionFileGeneratorService writes it) as a new
/// project: each ECGDescription is converted to a feature file and added as a driver, with its
/// values, multiplicity and the file's options; the file's master and service keys are kept for
/// the caller. A temporary project (for a report or a family conversion) takes drivers that are no
/// longer supported; any other import refuses them.
/// </summary>
public class ProductionFileImportService : ImportBase, IProductionFileImportService
{
    private readonly IProjectDriversService _projectDriversService;
    private readonly ICryptographyService _cryptograpyService;
    private readonly IDDf2FFServiceClient _DDf2FFServiceClient;
    private readonly ILedModuleStoreClient _ledModuleStoreClient;

    public ProductionFileImportService(IProjectInfoService projectInfoService,
        IProjectDriversService projectDriversService,
        ICryptographyService cryptograpyService,
        IDDf2FFServiceClient DDf2FFServiceClient,
        IPropertyService propertyService,
        ILedModuleStoreClient ledModuleStoreClient,
        ILogger<ProductionFileImportService> logger)
        : base(projectInfoService, propertyService, logger)
    {
        _projectDriversService = projectDriversService;
        _cryptograpyService = cryptograpyService;
        _DDf2FFServiceClient = DDf2FFServiceClient;
        _ledModuleStoreClient = ledModuleStoreClient;
    }

    public string MasterKey { get; private set; }
    public string ServiceKey { get; private set; }
    public string LuminaireName { get; private set; }

    public long ImportPf(string fileName, Stream stream, string owner, bool temporary)
    {
        var luminaire = ExtractXml(stream).Root;
        var metaData = luminaire.Element("MetaData");
        var ecgs = luminaire.Element("ECGDescriptions")?.Elements("ECGDescription").ToList();
        if (metaData == null || ecgs == null || ecgs.Count == 0)
        {
            throw new ProductionFileInvalidException("The production file holds no driver.");
        }
        MasterKey = KeyValue(metaData.Element("OEM")?.Attribute("code")?.Value);
        ServiceKey = KeyValue(metaData.Element("ServiceKey")?.Attribute("code")?.Value);
        LuminaireName = metaData.Element("LuminaireName")?.Value;

        // All drivers are converted and checked before the project is created, so an invalid file
        // creates no project.
        var featureFiles = ecgs.Select(ecg => HandleInvalidLedModuleId(_DDf2FFServiceClient.ConvertDDFile2FeatureFile(ecg.ToString()), DoesLedModuleExist)).ToList();
        if (!temporary)
        {
            foreach (var info in featureFiles.Select(_projectDriversService.GetDriverDDInfo))
            {
                if (!_projectDriversService.CheckIfDriverIsSupported(info))
                {
                    throw new DriverXmlNotFoundException(info.Gtin, info.FwVersion, info.HwVersion);
                }
            }
        }

        var projectId = CreateProject(fileName, owner, metaData.Element("Customer")?.Value ?? "");
        var driverIds = new List<long>();
        for (var i = 0; i < featureFiles.Count; i++)
        {
            var driverId = _projectDriversService.AddDriverFromFile(projectId, featureFiles[i]);
            var ledModuleId = ImportLedModule(ecgs[i].Element("LEDModule"));
            if (ledModuleId > 0)
            {
                UpdateLedModuleId(_propertyService, projectId, driverId, ledModuleId);
            }
            else
            {
                UpdateLedModuleId(_propertyService, projectId, driverId);
            }
            var multiplicity = int.TryParse(ecgs[i].Element("MetaData")?.Element("Multiplicity")?.Value, out var count) ? count : 1;
            if (multiplicity > 1)
            {
                _projectDriversService.SetDriverMultiplicity(projectId, driverId, multiplicity);
            }
            driverIds.Add(driverId);
        }

        // Options the file does not name keep their defaults.
        var options = _projectInfoService.GetPfOptions(projectId);
        bool Flag(string name, bool current) => bool.TryParse(metaData.Element(name)?.Value, out var value) ? value : current;
        options.LockSetup = Flag("LockSettings", options.LockSetup);
        options.Verify = Flag("VerifyParameters", options.Verify);
        options.SingleProgramming = Flag("IsEnableSingleProgramming", options.SingleProgramming);
        options.DisableFamilyProgramming = !Flag("FamilyProgramming", !options.DisableFamilyProgramming);
        var role = metaData.Element("Role")?.Value.ToUpper();
        options.ProgramAs = role == "S" ? "slave" : role == "M" ? "master" : options.ProgramAs;
        var rework = metaData.Element("Rework");
        if (rework?.Attribute("code") != null)
        {
            options.ReworkKey = KeyValue(rework.Attribute("code").Value);
            options.IsProtected = bool.TryParse(rework.Attribute("selected")?.Value, out var selected) && selected;
        }
        _projectInfoService.UpdatePfOptions(projectId, options);

        SetGeoLocationFromImport(projectId, driverIds[0]);
        return projectId;
    }

    /// <summary>A key as the file writes it ("0x000000FF" or decimal), as its property value (decimal).</summary>
    private static string KeyValue(string code)
    {
        return code != null && code.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.ToInt64(code, 16).ToString() : code;
    }

    private XDocument ExtractXml(Stream stream)
    {
        try
        {
            // A plain zip: 010's selvolix_decoder writes no [Content_Types].xml.
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
            using var entryStream = archive.GetEntry("LuminarieProductionV4.xml").Open();
            using var decryptedStream = _cryptograpyService.Decrypt(entryStream);
            decryptedStream.Seek(0, SeekOrigin.Begin);
            return XDocument.Load(decryptedStream);
        }
        catch (Exception e)
        {
            throw new ProductionFileInvalidException("The production file cannot be read.", e);
        }
    }

    /// <summary>
    /// The id of the LED module the driver's description carries (as the generator writes it): a
    /// module of the caller's store keeps its id, any other is taken in by LedModuleImporter
    /// (standard id kept, custom module uploaded to the caller's store); 0 for none.
    /// </summary>
    private long ImportLedModule(XElement module)
    {
        var id = (long?)module?.Attribute("ID") ?? 0;
        return DoesLedModuleExist(id) ? id : LedModuleImporter.Import(module, _logger, _ledModuleStoreClient);
    }

    private bool DoesLedModuleExist(long ledModuleId) => RawImport.DoesLedModuleExist(_ledModuleStoreClient, ledModuleId);
}
