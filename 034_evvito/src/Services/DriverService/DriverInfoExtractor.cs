using evvito.Models;
using evvito.Services.DriverService.Contracts;

namespace evvito.Services.DriverService;

/// <summary>
/// Not written yet (issue 9 covers project management only): loading a driver fails, so adding
/// a driver answers with an error.
/// </summary>
public class DriverInfoExtractor : IDriverInfoExtractor
{
    public void Load(string xml) => throw new NotImplementedException();
    public DdInfo MetaData { get; private set; }
    public IEnumerable<Feature> Features { get; private set; }
    public IEnumerable<InternalProperty> Properties { get; private set; }
    public IEnumerable<OperatingMode> OperatingModes { get; private set; }
    public IEnumerable<Switch> Switches { get; private set; }
    public IEnumerable<Constant> Constants { get; private set; }
    public IEnumerable<Permission> Permissions { get; private set; }

    public static OperatingMode ParseOperatingMode(System.Xml.Linq.XElement opModeXml, long displayIndex) => throw new NotImplementedException();
}
