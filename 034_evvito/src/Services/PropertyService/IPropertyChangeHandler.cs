using Microsoft.Extensions.Logging;
using evvito.Models;

namespace evvito.Services.PropertyService;

/// <summary>
/// A reaction to changes of the watched properties, run by <see cref="PropertyChangeWatcher"/>.
/// </summary>
public interface IPropertyChangeHandler
{
    IEnumerable<string> Properties2Watch { get; }
    bool IsTriggered { get; set; }
    void Execute(IEnumerable<InternalProperty> properties, ILogger logger);
}
