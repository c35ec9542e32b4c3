using System;
using System.Collections.Generic;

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
    }
}
