using System;
using System.Collections.Generic;
using System.Linq;

namespace LedModuleStoreRestClient.Models
{
    /// <summary>
    /// Summary form returned by the list call; LedModule adds the properties.
    /// </summary>
    public class LedModuleInfo
    {
        public long Id { get; set; }

        public long? OldId { get; set; }

        public string Name { get; set; }

        public string Type { get; set; }

        public string Description { get; set; }

        public DateTime LastModified { get; set; }

        public bool IsPublished { get; set; }

        public string DocUrl { get; set; }
    }

    public class LedModule: LedModuleInfo
    {
        /// <summary>
        /// Initialized to an empty list so a new module serializes with properties as an empty
        /// array rather than null.
        /// </summary>
        public List<ModuleProperty> Properties { get; set; } = new List<ModuleProperty>();

        /// <summary>
        /// Hash of the module's content (name, type, description, date, URL and property values),
        /// the same in every process, so the store can recognise a module file imported before.
        /// </summary>
        public override int GetHashCode()
        {
            var text = string.Join("\n", Name, Type, Description, LastModified.ToString("o"), DocUrl,
                string.Join("\n", Properties.Select(p => p.Info?.Name + "=" + p.Value)));
            unchecked
            {
                // FNV-1a; string.GetHashCode differs from process to process.
                int hash = (int)2166136261;
                foreach (char c in text)
                {
                    hash = (hash ^ c) * 16777619;
                }
                return hash;
            }
        }
    }
}
