/*
 * Adds a required integer DriverCount column to the ProjectDriverInfo table and removes it again
 * on rollback. The migrations runner calls Up when moving the database forward past this migration
 * and Down when moving back, so Down must undo exactly what Up does. BuildTargetModel records the
 * whole Entity Framework model as it stands once Up has run. Its entities are named by string
 * rather than by CLR type, and its relationships are set up in a second pass after every entity's
 * columns and keys are declared.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using evvito.Database;

namespace evvito.Migrations
{
    /// <summary>
    /// The context and migration id tie this class to EvviToContext and fix its place in the
    /// ordered migration history, so the id must stay unchanged once applied anywhere.
    /// </summary>
    [DbContext(typeof(EvviToContext))]
    [Migration("20210119093638_Multiplicity")]
    public class Multiplicity : Migration
    {
        /// <summary>
        /// Because the new column is not nullable, every row already in the table needs a value
        /// when the column is added; the default of 1 supplies it. Without a default, adding a NOT
        /// NULL column to a table that already has rows fails in PostgreSQL. Example: a table
        /// holding 3 driver info rows ends with all 3 having DriverCount = 1. New rows inserted
        /// without a DriverCount also get 1.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<int>(
                name: "DriverCount",
                table: "ProjectDriverInfo",
                nullable: false,
                defaultValue: 1);
        }

        /// <summary>
        /// Dropping the column discards every stored count. A row set to 4 before rollback comes
        /// back as 1 if Up is applied again, because only the default can refill it.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "DriverCount",
                table: "ProjectDriverInfo");
        }

        /// <summary>
        /// This must match the schema that exists after Up. DriverCount shows up under
        /// ProjectDriverInfo below, as a non-nullable int to match nullable: false in Up. Changing
        /// a property, key or relationship here without a matching schema change makes the recorded
        /// model disagree with the database.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // SerialColumn makes the long keys marked ValueGeneratedOnAdd use PostgreSQL serial
            // columns. The identifier length of 63 matches PostgreSQL's limit on names, so Entity
            // Framework shortens longer generated names such as index or constraint names to fit
            // it.
            modelBuilder
                .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn)
                .HasAnnotation("ProductVersion", "2.2.6-servicing-10079")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            // Each Constant row belongs to one driver info row and one project. Both foreign keys,
            // set up further down, get an index so that lookups and cascade deletes by driver or
            // by project avoid a full table scan.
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

            // DriverId is both the primary key and the foreign key to ProjectDriverInfo, which
            // gives at most one DdInfo per driver info row. The table is named DDInfo, with a
            // different case from the entity name.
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

                    b.HasIndex("ProjectId");

                    b.ToTable("DDInfo");
                });

            // The composite key (EnumPropertyValueId, Value) rejects the same Value twice under
            // one parent but allows it under different parents. Value is part of the key, so it
            // cannot be null.
            modelBuilder.Entity("evvito.Models.EnumPropertyElement", b =>
                {
                    b.Property<long>("EnumPropertyValueId");

                    b.Property<string>("Value");

                    b.Property<string>("Label");

                    b.HasKey("EnumPropertyValueId", "Value");

                    b.ToTable("EnumPropertyElement");
                });

            // PropertyId is the key and is shared with InternalProperty, so each internal property
            // has at most one enum value. Min and Max are nullable, so either bound can be
            // missing.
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

            // The alternate key on (Name, DriverId) is a unique constraint. Adding a second
            // feature with the same Name under the same driver fails, while the same Name under
            // another driver is accepted. Name is required because a key column cannot be null.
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

                    b.Property<string>("Name")
                        .IsRequired();

                    b.Property<bool>("Programming");

                    b.Property<long>("ProjectId");

                    b.Property<string>("PropertiesSet");

                    b.HasKey("Id");

                    b.HasAlternateKey("Name", "DriverId");

                    b.HasIndex("DriverId");

                    b.HasIndex("ProjectId");

                    b.ToTable("Feature");
                });

            // Keyed by ProjectId alone, so a project has at most one location row.
            modelBuilder.Entity("evvito.Models.GeoLocation", b =>
                {
                    b.Property<long>("ProjectId");

                    b.Property<double>("Latitude");

                    b.Property<double>("Longitude");

                    b.Property<double>("TimeZone");

                    b.HasKey("ProjectId");

                    b.ToTable("GeoLocation");
                });

            // Keyed by PropertyId and tied one-to-one to InternalProperty. The Lenght column takes
            // its name from the property as spelled, so renaming the property also renames the
            // column and needs its own migration.
            modelBuilder.Entity("evvito.Models.HexBytesPropertyValue", b =>
                {
                    b.Property<long>("PropertyId");

                    b.Property<string>("Default");

                    b.Property<string>("Initial");

                    b.Property<long>("Lenght");

                    b.HasKey("PropertyId");

                    b.ToTable("HexBytesPropertyValue");
                });

            // Besides its own columns, this table also stores the owned DisplayInfo values
            // configured further down. Deleting a row therefore removes its display data along
            // with it.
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

            // The table is named OperatingModes, which is not the entity name. Queries written
            // directly in SQL must use the table name.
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

            // Permissions table rows hang off both a driver info row and a project, like Constant
            // and Switch.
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

            // ProjectId is both key and foreign key, which gives one options row per project at
            // most.
            modelBuilder.Entity("evvito.Models.PfOptions", b =>
                {
                    b.Property<long>("ProjectId");

                    b.Property<bool>("DisableFamilyProgramming");

                    b.Property<bool>("IsProtected");

                    b.Property<bool>("LockSetup");

                    b.Property<string>("ProgramAs");

                    b.Property<string>("ReworkKey");

                    b.Property<bool>("SingleProgramming");

                    b.Property<bool>("SingleProgrammingUxEnabled");

                    b.Property<bool>("Verify");

                    b.HasKey("ProjectId");

                    b.ToTable("PfOptions");
                });

            // The file contents are stored inline as bytes in the row. Because ProjectId is not
            // the key, a project can have many production files.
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

            // DriverCount here is the column Up adds. Xml is mapped to PostgreSQL's native xml
            // type rather than text, so the database rejects values that are not well-formed XML.
            modelBuilder.Entity("evvito.Models.ProjectDriverInfo", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("DriverCount");

                    b.Property<long>("ProjectId");

                    b.Property<string>("Xml")
                        .HasColumnType("xml");

                    b.HasKey("Id");

                    b.HasIndex("ProjectId");

                    b.ToTable("ProjectDriverInfo");
                });

            // LuminaireImageHash is a nullable string foreign key to ProjectLuminaireImage, so a
            // project may have no image. It is indexed to look up the projects that share one
            // image.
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

                    b.HasIndex("LuminaireImageHash");

                    b.ToTable("ProjectInfo");
                });

            // Images are keyed by their Hash string. Several projects can point at the same row,
            // so one image is stored once however many projects use it.
            modelBuilder.Entity("evvito.Models.ProjectLuminaireImage", b =>
                {
                    b.Property<string>("Hash")
                        .ValueGeneratedOnAdd();

                    b.Property<byte[]>("Image");

                    b.HasKey("Hash");

                    b.ToTable("ProjectLuminaireImage");
                });

            // The S-prefixed properties are mapped to the columns Default, Initial, Max and Off
            // through HasColumnName, so property names and column names differ here. SInitial and
            // SOff are nullable, while SDefault and SMax must always have a value.
            modelBuilder.Entity("evvito.Models.ScalePropertyValue", b =>
                {
                    b.Property<long>("PropertyId");

                    b.Property<long>("Exponent");

                    b.Property<bool>("IsUnsigned");

                    b.Property<long>("Min");

                    b.Property<double>("Multiplier");

                    b.Property<long>("Offset");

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

            // The table is named Switches. Like Constant, each row is indexed by driver and by
            // project.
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

            // The only data column is Default. The row shares its key with InternalProperty like
            // the other property value types.
            modelBuilder.Entity("evvito.Models.TimeStampPropertyValue", b =>
                {
                    b.Property<long>("PropertyId");

                    b.Property<string>("Default");

                    b.HasKey("PropertyId");

                    b.ToTable("TimeStampPropertyValue");
                });

            // Relationships start here, after all entities are declared. Deleting a project
            // removes its constants both directly and through its driver info rows, since
            // ProjectDriverInfo itself cascades from ProjectInfo.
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

            // WithOne with the dependent's key used as the foreign key is what makes DdInfo
            // one-to-one with its driver info. A second DdInfo for the same DriverId would break
            // the primary key.
            modelBuilder.Entity("evvito.Models.DdInfo", b =>
                {
                    b.HasOne("evvito.Models.ProjectDriverInfo")
                        .WithOne()
                        .HasForeignKey("evvito.Models.DdInfo", "DriverId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("evvito.Models.ProjectInfo")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Values is the collection navigation on EnumPropertyValue. Deleting an enum value
            // deletes all of its elements.
            modelBuilder.Entity("evvito.Models.EnumPropertyElement", b =>
                {
                    b.HasOne("evvito.Models.EnumPropertyValue")
                        .WithMany("Values")
                        .HasForeignKey("EnumPropertyValueId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // EnumValue is the navigation on InternalProperty. Deleting the property cascades to
            // its enum value, and from there to that value's elements.
            modelBuilder.Entity("evvito.Models.EnumPropertyValue", b =>
                {
                    b.HasOne("evvito.Models.InternalProperty")
                        .WithOne("EnumValue")
                        .HasForeignKey("evvito.Models.EnumPropertyValue", "PropertyId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Features cascade from both their driver info and their project. Removing either one
            // deletes the feature.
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

            // One-to-one with ProjectInfo through the shared ProjectId key; the location is
            // deleted with its project.
            modelBuilder.Entity("evvito.Models.GeoLocation", b =>
                {
                    b.HasOne("evvito.Models.ProjectInfo")
                        .WithOne()
                        .HasForeignKey("evvito.Models.GeoLocation", "ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // HexBytesValue is the InternalProperty navigation for this one-to-one link, and it is
            // deleted with its property.
            modelBuilder.Entity("evvito.Models.HexBytesPropertyValue", b =>
                {
                    b.HasOne("evvito.Models.InternalProperty")
                        .WithOne("HexBytesValue")
                        .HasForeignKey("evvito.Models.HexBytesPropertyValue", "PropertyId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Internal properties are removed when their driver info or their project is deleted.
            // Their enum, hex, scale and timestamp values then cascade from them in turn.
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

                    // DisplayInfo is owned, so it has no table of its own. Its columns live in the
                    // InternalProperty table and its key InternalPropertyId is the owner's Id, so
                    // an Info cannot exist without its property.
                    b.OwnsOne("evvito.Models.DisplayInfo", "Info", b1 =>
                        {
                            b1.Property<long>("InternalPropertyId");

                            b1.Property<string>("DisplayName");

                            b1.Property<string>("Name");

                            b1.Property<string>("Unit");

                            b1.Property<int>("ValueType");

                            b1.HasKey("InternalPropertyId");

                            b1.ToTable("InternalProperty");

                            // This link from owned to owner uses the Info navigation. It ties each
                            // DisplayInfo to exactly one InternalProperty row.
                            b1.HasOne("evvito.Models.InternalProperty")
                                .WithOne("Info")
                                .HasForeignKey("evvito.Models.DisplayInfo", "InternalPropertyId")
                                .OnDelete(DeleteBehavior.Cascade);
                        });
                });

            // Operating modes cascade from both their driver info and their project, like features
            // and permissions.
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

            // Deleting a driver info row or a project removes its permissions.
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

            // One-to-one with ProjectInfo through ProjectId. The options row goes when its project
            // is deleted.
            modelBuilder.Entity("evvito.Models.PfOptions", b =>
                {
                    b.HasOne("evvito.Models.ProjectInfo")
                        .WithOne()
                        .HasForeignKey("evvito.Models.PfOptions", "ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Every production file of a project is deleted with it, including the stored bytes.
            modelBuilder.Entity("evvito.Models.ProductionFile", b =>
                {
                    b.HasOne("evvito.Models.ProjectInfo")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Deleting a project deletes its driver info rows. Those deletes then cascade on to
            // the constants, features, properties, modes, permissions, switches and DdInfo tied to
            // each driver.
            modelBuilder.Entity("evvito.Models.ProjectDriverInfo", b =>
                {
                    b.HasOne("evvito.Models.ProjectInfo")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // This is the one relationship in the model with no delete behaviour set. Unlike every
            // other one, deleting an image is not configured here to cascade to the projects that
            // use it.
            modelBuilder.Entity("evvito.Models.ProjectInfo", b =>
                {
                    b.HasOne("evvito.Models.ProjectLuminaireImage")
                        .WithMany()
                        .HasForeignKey("LuminaireImageHash");
                });

            // ScaleValue is the InternalProperty navigation. The scale row shares the property's
            // key and is deleted with it.
            modelBuilder.Entity("evvito.Models.ScalePropertyValue", b =>
                {
                    b.HasOne("evvito.Models.InternalProperty")
                        .WithOne("ScaleValue")
                        .HasForeignKey("evvito.Models.ScalePropertyValue", "PropertyId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Switches cascade from both their driver info and their project.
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

            // TimeStampValue is the InternalProperty navigation. The timestamp row is deleted with
            // its property.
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
