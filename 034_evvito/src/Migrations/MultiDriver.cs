/*
 * Defines one schema step for the EF Core context on PostgreSQL. Up makes the index on
 * DDInfo.ProjectId non-unique and adds two non-nullable boolean columns to PfOptions; Down drops
 * those columns and makes the index unique again. Each direction swaps the index by dropping it
 * and recreating it under the same name. BuildTargetModel records the entity model as it stands
 * after Up: its tables, keys, indexes and relationships. EF's migration tooling reads that model;
 * it is not applied to the database.
 */
namespace evvito.Migrations
{
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;
    using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
    using System;
    using evvito.Database;

    /// <summary>
    /// Binds this migration to EvviToContext. The Migration attribute id sets its place in the
    /// ordered migration history, so renaming it would make the tool treat this as a new step.
    /// </summary>
    [DbContext(typeof(EvviToContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20201102122821_MultiDriver")]
    public class MultiDriver : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <summary>
        /// Drops the index and then recreates it with the same name and column but without unique:
        /// true, so afterwards several DDInfo rows may share one ProjectId. The two AddColumn calls
        /// between those steps touch a different table, so their place in the order does not
        /// matter.
        /// </summary>
        protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // This drop has to come before CreateIndex because both use the name
            // IX_DDInfo_ProjectId. Creating first would clash with the existing index of that
            // name.
            migrationBuilder.DropIndex(name: "IX_DDInfo_ProjectId", table: "DDInfo");

            // A non-nullable column added to a table that already holds rows needs a value for
            // those rows. Each existing PfOptions row gets true. For example, a table with three
            // option rows ends with SingleProgramming = true on all three.
            migrationBuilder.AddColumn<bool>(
                name: "SingleProgramming",
                table: "PfOptions",
                nullable: false,
                defaultValue: true);

            // Existing rows get false, the opposite of the column above. An upgraded project
            // therefore starts with SingleProgramming on and SingleProgrammingUxEnabled off.
            migrationBuilder.AddColumn<bool>(
                name: "SingleProgrammingUxEnabled",
                table: "PfOptions",
                nullable: false,
                defaultValue: false);

            // Recreated without unique, so the index still serves lookups by ProjectId but no
            // longer rejects a second DDInfo row for the same project.
            migrationBuilder.CreateIndex(
                name: "IX_DDInfo_ProjectId",
                table: "DDInfo",
                column: "ProjectId");
        }

        /// <summary>
        /// Reverses Up in the same shape: drop the index, remove both columns, then recreate the
        /// index as unique.
        /// </summary>
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Must run before the CreateIndex at the end, for the same name clash as in Up.
            migrationBuilder.DropIndex(name: "IX_DDInfo_ProjectId", table: "DDInfo");

            // Dropping the column discards its stored values. Running Up again brings the column
            // back only with its default of true.
            migrationBuilder.DropColumn(
                name: "SingleProgramming",
                table: "PfOptions");

            // These values are also lost on Down, and re-running Up refills the column with false.
            migrationBuilder.DropColumn(
                name: "SingleProgrammingUxEnabled",
                table: "PfOptions");

            // With unique: true, creation fails if any ProjectId has two or more DDInfo rows when
            // Down runs. For example, two rows with ProjectId 7 make this step fail, so such rows
            // have to be reduced to one per project before rolling back.
            migrationBuilder.CreateIndex(
                name: "IX_DDInfo_ProjectId",
                table: "DDInfo",
                column: "ProjectId",
                unique: true);
        }

        /// <summary>
        /// Entities are declared in two passes. The first pass gives their properties, keys,
        /// indexes and table names. The second pass adds relationships that refer to entities by
        /// string name, so each name there must match an entity declared in the first pass.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // SerialColumn makes PostgreSQL serial columns generate the long Id keys marked
            // ValueGeneratedOnAdd below. The limit of 63 is PostgreSQL's identifier length, so EF
            // shortens any key or index name it generates that would be longer.
            modelBuilder
                .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn)
                .HasAnnotation("ProductVersion", "2.2.6-servicing-10079")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            // Constant has a database-generated Id. It is indexed on both DriverId and ProjectId
            // because both are cascading foreign keys declared in the second pass.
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

            // DriverId is the primary key here, so there is at most one DdInfo per driver. The
            // relationship further down turns this into a one-to-one with ProjectDriverInfo on
            // that shared key.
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

                    // A plain non-unique index, which is the state Up produces. The unique form
                    // exists only after Down.
                    b.HasIndex("ProjectId");

                    b.ToTable("DDInfo");
                });

            modelBuilder.Entity("evvito.Models.EnumPropertyElement", b =>
                {
                    b.Property<long>("EnumPropertyValueId");

                    b.Property<string>("Value");

                    b.Property<string>("Label");

                    // The composite key lets a Value appear once per EnumPropertyValueId. For
                    // example, (5, "A") and (6, "A") can coexist, but a second (5, "A") is
                    // rejected.
                    b.HasKey("EnumPropertyValueId", "Value");

                    b.ToTable("EnumPropertyElement");
                });

            // Keyed by PropertyId rather than an Id of its own, so the row shares its key with one
            // InternalProperty. Max and Min are nullable and may be absent.
            modelBuilder.Entity("evvito.Models.EnumPropertyValue", b =>
                {
                    b.Property<long>("PropertyId");

                    b.Property<string>("Default");

                    b.Property<string>("ListReference");

                    b.Property<int?>("Max");

                    b.Property<int?>("Min");

                    b.HasKey("PropertyId");

                    b.ToTable("EnumPropertyValue");
                });

            modelBuilder.Entity("evvito.Models.Feature", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("DisplayName");

                    b.Property<long>("DriverId");

                    b.Property<string>("FeatureDependencies");

                    b.Property<string>("Json");

                    b.Property<bool>("LockProgramming");

                    b.Property<string>("MappingType");

                    // Name is required because it is part of the alternate key below, and key
                    // columns cannot hold null.
                    b.Property<string>("Name")
                        .IsRequired();

                    b.Property<bool>("Programming");

                    b.Property<long>("ProjectId");

                    b.Property<string>("PropertiesSet");

                    b.HasKey("Id");

                    // The alternate key becomes a unique constraint on Name plus DriverId. A
                    // feature name can be used once per driver, and the same name may repeat under
                    // different drivers.
                    b.HasAlternateKey("Name", "DriverId");

                    b.HasIndex("DriverId");

                    b.HasIndex("ProjectId");

                    b.ToTable("Feature");
                });

            // Keyed by ProjectId, so a project has at most one location row.
            modelBuilder.Entity("evvito.Models.GeoLocation", b =>
                {
                    b.Property<long>("ProjectId");

                    b.Property<double>("Latitude");

                    b.Property<double>("Longitude");

                    b.Property<double>("TimeZone");

                    b.HasKey("ProjectId");

                    b.ToTable("GeoLocation");
                });

            // Uses the same shared-key scheme as EnumPropertyValue: the row's key is the Id of the
            // InternalProperty it belongs to.
            modelBuilder.Entity("evvito.Models.HexBytesPropertyValue", b =>
                {
                    b.Property<long>("PropertyId");

                    b.Property<string>("Default");

                    b.Property<string>("Initial");

                    b.Property<long>("Lenght");

                    b.HasKey("PropertyId");

                    b.ToTable("HexBytesPropertyValue");
                });

            // The enum, hex-bytes, scale and time-stamp value rows are keyed by this entity's Id.
            // Its display data lives in an owned type declared in the second pass.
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

                    // The table name differs from the entity name. ToTable sets the real table, so
                    // raw SQL must use OperatingModes, and likewise Permissions and Switches
                    // below.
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

            // Keyed by ProjectId, so there is one options row per project.
            modelBuilder.Entity("evvito.Models.PfOptions", b =>
                {
                    b.Property<long>("ProjectId");

                    b.Property<bool>("DisableFamilyProgramming");

                    b.Property<bool>("IsProtected");

                    b.Property<bool>("LockSetup");

                    b.Property<string>("ProgramAs");

                    b.Property<string>("ReworkKey");

                    // Both columns added by Up are listed so that this recorded model matches the
                    // schema Up leaves behind.
                    b.Property<bool>("SingleProgramming");

                    b.Property<bool>("SingleProgrammingUxEnabled");

                    b.Property<bool>("Verify");

                    b.HasKey("ProjectId");

                    b.ToTable("PfOptions");
                });

            modelBuilder.Entity("evvito.Models.ProductionFile", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    // A byte[] maps to a PostgreSQL bytea column, so the file content is stored
                    // inline in the row.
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

                    // The xml column type makes PostgreSQL check that stored text is well-formed
                    // XML on insert or update, which a text column would not do.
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

                    b.Property<string>("LuminaireImageHash");

                    b.Property<string>("Name");

                    b.Property<string>("OrderCode");

                    b.Property<string>("Owner");

                    b.HasKey("Id");

                    // Indexes the foreign key that points at ProjectLuminaireImage.
                    b.HasIndex("LuminaireImageHash");

                    b.ToTable("ProjectInfo");
                });

            modelBuilder.Entity("evvito.Models.ProjectLuminaireImage", b =>
                {
                    b.Property<string>("Hash")
                        .ValueGeneratedOnAdd();

                    b.Property<byte[]>("Image");

                    // Images are keyed by Hash, so any projects holding the same
                    // LuminaireImageHash refer to one shared image row.
                    b.HasKey("Hash");

                    b.ToTable("ProjectLuminaireImage");
                });

            modelBuilder.Entity("evvito.Models.ScalePropertyValue", b =>
                {
                    b.Property<long>("PropertyId");

                    b.Property<long>("Exponent");

                    b.Property<bool>("IsUnsigned");

                    b.Property<long>("Min");

                    b.Property<double>("Multiplier");

                    b.Property<long>("Offset");

                    // The S-prefixed properties map to the columns Default, Initial, Max and Off,
                    // so column names in the database differ from property names. Only SInitial
                    // and SOff are nullable.
                    b.Property<long>("SDefault")
                        .HasColumnName("Default");

                    b.Property<long?>("SInitial")
                        .HasColumnName("Initial");

                    b.Property<long>("SMax")
                        .HasColumnName("Max");

                    b.Property<long?>("SOff")
                        .HasColumnName("Off");

                    b.HasKey("PropertyId");

                    b.ToTable("ScalePropertyValue");
                });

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

            modelBuilder.Entity("evvito.Models.TimeStampPropertyValue", b =>
                {
                    b.Property<long>("PropertyId");

                    b.Property<string>("Default");

                    b.HasKey("PropertyId");

                    b.ToTable("TimeStampPropertyValue");
                });

            // A constant belongs to both a driver and a project, and both links cascade.
            // ProjectDriverInfo itself cascades from ProjectInfo, so deleting a project reaches
            // these rows along two paths, which PostgreSQL accepts.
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

            modelBuilder.Entity("evvito.Models.DdInfo", b =>
                {
                    // WithOne with the foreign key on DdInfo.DriverId, which is also its key,
                    // makes this a one-to-one. A driver has at most one DdInfo, and it is deleted
                    // along with the driver.
                    b.HasOne("evvito.Models.ProjectDriverInfo")
                        .WithOne()
                        .HasForeignKey("evvito.Models.DdInfo", "DriverId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // The project side is WithMany, which matches the non-unique index that Up
                    // creates.
                    b.HasOne("evvito.Models.ProjectInfo")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("evvito.Models.EnumPropertyElement", b =>
                {
                    // Values is a collection navigation on EnumPropertyValue. Deleting an enum
                    // value removes its elements, and deleting the InternalProperty cascades down
                    // through both levels.
                    b.HasOne("evvito.Models.EnumPropertyValue")
                        .WithMany("Values")
                        .HasForeignKey("EnumPropertyValueId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("evvito.Models.EnumPropertyValue", b =>
                {
                    // One-to-one with the EnumValue navigation on InternalProperty. HexBytesValue,
                    // ScaleValue and TimeStampValue follow the same pattern further down.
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
                    // One-to-one on ProjectId, so a project's location is deleted with the
                    // project.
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

                    // DisplayInfo has no table of its own. ToTable("InternalProperty") stores its
                    // columns in the owner's row, keyed by InternalPropertyId, which is the
                    // owner's Id, so each property has exactly one row's worth of Info.
                    b.OwnsOne("evvito.Models.DisplayInfo", "Info", b1 =>
                        {
                            b1.Property<long>("InternalPropertyId");

                            b1.Property<string>("DisplayName");

                            b1.Property<string>("Name");

                            b1.Property<string>("Unit");

                            b1.Property<int>("ValueType");

                            b1.HasKey("InternalPropertyId");

                            b1.ToTable("InternalProperty");

                            // Links the owned data back to its owner. Cascade removes the Info
                            // along with the InternalProperty row it lives in.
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
                    // One-to-one with the project. Deleting a project also deletes its options
                    // row, including the two columns Up adds.
                    b.HasOne("evvito.Models.ProjectInfo")
                        .WithOne()
                        .HasForeignKey("evvito.Models.PfOptions", "ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("evvito.Models.ProductionFile", b =>
                {
                    // A project may have many production files, and all of them are deleted with
                    // it.
                    b.HasOne("evvito.Models.ProjectInfo")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("evvito.Models.ProjectDriverInfo", b =>
                {
                    // Constant, DdInfo, Feature, InternalProperty, OperatingMode, Permission and
                    // Switch all cascade from ProjectDriverInfo. Deleting one driver therefore
                    // deletes all of those rows for that driver, and deleting a project deletes
                    // its drivers in turn.
                    b.HasOne("evvito.Models.ProjectInfo")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("evvito.Models.ProjectInfo", b =>
                {
                    // Unlike the other relationships, this one sets no cascade, and its string
                    // foreign key is optional. Deleting an image is therefore not carried through
                    // to delete the projects that reference it.
                    b.HasOne("evvito.Models.ProjectLuminaireImage")
                        .WithMany()
                        .HasForeignKey("LuminaireImageHash");
                });

            modelBuilder.Entity("evvito.Models.ScalePropertyValue", b =>
                {
                    // One-to-one on PropertyId through the ScaleValue navigation, deleted along
                    // with its property.
                    b.HasOne("evvito.Models.InternalProperty")
                        .WithOne("ScaleValue")
                        .HasForeignKey("evvito.Models.ScalePropertyValue", "PropertyId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("evvito.Models.Switch", b =>
                {
                    // Same two cascading links as Constant: a switch goes when either its driver
                    // or its project is deleted.
                    b.HasOne("evvito.Models.ProjectDriverInfo")
                        .WithMany()
                        .HasForeignKey("DriverId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("evvito.Models.ProjectInfo")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("evvito.Models.TimeStampPropertyValue", b =>
                {
                    // One-to-one through the TimeStampValue navigation. It completes the four
                    // per-type value rows that hang off InternalProperty.
                    b.HasOne("evvito.Models.InternalProperty")
                        .WithOne("TimeStampValue")
                        .HasForeignKey("evvito.Models.TimeStampPropertyValue", "PropertyId")
                        .OnDelete(DeleteBehavior.Cascade);
                });
        }
    }
}
