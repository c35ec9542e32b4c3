/*
 * Declares production file generation for a project and the steps it exposes. Those steps resolve
 * multi-feature mappings against the current mode's features, disable features hidden by the
 * operating mode and mark the active mode in an ECG description. Others cover LED module ids,
 * version 4 adjustments selected by an int version, partial programming, and writing updatable
 * properties into the XML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using LedModuleStoreRestClient.Models;
using Microsoft.Extensions.Logging;
using evvito.Database;
using evvito.Database.Contracts;
using evvito.Models;
using evvito.Services.CryptographyService.Contracts;
using evvito.Services.DriverService;
using evvito.Services.DriverService.Contracts;
using evvito.Services.FeatureService.Contracts;
using evvito.Services.ProductionFileService.Contracts;
using evvito.Services.ProjectService;
using evvito.Services.ProjectService.Contracts;
using evvito.Services.PropertyService.Contracts;
using evvito.Services.ReportService;
using evvito.Services.SwitchService;
using evvito.Services.SwitchService.Contracts;
using evvito.Services.TWService;
using evvito.Utils;
using evvito.Services.ProductionFileService;

namespace evvito.Services.ProductionFileService.Contracts;

/// <summary>The public surface of <see cref="ProductionFileGeneratorService"/> that its callers use.</summary>
public interface IProductionFileGeneratorService
{
    /// <summary>
    /// Returns a download id, which FamilyProgService passes with the project id to
    /// IProductionFileStorageService.GetProductionFile. All three options have defaults; family
    /// programming passes its target list as expectedDrivers.
    /// </summary>
    Task<long> GenerateProductionFile(long projectId, bool includeDecryptedKeys = false, bool useOldLedModuleId = false, List<DdInfo> expectedDrivers = null);
    IEnumerable<Feature> ResolveMultiFeatureMappings(IEnumerable<Feature> features, List<string> curOpModeFeatures);
    void DisableFeaturesHiddenByOpMode(IEnumerable<InternalProperty> properties, IEnumerable<string> curFeatures);
    void MarkActiveOperatingMode(XElement ecgDescription, OperatingMode curOpMode);
    XElement HandleLedModuleId(bool useOldLedModuleId, IEnumerable<UpdatableProperty> updatableProperties, InternalProperty ledModuleId, InternalProperty serial);
    void SetVersion4EnabledDaliAddressing(IEnumerable<InternalProperty> properties, OperatingMode curOpMode);
    void SetVersion4RGBWFeature(IEnumerable<Feature> curFeatures, int version);
    void SetVersion4MultiInstanceOpModeRefValues(IEnumerable<Switch> switches, int version);
    /// <summary>
    /// daliProgramming and omProgramming are separate flags, so either part of the programming can
    /// be enabled without the other.
    /// </summary>
    void SetPartialProgramming(XDocument document, IEnumerable<UpdatableProperty> properties, bool daliProgramming, bool omProgramming);
    void UpdateEcgDescriptionPropertiesOnXml(XDocument document, IEnumerable<UpdatableProperty> properties);
    void DisableP3xForCloudOnlyDrivers(IEnumerable<XElement> driverXmls);
}
