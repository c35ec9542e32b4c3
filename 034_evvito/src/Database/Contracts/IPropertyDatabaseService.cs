/*
 * Properties are stored per project and driver, and a single one can be fetched by its ID or by
 * its name. The nullable results mean these lookups may find nothing.
 */
using Microsoft.EntityFrameworkCore;
using evvito.Database.Contracts;
using evvito.Models;
using evvito.Database;

namespace evvito.Database.Contracts;

/// <summary>The public surface of <see cref="PropertyDatabaseService"/> that its callers use.</summary>
public interface IPropertyDatabaseService : IDatabaseServiceCommon
{
    void AddDriverProperties(long projectId, long driverId, IEnumerable<InternalProperty> properties);
    IEnumerable<InternalProperty> GetProperties(long projectId, long driverId);
    InternalProperty? GetProperty(long projectId, long driverId, long propertyId);
    InternalProperty? GetProperty(long projectId, long driverId, string propertyName);
    void UpdateProperty(InternalProperty existingProperty);
    void UpdateAllProperties();
    InternalProperty? SearchProperty(long projectId, long driverId, string propertyName);
}
