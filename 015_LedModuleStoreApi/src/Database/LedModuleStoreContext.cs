/*
 * EF Core context of the LED module store, whose single table Modules holds DbEntity rows.
 */
using Microsoft.EntityFrameworkCore;

namespace LedModuleStoreApi.Database;

public class LedModuleStoreContext : DbContext
{
    public LedModuleStoreContext(DbContextOptions<LedModuleStoreContext> options) : base(options)
    {
    }

    public DbSet<DbEntity> Modules { get; set; }
}
