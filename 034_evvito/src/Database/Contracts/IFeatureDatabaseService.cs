/*
 * Features are addressed by project ID and driver ID. UpdateFeatures writes back changes to
 * features the caller already holds.
 */
using evvito.Models;

namespace evvito.Database.Contracts;

/// <summary>A driver's features.</summary>
public interface IFeatureDatabaseService : IDatabaseServiceCommon
{
    Feature GetDriverFeature(long projectId, long driverId, long featureId);
    IEnumerable<Feature> GetDriverFeatures(long projectId, long driverId);
    void UpdateFeatures(IEnumerable<Feature> features);
    void AddDriverFeatures(long projectId, long driverId, IEnumerable<Feature> features);
}
