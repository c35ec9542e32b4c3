/*
 * Declares operations on internal properties that initialise a new module and update LED module
 * operating data; the combined call also takes earlier input values keyed by string.
 */
using evvito.Models;

namespace evvito.Services.TWService;

public interface ITWService
{
    void InitNewModule(IEnumerable<InternalProperty> properties);
    void UpdateLedModuleOperatingData(IEnumerable<InternalProperty> properties);
    void InitAndUpdateLedModuleOperatingData(
        Dictionary<string, double> oldTWInputValues,
        IEnumerable<InternalProperty> properties
    );
}
