/*
 * AddDriverToProject returns the new driver ID. That ID, together with the project ID, addresses
 * the driver in every other call here and in the other per-driver services.
 */
using evvito.Models;

namespace evvito.Database.Contracts;

/// <summary>A project's drivers: description XML, DD info and multiplicity.</summary>
public interface IDriverDatabaseService : IDatabaseServiceCommon
{
    IEnumerable<DdInfo> GetProjectDriversDDInfo(long projectId);
    DdInfo GetProjectDriverDDInfo(long projectId, long driverId);
    long AddDriverToProject(long projectId, DdInfo ddInfo, string xml);
    void DeleteDriver(long projectId, long driverId);
    /// <summary>
    /// The multiplicity is the DriverCount stored on the driver's row.
    /// </summary>
    int GetDriverMultiplicity(long projectId, long driverId);
    void SetDriverMultiplicity(long projectId, long driverId, int driverCount);
}
