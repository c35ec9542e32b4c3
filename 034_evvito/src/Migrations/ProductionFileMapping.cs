/*
 * Moves the database schema one step forward or back for the mapping data. Up drops the EcgType
 * column from DDInfo and adds the MappedElement, MappingType and IsUnsigned columns to four
 * tables, and Down reverses exactly those changes. BuildTargetModel runs no SQL. It describes the
 * whole entity model as it stands once Up has run, including keys, indexes and the cascading
 * relationships that tie driver-level rows to ProjectDriverInfo and project-level rows to
 * ProjectInfo. Up and Down touch only those five columns, and every other table appears only in
 * the model description.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using evvito.Database;

namespace evvito.Migrations
{
    /// <summary>
    /// The DbContext attribute binds this migration to EvviToContext. The runner sorts migrations
    /// by the Migration attribute's identifier to decide apply order, so changing that string makes
    /// a database that already recorded it treat it as a new, unapplied step.
    /// </summary>
    [DbContext(typeof(EvviToContext))]
    [Migration("20190731090420_ProductionFileMapping")]
    public class ProductionFileMapping : Migration
    {
        /// <summary>
        /// Each statement alters a different table, so the order of the five steps within Up does
        /// not matter.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping EcgType discards every value stored in it, and Down can bring the column
            // back but not its contents.
            migrationBuilder.DropColumn(
                name: "EcgType",
                table: "DDInfo");

            // The column is nullable, so existing Switches rows read null for MappedElement and no
            // default is needed.
            migrationBuilder.AddColumn<string>(
                name: "MappedElement",
                table: "Switches",
                nullable: true);

            // IsUnsigned is NOT NULL, and PostgreSQL will not add a NOT NULL column to a table
            // that already has rows unless a default fills them, so every existing
            // ScalePropertyValue row gets false.
            migrationBuilder.AddColumn<bool>(
                name: "IsUnsigned",
                table: "ScalePropertyValue",
                nullable: false,
                defaultValue: false);

            // This is the same nullable MappedElement column as on Switches, here added to
            // InternalProperty, which also holds the owned Info columns described in the model
            // below.
            migrationBuilder.AddColumn<string>(
                name: "MappedElement",
                table: "InternalProperty",
                nullable: true);

            // MappingType is an unbounded nullable string, so the database accepts any text or
            // null and leaves any checking to the application.
            migrationBuilder.AddColumn<string>(
                name: "MappingType",
                table: "Feature",
                nullable: true);
        }

        /// <summary>
        /// Runs when the database is rolled back past this migration: the four added columns are
        /// dropped together with whatever they hold, and then EcgType is recreated.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "MappedElement",
                table: "Switches");

            migrationBuilder.DropColumn(
                name: "IsUnsigned",
                table: "ScalePropertyValue");

            migrationBuilder.DropColumn(
                name: "MappedElement",
                table: "InternalProperty");

            migrationBuilder.DropColumn(
                name: "MappingType",
                table: "Feature");

            // EcgType returns as a nullable string column, so every row reads null and the values
            // Up removed are not restored.
            migrationBuilder.AddColumn<string>(
                name: "EcgType",
                table: "DDInfo",
                nullable: true);
        }

        /// <summary>
        /// This method is metadata only. It first lists each entity's properties, keys and indexes,
        /// then declares all relationships in a second block per entity, after every entity they
        /// refer to has been named.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // SerialColumn turns each long Id marked ValueGeneratedOnAdd into a sequence-backed
            // serial column. The value 63 is PostgreSQL's identifier length limit, so longer key
            // and index names are shortened to fit.
            modelBuilder
                .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn)
                .HasAnnotation("ProductVersion", "2.2.4-servicing-10062")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            // Constant, like Feature, InternalProperty, OperatingMode, Permission and Switch,
            // carries an indexed DriverId and an indexed ProjectId. Through the relationships
            // declared further down, each row belongs to one ProjectDriverInfo and one
            // ProjectInfo.
            modelBuilder.Entity("evvito.Models.Constant", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<long>("DriverId");

                    b.Property<string>("Name");

                    b.Property<long>("ProjectId");

                    b.Property<string>("Value");

                    b.HasKey("Id");

                    b.HasIndex("DriverId");

                    b.HasIndex("ProjectId");

                    b.ToTable("Constant");
                });

            // DdInfo has no Id of its own: its key is DriverId, which is also its foreign key to
            // ProjectDriverInfo, so there is at most one DDInfo row per driver. EcgType no longer
            // appears here because Up drops it.
            modelBuilder.Entity("evvito.Models.DdInfo", b =>
                {
                    b.Property<long>("DriverId");

                    b.Property<string>("BasicCode");

                    b.Property<string>("Description");

                    b.Property<string>("DeviceTypeName");

                    b.Property<string>("DocUrl");

                    b.Property<string>("FwVersion");

                    b.Property<string>("Gtin");

                    b.Property<string>("HwVersion");

                    b.Property<string>("InterfaceType");

                    b.Property<string>("ModelId");

                    b.Property<string>("Naed");

                    b.Property<string>("PicRef");

                    b.Property<long>("ProjectId");

                    b.HasKey("DriverId");

                    // The unique index makes the one-to-one link with ProjectInfo hold in the
                    // database. A second DDInfo row for the same project fails on insert even if
                    // it names a different driver.
                    b.HasIndex("ProjectId")
                        .IsUnique();

                    b.ToTable("DDInfo");
                });

            // Holds the individual entries of an enum property, each a numeric Value with its
            // Label.
            modelBuilder.Entity("evvito.Models.EnumPropertyElement", b =>
                {
                    b.Property<long>("EnumPropertyValueId");

                    b.Property<long>("Value");

                    b.Property<string>("Label");

                    // The composite key lets a Value repeat across enum values but only once
                    // within one. For example, (7, 0) and (8, 0) can coexist, while a second (7,
                    // 0) is rejected.
                    b.HasKey("EnumPropertyValueId", "Value");

                    b.ToTable("EnumPropertyElement");
                });

            // EnumPropertyValue, ExpPropertyValue, HexBytesPropertyValue and ScalePropertyValue
            // are all keyed by PropertyId, the Id of the InternalProperty they describe.
            modelBuilder.Entity("evvito.Models.EnumPropertyValue", b =>
                {
                    b.Property<long>("PropertyId");

                    b.Property<long>("Default");

                    // Because PropertyId is both key and foreign key, a property can have at most
                    // one row in this table.
                    b.HasKey("PropertyId");

                    b.ToTable("EnumPropertyValue");
                });

            modelBuilder.Entity("evvito.Models.ExpPropertyValue", b =>
                {
                    b.Property<long>("PropertyId");

                    b.Property<long>("Default");

                    b.Property<long>("StartIndex");

                    b.Property<string>("Values");

                    b.HasKey("PropertyId");

                    b.ToTable("ExpPropertyValue");
                });

            // MappingType appears here because Up adds it as a column.
            modelBuilder.Entity("evvito.Models.Feature", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("DisplayName");

                    b.Property<long>("DriverId");

                    b.Property<string>("MappingType");

                    // Name is required because it is part of the alternate key declared below, and
                    // key columns cannot be null.
                    b.Property<string>("Name")
                        .IsRequired();

                    b.Property<long>("ProjectId");

                    b.Property<string>("PropertiesSet");

                    b.HasKey("Id");

                    // The alternate key makes (Name, DriverId) unique, so two features of the same
                    // driver cannot share a name, while different drivers may reuse one.
                    b.HasAlternateKey("Name", "DriverId");

                    b.HasIndex("DriverId");

                    b.HasIndex("ProjectId");

                    b.ToTable("Feature");
                });

            // GeoLocation shares its key with ProjectInfo, giving at most one location per
            // project.
            modelBuilder.Entity("evvito.Models.GeoLocation", b =>
                {
                    b.Property<long>("ProjectId");

                    b.Property<double>("Latitude");

                    b.Property<double>("Longitude");

                    b.Property<double>("TimeZone");

                    b.HasKey("ProjectId");

                    b.ToTable("GeoLocation");
                });

            // Default, Initial and Off are kept as strings here, while the length is a separate
            // long column.
            modelBuilder.Entity("evvito.Models.HexBytesPropertyValue", b =>
                {
                    b.Property<long>("PropertyId");

                    b.Property<string>("Default");

                    b.Property<string>("Initial");

                    b.Property<long>("Lenght");

                    b.Property<string>("Off");

                    b.HasKey("PropertyId");

                    b.ToTable("HexBytesPropertyValue");
                });

            // InternalProperty is the hub of the property tables: its Id serves as the PropertyId
            // of the four value tables, and its owned Info part is stored in this same table.
            modelBuilder.Entity("evvito.Models.InternalProperty", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("AccessType");

                    b.Property<long>("DriverId");

                    b.Property<int>("Format");

                    // This property matches the column that Up adds to InternalProperty.
                    b.Property<string>("MappedElement");

                    b.Property<long>("PermissionIndex");

                    b.Property<string>("ProgrammingValue");

                    b.Property<long>("ProjectId");

                    b.HasKey("Id");

                    b.HasIndex("DriverId");

                    b.HasIndex("ProjectId");

                    b.ToTable("InternalProperty");
                });

            modelBuilder.Entity("evvito.Models.OperatingMode", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Description");

                    b.Property<string>("DisplayName");

                    b.Property<long>("DriverId");

                    b.Property<string>("FeatureSet");

                    b.Property<string>("Name");

                    b.Property<long>("ProjectId");

                    b.Property<string>("ValuesSet");

                    b.HasKey("Id");

                    b.HasIndex("DriverId");

                    b.HasIndex("ProjectId");

                    b.ToTable("OperatingModes");
                });

            modelBuilder.Entity("evvito.Models.Permission", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("BitIndex");

                    b.Property<long>("DriverId");

                    b.Property<string>("Name");

                    b.Property<long>("ProjectId");

                    b.HasKey("Id");

                    b.HasIndex("DriverId");

                    b.HasIndex("ProjectId");

                    b.ToTable("Permissions");
                });

            // PfOptions is another one-per-project table keyed by ProjectId, holding flags and a
            // ReworkKey string.
            modelBuilder.Entity("evvito.Models.PfOptions", b =>
                {
                    b.Property<long>("ProjectId");

                    b.Property<bool>("DisableFamilyProgramming");

                    b.Property<bool>("IsProtected");

                    b.Property<bool>("LockSetup");

                    b.Property<string>("ReworkKey");

                    b.Property<bool>("Verify");

                    b.HasKey("ProjectId");

                    b.ToTable("PfOptions");
                });

            // A project can have many ProductionFile rows, each storing its Binary as bytea
            // together with a CreationDate.
            modelBuilder.Entity("evvito.Models.ProductionFile", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<byte[]>("Binary");

                    b.Property<DateTime>("CreationDate");

                    b.Property<long>("ProjectId");

                    b.HasKey("Id");

                    b.HasIndex("ProjectId");

                    b.ToTable("ProductionFile");
                });

            modelBuilder.Entity("evvito.Models.ProjectDriverInfo", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<long>("ProjectId");

                    // The xml column type makes PostgreSQL check that the stored text is
                    // well-formed XML, so malformed data fails when written rather than later when
                    // read.
                    b.Property<string>("Xml")
                        .HasColumnType("xml");

                    b.HasKey("Id");

                    b.HasIndex("ProjectId");

                    b.ToTable("ProjectDriverInfo");
                });

            modelBuilder.Entity("evvito.Models.ProjectInfo", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreationDate");

                    b.Property<string>("Customer");

                    b.Property<string>("Description");

                    b.Property<bool>("Done");

                    b.Property<string>("Name");

                    b.Property<string>("OrderCode");

                    b.HasKey("Id");

                    b.ToTable("ProjectInfo");
                });

            // Default, Exponent, Max, Min, Multiplier and Offset are required, while Initial and
            // Off below are nullable.
            modelBuilder.Entity("evvito.Models.ScalePropertyValue", b =>
                {
                    b.Property<long>("PropertyId");

                    b.Property<long>("Default");

                    b.Property<long>("Exponent");

                    // Being long?, Initial may be absent, which the database stores as null.
                    b.Property<long?>("Initial");

                    // This is the column Up adds with a default of false.
                    b.Property<bool>("IsUnsigned");

                    b.Property<long>("Max");

                    b.Property<long>("Min");

                    b.Property<double>("Multiplier");

                    b.Property<long?>("Off");

                    b.Property<long>("Offset");

                    b.HasKey("PropertyId");

                    b.ToTable("ScalePropertyValue");
                });

            // The table names Switches, OperatingModes and Permissions differ from their class
            // names, so raw SQL must use the table names.
            modelBuilder.Entity("evvito.Models.Switch", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<long>("DriverId");

                    b.Property<string>("MappedElement");

                    b.Property<string>("Name");

                    b.Property<long>("ProjectId");

                    b.Property<string>("Value");

                    b.HasKey("Id");

                    b.HasIndex("DriverId");

                    b.HasIndex("ProjectId");

                    b.ToTable("Switches");
                });

            // Relationships start here. WithMany() without a name gives the principal no
            // collection navigation, so the link exists only as the foreign key on this side.
            modelBuilder.Entity("evvito.Models.Constant", b =>
                {
                    b.HasOne("evvito.Models.ProjectDriverInfo")
                        .WithMany()
                        .HasForeignKey("DriverId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("evvito.Models.ProjectInfo")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // DdInfo is the dependent in both one-to-one links, which is why HasForeignKey names
            // it explicitly.
            modelBuilder.Entity("evvito.Models.DdInfo", b =>
                {
                    // Every relationship in this model cascades, so deleting a ProjectDriverInfo
                    // deletes its DDInfo row.
                    b.HasOne("evvito.Models.ProjectDriverInfo")
                        .WithOne()
                        .HasForeignKey("evvito.Models.DdInfo", "DriverId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Together with the unique ProjectId index, this makes DDInfo one per project
                    // as well as one per driver.
                    b.HasOne("evvito.Models.ProjectInfo")
                        .WithOne()
                        .HasForeignKey("evvito.Models.DdInfo", "ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // "Values" names the collection on EnumPropertyValue, so an enum value can be loaded
            // with its elements, and deleting it deletes them.
            modelBuilder.Entity("evvito.Models.EnumPropertyElement", b =>
                {
                    b.HasOne("evvito.Models.EnumPropertyValue")
                        .WithMany("Values")
                        .HasForeignKey("EnumPropertyValueId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // EnumValue is the navigation on InternalProperty. Deleting the property deletes this
            // row, which in turn deletes its elements.
            modelBuilder.Entity("evvito.Models.EnumPropertyValue", b =>
                {
                    b.HasOne("evvito.Models.InternalProperty")
                        .WithOne("EnumValue")
                        .HasForeignKey("evvito.Models.EnumPropertyValue", "PropertyId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("evvito.Models.ExpPropertyValue", b =>
                {
                    b.HasOne("evvito.Models.InternalProperty")
                        .WithOne("ExpValue")
                        .HasForeignKey("evvito.Models.ExpPropertyValue", "PropertyId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Deleting a ProjectInfo removes features twice over: directly through ProjectId and
            // through its ProjectDriverInfo rows via DriverId. PostgreSQL accepts such multiple
            // cascade paths.
            modelBuilder.Entity("evvito.Models.Feature", b =>
                {
                    b.HasOne("evvito.Models.ProjectDriverInfo")
                        .WithMany()
                        .HasForeignKey("DriverId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("evvito.Models.ProjectInfo")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("evvito.Models.GeoLocation", b =>
                {
                    b.HasOne("evvito.Models.ProjectInfo")
                        .WithOne()
                        .HasForeignKey("evvito.Models.GeoLocation", "ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("evvito.Models.HexBytesPropertyValue", b =>
                {
                    b.HasOne("evvito.Models.InternalProperty")
                        .WithOne("HexBytesValue")
                        .HasForeignKey("evvito.Models.HexBytesPropertyValue", "PropertyId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // InternalProperty's relationships follow the same driver-and-project pattern as
            // Constant and Feature.
            modelBuilder.Entity("evvito.Models.InternalProperty", b =>
                {
                    b.HasOne("evvito.Models.ProjectDriverInfo")
                        .WithMany()
                        .HasForeignKey("DriverId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("evvito.Models.ProjectInfo")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // OwnsOne maps DisplayInfo as part of InternalProperty rather than as its own
                    // entity: ToTable puts DisplayName, Name, Unit and ValueType in the owner's
                    // row.
                    b.OwnsOne("evvito.Models.DisplayInfo", "Info", b1 =>
                        {
                            b1.Property<long>("InternalPropertyId");

                            b1.Property<string>("DisplayName");

                            b1.Property<string>("Name");

                            b1.Property<string>("Unit");

                            b1.Property<int>("ValueType");

                            // InternalPropertyId is the owner's Id, so the owned part has no key
                            // column of its own and exists only alongside its property.
                            b1.HasKey("InternalPropertyId");

                            b1.ToTable("InternalProperty");

                            // This links Info back to its owner, and it is deleted with it.
                            b1.HasOne("evvito.Models.InternalProperty")
                                .WithOne("Info")
                                .HasForeignKey("evvito.Models.DisplayInfo", "InternalPropertyId")
                                .OnDelete(DeleteBehavior.Cascade);
                        });
                });

            modelBuilder.Entity("evvito.Models.OperatingMode", b =>
                {
                    b.HasOne("evvito.Models.ProjectDriverInfo")
                        .WithMany()
                        .HasForeignKey("DriverId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("evvito.Models.ProjectInfo")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("evvito.Models.Permission", b =>
                {
                    b.HasOne("evvito.Models.ProjectDriverInfo")
                        .WithMany()
                        .HasForeignKey("DriverId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("evvito.Models.ProjectInfo")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // PfOptions follows the same one-per-project pattern as GeoLocation.
            modelBuilder.Entity("evvito.Models.PfOptions", b =>
                {
                    b.HasOne("evvito.Models.ProjectInfo")
                        .WithOne()
                        .HasForeignKey("evvito.Models.PfOptions", "ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // ProductionFile depends only on ProjectInfo, with no driver link, so it is removed
            // only when its project is.
            modelBuilder.Entity("evvito.Models.ProductionFile", b =>
                {
                    b.HasOne("evvito.Models.ProjectInfo")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // A project can have many ProjectDriverInfo rows. Deleting a project removes them, and
            // through them every driver-level table above.
            modelBuilder.Entity("evvito.Models.ProjectDriverInfo", b =>
                {
                    b.HasOne("evvito.Models.ProjectInfo")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // ScaleValue is the navigation on InternalProperty; the other value tables follow the
            // same one-to-one pattern.
            modelBuilder.Entity("evvito.Models.ScalePropertyValue", b =>
                {
                    b.HasOne("evvito.Models.InternalProperty")
                        .WithOne("ScaleValue")
                        .HasForeignKey("evvito.Models.ScalePropertyValue", "PropertyId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Switch, like the other driver-level tables, is deleted both with its driver and with
            // its project.
            modelBuilder.Entity("evvito.Models.Switch", b =>
                {
                    b.HasOne("evvito.Models.ProjectDriverInfo")
                        .WithMany()
                        .HasForeignKey("DriverId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("evvito.Models.ProjectInfo")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });
#pragma warning restore 612, 618
        }
    }
}
