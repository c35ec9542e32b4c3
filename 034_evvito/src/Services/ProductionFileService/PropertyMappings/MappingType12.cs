using System;
using System.Collections.Generic;
using System.Linq;
using evvito.Models;
using evvito.Services.ProductionFileService.Contracts;

namespace evvito.Services.ProductionFileService.PropertyMappings
{
    public class MappingType12 : IPropertyMapping
    {
        public string MappingType => "12";

        public IEnumerable<UpdatableProperty> MappingFunc(MappingContext context)
        {
            var (properties, constants, switches) = context;

            var key_mp = properties.Single(x => x.Info.Name == "key.mp");

            // File property
            yield return new UpdatableProperty()
            {
                XmlName = "Pwd1-1:Password",
                Value = key_mp.ProgrammingValue,
            };

            // Power On Password
            // The key for the power on password (key.all) overrides the default one (key.mp).
            var key_all = properties.Single(x => x.Info.Name == "key.all");
            // Only the exact string "1" copies the master key into Pwd2-1. Any other value,
            // including "true", writes "0".
            var value = key_all.ProgrammingValue == "1" // "Power On Password prefills current Master Password" option on
                ? key_mp.ProgrammingValue
                : "0"; // option not set, write 0 into the xml

            // XML property
            yield return new UpdatableProperty()
            {
                XmlName = "Pwd2-1:Password",
                Value = value,
            };
        }

    }
}
