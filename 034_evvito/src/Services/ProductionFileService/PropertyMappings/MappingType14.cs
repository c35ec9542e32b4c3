using System.Collections.Generic;
using evvito.Models;
using evvito.Services.ProductionFileService.Contracts;

namespace evvito.Services.ProductionFileService.PropertyMappings
{
    /// <summary>
    /// Handles the led module store passwords.
    /// If led module store feature is not activated, the passwords will be mapped to zero.
    /// </summary>
    public class MappingType14 : IPropertyMapping
    {
        public string MappingType => "14";

        public IEnumerable<UpdatableProperty> MappingFunc(MappingContext context)
        {
            // If the features are not enabled, overwrite the led module store password xml attributes with 0
            if (!context.PropertyIsTrueOrDefault("key.en", false)) // LedModuleStorePasswordsEnabled
            {
                // The key.mp and key.sp elements are zeroed, while the user levels receive their
                // scale maximum instead.
                var key_mp = context.GetPropertyOrNull("key.mp");
                yield return new UpdatableProperty()
                {
                    XmlName = key_mp.MappedElement,
                    Value = "0"
                };

                var key_sp = context.GetPropertyOrNull("key.sp");
                yield return new UpdatableProperty()
                {
                    XmlName = key_sp.MappedElement,
                    Value = "0"
                };

                var key_ps = context.GetPropertyOrNull("key.ps");
                yield return new UpdatableProperty()
                {
                    XmlName = key_ps.MappedElement,
                    Value = key_ps.ScaleValue.Max.ToString()
                };

                var key_pu = context.GetPropertyOrNull("key.pu");
                yield return new UpdatableProperty()
                {
                    XmlName = key_pu.MappedElement,
                    Value = key_pu.ScaleValue.Max.ToString()
                };
            }

            // A master key of nonzero with a service key of zero copies the key.pu programming
            // value into the key.ps element. This may follow the scale-max update above for the
            // same element.
            if (context.GetPropertyValueAsLong("key.mp") != 0 && context.GetPropertyValueAsLong("key.sp") == 0) // default/empty key.
            {
                var key_ps = context.GetPropertyOrNull("key.ps");
                var key_pu = context.GetPropertyOrNull("key.pu");

                // Prefill user key 1 with the value of user key 2.
                yield return new UpdatableProperty()
                {
                    XmlName = key_ps.MappedElement,
                    Value = key_pu.ProgrammingValue
                };
            }
        }
    }
}
