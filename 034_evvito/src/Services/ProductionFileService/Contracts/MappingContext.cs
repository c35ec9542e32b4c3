/*
 * Bundles the properties, constants, switches and module lookup that mapping code reads, and
 * offers keyed lookups over them. Properties are indexed into PropertyMap for the current
 * Instance. With no instance, each property is keyed by its full name. With an instance, only
 * names without an underscore or ending in that instance's suffix are kept, keyed by
 * GetNonInstanceName. PropertyMap is rebuilt whenever Properties is assigned or SetInstance is
 * called, so lookups follow the latest values.
 */
using LedModuleStoreRestClient.Models;
using evvito.Models;

namespace evvito.Services.ProductionFileService.Contracts
{
    /// <summary>
    /// Helper class holding the properties, constants and switches used while mapping.
    /// </summary>
    public class MappingContext
    {
        /// <summary>
        /// Function to get a module by its id.
        /// </summary>
        public Func<long, LedModule> GetModuleFunc;

        private IEnumerable<InternalProperty> _properties;

        /// <summary>
        /// All properties. Setting them rebuilds the property map for the current instance.
        /// </summary>
        public IEnumerable<InternalProperty> Properties { get => _properties;
            set { _properties = value;
                // Uses whatever Instance currently holds; during construction it is still null, so
                // the map is keyed by full names.
                PropertyMap = CreateInstancedPropertyMap(Instance);
            }
        }

        public IEnumerable<Constant> Constants;
        public IEnumerable<Switch> Switches;
        public GeoLocation GeoLocation;

        public IEnumerable<InternalProperty> FeatureProperties { get; set; }
        public string Instance { get; private set; }
        public Dictionary<string,InternalProperty> PropertyMap { get; private set; }
        public Dictionary<string,Constant> ConstantMap { get; }

        /// <summary>
        /// Creates a mapping context.
        /// </summary>
        public MappingContext(IEnumerable<InternalProperty> properties, 
            IEnumerable<Constant> constants, 
            IEnumerable<Switch> switches, 
            Func<long, LedModule> getModuleFunc)
        {
            GetModuleFunc = getModuleFunc;
            Properties = properties;

            Constants = constants;
            Switches = switches;

            PropertyMap = CreateInstancedPropertyMap(Instance);
            // Built once; assigning Constants later leaves it unchanged, duplicate names make
            // ToDictionary throw, and null constants leave it null so that constant lookups throw.
            ConstantMap = constants is not null ? constants.ToDictionary(c => c.Name) : null;

        }

        /// <summary>
        /// Allows var (properties, constants, switches) = context; the module function and
        /// GeoLocation are not included.
        /// </summary>
        public void Deconstruct(out IEnumerable<InternalProperty> properties,
            out IEnumerable<Constant> constants,
            out IEnumerable<Switch> switches)
        {
            properties = Properties;
            constants = Constants;
            switches = Switches;
        }

        public void SetInstance(string instance)
        {
            Instance = instance;
            PropertyMap = CreateInstancedPropertyMap(instance);
        }

        private Dictionary<string, InternalProperty> CreateInstancedPropertyMap(string instance)
        {
            if (string.IsNullOrWhiteSpace(instance))
            {
                // Null Properties gives a null map, which makes every lookup method throw;
                // duplicate names make ToDictionary throw.
                return Properties?.ToDictionary(p => p.Info.Name);
            }
            else if (Properties is null)
            {
                return null;
            }

            var instanceEnding = "_" + instance;
            // With instance "2", "Dim" and "Level_2" are kept while "Level_1" and "Max_Level" are
            // dropped; two kept properties with the same non-instance name make ToDictionary
            // throw.
            return Properties.Where(p => (!p.Info.Name.Contains('_')) || p.Info.Name.EndsWith(instanceEnding)).ToDictionary(p => p.GetNonInstanceName());
        }
        
        public InternalProperty GetPropertyOrNull(string name)
        {
            if (PropertyMap.TryGetValue(name, out var property))
            {
                return property;
            }

            return null;
        }

        public bool PropertyIsTrueOrDefault(string propertyName, bool defaultValue)
        {
            if (PropertyMap.TryGetValue(propertyName, out var hm))
            {
                // True only for the exact string "1"; any other value, even "true", gives false,
                // and the default applies only when the property is absent.
                return hm.ProgrammingValue == "1";
            }

            return defaultValue;
        }

        public bool PropertyIsOff(string propertyName)
        {
            if (PropertyMap.TryGetValue(propertyName, out var hm))
            {
                // Needs metadata that defines an Off value and the displayed Value, not
                // ProgrammingValue, to equal ScalePropertyValue.OffValue ignoring case.
                return string.IsNullOrWhiteSpace(hm.ValueMeta.Off) is false &&
                        hm.Value.Equals(ScalePropertyValue.OffValue, StringComparison.InvariantCultureIgnoreCase);
            }

            return false;
        }

        public long GetPropertyValueAsLong(string propertyName)
        {
            // Throws when the property is absent or its value does not parse as a long.
            var hm = PropertyMap[propertyName];
            return long.Parse(hm.ProgrammingValue);
        }

        public long GetPropertyValueAsLongOrDefault(string propertyName, long @default)
        {
            if (PropertyMap.TryGetValue(propertyName, out var hm))
            {
                // The default covers only a missing property; a value that is present but not
                // numeric still makes long.Parse throw.
                return long.Parse(hm.ProgrammingValue);
            }
            return @default;
        }

        public string GetPropertyValueAsStringOrDefault(string propertyName, string @default)
        {
            if (PropertyMap.TryGetValue(propertyName, out var hm))
            {
                return hm.ProgrammingValue;
            }
            return @default;
        }

        public int GetConstantAsInt(string name)
        {
            // Throws when the name is absent or its value is not an integer.
            return int.Parse(ConstantMap[name].Value);
        }

        public int GetConstantAsIntOrDefault(string name, int @default)
        {
            if (ConstantMap.TryGetValue(name, out var constant))
            {
                return int.Parse(constant.Value);
            }

            return @default;
        }

        /// <summary>
        /// Creates an UpdatableProperty for the current instance.
        /// </summary>
        public UpdatableProperty CreateUpdateableProperty(string name, string value)
        {
            // Programming is left false; the current Instance is stamped onto the update.
            return new UpdatableProperty() { XmlName = name, Value = value, Instance = Instance };
        }
    }
}
