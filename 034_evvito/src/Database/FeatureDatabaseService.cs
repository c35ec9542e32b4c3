/*
 * Stores a driver's features under project and driver ID, lists them in ID order and writes edited
 * ones back.
 */
using evvito.Database.Contracts;
using evvito.Models;

namespace evvito.Database;

/// <summary>A driver's features in the database.</summary>
public class FeatureDatabaseService : DatabaseServiceCommon, IFeatureDatabaseService
{
    private readonly EvviToContext _context;

    public FeatureDatabaseService(EvviToContext context) : base(context)
    {
        _context = context;
    }

    public Feature GetDriverFeature(long projectId, long driverId, long featureId)
    {
        // Null when no feature matches all three IDs.
        return _context.Feature.SingleOrDefault(x => x.ProjectId == projectId && x.DriverId == driverId && x.Id == featureId);
    }

    public IEnumerable<Feature> GetDriverFeatures(long projectId, long driverId)
    {
        return _context.Feature.Where(x => x.ProjectId == projectId && x.DriverId == driverId).OrderBy(x => x.Id).ToList();
    }

    public void UpdateFeatures(IEnumerable<Feature> features)
    {
        foreach (var feature in features)
        {
            // A feature this context already tracks has its edits recorded already. Only detached
            // ones are attached with Update, which marks them modified. A single SaveChanges then
            // writes all of them.
            if (!_context.IsEntryTracked(feature))
                _context.Feature.Update(feature);
        }
        _context.SaveChanges();
    }

    public void AddDriverFeatures(long projectId, long driverId, IEnumerable<Feature> features)
    {
        foreach (var feature in features)
        {
            // The given IDs replace whatever the features carried before they are added.
            feature.ProjectId = projectId;
            feature.DriverId = driverId;
            _context.Feature.Add(feature);
        }
        _context.SaveChanges();
    }
}
