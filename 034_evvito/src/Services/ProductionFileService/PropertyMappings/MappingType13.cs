using System;
using System.Collections.Generic;
using System.Linq;
using evvito.Models;
using evvito.Services.ProductionFileService.Contracts;

namespace evvito.Services.ProductionFileService.PropertyMappings
{
    /// <summary>
    /// Handles MSK-0 Master/Service/User key settings.
    /// </summary>
    public class MappingType13 : IPropertyMapping
    {
        public string MappingType => "13";

        public IEnumerable<UpdatableProperty> MappingFunc(MappingContext context)
        {
            var (properties, constants, switches) = context;
            // Single throws if "key.mp" is missing or appears more than once. The same applies to
            // "key.sp" below.
            var key = properties.Single(x => x.Info.Name == "key.mp"); // Master key

            // Worked example: key 0x01020304 gives byte sum 10, then (10 & 0xFF) / 2 = 5.
            string keyConfirmationValue = CalcKeyConfirmationValue(key.ProgrammingValue); // All keys use the same "key confirmation" calculation method.
            yield return new UpdatableProperty()
            {
                XmlName = "MSK-0:MasterPwdConfirm",
                Value = keyConfirmationValue,
            };

            yield return new UpdatableProperty()
            {
                XmlName = "MSK-0:MasterPwd",
                Value = key.ProgrammingValue,
            };

            // Only the service confirmation value is written here, not MSK-0:ServicePwd itself.
            key = properties.Single(x => x.Info.Name == "key.sp"); // Service key
            keyConfirmationValue = CalcKeyConfirmationValue(key.ProgrammingValue); // All keys use the same "key confirmation" calculation method.

            yield return new UpdatableProperty()
            {
                XmlName = "MSK-0:ServicePwdConfirm",
                Value = keyConfirmationValue,
            };

            // If the features are not enabled, overwrite the LED module store password xml attributes with 0
            if (!context.PropertyIsTrueOrDefault("key.en", false)) // LedModuleStorePasswordsEnabled
            {
                // These updates come after the master and service values above. When key.en is off
                // they overwrite those same attributes with 0, provided later updates win. Do not
                // reorder.
                yield return new UpdatableProperty()
                {
                    XmlName = "MSK-0:MasterPwdConfirm",
                    Value = "0",
                };
                yield return new UpdatableProperty()
                {
                    XmlName = "MSK-0:MasterPwd",
                    Value = "0",
                };
                yield return new UpdatableProperty()
                {
                    XmlName = "MSK-0:ServicePwd",
                    Value = "0",
                };
                yield return new UpdatableProperty()
                {
                    XmlName = "MSK-0:ServicePwdConfirm",
                    Value = "0",
                };

                // We don't want PMW to prompt us with User levels 1 and 2 on Save/Open, so let's prefill the fields in the file with available values.
                var key_ps = context.GetPropertyOrNull("key.ps");
                // This prefills the user level with the top of its scale. GetPropertyOrNull may
                // return null, in which case the member access throws.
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

            // This can also run after the key.en block. Its key.ps update then follows, and may
            // replace, the scale-maximum prefill written above.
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

        /// <summary>
        /// Takes all provided key bytes, adds them up and calculates the lsb sum div 2.
        /// This value is then used as "key confirmation" value.
        /// </summary>
        /// <param name="key">Up to 4 byte value from uint as string</param>
        /// <returns>"key confirmation" as string</returns>
        static string CalcKeyConfirmationValue(string key)
        {
            uint value = uint.Parse(key);

            int sum = 0;
            for (int i = 0; i < 4; i++)
            {
                int b = (int)(value >> (8 * i)) & 0xFF;
                sum += b;
            }
            // Only the low byte of the sum counts, so a sum of 510 becomes 254 / 2 = 127. The
            // result always lies within 0..127.
            sum = (sum & 0xFF) / 2;

            return sum.ToString();
        }
    }
}
