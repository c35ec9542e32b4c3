

namespace evvito.Services.MidnightShiftService;

/// <summary>The public surface of <see cref="MidnightShiftService"/> that its callers use.</summary>
public interface IMidnightShiftService
{
    int CalculateMidnightShift(double timeZoneOffset, double latitude, double longitude);
}
