/*
 * Defines the Entity Framework Core model for project data. It exposes one set per stored entity
 * type, and OnModelCreating runs a fixed list of helpers that each declare keys or one
 * relationship, nearly all of them tied to ProjectInfo and ProjectDriverInfo. Some entities reuse
 * their parent's id as their own primary key to form one-to-one rows, while others point at a
 * project, and often a driver, through required foreign keys. Connection settings come only from
 * the options passed to the constructor. A few instance helpers work on the change tracker:
 * marking a project done, checking whether an object is tracked, and clearing key values.
 */
using Microsoft.EntityFrameworkCore;
using evvito.Models;
using Npgsql;
using System.Text.Json;
using System;

namespace evvito.Database;

/// <summary>
/// Most relationships below are declared with HasOne&lt;T&gt;().WithMany() or
/// HasMany&lt;T&gt;().WithOne() and no navigation property on one or both sides. Related rows are
/// therefore reached by querying on the foreign-key properties, not by following object references.
/// </summary>
public class EvviToContext : DbContext
{
    public EvviToContext(DbContextOptions<EvviToContext> options)
        : base(options)
    {
    }

    public DbSet<ProjectInfo> ProjectInfo { get; set; }
    public DbSet<PfOptions> PfOptions { get; set; }
    public DbSet<GeoLocation> GeoLocation { get; set; }
    public DbSet<DdInfo> DDInfo { get; set; }
    public DbSet<ProjectDriverInfo> ProjectDriverInfo { get; set; }
    public DbSet<InternalProperty> InternalProperty { get; set; }
    public DbSet<ScalePropertyValue> ScalePropertyValue { get; set; }
    public DbSet<EnumPropertyValue> EnumPropertyValue { get; set; }
    public DbSet<EnumPropertyElement> EnumPropertyElement { get; set; }
    public DbSet<HexBytesPropertyValue> HexBytesPropertyValue { get; set; }
    public DbSet<TimeStampPropertyValue> TimeStampPropertyValue { get; set; }
    public DbSet<ProductionFile> ProductionFile { get; set; }
    public DbSet<OperatingMode> OperatingModes { get; set; }
    public DbSet<Switch> Switches { get; set; }
    public DbSet<Constant> Constant { get; set; }
    public DbSet<Feature> Feature { get; set; }
    public DbSet<Permission> Permissions { get; set; }
    public DbSet<ProjectLuminaireImage> ProjectLuminaireImage { get; set; }
    public DbSet<NotificationMsg> NotificationMsg { get; set; }

    /// <summary>
    /// Left empty, so the provider, connection string and every other option come from the
    /// DbContextOptions given to the constructor.
    /// </summary>
    protected override void OnConfiguring( DbContextOptionsBuilder optionsBuilder )
    {
    }

    /// <summary>
    /// Each helper adds to the same ModelBuilder, so this one method call sequence describes the
    /// whole schema. A new entity set also needs its keys and relationships registered here, or EF
    /// Core falls back to its naming conventions for them.
    /// </summary>
    protected override void OnModelCreating( ModelBuilder modelBuilder )
    {
        SetupProjectDriverInfo( modelBuilder );
        SetupProperty( modelBuilder );
        SetProjectInfoToPfOptionsRelationship( modelBuilder );
        SetProjectInfoToGeoLocationRelationship( modelBuilder );
        SetDdInfoToProjectDriverInfoRelationship( modelBuilder );
        SetDdInfoToProjectInfoRelationship( modelBuilder );
        SetProjectInfoToProjectDriverInfoRelationship( modelBuilder );
        SetPropertyToProjectDriverInfoRelationship( modelBuilder );
        SetPropertyToProjectInfoRelationship( modelBuilder );
        SetScalePropertyValueToPropertyRelationship( modelBuilder );
        SetHexBytesPropertyValueToPropertyRelationship( modelBuilder );
        SetEnumPropertyValueToPropertyRelationship( modelBuilder );
        SetEnumPropertyElementToEnumPropertyValueRelationhsip( modelBuilder );
        SetTimeStampPropertyValueToPropertyRelationship( modelBuilder );
        SetupProductionFile( modelBuilder );
        SetupProductionFileToProjectRelationship( modelBuilder );
        SetupOperatingModes( modelBuilder );
        SetupOperatingModesToProjectRelationship( modelBuilder );
        SetupOperatingModesToProjectDriverInfoRelationship( modelBuilder );
        SetupFeatures( modelBuilder );
        SetupFeaturesToProjectInfoRelationship( modelBuilder );
        SetupFeaturesToProjectDriverInfoRelationship( modelBuilder );
        SetupSwitches( modelBuilder );
        SetupConstant( modelBuilder );
        SetupPermissions( modelBuilder );
        SetupProjectLuminaireImageToProjectInfoRelationship( modelBuilder );
        // Keyless, so NotificationMsg rows can be read through queries but are never tracked, and
        // cannot be inserted, updated or deleted through SaveChanges.
        modelBuilder.Entity<NotificationMsg>().HasNoKey();
    }

    private void SetupProjectLuminaireImageToProjectInfoRelationship( ModelBuilder modelBuilder )
    {
        // The image is keyed by its Hash rather than a numeric id, so a project refers to an image
        // through its LuminaireImageHash value.
        modelBuilder.Entity<ProjectLuminaireImage>().HasKey(x => x.Hash);
        // Optional link, so a project's LuminaireImageHash may be null when no image is attached,
        // and one image can be shared by many projects.
        modelBuilder.Entity<ProjectLuminaireImage>()
            .HasMany<ProjectInfo>()
            .WithOne()
            .HasForeignKey( x => x.LuminaireImageHash )
            .IsRequired( false );
    }

    private void SetupPermissions( ModelBuilder modelBuilder )
    {
        modelBuilder.Entity<Permission>().HasKey(x => x.Id);
        // Permission, Constant and Switch share the same pattern: each row must belong to one
        // project and one driver, and both foreign keys are non-nullable.
        modelBuilder.Entity<Permission>()
            .HasOne<ProjectInfo>()
            .WithMany()
            .HasForeignKey( x => x.ProjectId )
            .IsRequired();
        modelBuilder.Entity<Permission>()
            .HasOne<ProjectDriverInfo>()
            .WithMany()
            .HasForeignKey( x => x.DriverId )
            .IsRequired();
    }

    private void SetupConstant( ModelBuilder modelBuilder )
    {
        modelBuilder.Entity<Constant>().HasKey(x => x.Id);
        modelBuilder.Entity<Constant>()
            .HasOne<ProjectInfo>()
            .WithMany()
            .HasForeignKey( x => x.ProjectId )
            .IsRequired();
        modelBuilder.Entity<Constant>()
            .HasOne<ProjectDriverInfo>()
            .WithMany()
            .HasForeignKey( x => x.DriverId )
            .IsRequired();
    }

    private void SetupSwitches( ModelBuilder modelBuilder )
    {
        modelBuilder.Entity<Switch>().HasKey(x => x.Id);
        modelBuilder.Entity<Switch>()
            .HasOne<ProjectInfo>()
            .WithMany()
            .HasForeignKey( x => x.ProjectId )
            .IsRequired();
        modelBuilder.Entity<Switch>()
            .HasOne<ProjectDriverInfo>()
            .WithMany()
            .HasForeignKey( x => x.DriverId )
            .IsRequired();
    }

    private void SetupOperatingModesToProjectRelationship( ModelBuilder modelBuilder )
    {
        // Keys and relationships for OperatingMode are split over three helpers, so a change to
        // its schema may need edits in each of them.
        modelBuilder.Entity<OperatingMode>()
            .HasOne<ProjectInfo>()
            .WithMany()
            .HasForeignKey( x => x.ProjectId )
            .IsRequired();
    }

    private void SetupOperatingModesToProjectDriverInfoRelationship( ModelBuilder modelBuilder )
    {
        modelBuilder.Entity<OperatingMode>()
            .HasOne<ProjectDriverInfo>()
            .WithMany()
            .HasForeignKey( x => x.DriverId )
            .IsRequired();
    }

    private void SetupOperatingModes( ModelBuilder modelBuilder )
    {
        modelBuilder.Entity<OperatingMode>().HasKey(x => x.Id);
    }

    private static void SetupProductionFile( ModelBuilder modelBuilder )
    {
        modelBuilder.Entity<ProductionFile>().HasKey(x => x.Id);
    }

    private static void SetupProductionFileToProjectRelationship( ModelBuilder modelBuilder )
    {
        modelBuilder.Entity<ProductionFile>()
            .HasOne<ProjectInfo>()
            .WithMany()
            .HasForeignKey( x => x.ProjectId )
            .IsRequired();
    }

    private static void SetEnumPropertyElementToEnumPropertyValueRelationhsip( ModelBuilder modelBuilder )
    {
        // The key is given by property names, combining the parent id with the element's Value. As
        // a result, one enum value cannot list the same Value twice.
        modelBuilder.Entity<EnumPropertyElement>() .HasKey( new[] { "EnumPropertyValueId", "Value" } );
        // Elements are loaded through the Values collection on EnumPropertyValue, the only
        // navigation declared in this group.
        modelBuilder.Entity<EnumPropertyElement>()
            .HasOne<EnumPropertyValue>()
            .WithMany(x => x.Values)
            .HasForeignKey( x => x.EnumPropertyValueId )
            .IsRequired();
    }

    private static void SetEnumPropertyValueToPropertyRelationship( ModelBuilder modelBuilder )
    {
        // Enum, hex-bytes, time-stamp and scale values all reuse the property's id as their own
        // primary key. Each InternalProperty can therefore have at most one row of each kind,
        // reached through its EnumValue, HexBytesValue, TimeStampValue or ScaleValue navigation.
        modelBuilder.Entity<EnumPropertyValue>().HasKey( x => x.PropertyId );
        modelBuilder.Entity<EnumPropertyValue>()
            .HasOne<InternalProperty>()
            .WithOne(x => x.EnumValue)
            .HasForeignKey<EnumPropertyValue>( x => x.PropertyId )
            .IsRequired();
    }

    private static void SetHexBytesPropertyValueToPropertyRelationship( ModelBuilder modelBuilder )
    {
        modelBuilder.Entity<HexBytesPropertyValue>().HasKey( x => x.PropertyId );
        modelBuilder.Entity<HexBytesPropertyValue>()
            .HasOne<InternalProperty>()
            .WithOne(x => x.HexBytesValue)
            .HasForeignKey<HexBytesPropertyValue>( x => x.PropertyId )
            .IsRequired();
    }

    private static void SetTimeStampPropertyValueToPropertyRelationship( ModelBuilder modelBuilder )
    {
        modelBuilder.Entity<TimeStampPropertyValue>().HasKey( x => x.PropertyId );
        modelBuilder.Entity<TimeStampPropertyValue>()
            .HasOne<InternalProperty>()
            .WithOne(x => x.TimeStampValue)
            .HasForeignKey<TimeStampPropertyValue>( x => x.PropertyId )
            .IsRequired();
    }

    private static void SetScalePropertyValueToPropertyRelationship( ModelBuilder modelBuilder )
    {
        // These four columns map to private backing fields, and field access mode makes EF Core
        // read and write the fields directly. Any logic in public accessors is bypassed when
        // loading or saving, and renaming a field breaks the mapping because it is named by
        // string.
        modelBuilder.Entity<ScalePropertyValue>().Property<long>("_default").HasColumnName("Default").UsePropertyAccessMode(PropertyAccessMode.Field);
        modelBuilder.Entity<ScalePropertyValue>().Property<long>("_max").HasColumnName("Max").UsePropertyAccessMode(PropertyAccessMode.Field);
        // Off and Initial are nullable longs, so those columns allow NULL, while Default and Max
        // are required.
        modelBuilder.Entity<ScalePropertyValue>().Property<long?>("_off").HasColumnName("Off").UsePropertyAccessMode(PropertyAccessMode.Field);
        modelBuilder.Entity<ScalePropertyValue>().Property<long?>("_initial").HasColumnName("Initial").UsePropertyAccessMode(PropertyAccessMode.Field);
        modelBuilder.Entity<ScalePropertyValue>().HasKey( x => x.PropertyId );
        modelBuilder.Entity<ScalePropertyValue>()
            .HasOne<InternalProperty>()
            .WithOne(x => x.ScaleValue)
            .HasForeignKey<ScalePropertyValue>( x => x.PropertyId )
            .IsRequired();
    }

    private static void SetupProperty( ModelBuilder modelBuilder )
    {
        modelBuilder.Entity<InternalProperty>().HasKey( x => x.Id );
        // Info is an owned type, so by EF Core's default its members are stored as columns of the
        // InternalProperty table, not in a table of their own.
        modelBuilder.Entity<InternalProperty>().OwnsOne( x => x.Info );
    }

    private static void SetPropertyToProjectInfoRelationship( ModelBuilder modelBuilder )
    {
        modelBuilder.Entity<InternalProperty>()
            .HasOne<ProjectInfo>()
            .WithMany()
            .HasForeignKey( x => x.ProjectId )
            .IsRequired();
    }

    private static void SetupProjectDriverInfo( ModelBuilder modelBuilder )
    {
        modelBuilder.Entity<ProjectDriverInfo>().HasKey( x => x.Id );
        // Stored in the database's xml column type, which the Npgsql provider maps for PostgreSQL,
        // so the value must be well-formed XML or the write fails.
        modelBuilder.Entity<ProjectDriverInfo>().Property( x => x.Xml ).HasColumnType( "xml" );
    }

    private static void SetPropertyToProjectDriverInfoRelationship( ModelBuilder modelBuilder )
    {
        modelBuilder.Entity<InternalProperty>()
            .HasOne<ProjectDriverInfo>()
            .WithMany()
            .HasForeignKey( x => x.DriverId )
            .IsRequired();
    }

    private static void SetProjectInfoToProjectDriverInfoRelationship( ModelBuilder modelBuilder )
    {
        modelBuilder.Entity<ProjectDriverInfo>()
            .HasOne<ProjectInfo>()
            .WithMany()
            .HasForeignKey( x => x.ProjectId )
            .IsRequired();
    }

    private static void SetDdInfoToProjectDriverInfoRelationship( ModelBuilder modelBuilder )
    {
        // DdInfo uses the driver's id as its key, making it a one-to-one extension of
        // ProjectDriverInfo.
        modelBuilder.Entity<DdInfo>().HasKey( x => x.DriverId );
        modelBuilder.Entity<ProjectDriverInfo>()
            .HasOne<DdInfo>()
            .WithOne()
            .HasForeignKey<DdInfo>( x => x.DriverId )
            .IsRequired();
    }

    private static void SetDdInfoToProjectInfoRelationship( ModelBuilder modelBuilder )
    {
        // DdInfo also carries a required ProjectId, so each row is tied both to its driver and to
        // that driver's project.
        modelBuilder.Entity<ProjectInfo>().HasMany<DdInfo>().WithOne().HasForeignKey( x => x.ProjectId ).IsRequired();
    }

    private static void SetProjectInfoToGeoLocationRelationship( ModelBuilder modelBuilder )
    {
        // GeoLocation and PfOptions both use ProjectId as their primary key, so each project has
        // at most one location and one options row.
        modelBuilder.Entity<GeoLocation>().HasKey( x => x.ProjectId );
        modelBuilder.Entity<ProjectInfo>().HasOne<GeoLocation>().WithOne().HasForeignKey<GeoLocation>( x => x.ProjectId ).IsRequired();
    }

    private static void SetProjectInfoToPfOptionsRelationship( ModelBuilder modelBuilder )
    {
        modelBuilder.Entity<PfOptions>().HasKey( x => x.ProjectId );
        modelBuilder.Entity<ProjectInfo>().HasOne<PfOptions>().WithOne().HasForeignKey<PfOptions>( x => x.ProjectId ).IsRequired();
    }

    private static void SetupFeatures( ModelBuilder modelBuilder )
    {
        modelBuilder.Entity<Feature>().HasKey( x => x.Id );
        // Alternate key on Name plus DriverId makes each feature name unique within one driver,
        // while the same name may appear under other drivers.
        modelBuilder.Entity<Feature>().HasAlternateKey( new[] { "Name", "DriverId" } );
    }

    private static void SetupFeaturesToProjectDriverInfoRelationship( ModelBuilder modelBuilder )
    {
        modelBuilder.Entity<Feature>()
            .HasOne<ProjectDriverInfo>()
            .WithMany()
            .HasForeignKey( x => x.DriverId )
            .IsRequired();
    }

    private static void SetupFeaturesToProjectInfoRelationship( ModelBuilder modelBuilder )
    {
        modelBuilder.Entity<Feature>()
            .HasOne<ProjectInfo>()
            .WithMany()
            .HasForeignKey( x => x.ProjectId )
            .IsRequired();
    }

    public void UpdateProjectToDone( long projectId )
    {
        // Single throws if no project has this id, so callers get an exception rather than a
        // silent no-op. The Done flag is only changed on the tracked entity and reaches the
        // database when SaveChanges is later called on this same context.
        ProjectInfo single = ProjectInfo.Single( x => x.Id == projectId );
        single.Done = true;
    }

    public DateTime GetCurrentDateTime()
    {
        // Returns UTC, not local time, so stored timestamps compared against this value should
        // also be UTC.
        return DateTime.UtcNow;
    }

    public bool IsEntryTracked( object entryObj )
    {
        var entry = Entry( entryObj );
        // An object the context does not know about gets an entry in the Detached state, which is
        // reported as not tracked here.
        return entry != null && entry.State != EntityState.Detached;
    }

    /// <summary>
    /// Resets key properties on an entity to their type's default value so it no longer refers to
    /// its old row or parents, for example before adding a copy as new data.
    /// </summary>
    public void RemoveKeysFromEntity( object entityObj, bool onlyForeign=false )
    {
        // A null entity is ignored rather than passed to Entry.
        if (entityObj == null)
            return;

        var entry = Entry(entityObj);
        foreach (var propertyEntry in entry.Properties)
        {
            var prop = propertyEntry.Metadata;
            // A property is reset when it is a foreign key, or when it is a primary key and
            // onlyForeign is false. For example, with onlyForeign=false a Switch loses Id,
            // ProjectId and DriverId. With onlyForeign=true only ProjectId and DriverId are reset,
            // and Id keeps its value.
            if ( (onlyForeign || !prop.IsPrimaryKey()) && !prop.IsForeignKey() )
                continue;

            // For a long key, Activator.CreateInstance yields 0, the value EF Core treats as an
            // unset key.
            propertyEntry.CurrentValue = Activator.CreateInstance(prop.ClrType);
        }
    }
}
