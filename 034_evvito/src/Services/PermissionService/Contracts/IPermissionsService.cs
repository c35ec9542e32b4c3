using System.Collections.Generic;
using System.Linq;
using evvito.Database;
using evvito.Models;
using evvito.Services.PermissionService.Contracts;
using evvito.Services.PermissionService;

namespace evvito.Services.PermissionService.Contracts;

/// <summary>The public surface of <see cref="PermissionsService"/> that its callers use.</summary>
public interface IPermissionsService
{
    void AddPermissions(long projectId, long driverId, IEnumerable<Permission> permissions);
    List<Permission> GetPermissions(long projectId, long driverId);
}
