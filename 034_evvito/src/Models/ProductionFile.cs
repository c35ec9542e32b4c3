/*
 * Carries a production file's raw bytes with its id, project and creation time.
 */
using System;

namespace evvito.Models
{
    public class ProductionFile
    {
        public long ProjectId { get; set; }
        public long Id { get; set; }
        public DateTime CreationDate { get; set; }
        public byte[] Binary { get; set; }
    }
}
