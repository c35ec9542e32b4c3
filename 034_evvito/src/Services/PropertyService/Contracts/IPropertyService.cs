using System.Collections.Generic;
using System.Linq;
using evvito.Database.Contracts;
using evvito.Services.PropertyService.Contracts;
using evvito.Services.ValidationService.Contracts;
using evvito.Services.DriverService;
using evvito.Services.ProjectService;
using evvito.Models;
using evvito.Utils;
using evvito.Services.TWService;
using Microsoft.Extensions.Logging;
using System.Diagnostics.CodeAnalysis;
using System;
using evvito.Services.PropertyService;

namespace evvito.Services.PropertyService.Contracts;

/// <summary>The public surface of <see cref="PropertyService"/> that its callers use.</summary>
public interface IPropertyService
{
    void AddDriverProperties(long projectId, long driverId, IEnumerable<InternalProperty> properties);
    IEnumerable<InternalProperty> GetProperties(long projectId, long driverId);
    IEnumerable<InternalProperty> GetPropertiesDetached(long projectId, long driverId);
    void SetProperties(long projectId, long driverId, IEnumerable<Property> properties);
    /// <summary>
    /// The overloads differ only in element type, so a bare null argument does not compile as
    /// ambiguous and has to be cast.
    /// </summary>
    void SetProperties(long projectId, long driverId, IEnumerable<NamedProperty> properties);
    void SetProperty(InternalProperty property, string userValue);
    InternalProperty SearchProperty(long projectId, long driverId, string propertyName);
}
