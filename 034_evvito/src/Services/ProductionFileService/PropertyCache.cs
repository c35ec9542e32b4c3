using evvito.Models;
using evvito.Services.PropertyService.Contracts;

namespace evvito.Services.ProductionFileService;

/// <summary>
/// The detached properties of each driver, read once per production file run.
/// </summary>
public class PropertyCache
{
    private readonly IPropertyService _propertyService;
    private readonly Dictionary<(long, long), List<InternalProperty>> _properties = new();

    public PropertyCache(IPropertyService propertyService)
    {
        _propertyService = propertyService;
    }

    /// <summary>Set when the production file is to hold the decrypted keys.</summary>
    public bool DecryptKeys { get; set; }

    public void Clear()
    {
        _properties.Clear();
        DecryptKeys = false;
    }

    public List<InternalProperty> GetProperties(long projectId, long driverId)
    {
        if (!_properties.TryGetValue((projectId, driverId), out var properties))
        {
            properties = _propertyService.GetPropertiesDetached(projectId, driverId).ToList();
            _properties[(projectId, driverId)] = properties;
        }
        return properties;
    }
}
