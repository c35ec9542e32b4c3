/*
 * Converts the temperature module's thresholds into thermistor resistances for the production
 * file. When tp.mo is "1", the sensor picked by tp.se supplies the curve for Temp2Resistance. That
 * method turns the start, end and shut-off temperatures, plus a fixed table of temperatures, into
 * resistances written under each property's MappedElement. Separately, a disabled tp.en (enabled
 * by default) writes "0" to tp.mo's element, so both parts can appear in one result.
 */
using System;
using System.Collections.Generic;
using evvito.Models;
using evvito.Services.ProductionFileService.Contracts;
using evvito.Services.ProductionFileService.PropertyMappings.Utils;

namespace evvito.Services.ProductionFileService.PropertyMappings;

/// <summary>
/// Mapping Type 18
/// </summary>
public class MappingType18 : IPropertyMapping
{
    public string MappingType => "18";

    public IEnumerable<UpdatableProperty> MappingFunc(MappingContext context)
    {
        bool tempModuleSelected = context.PropertyMap["tp.mo"].ProgrammingValue == "1";
        if (tempModuleSelected)
        {
            var temperatureSensorId = context.PropertyMap["tp.se"];

            // GetSensor returns null for an unknown code, which makes the first Temp2Resistance
            // call throw.
            var sensor = TemperatureSensor.GetSensor(temperatureSensorId.ProgrammingValue);

            var value = context.PropertyMap["tp.st"].ProgrammingValue;
            yield return new UpdatableProperty()
            {
                XmlName = GetDefaultMapping(context.PropertyMap["tp.sr"]),
                Value = Temp2Resistance(value, sensor),
            };

            value = context.PropertyMap["tp.et"].ProgrammingValue;
            yield return new UpdatableProperty()
            {
                XmlName = GetDefaultMapping(context.PropertyMap["tp.er"]),
                Value = Temp2Resistance(value, sensor),
            };

            value = context.PropertyMap["tp.ot"].ProgrammingValue;
            var shutOffResistanceValue = CalcShutOffResistance(
                context.PropertyMap["tp.ot"],
                context.PropertyMap["tp.or"],
                sensor);
            yield return new UpdatableProperty()
            {
                XmlName = GetDefaultMapping(context.PropertyMap["tp.or"]),
                Value = shutOffResistanceValue,
            };

            // These fixed table entries cover 25, 40, 55, 70, 85 and 100 °C; the tp.10 element
            // receives the 100 °C value.
            yield return new UpdatableProperty()
            {
                XmlName = GetDefaultMapping(context.PropertyMap["tp.25"]),
                Value = Temp2Resistance("25", sensor),
            };

            yield return new UpdatableProperty()
            {
                XmlName = GetDefaultMapping(context.PropertyMap["tp.40"]),
                Value = Temp2Resistance("40", sensor),
            };

            yield return new UpdatableProperty()
            {
                XmlName = GetDefaultMapping(context.PropertyMap["tp.55"]),
                Value = Temp2Resistance("55", sensor),
            };

            yield return new UpdatableProperty()
            {
                XmlName = GetDefaultMapping(context.PropertyMap["tp.70"]),
                Value = Temp2Resistance("70", sensor),
            };

            yield return new UpdatableProperty()
            {
                XmlName = GetDefaultMapping(context.PropertyMap["tp.85"]),
                Value = Temp2Resistance("85", sensor),
            };

            yield return new UpdatableProperty()
            {
                XmlName = GetDefaultMapping(context.PropertyMap["tp.10"]),
                Value = Temp2Resistance("100", sensor),
            };

        }

        // This check runs after the selected block, so a module that is selected but disabled
        // yields its resistances and then the tp.mo reset.
        bool tempModuleEnabled = context.PropertyIsTrueOrDefault("tp.en", true);
        if (!tempModuleEnabled)
        {
            yield return new UpdatableProperty()
            {
                XmlName = GetDefaultMapping(context.PropertyMap["tp.mo"]),
                Value = "0",
            };
        }
    }

    /// <summary>
    /// An off value on the temperature property maps to the off value of the resistance property's
    /// scale instead of a computed resistance.
    /// </summary>
    private string CalcShutOffResistance(InternalProperty tempOff, InternalProperty resOff, TemperatureSensor sensor)
    {
        if (tempOff.ScaleValue.IsOffValue(tempOff.ProgrammingValue))
        {
            return resOff.ScaleValue.Off.ToString();
        }
        else
        {
            return Temp2Resistance(tempOff.ProgrammingValue, sensor);
        }
    }

    /// <summary>
    /// Uses the beta thermistor curve with °C shifted to kelvin: R = R0·exp(B·(1/T − 1/T0)) + Rs,
    /// rounded and cast to int. At T = T0 the exponent is 0, so sensor "0" at 25 gives 10000 and
    /// sensor "2" gives 15000 + 390 = 15390. int.Parse rejects fractional temperatures.
    /// </summary>
    private string Temp2Resistance(string gradCelsius, TemperatureSensor sensor)
    {
        var temp = int.Parse(gradCelsius);
        int rTherm = (int)(
            Math.Round(sensor.R0
                * Math.Exp(sensor.B * ((1.0 / ((double)temp + 273.15))  - 1.0 / ((double)sensor.T0 + 273.15))) + sensor.Rs)
        );
        return rTherm.ToString();
    }

    private string GetDefaultMapping(InternalProperty property)
    {
        return property.MappedElement;
    }
}
