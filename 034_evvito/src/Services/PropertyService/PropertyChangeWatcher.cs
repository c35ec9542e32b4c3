/*
 * Notifies handlers about property changes in two phases. Watch4Changes marks each registered
 * handler whose watched names include a property whose value actually changed.
 * RunTriggeredHandlers later executes the marked handlers in registration order, passing the full
 * property list and the shared logger.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using evvito.Models;
using System;
using System.Linq;

namespace evvito.Services.PropertyService;

/// <summary>
/// PropertyChangeWatcher. Watches for property changes and allows handlers to react on them
/// </summary>
public class PropertyChangeWatcher
{
    private ILogger _logger;
    private List<IPropertyChangeHandler> _propertyChangeHandlers = new List<IPropertyChangeHandler>();

    public PropertyChangeWatcher(ILogger logger)
    {
        _logger = logger;
    }

    public void RegisterChangeHandler(IPropertyChangeHandler handler)
    {
        _propertyChangeHandlers.Add(handler);
    }

    public void Watch4Changes(string propertyName, string oldValue, string newValue)
    {
        // This is an ordinal string comparison: two nulls count as unchanged, while null against
        // "" counts as a change.
        if (oldValue != newValue)
        {
            foreach (var handler in _propertyChangeHandlers)
            {
                if (handler.Properties2Watch.Contains(propertyName))
                    handler.IsTriggered = true;
            }
        }
    }

    public void RunTriggeredHandlers(IEnumerable<InternalProperty> properties)
    {
        foreach (var handler in _propertyChangeHandlers)
        {
            // The flag is not cleared here, so a handler stays marked for later runs unless
            // something else resets IsTriggered.
            if (handler.IsTriggered)
            {
                handler.Execute(properties, _logger);
            }
        }
    }
}
