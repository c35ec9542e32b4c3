/*
 * Wraps a module's name/value property list for numeric lookups and parses each value with the
 * invariant culture on every read. It also keeps the module type letter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LedModuleStoreRestClient.Models;

namespace evvito.Services.TWService;

public class TWPropertyMap
{
    private Dictionary<string, string> _propertyMap;
    public string Type { get; set; }

    public bool IsBasicModule
    {
        // Type "b" or "B" marks a basic module; a null Type throws here.
        get { return Type.Equals("B", StringComparison.OrdinalIgnoreCase); }
    }

    public TWPropertyMap(IEnumerable<ModuleProperty> twModuleProperties, string type)
    {
        Type = type;
        // Duplicate property names make ToDictionary throw.
        _propertyMap = twModuleProperties.ToDictionary(p => p.Info.Name, p => p.Value);
    }

    public double this[string key]
    {
        // An unknown key throws KeyNotFoundException and a non-numeric value throws
        // FormatException; "6500.5" reads as 6500.5 whatever the thread culture.
        get { return double.Parse(_propertyMap[key], CultureInfo.InvariantCulture); }
    }
}
