using System.Collections.Generic;
using System.Linq;
using evvito.Models;
using evvito.Services.PropertyService.Contracts;
using evvito.Services.PropertyService;

namespace evvito.Services.PropertyService.Contracts;

/// <summary>The public surface of <see cref="GeneratedPropertyService"/> that its callers use.</summary>
public interface IGeneratedPropertyService
{
    void ModifyPropertyList(List<InternalProperty> properties, DriverContext context);
    List<InternalProperty> GetAutoGenerationLumInfoProperties();
}
