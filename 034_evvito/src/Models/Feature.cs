/*
 * Describes a driver feature as stored in the database and sent as JSON: data-annotation
 * attributes keep the derived and runtime-only members out of the mapping, and JsonIgnore keeps
 * internal fields out of the serialized form. PropertiesSet holds a comma-separated list of
 * property reference names that GetPropertiesRefNames yields one by one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace evvito.Models
{
    public class Feature
    {
        public long Id { get; set; }
        [JsonIgnore]
        public string PropertiesSet { get; set; }
        [JsonIgnore]
        public long ProjectId { get; set; }
        [JsonIgnore]
        public long DriverId { get; set; }

        public string Name { get; set; }
        public string DisplayName { get; set; }
        [JsonIgnore]
        public bool Programming { get; set; } = true;
        [NotMapped]
        public string DisabledChannels { get; set; }
        [JsonIgnore]
        public string MappingType { get; set; }
        [JsonIgnore]
        public bool LockProgramming { get; set; }
        [JsonIgnore]
        public string FeatureDependencies { get; set; }
        [JsonIgnore]
        [NotMapped]
        public bool IsPublicFeature { get { return !String.IsNullOrWhiteSpace(PropertiesSet); } }
        [NotMapped]
        public int InstanceCount { get; set; } = 1;
        [NotMapped]
        [JsonIgnore]
        public int MaxInstanceCount { get; set; } = 1;
        [JsonIgnore]
        public string Json { get; set; }

        /// <summary>
        /// Lazy: the split runs on first enumeration, so PropertiesSet must be non-null by then;
        /// "A, B,,C" yields "A", "B" and "C", empty entries dropped and spaces trimmed.
        /// </summary>
        public IEnumerable<string> GetPropertiesRefNames()
        {
            var ary = PropertiesSet.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var prop in ary)
            {
                yield return prop.Trim();
            }
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
