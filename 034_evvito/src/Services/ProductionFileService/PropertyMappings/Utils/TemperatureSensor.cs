/*
 * Holds the fixed catalogue of thermistor types, each with the curve constants that
 * MappingType18's Temp2Resistance plugs into its beta formula. GetSensor finds a type by its Value
 * code, "0" to "4", and returns null for any other code. SingleOrDefault would throw if two
 * entries shared a code.
 */
using System.Linq;

namespace evvito.Services.ProductionFileService.PropertyMappings.Utils;

public class TemperatureSensor
{
    public static TemperatureSensor[] AvailableSensors =
        {
            new TemperatureSensor(
                "NCP18XH103J",
                "0",
                10_000,
                3455,
                25,
                0
            ),
             new TemperatureSensor(
                "NCP18XW153J",
                "1",
                15_000,
                3998,
                25,
                0
            ),
            new TemperatureSensor(
                "NCP15XW153E+390",
                "2",
                15_000,
                3998,
                25,
                390
            ),
            new TemperatureSensor(
                "EPCOS B57423V2473H",
                "3",
                47_000,
                4000,
                25,
                0
            ),
            new TemperatureSensor(
                "NCP15XW153E03RC+2000",
                "4",
                15_000,
                3998,
                25,
                2000
            ),
        };

    public static TemperatureSensor GetSensor(string value)
    {
        return AvailableSensors
            .SingleOrDefault(s => s.Value == value);
    }
    public string Name { get; }
    public string Value { get; }
    /// <summary>
    /// R0 is the curve's resistance at T0 (°C), B the beta constant, and Rs an offset added after
    /// the exponential, for example 390 for the "+390" entry.
    /// </summary>
    public int R0 { get; }
    public int B { get; }
    public int T0 { get; }
    public int Rs { get; }
        
        
    /// <summary>
    /// The constructor is private, so the five table entries are the only instances.
    /// </summary>
    private TemperatureSensor(string name, string value, int r0, int b, int t0, int rs)
    {
        Name = name;
        Value = value;
        R0 = r0;
        B = b;
        T0 = t0;
        Rs = rs;
    }

    public override string ToString()
    {
        return $"{Name}";
    }
}
