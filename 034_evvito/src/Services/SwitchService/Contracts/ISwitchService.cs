/*
 * Declares reading, adding and setting the switches of one driver, with every call keyed by
 * project id and driver id.
 */
using evvito.Models;

namespace evvito.Services.SwitchService.Contracts;

public interface ISwitchService
{
    IEnumerable<Switch> GetSwitches(long projectId, long driverId);
    void AddSwitches(long projectId, long driverId, IEnumerable<Switch> switches);
    void SetSwitches(long projectId, long driverId, IEnumerable<Switch> switches);
}
