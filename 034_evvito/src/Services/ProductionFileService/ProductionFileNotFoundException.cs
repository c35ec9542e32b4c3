/*
 * Exception that carries a project id, set by the constructor and kept in a settable property.
 */
using System;

namespace evvito.Services.ProductionFileService
{
    public class ProductionFileNotFoundException : Exception
    {
        public long ProjectId { get; set; }

        public ProductionFileNotFoundException(long id)
        {
            ProjectId = id;
        }
    }
}
