using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using evvito.Models;
using evvito.Services.ProductionFileService.Contracts;
using evvito.Services.ProductionFileService.PropertyMappings;
using evvito.Services.ProductionFileService.PropertyMappings.Utils;
using evvito.Services.PropertyService.Contracts;
using evvito.Services.ProductionFileService;

namespace evvito.Services.ProductionFileService.Contracts;

/// <summary>The public surface of <see cref="PropertiesAggregator"/> that its callers use.</summary>
public interface IPropertiesAggregator
{
    /// <summary>
    /// Declares one step that turns features and internal properties, under a MappingContext, into
    /// the UpdatableProperty sequence accepted by SetPartialProgramming and
    /// UpdateEcgDescriptionPropertiesOnXml.
    /// </summary>
    IEnumerable<UpdatableProperty> Aggregate( IEnumerable<Feature> features, IEnumerable<InternalProperty> properties, MappingContext context);
}
