/*
 * Declares feature operations for one driver in a project. These cover reading features singly,
 * for the driver, or for its current operating mode, and switching programming on or off per
 * feature or from a selection string, with diagnostics returned. The interface also covers adding
 * a driver's features and picking the properties that belong to a feature.
 */
using evvito.Database.Contracts;
using evvito.Models;
using evvito.Services.DriverService;
using evvito.Services.DriverService.Contracts;
using evvito.Services.FeatureService.Contracts;
using evvito.Services.ProjectService;
using evvito.Services.FeatureService;

namespace evvito.Services.FeatureService.Contracts;

/// <summary>The public surface of <see cref="FeatureService"/> that its callers use.</summary>
public interface IFeatureService
{
    Feature GetFeature(long projectId, long driverId, long featureId);
    IEnumerable<Feature> GetFeatures(long projectId, long driverId);
    void UpdateFeatures(IEnumerable<Feature> features);
    IEnumerable<string> GetPropertiesFromFeature(long projectId, long driverId, long featureId);
    string GetProgrammingSelections(long projectId, long driverId);
    DiagnosticMsg[] SetProgrammingSelection(long projectId, long driverId, string featureName, bool programming);
    /// <summary>
    /// This overload and the one at SetProgrammingSelection below work on a featureMap and warnings
    /// list the caller supplies, instead of loading by project and driver id.
    /// </summary>
    void SetSinglePartialProgramming(string featureName, bool programming, List<DiagnosticMsg> warnings, Dictionary<string, Feature> featureMap);
    DiagnosticMsg[] SetProgrammingSelections(long projectId, long driverId, string selectedFeatures);
    void SetProgrammingSelection(List<DiagnosticMsg> warnings, Dictionary<string, Feature> featureMap, string selectedFeatures);
    IEnumerable<Feature> GetCurrentOperatingModeFeatures(long projectId, long driverId);
    void AddDriverFeatures(long projectId, long driverId, IEnumerable<evvito.Models.Feature> features);
    IEnumerable<InternalProperty> GetFeatureProperties(Feature feature, IEnumerable<InternalProperty> properties);
}
