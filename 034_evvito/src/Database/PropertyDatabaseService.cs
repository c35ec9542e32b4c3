using Microsoft.EntityFrameworkCore;
using evvito.Database.Contracts;
using evvito.Models;

namespace evvito.Database
{
    /// <summary>
    /// Reads and writes the driver settings of a project, each property keyed by project and
    /// driver.
    /// </summary>
    public class PropertyDatabaseService
        : DatabaseServiceCommon, IPropertyDatabaseService
    {
   
        private readonly EvviToContext _context;
        public PropertyDatabaseService(EvviToContext context):base (context)
        {
            _context = context;
        }

        /// <summary>
        /// Adds new driver properties to a project.
        /// </summary>
        /// <param name="projectId">The id of the project the driver properties should be added to.</param>
        /// <param name="driverId">The id of the driver from which the properties are coming from.</param>
        /// <param name="properties">Enumerable of properties to be added.</param>
        public void AddDriverProperties(long projectId, long driverId, IEnumerable<InternalProperty> properties)
        {
            // Project and driver ids are overwritten on every property, so ids the caller set are
            // replaced; all properties are saved together in one SaveChanges.
            foreach (var prop in properties)
            {
                prop.ProjectId = projectId;
                prop.DriverId = driverId;

                _context.InternalProperty.Add(prop);                
            }

            _context.SaveChanges();
        }

        /// <summary>
        /// Gets all properties of a project that are driven by a specific driver.
        /// </summary>
        /// <param name="projectId">The id of the project to which the properties belong to.</param>
        /// <param name="driverId">The id of the driver that is driving the properties.</param>
        /// <returns>An enumerable of requested properties.</returns>
        public IEnumerable<InternalProperty> GetProperties(long projectId, long driverId)
        {
            // The query is returned unexecuted, so it runs on enumeration against this context,
            // and enumerating twice queries twice.
            var result = _context.InternalProperty
                .Where(x => x.ProjectId == projectId && x.DriverId == driverId)
                .Include(x => x.ScaleValue)
                .Include(x => x.HexBytesValue)
                .Include(x => x.TimeStampValue)
                .Include(x => x.EnumValue)
                .ThenInclude(x => x.Values);            
            
            return result;
        }

        /// <summary>
        /// Gets a specific property of a project that is driven by a specific driver.
        /// </summary>
        /// <param name="projectId">The id of the project to which the property belong to.</param>
        /// <param name="driverId">The id of the driver that is driving the property.</param>
        /// <param name="propertyId">The id of the property requested.</param>
        /// <returns>The requested internal property.</returns>
        public InternalProperty? GetProperty(long projectId, long driverId, long propertyId)
        {
            var result = _context.InternalProperty
                .Where(x => x.ProjectId == projectId && x.DriverId == driverId && x.Id == propertyId)
                .Include(x => x.ScaleValue)
                .Include(x => x.HexBytesValue)
                .Include(x => x.TimeStampValue)
                .Include(x => x.EnumValue)
                .ThenInclude(x => x.Values)
                .SingleOrDefault();

            return result;
        }

        /// <summary>
        /// Get a specific property of a project that is driven by a specific driver.
        /// </summary>
        /// <param name="projectId">The id of the project to which the property belong to.</param>
        /// <param name="driverId">The id of the driver that is driving the property.</param>
        /// <param name="propertyName">The name of the property that is requested.</param>
        public InternalProperty? GetProperty(long projectId, long driverId, string propertyName)
        {
            var result = _context.InternalProperty
                .Where(x => x.ProjectId == projectId && x.DriverId == driverId && x.Info.Name == propertyName)
                .Include(x => x.ScaleValue)
                .Include(x => x.HexBytesValue)
                .Include(x => x.TimeStampValue)
                .Include(x => x.EnumValue)
                .ThenInclude(x => x.Values)                
                .SingleOrDefault();

            return result;
        }

        /// <summary>
        /// Updates an existing <see cref="InternalProperty"/>.
        /// </summary>
        /// <param name="existingProperty">Already existing and tracked <see cref="InternalProperty"/> that should be updated.</param>
        /// <exception cref="InvalidOperationException">Gets thrown if <paramref name="existingProperty"/> is not tracked.</exception>
        public void UpdateProperty(InternalProperty existingProperty)
        {
            // Changes are saved only through change tracking, so an untracked property would be
            // silently ignored; that case is rejected instead.
            if (!_context.IsEntryTracked(existingProperty))
            {
                throw new InvalidOperationException("The functions requires an already tracked and existing Property.");
            }
            // SaveChanges writes every pending change in the context, not only this property.
            _context.SaveChanges();
        }

        /// <summary>
        /// Commits all pending tracked changes, e.g. after several loaded properties were edited.
        /// </summary>
        public void UpdateAllProperties()
        {
            _context.SaveChanges();
        }

        public InternalProperty? SearchProperty(long projectId, long driverId, string propertyName)
        {
            // Same query as GetProperty by name; null when absent, throws on duplicates.
            var result = _context.InternalProperty
                .Where(x => x.ProjectId == projectId && x.DriverId == driverId && x.Info.Name == propertyName)
                .Include(x => x.ScaleValue)
                .Include(x => x.HexBytesValue)
                .Include(x => x.TimeStampValue)
                .Include(x => x.EnumValue)
                .ThenInclude(x => x.Values)
                .SingleOrDefault();

            return result;
        }
    }
}
