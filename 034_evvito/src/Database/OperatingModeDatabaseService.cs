/*
 * Stores a driver's operating modes under project and driver ID and reads them back, either as a
 * list or one at a time.
 */
using evvito.Database.Contracts;
using evvito.Models;

namespace evvito.Database;

/// <summary>A driver's operating modes in the database, listed by DisplayIndex.</summary>
public class OperatingModeDatabaseService : DatabaseServiceCommon, IOperatingModeDatabaseService
{
    private readonly EvviToContext _context;

    public OperatingModeDatabaseService(EvviToContext context) : base(context)
    {
        _context = context;
    }

    public void InsertOperatingModes(long projectId, long driverId, IEnumerable<OperatingMode> operatingModes)
    {
        foreach (var mode in operatingModes)
        {
            mode.ProjectId = projectId;
            mode.DriverId = driverId;
            // Modes are only added in the loop; the single SaveChanges below writes them all
            // together.
            _context.OperatingModes.Add(mode);
        }
        _context.SaveChanges();
    }

    public IEnumerable<OperatingMode> GetOperatingModes(long projectId, long driverId)
    {
        // Sorted by DisplayIndex rather than by ID, so the order they were inserted in does not
        // decide the order shown.
        return _context.OperatingModes.Where(x => x.ProjectId == projectId && x.DriverId == driverId).OrderBy(x => x.DisplayIndex).ToList();
    }

    public OperatingMode GetOperatingMode(long projectId, long driverId, long opModeId)
    {
        // Null when no mode matches all three IDs.
        return _context.OperatingModes.SingleOrDefault(x => x.ProjectId == projectId && x.DriverId == driverId && x.Id == opModeId);
    }
}
