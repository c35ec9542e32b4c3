/*
 * Writes and reads permission records keyed by a project and driver pair through a database
 * context, so records saved by AddPermissions are what GetPermissions later returns.
 */
using System.Collections.Generic;
using System.Linq;
using evvito.Database;
using evvito.Models;
using evvito.Services.PermissionService.Contracts;

namespace evvito.Services.PermissionService;

public class PermissionsService(EvviToContext context) : IPermissionsService
{
    private readonly EvviToContext _context = context;

    public void AddPermissions(long projectId, long driverId, IEnumerable<Permission> permissions)
    {
        // Overwrites any existing ProjectId and DriverId on the caller's objects.
        foreach (Permission c in permissions)
        {
            c.ProjectId = projectId; c.DriverId = driverId;
        }

        _context.Permissions.AddRange(permissions);
        _context.SaveChanges();
    }

    public List<Permission> GetPermissions(long projectId, long driverId)
    {
        // Returns an empty list when nothing matches.
        return _context.Permissions.Where(x => x.ProjectId == projectId && x.DriverId == driverId).ToList();
    }

}
