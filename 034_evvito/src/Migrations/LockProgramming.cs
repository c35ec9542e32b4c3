/*
 * Adds two columns to the Feature table: a nullable text column Json and a required boolean
 * LockProgramming that existing rows receive as false. Down drops both columns again, so rolling
 * back discards whatever they held. BuildTargetModel describes the whole EvviToContext model as it
 * stands once this step is applied. It works in two passes: first every entity's columns, keys and
 * indexes, then the foreign keys and delete rules between them. The Feature entity in that model
 * lists both new columns with types and nullability matching what Up creates.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using evvito.Database;

namespace evvito.Migrations
{
    [DbContext(typeof(EvviToContext))]
    [Migration("20200817064437_LockProgramming")]
    public partial class LockProgramming : Migration
    {
        /// <summary>
        /// The migration ID "20200817064437_LockProgramming" is what gets recorded in the history
        /// table once this runs, and its timestamp prefix sets where it falls among the other
        /// migrations for EvviToContext. Renaming it makes databases that have already applied this
        /// step see it as new and run it again.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because Json is nullable, adding it to a table that already has rows needs no
            // default; every existing Feature row simply gets NULL.
            migrationBuilder.AddColumn<string>(
                name: "Json",
                table: "Feature",
                nullable: true);

            // The column is NOT NULL, so PostgreSQL must fill it for rows already present.
            // defaultValue: false gives each existing feature LockProgramming = false. Without a
            // default, adding a NOT NULL column fails on a non-empty table.
            migrationBuilder.AddColumn<bool>(
                name: "LockProgramming",
                table: "Feature",
                nullable: false,
                defaultValue: false);
        }

        /// <summary>
        /// Reverses Up column for column. The dropped data is not kept anywhere, so migrating down
        /// past this step and up again leaves every feature with Json NULL and LockProgramming
        /// false.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The two columns are independent of each other and of every key and index, so the
            // order of the two drops does not matter.
            migrationBuilder.DropColumn(
                name: "Json",
                table: "Feature");

            migrationBuilder.DropColumn(
                name: "LockProgramming",
                table: "Feature");
        }

        /// <summary>
        /// This model is not run against the database; EF Core uses it as the target state for this
        /// migration. It has to agree with Up: here the Feature entity carries Json as string and
        /// LockProgramming as bool, which matches nullable: true and nullable: false above.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // SerialColumn makes the long keys marked ValueGeneratedOnAdd below map to PostgreSQL
            // serial columns, so the database assigns Id on insert. A MaxIdentifierLength of 63
            // matches PostgreSQL's identifier limit, so EF shortens longer key and index names it
            // builds to fit.
            modelBuilder
                .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn)
                .HasAnnotation("ProductVersion", "2.2.6-servicing-10079")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            // Constant rows get a database-assigned Id and hang off both a driver and a project.
            // The two indexes back the foreign keys declared in the relationship pass further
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

            // DdInfo has no Id of its own; DriverId is both its primary key and its foreign key,
            // so each ProjectDriverInfo has at most one DdInfo row.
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

                    // The unique index on ProjectId adds a second limit: at most one DdInfo per
                    // project, even when a project has several drivers.
                    b.HasIndex("ProjectId")
                        .IsUnique();

                    b.ToTable("DDInfo");
                });

            modelBuilder.Entity("evvito.Models.EnumPropertyElement", b =>
                {
                    b.Property<long>("EnumPropertyValueId");

                    b.Property<string>("Value");

                    b.Property<string>("Label");

                    // The composite key (EnumPropertyValueId, Value) forbids the same Value string
                    // twice within one enum value, while the same string may repeat under
                    // different ones. Inserting a duplicate pair fails with a key violation.
                    b.HasKey("EnumPropertyValueId", "Value");

                    b.ToTable("EnumPropertyElement");
                });

            // EnumPropertyValue is keyed by PropertyId, the Id of its InternalProperty, giving a
            // shared-primary-key one-to-one. Min and Max are nullable ints, so either bound may be
            // absent.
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

            // Feature is the table Up alters; this block is the only place in the model where the
            // new columns appear as entity properties.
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

                    // IsRequired makes Name NOT NULL. Name also has to be non-null because it is
                    // part of the alternate key declared below.
                    b.Property<string>("Name")
                        .IsRequired();

                    b.Property<bool>("Programming");

                    b.Property<long>("ProjectId");

                    b.Property<string>("PropertiesSet");

                    b.HasKey("Id");

                    // The alternate key on (Name, DriverId) is enforced as a unique constraint:
                    // two features under the same driver cannot share a Name, but different
                    // drivers may reuse one.
                    b.HasAlternateKey("Name", "DriverId");

                    b.HasIndex("DriverId");

                    b.HasIndex("ProjectId");

                    b.ToTable("Feature");
                });

            modelBuilder.Entity("evvito.Models.GeoLocation", b =>
                {
                    b.Property<long>("ProjectId");

                    b.Property<double>("Latitude");

                    b.Property<double>("Longitude");

                    b.Property<double>("TimeZone");

                    b.HasKey("ProjectId");

                    b.ToTable("GeoLocation");
                });

            // Uses the same shared-key one-to-one pattern as EnumPropertyValue. The property names
            // here, Lenght included, are the column names, so changing a spelling means a column
            // rename in a later migration.
            modelBuilder.Entity("evvito.Models.HexBytesPropertyValue", b =>
                {
                    b.Property<long>("PropertyId");

                    b.Property<string>("Default");

                    b.Property<string>("Initial");

                    b.Property<long>("Lenght");

                    b.HasKey("PropertyId");

                    b.ToTable("HexBytesPropertyValue");
                });

            // InternalProperty is the parent of the four *PropertyValue tables and of the owned
            // Info data, which are all wired up in the relationship pass.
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

            modelBuilder.Entity("evvito.Models.PfOptions", b =>
                {
                    b.Property<long>("ProjectId");

                    b.Property<bool>("DisableFamilyProgramming");

                    b.Property<bool>("IsProtected");

                    b.Property<bool>("LockSetup");

                    b.Property<string>("ProgramAs");

                    b.Property<string>("ReworkKey");

                    b.Property<bool>("Verify");

                    b.HasKey("ProjectId");

                    b.ToTable("PfOptions");
                });

            // A byte[] property maps to PostgreSQL bytea, so each production file's content is
            // stored inline in its row. There can be many files per project.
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

                    // The PostgreSQL xml column type checks that a value is well-formed XML on
                    // write, so malformed text is rejected by the database rather than stored.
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

                    // This index supports the optional link from a project to a shared luminaire
                    // image that is declared in the relationship pass.
                    b.HasIndex("LuminaireImageHash");

                    b.ToTable("ProjectInfo");
                });

            modelBuilder.Entity("evvito.Models.ProjectLuminaireImage", b =>
                {
                    // Images are keyed by their Hash string rather than by a serial Id, so several
                    // ProjectInfo rows can point at the same image row through LuminaireImageHash.
                    b.Property<string>("Hash")
                        .ValueGeneratedOnAdd();

                    b.Property<byte[]>("Image");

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

                    // The CLR property names carry an S prefix, but HasColumnName keeps the
                    // columns named Default, Initial, Max and Off. SInitial and SOff are nullable
                    // longs; SDefault and SMax are always present.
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

            // Second pass: relationships. Constant cascades from both its driver and its project.
            // ProjectDriverInfo itself cascades from ProjectInfo, so deleting a project reaches
            // Constant along two paths, which PostgreSQL accepts.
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

            // Both links are one-to-one with the foreign key on DdInfo, matching the key and
            // unique index set up earlier. Deleting either the driver or the project removes the
            // DdInfo row.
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

            // The "Values" navigation gives EnumPropertyValue its collection of elements. Deleting
            // an InternalProperty cascades to its EnumPropertyValue and from there to every
            // element, three levels deep.
            modelBuilder.Entity("evvito.Models.EnumPropertyElement", b =>
                {
                    b.HasOne("evvito.Models.EnumPropertyValue")
                        .WithMany("Values")
                        .HasForeignKey("EnumPropertyValueId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // InternalProperty exposes EnumValue, HexBytesValue, ScaleValue and TimeStampValue,
            // each a separate one-to-one keyed by PropertyId. Nothing in this model limits a
            // property to only one of them.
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

            // As with PfOptions below, the foreign key is also the primary key, so a project has
            // at most one GeoLocation, and it goes when the project is deleted.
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

                    // Info is an owned type: it has no table of its own. The ToTable call below
                    // maps it into the InternalProperty table, so its columns live in each
                    // InternalProperty row and its key is that row's Id.
                    b.OwnsOne("evvito.Models.DisplayInfo", "Info", b1 =>
                        {
                            b1.Property<long>("InternalPropertyId");

                            b1.Property<string>("DisplayName");

                            b1.Property<string>("Name");

                            b1.Property<string>("Unit");

                            b1.Property<int>("ValueType");

                            b1.HasKey("InternalPropertyId");

                            // Pointing the owned type at its owner's table is what makes the owner
                            // and the owned data share one row. A different table name would split
                            // DisplayInfo into a separate table.
                            b1.ToTable("InternalProperty");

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

            // Many production files per project, all deleted with the project.
            modelBuilder.Entity("evvito.Models.ProductionFile", b =>
                {
                    b.HasOne("evvito.Models.ProjectInfo")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Deleting a project deletes its driver rows, and each driver deletion cascades on to
            // every Constant, Feature, InternalProperty, OperatingMode, Permission and Switch
            // keyed by that DriverId, as well as its DdInfo.
            modelBuilder.Entity("evvito.Models.ProjectDriverInfo", b =>
                {
                    b.HasOne("evvito.Models.ProjectInfo")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("evvito.Models.ProjectInfo", b =>
                {
                    // Unlike every other relationship here, this one has no OnDelete, so it keeps
                    // EF Core's default for an optional key: the database does not cascade.
                    // Deleting an image that projects still reference fails unless those projects
                    // are loaded and their hash cleared first.
                    b.HasOne("evvito.Models.ProjectLuminaireImage")
                        .WithMany()
                        .HasForeignKey("LuminaireImageHash");
                });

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

            // This is the last of the four per-property value tables and follows the same
            // one-to-one, cascade-on-delete pattern as the other three.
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
