/*
 * Modes are stored under project and driver ID. GetOperatingModes lists them by DisplayIndex, and
 * GetOperatingMode gives null when the ID is not found.
 */
using evvito.Models;

namespace evvito.Database.Contracts;

/// <summary>A driver's operating modes.</summary>
public interface IOperatingModeDatabaseService : IDatabaseServiceCommon
{
    void InsertOperatingModes(long projectId, long driverId, IEnumerable<OperatingMode> operatingModes);
    IEnumerable<OperatingMode> GetOperatingModes(long projectId, long driverId);
    OperatingMode GetOperatingMode(long projectId, long driverId, long opModeId);
}
