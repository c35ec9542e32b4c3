/*
 * Load takes the driver XML as a string; the get-only members give its metadata as one DdInfo and
 * each other kind of item as a sequence.
 */
using evvito.Models;

namespace evvito.Services.DriverService.Contracts;

/// <summary>Reads a driver's feature XML into the project's models.</summary>
public interface IDriverInfoExtractor
{
    void Load(string xml);
    DdInfo MetaData { get; }
    IEnumerable<Feature> Features { get; }
    IEnumerable<InternalProperty> Properties { get; }
    IEnumerable<OperatingMode> OperatingModes { get; }
    IEnumerable<Switch> Switches { get; }
    IEnumerable<Constant> Constants { get; }
    IEnumerable<Permission> Permissions { get; }
}
