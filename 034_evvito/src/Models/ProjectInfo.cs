/*
 * Holds a project's descriptive fields for JSON output, while Owner and LuminaireImageHash are
 * ignored by System.Text.Json.
 */
using System;
using System.Text.Json.Serialization;

namespace evvito.Models
{
    public class ProjectInfo
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string OrderCode { get; set; }
        public string Customer { get; set; }
        public string Description { get; set; }
        public DateTime CreationDate { get; set; }
        /// <summary>
        /// Has no initializer, so a new instance starts with this flag false.
        /// </summary>
        public bool Done { get; set; }

        [JsonIgnore]
        public string Owner { get; set; }

        [JsonIgnore]
        public string LuminaireImageHash { get; set; }
    }
}
