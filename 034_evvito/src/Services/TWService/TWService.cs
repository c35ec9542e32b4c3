/*
 * Fills in and recalculates the operating data of a tunable-white LED module, writing directly
 * into the caller's InternalProperty objects. Each public entry keys the properties by Info.Name,
 * derives the module id from led.id and led.ser, and loads that module's data from the LED module
 * store as a TWPropertyMap. Initialisation copies store values (type, currents, flux, coordinates)
 * into the properties. Updating instead runs TWCalculator and stores the calculated flux and
 * coordinates. Both finish in AssignTemperatures, which turns the cold and warm temperatures into
 * mirek values. InitAndUpdate runs both steps and protects the caller's input values in between.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using evvito.Models;
using evvito.Services.ValidationService.Contracts;
using evvito.Utils;

namespace evvito.Services.TWService;

public class TWService : ITWService
{
    private readonly ILogger _logger;
    private IDiagnosticMessageStore _diagnosticMessageStore;
    private readonly ILedModuleStoreClient _ledModuleStoreClient;
    public TWService(ILogger<TWService> logger, IDiagnosticMessageStore diagnosticMessageStore, ILedModuleStoreClient ledModuleStoreClient)
    {
        _diagnosticMessageStore = diagnosticMessageStore;
        _logger = logger;
        _ledModuleStoreClient = ledModuleStoreClient;
    }

    public void InitNewModule(IEnumerable<InternalProperty> properties)
    {
        try
        {
            // Every property needs a distinct Info.Name, or ToDictionary throws.
            var propertiesMap = properties.ToDictionary(p => p.Info.Name);
            long moduleId = ExtractModuleId(propertiesMap);

            _logger.LogInformation($"Init TW operation data from module Id={moduleId}");

            var moduleProperties = GetModuleProperties(moduleId);
            InitNewModule(moduleProperties, propertiesMap);
        }
        catch (LedModuleNotFoundException e)
        {
            // Only a missing module becomes a diagnostic, tagged with the id of the led.id
            // property; parse errors from ExtractModuleId still propagate.
            _diagnosticMessageStore.PostDiagnosticMessage(new LedModuleNotFound(e.Message, properties.SingleOrDefault(p => p.Info.Name == "led.id").Id));
        }
    }

    private static long ExtractModuleId(Dictionary<string, InternalProperty> propertiesMap)
    {
        long fixtureId = Int64.Parse(propertiesMap["led.id"].ProgrammingValue);
        long moduleSer = Int64.Parse(propertiesMap["led.ser"].ProgrammingValue);
        // led.id and led.ser must both exist and parse as Int64, otherwise KeyNotFoundException or
        // FormatException escapes.
        long moduleId = TWCalculator.CalcLedModuleId(fixtureId, moduleSer);
        return moduleId;
    }

    public void InitNewModule(TWPropertyMap moduleProperties, Dictionary<string, InternalProperty> propertiesMap)
    {
        double cx = 0, cy = 0, wx = 0, wy = 0;

        var moduleType = GetModuleType(moduleProperties.Type);
        propertiesMap["led.mo"].ProgrammingValue = moduleType;

        if (moduleProperties.IsBasicModule == false)
        {
            // Non-basic modules take these values from the store; the int casts truncate, so 350.9
            // becomes "350".
            propertiesMap["cur.0"].ProgrammingValue = ((int)moduleProperties["Nominalcurrent-Led0"]).ToString(CultureInfo.InvariantCulture);
            propertiesMap["cur.1"].ProgrammingValue = ((int)moduleProperties["Nominalcurrent-Led1"]).ToString(CultureInfo.InvariantCulture);
            propertiesMap["led.tc"].ProgrammingValue = ((int)moduleProperties["Tmod_Ch0"]).ToString(CultureInfo.InvariantCulture);
            propertiesMap["led.tw"].ProgrammingValue = ((int)moduleProperties["Tmod_Ch1"]).ToString(CultureInfo.InvariantCulture);
            propertiesMap["led.ta"].ProgrammingValue = ((int)moduleProperties["Ta"]).ToString(CultureInfo.InvariantCulture);
            propertiesMap["led.cf"].ProgrammingValue = ((int)moduleProperties["Flux-Led0"]).ToString(CultureInfo.InvariantCulture);
            propertiesMap["led.wf"].ProgrammingValue = ((int)moduleProperties["Flux-Led1"]).ToString(CultureInfo.InvariantCulture);

            cx = moduleProperties["X-Led0"];
            cy = moduleProperties["Y-Led0"];
            // Coordinates go into Value rather than ProgrammingValue, and Value is what
            // SaveTWInputProperties captures and RestoreSavedTWInputProperties puts back.
            propertiesMap["led.cx"].Value = cx.ToString(CultureInfo.InvariantCulture);
            propertiesMap["led.cy"].Value = cy.ToString(CultureInfo.InvariantCulture);

            wx = moduleProperties["X-Led1"];
            wy = moduleProperties["Y-Led1"];
            propertiesMap["led.wx"].Value = wx.ToString(CultureInfo.InvariantCulture);
            propertiesMap["led.wy"].Value = wy.ToString(CultureInfo.InvariantCulture);
        }

        // For a basic module cx..wy stay 0 and the physical temperatures are used; for other
        // modules the temperatures come back 0 and are computed from the coordinates.
        var (coldTemp, warmTemp) = GetBasicModuleTemp(moduleProperties);
        AssignTemperatures(propertiesMap, cx, cy, wx, wy, coldTemp, warmTemp);
    }

    private string GetModuleType(string type)
    {
        switch (type.ToLowerInvariant())
        {
            // Matching ignores case; the digit returned is what led.mo receives.
            case "b": return "0";
            case "a": return "1";
            case "p": return "2";
            // An unknown letter is logged and then treated like "p".
            default:
                _logger.LogError($"InitNewModule: invalid module type {type}");
                return "2";
        }
    }

    public void UpdateLedModuleOperatingData(IEnumerable<InternalProperty> properties)
    {
        var propertiesMap = properties.ToDictionary(p => p.Info.Name);
        long moduleId = ExtractModuleId(propertiesMap);

        // A non-positive id skips the update without contacting the store.
        if (moduleId <= 0)
            return;

        _logger.LogInformation($"Updating TW operation data for module Id={moduleId}");

        // Unlike InitNewModule, LedModuleNotFoundException is not caught here and reaches the
        // caller.
        var moduleProperties = GetModuleProperties(moduleId);
        UpdateLedModuleOperatingData(moduleProperties, propertiesMap);
    }

    public void UpdateLedModuleOperatingData(TWPropertyMap moduleProperties, Dictionary<string, InternalProperty> propertiesMap)
    {
        double cx = 0, cy = 0, wx = 0, wy = 0;

        if (moduleProperties.IsBasicModule == false)
        {
            var calculator = new TWCalculator();
            var driverOperatingValues = calculator.Calculate(propertiesMap, moduleProperties);

            // On a failed calculation nothing is written, not even the temperatures; only a
            // diagnostic is posted.
            if (calculator.DetectFailedTWCalculations(driverOperatingValues))
            {
                _diagnosticMessageStore.PostDiagnosticMessage(new FailedTWCalculation());
                return;
            }

            // Flux values are rounded to whole numbers and coordinates to four decimals, all
            // stored in Value.
            SetIntProperty(driverOperatingValues["M_fx_ch1_Calculated"], "led.cf", propertiesMap);
            SetIntProperty(driverOperatingValues["M_fx_ch2_Calculated"], "led.wf", propertiesMap);

            cx = driverOperatingValues["M_cx_ch1_Calculated"];
            cy = driverOperatingValues["M_cy_ch1_Calculated"];
            SetDoubleProperty(cx, "led.cx", propertiesMap);
            SetDoubleProperty(cy, "led.cy", propertiesMap);

            wx = driverOperatingValues["M_cx_ch2_Calculated"];
            wy = driverOperatingValues["M_cy_ch2_Calculated"];
            SetDoubleProperty(wx, "led.wx", propertiesMap);
            SetDoubleProperty(wy, "led.wy", propertiesMap);
        }

        // Runs for every module type, so a basic module only gets its mirek values refreshed.
        var (coldTemp, warmTemp) = GetBasicModuleTemp(moduleProperties);
        AssignTemperatures(propertiesMap, cx, cy, wx, wy, coldTemp, warmTemp);

    }

    public void InitAndUpdateLedModuleOperatingData(Dictionary<string, double> oldTWInputValues, IEnumerable<InternalProperty> properties)
    {
        var propertiesMap = properties.ToDictionary(p => p.Info.Name);
        long moduleId = ExtractModuleId(propertiesMap);
        if (moduleId > 0)
        {
            var moduleProperties = GetModuleProperties(moduleId);
            // The original sequence is passed on rather than propertiesMap; the callee builds its
            // own dictionary over the same property objects, so its edits reach properties.
            InitAndUpdateLedModuleOperatingData(moduleProperties, oldTWInputValues, properties);
        }
    }

    public void InitAndUpdateLedModuleOperatingData(TWPropertyMap moduleProperties, Dictionary<string, double> oldTWInputValues, 
                                                    IEnumerable<InternalProperty> properties)
    {
        var propertiesMap = properties.ToDictionary(p => p.Info.Name);
        // Captures the current Value of each input named in oldTWInputValues before InitNewModule
        // overwrites the coordinates.
        var twInputProperties = SaveTWInputProperties(oldTWInputValues, propertiesMap);
        
        InitNewModule(moduleProperties, propertiesMap);

        // Afterwards oldTWInputValues holds the values that init produced, while the properties
        // get their earlier values back, so the update below calculates from the caller's inputs.
        RestoreSavedTWInputProperties(twInputProperties, oldTWInputValues, propertiesMap);

        UpdateLedModuleOperatingData(moduleProperties, propertiesMap);
    }

    private TWPropertyMap GetModuleProperties(long moduleId)
    {
        try
        {
            var ledModule = _ledModuleStoreClient.Api.ModulesApi.GetModule(moduleId);
            var moduleProperties = new TWPropertyMap(ledModule.Properties, ledModule.Type);
            return moduleProperties;
        }
        catch (Exception)
        {
            var message = $"LED Module with Id = {moduleId} not found.";
            _logger.LogError(message);
            throw new LedModuleNotFoundException(message);
        }
    }

    private List<(string key, string value)> SaveTWInputProperties(Dictionary<string, double> oldTWInputValues, Dictionary<string, InternalProperty> propertiesMap)
    {
        // Keys with no matching property are skipped, so the list can be shorter than the
        // dictionary.
        var savedProperties = new List<(string key, string value)>(oldTWInputValues.Count);
        foreach (var key in oldTWInputValues.Keys)
        {
            if (propertiesMap.TryGetValue(key, out var property))
            {
                savedProperties.Add((key, property.Value));
            }
        }
        return savedProperties;
    }

    private void RestoreSavedTWInputProperties(List<(string key, string value)> savedTWInputValues, Dictionary<string, double> oldTWInputValues,
                                        Dictionary<string, InternalProperty> propertiesMap)
    {
        foreach (var inputProperty in savedTWInputValues)
        {
            if (propertiesMap.TryGetValue(inputProperty.key, out var property))
            {
                // Throws if the Value written during init is null or not an invariant-culture
                // number.
                oldTWInputValues[inputProperty.key] = double.Parse(property.Value, CultureInfo.InvariantCulture);

                property.Value = inputProperty.value;
            }
        }
    }

    public static (int, int) GetBasicModuleTemp(TWPropertyMap moduleProperties)
    {
        int coldTemp = 0, warmTemp = 0;

        // Non-basic modules get (0, 0), which makes AssignTemperatures derive both temperatures
        // from coordinates.
        if (moduleProperties.IsBasicModule)
        {
            // The int casts truncate, so 6500.9 becomes 6500.
            coldTemp = (int)moduleProperties["PhysicalCoolest"];
            warmTemp = (int)moduleProperties["PhysicalWarmest"];
        }
        return (coldTemp, warmTemp);
    }

    private static void AssignTemperatures(Dictionary<string, InternalProperty> propertiesMap, 
                                           double cx, double cy, double wx, double wy, long cold, long warm)
    {
        long coldTemp, warmTemp;
        // Both physical temperatures must be positive; if either is 0, both cold and warm are
        // computed from coordinates instead.
        if (cold > 0 && warm > 0)
        {
            coldTemp = cold;
            warmTemp = warm;
        } 
        else
        {
            coldTemp = CalcTempFromCoords(cx, cy);
            warmTemp = CalcTempFromCoords(wx, wy);
        }

        // Calculate Mirek from Kelvin and adjust to its predefined steps.
        var coldMirek = MirekConverter.AdjustKelvin2Mirek(coldTemp).ToString(CultureInfo.InvariantCulture);
        var warmMirek = MirekConverter.AdjustKelvin2Mirek(warmTemp).ToString(CultureInfo.InvariantCulture);

        // The same mirek pair is written both to led.ct/led.wt and to the d8 pair below.
        propertiesMap["led.ct"].ProgrammingValue = coldMirek;
        propertiesMap["led.wt"].ProgrammingValue = warmMirek;

        // DAL 8, PCC, PTC
        propertiesMap["d8.pcc"].ProgrammingValue = coldMirek;
        propertiesMap["d8.pwc"].ProgrammingValue = warmMirek;
    }

    public static int CalcTempFromCoords(double x, double y)
    {
        // The result is a cubic in n = (x − 0.332) / (0.1858 − y), truncated to int; x = 0.332
        // gives n = 0 and so 5520.
        var denominator = (0.1858 - y);

        // Prevent dividing by zero
        if (denominator == 0)
        {
            // Only y of exactly 0.1858 hits this; the tiny denominator then gives a very large n
            // instead of a division by zero.
            denominator = 0.0000001;
        }

        return (int)((449d * Math.Pow((x - 0.332) / denominator, 3)) +
            (3525d * Math.Pow((x - 0.332) / denominator, 2)) +
            (6823.3 * ((x - 0.332) / denominator)) +
            5520.33);
    }

    private void SetIntProperty(double value, string name, Dictionary<string, InternalProperty> driverPropertiesMap)
    {
        // Math.Round uses banker's rounding here: 2.5 gives "2" and 3.5 gives "4".
        var valueStr = Math.Round(value).ToString(CultureInfo.InvariantCulture);
        driverPropertiesMap[name].Value = valueStr;
    }

    private void SetDoubleProperty(double value, string name, Dictionary<string, InternalProperty> driverPropertiesMap)
    {
        // For example, 0.312351 is stored as "0.3124".
        var valueStr = Math.Round(value, 4).ToString(CultureInfo.InvariantCulture);
        driverPropertiesMap[name].Value = valueStr;
    }
}
