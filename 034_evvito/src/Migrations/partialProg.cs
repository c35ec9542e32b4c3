/*
 * Adds a non-null boolean Programming column to the Feature table and drops it again when the
 * migration is reverted. Up runs when the migration is applied and Down when it is rolled back, so
 * Down has to undo exactly what Up does. BuildTargetModel does not touch the database. It
 * describes the whole entity model as it stands once Up has run: first the columns, keys and
 * indexes of each entity, then a second pass over the same entities that wires their foreign keys
 * and delete rules. EF Core compares against this description when the model changes again.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using System;
using evvito.Database;

namespace evvito.Migrations
{
    /// <summary>
    /// The DbContext attribute ties the migration to EvviToContext. The migration ID orders it
    /// among the other migrations and is the value recorded in the database's migration history
    /// once it has been applied.
    /// </summary>
    [DbContext(typeof(EvviToContext))]
    [Migration("20191209062755_partialProg")]
    public class partialProg : Migration
    {
        /// <summary>
        /// Schema change applied when moving forward: one column on an existing table, with no data
        /// rewritten apart from the default fill.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is NOT NULL, so rows already in Feature need a value when it is added.
            // Giving a default of true fills every existing feature with true instead of making
            // the ALTER fail on a populated table.
            migrationBuilder.AddColumn<bool>(
                name: "Programming",
                table: "Feature",
                nullable: false,
                defaultValue: true);
        }

        /// <summary>
        /// Reverses Up so the schema matches the previous migration's model.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored Programming value, and re-applying Up
            // afterwards resets them all to true.
            migrationBuilder.DropColumn(
                name: "Programming",
                table: "Feature");
        }

        /// <summary>
        /// Snapshot of the full model after this migration; it must agree with Up, because it shows
        /// Programming as a bool on Feature.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // Serial columns make PostgreSQL generate the long Id keys marked ValueGeneratedOnAdd
            // below. The identifier limit of 63 matches PostgreSQL's maximum name length, and EF
            // Core shortens longer generated key and index names to fit.
            modelBuilder
                .HasAnnotation("Npgsql:ValueGenerationStrategy", Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.NpgsqlValueGenerationStrategy.SerialColumn)
                .HasAnnotation("ProductVersion", "2.2.6-servicing-10079")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            // Constant rows hang off both a driver (ProjectDriverInfo) and a project. The
            // non-unique indexes on DriverId and ProjectId serve the foreign keys declared further
            // down.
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

            // DriverId is both the primary key and the foreign key to ProjectDriverInfo, so a
            // driver has at most one DdInfo row and that row shares the driver's key.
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

                    // The unique index on ProjectId backs the one-to-one link to ProjectInfo
                    // declared later, so a project can own at most one DdInfo. A second insert for
                    // the same project fails.
                    b.HasIndex("ProjectId")
                        .IsUnique();

                    b.ToTable("DDInfo");
                });

            // The composite key (EnumPropertyValueId, Value) makes each Value string appear once
            // per enum value, and makes Value effectively required because key columns cannot be
            // null.
            modelBuilder.Entity("evvito.Models.EnumPropertyElement", b =>
                {
                    b.Property<long>("EnumPropertyValueId");

                    b.Property<string>("Value");

                    b.Property<string>("Label");

                    b.HasKey("EnumPropertyValueId", "Value");

                    b.ToTable("EnumPropertyElement");
                });

            // PropertyId is both the key and the link to InternalProperty, so each internal
            // property has at most one enum value description. The same pattern holds for
            // HexBytesPropertyValue, ScalePropertyValue and TimeStampPropertyValue.
            modelBuilder.Entity("evvito.Models.EnumPropertyValue", b =>
                {
                    b.Property<long>("PropertyId");

                    b.Property<string>("Default");

                    b.Property<string>("ListReference");

                    // Max and Min are nullable ints here, so either bound may be absent and stored
                    // as NULL.
                    b.Property<int?>("Max");

                    b.Property<int?>("Min");

                    b.HasKey("PropertyId");

                    b.ToTable("EnumPropertyValue");
                });

            // Feature is the entity the migration alters. Name is required, and together with
            // DriverId it forms an alternate key.
            modelBuilder.Entity("evvito.Models.Feature", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("DisplayName");

                    b.Property<long>("DriverId");

                    b.Property<string>("MappingType");

                    b.Property<string>("Name")
                        .IsRequired();

                    // Appears here with no column type or default of its own. The default of true
                    // exists only as the value Up supplied for rows present at migration time.
                    b.Property<bool>("Programming");

                    b.Property<long>("ProjectId");

                    b.Property<string>("PropertiesSet");

                    b.HasKey("Id");

                    // The alternate key turns (Name, DriverId) into a unique constraint, so two
                    // features of one driver cannot share a name. EF Core also refuses to change a
                    // tracked entity's alternate key values, so renaming a feature means replacing
                    // the row.
                    b.HasAlternateKey("Name", "DriverId");

                    b.HasIndex("DriverId");

                    b.HasIndex("ProjectId");

                    b.ToTable("Feature");
                });

            // Keyed by ProjectId alone, so each project has at most one location row.
            modelBuilder.Entity("evvito.Models.GeoLocation", b =>
                {
                    b.Property<long>("ProjectId");

                    b.Property<double>("Latitude");

                    b.Property<double>("Longitude");

                    b.Property<double>("TimeZone");

                    b.HasKey("ProjectId");

                    b.ToTable("GeoLocation");
                });

            // The property name Lenght is used as it stands; it is also the column name, so code
            // and SQL must match this spelling.
            modelBuilder.Entity("evvito.Models.HexBytesPropertyValue", b =>
                {
                    b.Property<long>("PropertyId");

                    b.Property<string>("Default");

                    b.Property<string>("Initial");

                    b.Property<long>("Lenght");

                    b.HasKey("PropertyId");

                    b.ToTable("HexBytesPropertyValue");
                });

            // InternalProperty is the parent of the four value tables and also carries an owned
            // DisplayInfo stored in the same table, as declared in the relationships section.
            modelBuilder.Entity("evvito.Models.InternalProperty", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("AccessType");

                    b.Property<long>("DriverId");

                    b.Property<int>("Format");

                    b.Property<bool>("Hidden");

                    b.Property<string>("Json");

                    b.Property<string>("MappedElement");

                    b.Property<long>("PermissionIndex");

                    b.Property<string>("ProgrammingValue");

                    b.Property<long>("ProjectId");

                    b.HasKey("Id");

                    b.HasIndex("DriverId");

                    b.HasIndex("ProjectId");

                    b.ToTable("InternalProperty");
                });

            // OperatingMode maps to the plural table name OperatingModes, unlike most entities
            // here.
            modelBuilder.Entity("evvito.Models.OperatingMode", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Description");

                    b.Property<long>("DisplayIndex");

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

            // Permissions are numbered by BitIndex per driver and project. No uniqueness is
            // declared on BitIndex, so duplicates are not rejected by the schema.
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

            // Keyed by ProjectId, giving one options row per project, linked one-to-one further
            // down.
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

            // Binary holds raw bytes in the row itself. The ProjectId index serves listing the
            // files of one project.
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

            // Each ProjectDriverInfo belongs to one project. Its Id is the DriverId that most
            // driver-scoped entities point to.
            modelBuilder.Entity("evvito.Models.ProjectDriverInfo", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<long>("ProjectId");

                    // The explicit column type stores Xml in PostgreSQL's xml type rather than
                    // text, so the database checks that values are well-formed XML on write.
                    b.Property<string>("Xml")
                        .HasColumnType("xml");

                    b.HasKey("Id");

                    b.HasIndex("ProjectId");

                    b.ToTable("ProjectDriverInfo");
                });

            // ProjectInfo is the root most other entities cascade from. Its only outgoing link is
            // the optional image reference through LuminaireImageHash.
            modelBuilder.Entity("evvito.Models.ProjectInfo", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreationDate");

                    b.Property<string>("Customer");

                    b.Property<string>("Description");

                    b.Property<bool>("Done");

                    b.Property<string>("LuminaireImageHash");

                    b.Property<string>("Name");

                    b.Property<string>("OrderCode");

                    b.Property<string>("Owner");

                    b.HasKey("Id");

                    // Indexes the string foreign key to ProjectLuminaireImage, whose primary key
                    // is the Hash itself.
                    b.HasIndex("LuminaireImageHash");

                    b.ToTable("ProjectInfo");
                });

            modelBuilder.Entity("evvito.Models.ProjectLuminaireImage", b =>
                {
                    b.Property<string>("Hash")
                        .ValueGeneratedOnAdd();

                    b.Property<byte[]>("Image");

                    b.HasKey("Hash");

                    b.ToTable("ProjectLuminaireImage");
                });

            // Initial and Off are nullable longs while Default, Min and Max are required, so only
            // the first two may be missing for a scale property.
            modelBuilder.Entity("evvito.Models.ScalePropertyValue", b =>
                {
                    b.Property<long>("PropertyId");

                    b.Property<long>("Default");

                    b.Property<long>("Exponent");

                    b.Property<long?>("Initial");

                    b.Property<bool>("IsUnsigned");

                    b.Property<long>("Max");

                    b.Property<long>("Min");

                    b.Property<double>("Multiplier");

                    b.Property<long?>("Off");

                    b.Property<long>("Offset");

                    b.HasKey("PropertyId");

                    b.ToTable("ScalePropertyValue");
                });

            // Switch uses the plural table name Switches and, like the other driver-scoped
            // entities, is indexed on both foreign keys.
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

            // Holds only a Default string, keyed one-to-one to an InternalProperty.
            modelBuilder.Entity("evvito.Models.TimeStampPropertyValue", b =>
                {
                    b.Property<long>("PropertyId");

                    b.Property<string>("Default");

                    b.HasKey("PropertyId");

                    b.ToTable("TimeStampPropertyValue");
                });

            // Second pass: relationships for the entities declared above. Deleting a driver or a
            // project deletes its constants in the database.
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

            // Both links are one-to-one. Deleting the driver or the project removes the DdInfo
            // row, whichever goes first.
            modelBuilder.Entity("evvito.Models.DdInfo", b =>
                {
                    b.HasOne("evvito.Models.ProjectDriverInfo")
                        .WithOne()
                        .HasForeignKey("evvito.Models.DdInfo", "DriverId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("evvito.Models.ProjectInfo")
                        .WithOne()
                        .HasForeignKey("evvito.Models.DdInfo", "ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Elements are reachable through EnumPropertyValue's Values collection. Deleting an
            // InternalProperty cascades to its enum value and then on to these elements.
            modelBuilder.Entity("evvito.Models.EnumPropertyElement", b =>
                {
                    b.HasOne("evvito.Models.EnumPropertyValue")
                        .WithMany("Values")
                        .HasForeignKey("EnumPropertyValueId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // The navigation names EnumValue, HexBytesValue, ScaleValue and TimeStampValue on
            // InternalProperty are what let code load each value row from its property.
            modelBuilder.Entity("evvito.Models.EnumPropertyValue", b =>
                {
                    b.HasOne("evvito.Models.InternalProperty")
                        .WithOne("EnumValue")
                        .HasForeignKey("evvito.Models.EnumPropertyValue", "PropertyId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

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

            // An internal property is removed both when its driver is deleted and when its project
            // is deleted, so a project delete reaches it directly and also through
            // ProjectDriverInfo.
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

                    // DisplayInfo is an owned type keyed by the owner's Id and mapped to the
                    // InternalProperty table. Its columns live in the same row and cannot exist
                    // without the property.
                    b.OwnsOne("evvito.Models.DisplayInfo", "Info", b1 =>
                        {
                            b1.Property<long>("InternalPropertyId");

                            b1.Property<string>("DisplayName");

                            b1.Property<string>("Name");

                            b1.Property<string>("Unit");

                            b1.Property<int>("ValueType");

                            b1.HasKey("InternalPropertyId");

                            b1.ToTable("InternalProperty");

                            // The owned part's key equals its owner's key, so each
                            // InternalProperty has exactly one Info slot, and deleting the
                            // property deletes its display data with it.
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

            modelBuilder.Entity("evvito.Models.PfOptions", b =>
                {
                    b.HasOne("evvito.Models.ProjectInfo")
                        .WithOne()
                        .HasForeignKey("evvito.Models.PfOptions", "ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("evvito.Models.ProductionFile", b =>
                {
                    b.HasOne("evvito.Models.ProjectInfo")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("evvito.Models.ProjectDriverInfo", b =>
                {
                    b.HasOne("evvito.Models.ProjectInfo")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("evvito.Models.ProjectInfo", b =>
                {
                    // No delete behaviour is set and LuminaireImageHash is a nullable string. The
                    // relationship is therefore optional and does not cascade, so deleting an
                    // image does not delete the projects that reference it.
                    b.HasOne("evvito.Models.ProjectLuminaireImage")
                        .WithMany()
                        .HasForeignKey("LuminaireImageHash");
                });

            // Same one-to-one pattern as the other value tables: the scale row's PropertyId is the
            // InternalProperty's Id, and it is deleted together with the property.
            modelBuilder.Entity("evvito.Models.ScalePropertyValue", b =>
                {
                    b.HasOne("evvito.Models.InternalProperty")
                        .WithOne("ScaleValue")
                        .HasForeignKey("evvito.Models.ScalePropertyValue", "PropertyId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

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

            // Completes the set of four value kinds an InternalProperty can own. Each cascades
            // from the property, so removing a project clears all of them through
            // InternalProperty.
            modelBuilder.Entity("evvito.Models.TimeStampPropertyValue", b =>
                {
                    b.HasOne("evvito.Models.InternalProperty")
                        .WithOne("TimeStampValue")
                        .HasForeignKey("evvito.Models.TimeStampPropertyValue", "PropertyId")
                        .OnDelete(DeleteBehavior.Cascade);
                });
        }
    }
}
