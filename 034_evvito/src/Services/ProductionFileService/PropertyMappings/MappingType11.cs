/*
 * Writes the master key property "key.mp" to the ProgToolPassword attribute as exactly one update.
 * A value of zero is written as "0"; any other value is XORed with 0xA5A5 and has its four nibbles
 * reversed before being written. Single requires exactly one "key.mp" property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using evvito.Models;
using evvito.Services.ProductionFileService.Contracts;

namespace evvito.Services.ProductionFileService.PropertyMappings
{
    public class MappingType11 : IPropertyMapping
    {
        public string MappingType => "11";
        public IEnumerable<UpdatableProperty> MappingFunc( MappingContext context )
        {
            var (properties, constants, switches) = context;

            var key_mp = properties.Single(x => x.Info.Name == "key.mp");

            // File property
            yield return new UpdatableProperty()
            {
                XmlName = "OTConfig-0:ProgToolPassword",
                Value = EncryptKey(key_mp.ProgrammingValue),
            };
        }


        private static string EncryptKey(string key)
        {
            int value = int.Parse(key);

            if (value == 0)
            {
                return "0";
            }

            value = value ^ 0xA5A5; // flip 1010010110100101 bits to obscure the result. lets classify this as 'key scrambling'.
            // Reverses the order of the four nibbles, and the masks keep only the low 16 bits.
            // Example: key 1 becomes 0xA5A4 after the XOR, then 0x4A5A here, and is written as
            // 19034.
            value = (((value & 0x000F) << 12) | ((value & 0x00F0) << 4) | ((value & 0x0F00) >> 4) | ((value & 0xF000) >> 12)); // swap 16 bits in 4 groups

            return $"{value}";
        }
    }
}
