/*
 * Holds programming option settings for System.Text.Json, with defaults for single programming,
 * the role and the rework key. ProjectId is ignored, so it stays 0 after deserializing unless set
 * separately.
 */
using System.Text.Json.Serialization;

namespace evvito.Models
{
    public class PfOptions
    {
        [JsonIgnore]
        public long ProjectId { get; set; }

        public bool SingleProgramming { get; set; } = true;
        public string ProgramAs { get; set; } = "master";
        public bool IsProtected { get; set; }
        public bool Verify { get; set; }
        public bool LockSetup { get; set; }
        /// <summary>
        /// Kept as a string whose default is the text "0".
        /// </summary>
        public string ReworkKey { get; set; } = "0";
        public bool DisableFamilyProgramming { get; set; }
        public bool SingleProgrammingUxEnabled { get; set; }
    }
}
