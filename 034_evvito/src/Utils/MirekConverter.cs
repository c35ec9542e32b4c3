using System;

namespace evvito.Utils;

/// <summary>
/// Colour temperature conversion between Kelvin and Mirek (micro reciprocal degrees, 10^6 / K).
/// Compiled into evvito and LedModuleStoreApi, whose callers both use it.
/// </summary>
public static class MirekConverter
{
    /// <summary>Kelvin to Mirek, rounded to the nearest whole Mirek.</summary>
    public static long Kelvin2Mirek(long kelvin)
    {
        return (long)Math.Round(1_000_000.0 / kelvin, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Kelvin to Mirek on the whole-Mirek steps a driver can be programmed with, clamped to the
    /// DALI colour temperature range 1..65534.
    /// </summary>
    public static long AdjustKelvin2Mirek(long kelvin)
    {
        return Math.Clamp(Kelvin2Mirek(kelvin), 1, 65534);
    }
}
