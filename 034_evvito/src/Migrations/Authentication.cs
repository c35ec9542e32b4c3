/*
 * Describes a schema migration that adds an optional Owner text column to the ProjectInfo table,
 * and Down removes it again. Up and Down are mirror images, so applying and then reverting leaves
 * the table as it was before, except that any Owner values are lost. BuildTargetModel does not
 * touch the database. It records the whole entity model as it stands once Up has run: the
 * entities, their keys, indexes, tables and relationships. The EF Core tooling reads that recorded
 * model instead of the live entity classes.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using evvito.Database;
using Microsoft.EntityFrameworkCore;

namespace evvito.Migrations
{
    /// <summary>
    /// Migration that ties each project row to an owner. The attributes bind it to EvviToContext
    /// and give the migration id, so the tooling orders and records it by that id and not by the
    /// class name.
    /// </summary>
    [DbContext(typeof(EvviToContext))]
    [Migration("20190902101240_Authentication")]
    public class Authentication : Migration
    {
        /// <summary>
        /// Runs when the migration is applied and changes only the ProjectInfo table.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Marking the column nullable lets rows that already exist take null, so no default
            // value or backfill is needed; code reading Owner must expect null on projects created
            // before this step.
            migrationBuilder.AddColumn<string>(
                name: "Owner",
                table: "ProjectInfo",
                nullable: true);
        }

        /// <summary>
        /// Runs when the migration is reverted and undoes exactly what Up added.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored owner value; reapplying Up brings the
            // column back empty, not with its old contents.
            migrationBuilder.DropColumn(
                name: "Owner",
                table: "ProjectInfo");
        }

        /// <summary>
        /// Must agree with the ProjectInfo shape that Up produces, which is why Owner appears among
        /// its properties below; if the two disagree, the tooling works from a wrong picture of the
        /// schema.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // SerialColumn makes every ValueGeneratedOnAdd key below a PostgreSQL serial column
            // filled by the database on insert, and 63 is PostgreSQL's identifier length limit,
            // which EF uses when it forms constraint and index names.
            modelBuilder
                .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn)
                .HasAnnotation("ProductVersion", "2.2.6-servicing-10079")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            // The first group of Entity calls declares properties, keys, indexes and tables only;
            // relationships come in a second group further down, after every target entity has
            // been declared.
            modelBuilder.Entity("evvito.Models.Constant", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<long>("DriverId");

                    b.Property<string>("Name");

                    b.Property<long>("ProjectId");

                    b.Property<string>("Value");

                    // Id is the primary key, while DriverId and ProjectId are plain non-unique
                    // indexes that speed lookups through the two foreign keys set up later.
                    b.HasKey("Id");

                    b.HasIndex("DriverId");

                    b.HasIndex("ProjectId");

                    b.ToTable("Constant");
                });

            // DdInfo has no generated key of its own: its key is DriverId, so there is at most one
            // DdInfo per driver record.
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

                    // The unique index on ProjectId also limits each project to one DdInfo, which
                    // matches the one-to-one relationships declared for it further down.
                    b.HasIndex("ProjectId")
                        .IsUnique();

                    // The table name differs in case from the entity name, so raw SQL must use
                    // this name.
                    b.ToTable("DDInfo");
                });

            // Elements have no generated key; each is identified by its parent enum value plus its
            // numeric Value.
            modelBuilder.Entity("evvito.Models.EnumPropertyElement", b =>
                {
                    b.Property<long>("EnumPropertyValueId");

                    b.Property<long>("Value");

                    b.Property<string>("Label");

                    // Composite key example: parent 7 may hold rows (7, 0) and (7, 1), but a
                    // second (7, 1) is rejected, so labels are unique per number within one enum.
                    b.HasKey("EnumPropertyValueId", "Value");

                    b.ToTable("EnumPropertyElement");
                });

            // EnumPropertyValue, ExpPropertyValue, HexBytesPropertyValue and ScalePropertyValue
            // each use PropertyId as their key, so an InternalProperty can have at most one row of
            // each of these kinds.
            modelBuilder.Entity("evvito.Models.EnumPropertyValue", b =>
                {
                    b.Property<long>("PropertyId");

                    b.Property<long>("Default");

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

            modelBuilder.Entity("evvito.Models.Feature", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("DisplayName");

                    b.Property<long>("DriverId");

                    b.Property<string>("MappingType");

                    // Name is the only required string here; it cannot be null because it is part
                    // of the alternate key below.
                    b.Property<string>("Name")
                        .IsRequired();

                    b.Property<long>("ProjectId");

                    b.Property<string>("PropertiesSet");

                    b.HasKey("Id");

                    // The alternate key is a unique constraint across Name and DriverId: a driver
                    // cannot hold two features with the same name, though two drivers may each
                    // have one with that name.
                    b.HasAlternateKey("Name", "DriverId");

                    b.HasIndex("DriverId");

                    b.HasIndex("ProjectId");

                    b.ToTable("Feature");
                });

            // Keyed by ProjectId, so each project has at most one location row.
            modelBuilder.Entity("evvito.Models.GeoLocation", b =>
                {
                    b.Property<long>("ProjectId");

                    b.Property<double>("Latitude");

                    b.Property<double>("Longitude");

                    b.Property<double>("TimeZone");

                    b.HasKey("ProjectId");

                    b.ToTable("GeoLocation");
                });

            modelBuilder.Entity("evvito.Models.HexBytesPropertyValue", b =>
                {
                    b.Property<long>("PropertyId");

                    b.Property<string>("Default");

                    b.Property<long>("Lenght");

                    b.HasKey("PropertyId");

                    b.ToTable("HexBytesPropertyValue");
                });

            // Besides its own columns, InternalProperty also stores the owned DisplayInfo values,
            // which are declared with its relationships further down.
            modelBuilder.Entity("evvito.Models.InternalProperty", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("AccessType");

                    b.Property<long>("DriverId");

                    b.Property<int>("Format");

                    b.Property<string>("MappedElement");

                    b.Property<long>("PermissionIndex");

                    b.Property<string>("ProgrammingValue");

                    b.Property<long>("ProjectId");

                    b.HasKey("Id");

                    b.HasIndex("DriverId");

                    b.HasIndex("ProjectId");

                    b.ToTable("InternalProperty");
                });

            // OperatingMode, Permission and Switch map to plural table names unlike most entities
            // here, which matters for any SQL written against them.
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

            // Also keyed by ProjectId, so a project has at most one set of these options.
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

            // ProductionFile has its own generated Id, so a project can hold any number of stored
            // files.
            modelBuilder.Entity("evvito.Models.ProductionFile", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    // A byte array property maps to PostgreSQL's bytea type through Npgsql.
                    b.Property<byte[]>("Binary");

                    b.Property<DateTime>("CreationDate");

                    b.Property<long>("ProjectId");

                    b.HasKey("Id");

                    b.HasIndex("ProjectId");

                    b.ToTable("ProductionFile");
                });

            // ProjectDriverInfo is the parent that the DriverId columns of the other entities
            // point to.
            modelBuilder.Entity("evvito.Models.ProjectDriverInfo", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<long>("ProjectId");

                    // The PostgreSQL xml column type checks that the text is well-formed XML when
                    // it is stored, so malformed content fails at insert or update.
                    b.Property<string>("Xml")
                        .HasColumnType("xml");

                    b.HasKey("Id");

                    b.HasIndex("ProjectId");

                    b.ToTable("ProjectDriverInfo");
                });

            // Unlike the other entities, ProjectInfo has no foreign keys of its own; it is the
            // root that the rest of the model depends on.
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

                    // The column added by Up; having it here keeps the recorded model in step with
                    // the database after this migration.
                    b.Property<string>("Owner");

                    b.HasKey("Id");

                    b.ToTable("ProjectInfo");
                });

            // Numeric properties here are non-nullable except Initial and Off, which are long? and
            // so become nullable columns.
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

            // This second group returns to the same entity types and adds their relationships. EF
            // merges the calls into the entities declared above, so the split has no effect on the
            // resulting model.
            modelBuilder.Entity("evvito.Models.Constant", b =>
                {
                    // Deleting a driver record deletes its constants, and deleting a project does
                    // so as well; since ProjectDriverInfo itself also cascades from ProjectInfo, a
                    // project delete reaches these rows by two paths, which PostgreSQL accepts.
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
                    // A one-to-one link keyed on DdInfo.DriverId, so removing the driver record
                    // removes its DdInfo.
                    b.HasOne("evvito.Models.ProjectDriverInfo")
                        .WithOne()
                        .HasForeignKey("evvito.Models.DdInfo", "DriverId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // A second one-to-one link on ProjectId, backed by the unique index declared
                    // earlier.
                    b.HasOne("evvito.Models.ProjectInfo")
                        .WithOne()
                        .HasForeignKey("evvito.Models.DdInfo", "ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("evvito.Models.EnumPropertyElement", b =>
                {
                    // The only collection navigation in this model: EnumPropertyValue exposes its
                    // elements as Values, and they are deleted along with it.
                    b.HasOne("evvito.Models.EnumPropertyValue")
                        .WithMany("Values")
                        .HasForeignKey("EnumPropertyValueId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("evvito.Models.EnumPropertyValue", b =>
                {
                    // Primary key sharing: PropertyId is both key and foreign key, and
                    // InternalProperty reaches the row through its EnumValue navigation; the Exp,
                    // HexBytes and Scale kinds below follow the same pattern.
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

            // Feature has the same two cascading parents as Constant; its unique Name and DriverId
            // pair is checked within whatever driver the row references.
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
                    // Removing a project removes its location row.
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

            // InternalProperty rows cascade from both their driver and their project, and their
            // value rows cascade from them in turn, so a project delete clears the whole chain
            // down to enum elements.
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

                    // DisplayInfo is an owned type reached through Info: it has no identity of its
                    // own and exists only as part of an InternalProperty.
                    b.OwnsOne("evvito.Models.DisplayInfo", "Info", b1 =>
                        {
                            b1.Property<long>("InternalPropertyId");

                            b1.Property<string>("DisplayName");

                            b1.Property<string>("Name");

                            b1.Property<string>("Unit");

                            b1.Property<int>("ValueType");

                            // The owned key InternalPropertyId is the owner's Id, so each property
                            // carries exactly one slot for display data.
                            b1.HasKey("InternalPropertyId");

                            // Mapping the owned type to the owner's table makes its columns part
                            // of the InternalProperty rows, with no separate table or join.
                            b1.ToTable("InternalProperty");

                            // Ties the owned data to its owner one-to-one under the Info
                            // navigation, so it is deleted together with the property.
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

            // Permissions follow the same two-parent pattern as Features and Switches.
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
                    // Removing a project removes its options row.
                    b.HasOne("evvito.Models.ProjectInfo")
                        .WithOne()
                        .HasForeignKey("evvito.Models.PfOptions", "ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("evvito.Models.ProductionFile", b =>
                {
                    // Many files can point at one project, and all are removed along with it.
                    b.HasOne("evvito.Models.ProjectInfo")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("evvito.Models.ProjectDriverInfo", b =>
                {
                    // ProjectDriverInfo cascades from ProjectInfo, so deleting a project also
                    // deletes every driver record under it and, through those, their dependent
                    // rows.
                    b.HasOne("evvito.Models.ProjectInfo")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("evvito.Models.ScalePropertyValue", b =>
                {
                    // InternalProperty reaches the scale row through its ScaleValue navigation.
                    b.HasOne("evvito.Models.InternalProperty")
                        .WithOne("ScaleValue")
                        .HasForeignKey("evvito.Models.ScalePropertyValue", "PropertyId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("evvito.Models.Switch", b =>
                {
                    // Switches cascade from both their driver and their project, completing the
                    // set of entities that hang off both parents.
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
