/*
 * Fills the TWA-0 tunable-white block of the production file from led.* properties and from data
 * of the selected LED module. The enable flag and the module ID pair are always yielded. The
 * calculated coefficients, thermal values, string counts, voltages and colour coordinates follow
 * only for a positive ID with a mode other than "0". Module data comes from context.GetModuleFunc
 * and is wrapped in a TWPropertyMap, then passed with the property map to TWCalculator, whose
 * result dictionary supplies coefficients by key. As an iterator, the method does each step only
 * when enumerated, so a failure ends the sequence after the entries already produced.
 */
using System;
using System.Collections.Generic;
using LedModuleStoreRestClient.Models;
using evvito.Models;
using evvito.Services.ProductionFileService.Contracts;
using evvito.Services.TWService;

namespace evvito.Services.ProductionFileService.PropertyMappings;

/// <summary>
/// Mapping Type 29
/// </summary>
public class MappingType29 : IPropertyMapping
{
    public string MappingType => "29";

    public IEnumerable<UpdatableProperty> MappingFunc(MappingContext context)
    {
        // Any led.mo Value other than "0" enables the block with the fixed mode "6".
        var activateTW = context.PropertyMap["led.mo"];
        string mode = activateTW.Value == "0"
            ? "0"
            : "6";
            
        // This entry is yielded before the module ID is computed, so a caller sees the enable
        // entry even if parsing the ID then throws.
        yield return new UpdatableProperty()
        {
            XmlName = "TWA-0:Enable",
            Value = mode,
        };

        // Combines led.id and led.ser through TWCalculator; both must parse as long.
        long ledModuleId = CalcLedModuleId(
                context.PropertyMap["led.id"],
                context.PropertyMap["led.ser"]);

        // Above 65535, LEDModuleID is capped at 65535 and the full ID goes to LEDModuleIDExt. For
        // example, 70000 gives 65535 and 70000, while 1234 gives 1234 and 0.
        if(ledModuleId > 65535)
        {
            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:LEDModuleID",
                Value = "65535",
            };

            // Here LEDModuleIDExt holds the whole ID, not the part above 65535.
            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:LEDModuleIDExt",
                Value = ledModuleId.ToString(),
            };
        }
        else
        {
            // Otherwise the ID goes straight into LEDModuleID and LEDModuleIDExt is "0", so both
            // names are written on every path.
            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:LEDModuleID",
                Value = ledModuleId.ToString(),
            };

            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:LEDModuleIDExt",
                Value = "0",
            };
        }

        // A zero or negative ID, or mode "0", stops here, so module data is never loaded and
        // TWCalculator never runs.
        if (ledModuleId > 0 && mode != "0")
        {
            // Reached only for mode "6" with a positive ID.
            var moduleProperties =
                LoadModuleProperties(context,
                    ledModuleId);

            // Throws ArgumentException when the calculator reports failed values, after the enable
            // and ID entries have already been yielded.
            var results = CalcTWValues(context.PropertyMap, moduleProperties);

            // Flux-versus-current coefficients K0 to K2 come first for Led0, then for Led1. Every
            // value is formatted with the invariant culture, so a decimal point is written
            // whatever the machine's locale. A missing result key throws KeyNotFoundException.
            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:Flux-vs-current-K0-Led0",
                Value = results["fluxvscurrentK0Led0"]
                    .ToString(System.Globalization.CultureInfo.InvariantCulture),
            };

            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:Flux_vs_current_K1_Led0",
                Value = results["fluxvscurrentK1Led0"]
                    .ToString(System.Globalization.CultureInfo.InvariantCulture),
            };

            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:Flux_vs_current_K2_Led0",
                Value = results["fluxvscurrentK2Led0"]
                    .ToString(System.Globalization.CultureInfo.InvariantCulture),
            };

            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:Flux_vs_current_K0_Led1",
                Value = results["fluxvscurrentK0Led1"]
                    .ToString(System.Globalization.CultureInfo.InvariantCulture),
            };

            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:Flux_vs_current_K1_Led1",
                Value = results["fluxvscurrentK1Led1"]
                    .ToString(System.Globalization.CultureInfo.InvariantCulture),
            };

            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:Flux_vs_current_K2_Led1",
                Value = results["fluxvscurrentK2Led1"]
                    .ToString(System.Globalization.CultureInfo.InvariantCulture),
            };

            // Flux-versus-temperature coefficients follow the same K0–K2, Led0-then-Led1 order.
            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:Flux_vs_temp_K0_Led0",
                Value = results["fluxvstempK0Led0"]
                    .ToString(System.Globalization.CultureInfo.InvariantCulture),
            };

            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:Flux_vs_temp_K1_Led0",
                Value = results["fluxvstempK1Led0"]
                    .ToString(System.Globalization.CultureInfo.InvariantCulture),
            };

            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:Flux_vs_temp_K2_Led0",
                Value = results["fluxvstempK2Led0"]
                    .ToString(System.Globalization.CultureInfo.InvariantCulture),
            };

            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:Flux_vs_temp_K0_Led1",
                Value = results["fluxvstempK0Led1"]
                    .ToString(System.Globalization.CultureInfo.InvariantCulture),
            };

            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:Flux_vs_temp_K1_Led1",
                Value = results["fluxvstempK1Led1"]
                    .ToString(System.Globalization.CultureInfo.InvariantCulture),
            };

            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:Flux_vs_temp_K2_Led1",
                Value = results["fluxvstempK2Led1"]
                    .ToString(System.Globalization.CultureInfo.InvariantCulture),
            };

            // X and Y coefficients versus temperature for Led0, K0 to K2 each.
            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:X_vs_temp_K0_Led0",
                Value = results["xvstempK0Led0"]
                    .ToString(System.Globalization.CultureInfo.InvariantCulture),
            };

            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:X_vs_temp_K1_Led0",
                Value = results["xvstempK1Led0"]
                    .ToString(System.Globalization.CultureInfo.InvariantCulture),
            };

            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:X_vs_temp_K2_Led0",
                Value = results["xvstempK2Led0"]
                    .ToString(System.Globalization.CultureInfo.InvariantCulture),
            };

            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:Y_vs_temp_K0_Led0",
                Value = results["yvstempK0Led0"]
                    .ToString(System.Globalization.CultureInfo.InvariantCulture),
            };

            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:Y_vs_temp_K1_Led0",
                Value = results["yvstempK1Led0"]
                    .ToString(System.Globalization.CultureInfo.InvariantCulture),
            };

            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:Y_vs_temp_K2_Led0",
                Value = results["yvstempK2Led0"]
                    .ToString(System.Globalization.CultureInfo.InvariantCulture),
            };

            // The Led1 X and Y coefficients versus temperature use the same K0–K2 order.
            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:X_vs_temp_K0_Led1",
                Value = results["xvstempK0Led1"]
                    .ToString(System.Globalization.CultureInfo.InvariantCulture),
            };

            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:X_vs_temp_K1_Led1",
                Value = results["xvstempK1Led1"]
                    .ToString(System.Globalization.CultureInfo.InvariantCulture),
            };

            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:X_vs_temp_K2_Led1",
                Value = results["xvstempK2Led1"]
                    .ToString(System.Globalization.CultureInfo.InvariantCulture),
            };

            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:Y_vs_temp_K0_Led1",
                Value = results["yvstempK0Led1"]
                    .ToString(System.Globalization.CultureInfo.InvariantCulture),
            };

            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:Y_vs_temp_K1_Led1",
                Value = results["yvstempK1Led1"]
                    .ToString(System.Globalization.CultureInfo.InvariantCulture),
            };

            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:Y_vs_temp_K2_Led1",
                Value = results["yvstempK2Led1"]
                    .ToString(System.Globalization.CultureInfo.InvariantCulture),
            };

            // X and Y coefficients versus current, Led0 before Led1, complete the
            // calculator-derived curve values.
            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:X_vs_current_K0_Led0",
                Value = results["xvscurrentK0Led0"]
                    .ToString(System.Globalization.CultureInfo.InvariantCulture),
            };

            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:X_vs_current_K1_Led0",
                Value = results["xvscurrentK1Led0"]
                    .ToString(System.Globalization.CultureInfo.InvariantCulture),
            };

            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:X_vs_current_K2_Led0",
                Value = results["xvscurrentK2Led0"]
                    .ToString(System.Globalization.CultureInfo.InvariantCulture),
            };

            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:Y_vs_current_K0_Led0",
                Value = results["yvscurrentK0Led0"]
                    .ToString(System.Globalization.CultureInfo.InvariantCulture),
            };

            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:Y_vs_current_K1_Led0",
                Value = results["yvscurrentK1Led0"]
                    .ToString(System.Globalization.CultureInfo.InvariantCulture),
            };

            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:Y_vs_current_K2_Led0",
                Value = results["yvscurrentK2Led0"]
                    .ToString(System.Globalization.CultureInfo.InvariantCulture),
            };

            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:X_vs_current_K0_Led1",
                Value = results["xvscurrentK0Led1"]
                    .ToString(System.Globalization.CultureInfo.InvariantCulture),
            };

            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:X_vs_current_K1_Led1",
                Value = results["xvscurrentK1Led1"]
                    .ToString(System.Globalization.CultureInfo.InvariantCulture),
            };

            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:X_vs_current_K2_Led1",
                Value = results["xvscurrentK2Led1"]
                    .ToString(System.Globalization.CultureInfo.InvariantCulture),
            };

            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:Y_vs_current_K0_Led1",
                Value = results["yvscurrentK0Led1"]
                    .ToString(System.Globalization.CultureInfo.InvariantCulture),
            };

            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:Y_vs_current_K1_Led1",
                Value = results["yvscurrentK1Led1"]
                    .ToString(System.Globalization.CultureInfo.InvariantCulture),
            };

            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:Y_vs_current_K2_Led1",
                Value = results["yvscurrentK2Led1"]
                    .ToString(System.Globalization.CultureInfo.InvariantCulture),
            };

            // Thermal resistances are taken straight from the calculator result under rth_as and
            // rth_js.
            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:Rth_as",
                Value = results["rth_as"]
                    .ToString(System.Globalization.CultureInfo.InvariantCulture),
            };

            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:Rth_js",
                Value = results["rth_js"]
                    .ToString(System.Globalization.CultureInfo.InvariantCulture),
            };

            // Parallel string counts per channel come from the module data, not the calculator.
            // Math.Round rounds halves to even, so 2.5 would be written as 2.
            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:LED0 Strings",
                Value = Math.Round(moduleProperties["ParallelLEDstringsperLED-Channel-CH1"]).ToString(System.Globalization.CultureInfo.InvariantCulture),
            };

            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:LED1 Strings",
                Value = Math.Round(moduleProperties["ParallelLEDstringsperLED-Channel-CH2"]).ToString(System.Globalization.CultureInfo.InvariantCulture),
            };

            // Rated channel voltages come from the module data, rounded to two decimals.
            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:Voltage1",
                Value = Math.Round(moduleProperties["RatedVoltageLEDCH1"], 2).ToString(System.Globalization.CultureInfo.InvariantCulture),
            };

            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:Voltage2",
                Value = Math.Round(moduleProperties["RatedVoltageLEDCH2"], 2).ToString(System.Globalization.CultureInfo.InvariantCulture),
            };

            // Colour coordinates copy the properties' Value text unchanged, with no parsing or
            // rounding; cx/cy feed Led0 and wx/wy feed Led1.
            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:X-Led0",
                Value = context.PropertyMap["led.cx"].Value,
            };

            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:Y-Led0",
                Value = context.PropertyMap["led.cy"].Value,
            };

            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:X-Led1",
                Value = context.PropertyMap["led.wx"].Value,
            };

            yield return new UpdatableProperty()
            {
                XmlName = "TWA-0:Y-Led1",
                Value = context.PropertyMap["led.wy"].Value,
            };
        }
    }

    /// <summary>
    /// Parsing happens here, so a non-numeric or out-of-range ID or serial throws before any module
    /// lookup.
    /// </summary>
    private long CalcLedModuleId(
        InternalProperty ledId,
        InternalProperty ledSerial)
    {
        long parsedLedId = long.Parse(ledId.ProgrammingValue);
        long parsedSerialNumber = long.Parse(ledSerial.ProgrammingValue);

        return TWCalculator.CalcLedModuleId(parsedLedId, parsedSerialNumber);
    }

    /// <summary>
    /// Fetches module info by ID through the delegate supplied in the context. Its properties and
    /// type are wrapped in a TWPropertyMap for keyed access, such as the channel voltages and
    /// string counts above.
    /// </summary>
    private TWPropertyMap LoadModuleProperties(
        MappingContext context,
        long moduleId)
    {
        var moduleInfo = context.GetModuleFunc(moduleId);

        var moduleProperties = new TWPropertyMap(moduleInfo.Properties, moduleInfo.Type);

        return moduleProperties;
    }

    /// <summary>
    /// Runs the tunable-white calculation over both the property map and the module data, then
    /// checks the result as a whole. A reported failure aborts the mapping before any coefficient
    /// is yielded.
    /// </summary>
    private Dictionary<string, double> CalcTWValues(
        Dictionary<string, InternalProperty> propertiesMap,
        TWPropertyMap moduleProperties
    )
    {
        var calculator = new TWCalculator();
        var result = calculator.Calculate(
            propertiesMap,
            moduleProperties,
            true);

        // The finished dictionary is checked by a second call on the same calculator; true leads
        // to the ArgumentException below.
        bool error = calculator.DetectFailedTWCalculations(result);
        if (error)
        {
            throw new ArgumentException("Tunable White calculation failed");
        }

        return result;
    }
}
