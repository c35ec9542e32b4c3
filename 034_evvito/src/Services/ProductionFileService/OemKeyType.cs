namespace evvito.Services.ProductionFileService;

/// <summary>
/// The kind of OEM key a driver's key feature uses.
/// </summary>
public enum OemKeyType
{
    none,
    type1,
    type2,
}
