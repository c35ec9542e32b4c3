namespace evvito.Services.ProductionFileService.Contracts;

/// <summary>
/// Maps a feature's properties to the XML values of its mapping type; found by reflection by
/// PropertiesAggregator.
/// </summary>
public interface IPropertyMapping
{
    string MappingType { get; }
    IEnumerable<UpdatableProperty> MappingFunc(MappingContext context);
}
