namespace evvito.Services.LumInfoService.Contracts;

/// <summary>
/// The luminaire info layout a driver offers; "none" when it has none.
/// </summary>
public enum LumInfoType
{
    none,
    type0,
    type1,
    type2,
    type3,
    type4,
    type5,
}
