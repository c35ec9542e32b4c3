/*
 * Each driver is a ProjectDriverInfo row holding its XML and DriverCount, with a DdInfo row linked
 * to it by project and driver ID. Every lookup filters on both IDs, so a driver ID from another
 * project finds nothing.
 */
using evvito.Database.Contracts;
using evvito.Models;

namespace evvito.Database;

/// <summary>A project's drivers in the database; deleting one cascades to its data.</summary>
public class DriverDatabaseService : DatabaseServiceCommon, IDriverDatabaseService
{
    private readonly EvviToContext _context;

    public DriverDatabaseService(EvviToContext context) : base(context)
    {
        _context = context;
    }

    public IEnumerable<DdInfo> GetProjectDriversDDInfo(long projectId)
    {
        // Sorted by ascending driver ID.
        return _context.DDInfo.Where(x => x.ProjectId == projectId).OrderBy(x => x.DriverId).ToList();
    }

    public DdInfo GetProjectDriverDDInfo(long projectId, long driverId)
    {
        // Null when the project has no such driver.
        return _context.DDInfo.SingleOrDefault(x => x.ProjectId == projectId && x.DriverId == driverId);
    }

    /// <summary>
    /// Two saves are needed. The first gives the driver row its generated ID, which the DdInfo row
    /// then takes as DriverId. The ddInfo passed in is changed in place.
    /// </summary>
    public long AddDriverToProject(long projectId, DdInfo ddInfo, string xml)
    {
        var driver = new ProjectDriverInfo { ProjectId = projectId, Xml = xml };
        _context.ProjectDriverInfo.Add(driver);
        _context.SaveChanges();
        ddInfo.ProjectId = projectId;
        ddInfo.DriverId = driver.Id;
        _context.DDInfo.Add(ddInfo);
        _context.SaveChanges();
        return driver.Id;
    }

    public void DeleteDriver(long projectId, long driverId)
    {
        // Single throws when the driver does not belong to this project.
        _context.ProjectDriverInfo.Remove(_context.ProjectDriverInfo.Single(x => x.ProjectId == projectId && x.Id == driverId));
        _context.SaveChanges();
    }

    public int GetDriverMultiplicity(long projectId, long driverId)
    {
        return _context.ProjectDriverInfo.Single(x => x.ProjectId == projectId && x.Id == driverId).DriverCount;
    }

    public void SetDriverMultiplicity(long projectId, long driverId, int driverCount)
    {
        // The row is loaded tracked, so changing DriverCount and saving is enough to update it.
        _context.ProjectDriverInfo.Single(x => x.ProjectId == projectId && x.Id == driverId).DriverCount = driverCount;
        _context.SaveChanges();
    }
}
