/*
 * Drivers of a project, addressed by project and driver id: listing and reading their DdInfo,
 * adding one from an already-read DdInfo together with its XML text, which returns a long,
 * deleting, and reading or setting a driver count.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using evvito.Database.Contracts;
using evvito.Models;
using evvito.Services.DriverService.Contracts;
using evvito.Services.ProjectService;
using evvito.Services.DriverService;

namespace evvito.Services.DriverService.Contracts;

/// <summary>The public surface of <see cref="DriversService"/> that its callers use.</summary>
public interface IDriversService
{
    IEnumerable<DdInfo> GetDriversDDInfo(long projectId);
    DdInfo GetDriverDDInfo(long projectId, long driverId);
    long AddDriver(long projectId, DdInfo ddInfo, string xml);
    void DeleteDriver(long projectId, long driverId);
    int GetDriverMultiplicity(long projectId, long driverId);
    void SetDriverMultiplicity(long projectId, long driverId, int driverCount);
}
