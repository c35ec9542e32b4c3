/*
 * Reads and stores a driver's constants through the EF context, keyed by project ID and driver ID.
 */
using evvito.Database.Contracts;
using evvito.Models;

namespace evvito.Database;

/// <summary>A driver's constants in the database.</summary>
public class ConstantDatabaseService : IConstantDatabaseService
{
    private readonly EvviToContext _context;

    public ConstantDatabaseService(EvviToContext context)
    {
        _context = context;
    }

    public IEnumerable<Constant> GetConstants(long projectId, long driverId)
    {
        return _context.Constant.Where(x => x.ProjectId == projectId && x.DriverId == driverId).ToList();
    }

    public void AddConstants(long projectId, long driverId, IEnumerable<Constant> constants)
    {
        // A null list counts as empty. The given IDs overwrite whatever the constants carried, and
        // all rows are written by a single SaveChanges, which runs even when nothing was added.
        foreach (var constant in constants ?? Enumerable.Empty<Constant>())
        {
            constant.ProjectId = projectId;
            constant.DriverId = driverId;
            _context.Constant.Add(constant);
        }
        _context.SaveChanges();
    }
}
