/*
 * Adds properties that exist only to configure features, changing the caller's list in place.
 * ModifyPropertyList first appends generated properties according to which features are present in
 * the context, then runs the update step. An "inf" feature brings two hidden 0/1 scale toggles. An
 * "led" feature brings a serial module count, but only when an "led.id" property already exists.
 * Each addition is guarded by a lookup by name, so calling it again on the same list adds nothing
 * new.
 */
using System.Collections.Generic;
using System.Linq;
using evvito.Models;
using evvito.Services.PropertyService.Contracts;

namespace evvito.Services.PropertyService;

/// <summary>
/// GeneratedPropertyService. An Service to add Properties,
/// which only exist to configure Features.
/// </summary>
public class GeneratedPropertyService : IGeneratedPropertyService
{
    public void ModifyPropertyList(List<InternalProperty> properties, DriverContext context)
    {
        AddNewProperties(properties, context);

        UpdateExistingProperties(properties, context);
    }

    private void AddNewProperties(List<InternalProperty> properties, DriverContext context)
    {
        // Add Auto generation properties for LumInfo's
        if (context.Features.SingleOrDefault(f => f.Name == "inf") != null)
        {
            // Only inf.generateluminaireid is checked, yet both inf toggles are added together.
            // SingleOrDefault here, and in the feature checks, throws if more than one entry has
            // the name.
            var autoGenerationPresent = properties.SingleOrDefault(p => p.Info.Name == "inf.generateluminaireid");
            if (autoGenerationPresent == null)
            {
                var autoGenerationProperties = GetAutoGenerationLumInfoProperties();
                properties.AddRange(autoGenerationProperties);
            }
        }

        // Add number of Serialmodules for LCM3/4 if the property is present
        if (context.Features.SingleOrDefault(f => f.Name == "led") != null)
        {
            var ledIdPresent = properties.SingleOrDefault(p => p.Info.Name == "led.id");
            // Without an existing led.id property no serial module count is generated, even when
            // the led feature is active.
            if (ledIdPresent != null)
            {
                var ledSerPresent = properties.SingleOrDefault(p => p.Info.Name == "led.ser");
                if (ledSerPresent == null)
                {
                    // Scale from 1 to 9; ProgrammingValue "1" matches Default so the programmed
                    // value and the default agree.
                    var serialModuleCountProperty = new InternalProperty
                    {
                        Format = Format.Scale,
                        Info = new DisplayInfo
                        {
                            Name = "led.ser",
                            DisplayName = "Serial Module Count"
                        },
                        ProgrammingValue = "1",
                        ScaleValue = new ScalePropertyValue
                        {
                            Default = 1,
                            Min = 1,
                            Max = 9
                        }
                    };

                    properties.Add(serialModuleCountProperty);
                }
            }
        }
    }

    /// <summary>
    /// Returns a new list on every call, so callers may add it to their own list without sharing
    /// instances. Both toggles are hidden, range 0 to 1, and start at "0".
    /// </summary>
    public List<InternalProperty> GetAutoGenerationLumInfoProperties()
    {
        var retVal = new List<InternalProperty>(2);

        var props = new InternalProperty
        {
            Format = Format.Scale,
            Hidden = true,
            Info = new DisplayInfo
            {
                Name = "inf.useprogrammingdate",
            },
            ProgrammingValue = "0",
            ScaleValue = new ScalePropertyValue
            {
                Default = 0,
                Min = 0,
                Max = 1
            }
        };

        retVal.Add(props);

        // The variable is reused, but the first property is already held by retVal, so reassigning
        // does not affect it.
        props = new InternalProperty
        {
            Format = Format.Scale,
            Hidden = true,
            Info = new DisplayInfo
            {
                Name = "inf.generateluminaireid",
            },
            ProgrammingValue = "0",
            ScaleValue = new ScalePropertyValue
            {
                Default = 0,
                Min = 0,
                Max = 1
            }
        };

        retVal.Add(props);

        return retVal;
    }

    private void UpdateExistingProperties(List<InternalProperty> properties, DriverContext context)
    {
    }
}
