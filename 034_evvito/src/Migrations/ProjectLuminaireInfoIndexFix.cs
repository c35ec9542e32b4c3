/*
 * Changes the index on ProjectInfo.LuminaireImageHash from unique to non-unique so that several
 * projects can point at the same luminaire image row, and records the full entity model as it
 * stands afterwards. Up and Down mirror each other: each drops the index by name and then
 * recreates it under the same name with the other uniqueness setting. BuildTargetModel touches no
 * database. It gives EF Core a string-based description of every entity, key, index and
 * relationship once Up has run, with no dependency on the current model classes.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using System;
using evvito.Database;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace evvito.Migrations
{
    /// <summary>
    /// DbContext binds this migration to EvviToContext, so the tools only apply it to that context.
    /// The Migration attribute's ID sets where it falls when migrations are sorted, and it is the
    /// value written to the migrations history table once the migration is applied.
    /// </summary>
    [DbContext(typeof(EvviToContext))]
    [Migration("20191111091410_ProjectLuminaireInfoIndexFix")]
    public class ProjectLuminaireInfoIndexFix : Migration
    {
        /// <summary>
        /// Drop runs before create because PostgreSQL index names must be unique within a schema.
        /// Creating the replacement first under the same name would fail.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A null schema targets the connection's default schema. The database must already
            // hold an index with exactly this name, or the DROP fails and the migration stops.
            migrationBuilder.DropIndex(
                name: "IX_ProjectInfo_LuminaireImageHash",
                table: "ProjectInfo",
                schema: null);

            // With unique set to false, any number of ProjectInfo rows can hold the same
            // LuminaireImageHash. This matches the many-projects-to-one-image relationship defined
            // later in the target model.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectInfo_LuminaireImageHash",
                table: "ProjectInfo",
                columns: new[] { "LuminaireImageHash" },
                schema: null,
                unique: false,
                filter: null,
                descending: null);
        }

        /// <summary>
        /// Restores the unique index. Before Down can succeed, no two ProjectInfo rows may share a
        /// non-null LuminaireImageHash. PostgreSQL still accepts several NULLs under a unique
        /// index.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Removes the non-unique index created by Up. The name must match the one Up used.
            migrationBuilder.DropIndex(
                name: "IX_ProjectInfo_LuminaireImageHash",
                table: "ProjectInfo",
                schema: null);

            // If duplicate hashes were stored while the non-unique index was in place, PostgreSQL
            // refuses to build this index. The data must be deduplicated first.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectInfo_LuminaireImageHash",
                table: "ProjectInfo",
                columns: new[] { "LuminaireImageHash" },
                schema: null,
                unique: true,
                filter: null,
                descending: null);
        }

        /// <summary>
        /// Entities are named by string and properties by CLR type. The snapshot therefore stays
        /// valid even if the entity classes are later renamed or changed.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // SerialColumn makes every long key marked ValueGeneratedOnAdd a PostgreSQL
            // serial-style column filled by a sequence. 63 is PostgreSQL's identifier limit, so EF
            // shortens longer generated names to fit.
            modelBuilder
                .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn)
                .HasAnnotation("ProductVersion", "2.2.6-servicing-10079")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            // Constant rows belong both to a driver (ProjectDriverInfo) and to a project. Each
            // foreign key gets its own non-unique index, so both lookups and cascade deletes can
            // find the rows.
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

            // DDInfo reuses DriverId as its primary key. That makes it a one-to-one extension of a
            // ProjectDriverInfo row rather than a row with its own identity.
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

                    // The unique index on ProjectId, together with the WithOne mapping below,
                    // allows at most one DDInfo row per project.
                    b.HasIndex("ProjectId")
                        .IsUnique();

                    b.ToTable("DDInfo");
                });

            // EnumPropertyElement has no surrogate key. The pair (EnumPropertyValueId, Value) is
            // the key, so a Value can occur only once in each enum list and can never be null.
            modelBuilder.Entity("evvito.Models.EnumPropertyElement", b =>
                {
                    b.Property<long>("EnumPropertyValueId");

                    b.Property<string>("Value");

                    b.Property<string>("Label");

                    b.HasKey("EnumPropertyValueId", "Value");

                    b.ToTable("EnumPropertyElement");
                });

            // Keyed by PropertyId, the same key as its InternalProperty. This gives one optional
            // enum definition per property, and the three property-value tables that follow use
            // the same pattern.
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

            // The Name plus DriverId alternate key makes the pair unique. A Feature name may
            // repeat across drivers but not within one. Name is required because key columns
            // cannot be null.
            modelBuilder.Entity("evvito.Models.Feature", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("DisplayName");

                    b.Property<long>("DriverId");

                    b.Property<string>("MappingType");

                    b.Property<string>("Name")
                        .IsRequired();

                    b.Property<long>("ProjectId");

                    b.Property<string>("PropertiesSet");

                    b.HasKey("Id");

                    b.HasAlternateKey("Name", "DriverId");

                    b.HasIndex("DriverId");

                    b.HasIndex("ProjectId");

                    b.ToTable("Feature");
                });

            // Keyed by ProjectId, so each project has at most one geographic location.
            modelBuilder.Entity("evvito.Models.GeoLocation", b =>
                {
                    b.Property<long>("ProjectId");

                    b.Property<double>("Latitude");

                    b.Property<double>("Longitude");

                    b.Property<double>("TimeZone");

                    b.HasKey("ProjectId");

                    b.ToTable("GeoLocation");
                });

            // Stores hex-byte property settings per InternalProperty. The "Lenght" column keeps
            // that spelling as the stored column name.
            modelBuilder.Entity("evvito.Models.HexBytesPropertyValue", b =>
                {
                    b.Property<long>("PropertyId");

                    b.Property<string>("Default");

                    b.Property<string>("Initial");

                    b.Property<long>("Lenght");

                    b.HasKey("PropertyId");

                    b.ToTable("HexBytesPropertyValue");
                });

            // Format and Hidden are non-nullable value columns, so every row carries them. The
            // display metadata is not listed here; it is mapped further down as an owned type in
            // this same table.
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

            // Same driver-and-project foreign key pattern as Constant. The table is named
            // OperatingModes even though the entity name is singular.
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

            // Each permission links to a driver and to a project. BitIndex is stored as int, while
            // InternalProperty.PermissionIndex is stored as long.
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

            // One options row per project, since ProjectId is the primary key.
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

            // Unlike the one-per-project tables, ProductionFile has its own serial key. Any number
            // of files can therefore be stored for one project, each with its binary content and
            // creation timestamp.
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

                    // HasColumnType("xml") maps this string to PostgreSQL's native xml type. The
                    // server then rejects text that is not well-formed XML.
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

                    // This index is non-unique, which matches the state Up leaves the database in.
                    b.HasIndex("LuminaireImageHash");

                    b.ToTable("ProjectInfo");
                });

            // Images are keyed by their Hash string. ProjectInfo refers to an image through that
            // value, not through a numeric id.
            modelBuilder.Entity("evvito.Models.ProjectLuminaireImage", b =>
                {
                    b.Property<string>("Hash")
                        .ValueGeneratedOnAdd();

                    b.Property<byte[]>("Image");

                    b.HasKey("Hash");

                    b.ToTable("ProjectLuminaireImage");
                });

            // Initial and Off are nullable, so a scale property may leave them unset. Min, Max,
            // Default and the other numeric columns are always present.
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

            // Mapped to the Switches table, with the same two foreign keys as Constant and
            // Feature.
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

            // The smallest property-value table: besides its key it stores only a Default string.
            modelBuilder.Entity("evvito.Models.TimeStampPropertyValue", b =>
                {
                    b.Property<long>("PropertyId");

                    b.Property<string>("Default");

                    b.HasKey("PropertyId");

                    b.ToTable("TimeStampPropertyValue");
                });

            // The second group of Entity calls defines only relationships. Constant is deleted by
            // cascade when either its driver or its project is deleted. The project can also reach
            // it through ProjectDriverInfo, which PostgreSQL accepts as overlapping cascade paths.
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

            // Both relationships are one-to-one. DriverId is at once the primary key and the
            // foreign key to ProjectDriverInfo, and ProjectId is backed by the unique index
            // declared above.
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

            // WithMany("Values") names the collection on EnumPropertyValue. Deleting an
            // EnumPropertyValue cascades to all of its elements.
            modelBuilder.Entity("evvito.Models.EnumPropertyElement", b =>
                {
                    b.HasOne("evvito.Models.EnumPropertyValue")
                        .WithMany("Values")
                        .HasForeignKey("EnumPropertyValueId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // WithOne("EnumValue") gives InternalProperty a navigation to at most one enum
            // definition. Deleting the property deletes that definition.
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

            // GeoLocation's primary key doubles as the foreign key to ProjectInfo, so removing a
            // project removes its location.
            modelBuilder.Entity("evvito.Models.GeoLocation", b =>
                {
                    b.HasOne("evvito.Models.ProjectInfo")
                        .WithOne()
                        .HasForeignKey("evvito.Models.GeoLocation", "ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // The same shared-key, one-to-one cascade pattern as EnumPropertyValue, exposed on
            // InternalProperty as HexBytesValue.
            modelBuilder.Entity("evvito.Models.HexBytesPropertyValue", b =>
                {
                    b.HasOne("evvito.Models.InternalProperty")
                        .WithOne("HexBytesValue")
                        .HasForeignKey("evvito.Models.HexBytesPropertyValue", "PropertyId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // InternalProperty rows are removed when either their driver or their project is
            // removed, and through the property-value relationships that removal reaches their
            // enum, hex, scale and timestamp values.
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

                    // OwnsOne makes DisplayInfo part of InternalProperty rather than an entity
                    // with its own identity. InternalPropertyId is the owner's key, not a separate
                    // column of data.
                    b.OwnsOne("evvito.Models.DisplayInfo", "Info", b1 =>
                        {
                            b1.Property<long>("InternalPropertyId");

                            b1.Property<string>("DisplayName");

                            b1.Property<string>("Name");

                            b1.Property<string>("Unit");

                            b1.Property<int>("ValueType");

                            b1.HasKey("InternalPropertyId");

                            // Mapping the owned type to the owner's own table splits one table
                            // across two types. The DisplayInfo fields are stored as extra columns
                            // on each InternalProperty row.
                            b1.ToTable("InternalProperty");

                            b1.HasOne("evvito.Models.InternalProperty")
                                .WithOne("Info")
                                .HasForeignKey("evvito.Models.DisplayInfo", "InternalPropertyId")
                                .OnDelete(DeleteBehavior.Cascade);
                        });
                });

            // Operating modes are tied to a driver and a project, and are deleted by cascade with
            // either.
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

            // Permissions follow the same two-parent cascade rule as Constant, Feature and
            // OperatingMode.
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

            // One-to-one with ProjectInfo on the shared ProjectId key, so deleting a project
            // removes its options row.
            modelBuilder.Entity("evvito.Models.PfOptions", b =>
                {
                    b.HasOne("evvito.Models.ProjectInfo")
                        .WithOne()
                        .HasForeignKey("evvito.Models.PfOptions", "ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // A one-to-many relationship: deleting a project removes all of its production files.
            modelBuilder.Entity("evvito.Models.ProductionFile", b =>
                {
                    b.HasOne("evvito.Models.ProjectInfo")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // ProjectDriverInfo sits between projects and most driver data. Deleting a project
            // cascades here, and from here on to every DriverId-keyed table above.
            modelBuilder.Entity("evvito.Models.ProjectDriverInfo", b =>
                {
                    b.HasOne("evvito.Models.ProjectInfo")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // WithMany lets many projects reference one image, which is why the index on
            // LuminaireImageHash is non-unique. With no OnDelete given, deleting an image is not
            // cascaded to the projects that use it, and a null hash means no image.
            modelBuilder.Entity("evvito.Models.ProjectInfo", b =>
                {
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

            // Switches are removed along with their driver or their project.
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

            // The last shared-key, one-to-one link. A TimeStampPropertyValue exists only alongside
            // its InternalProperty and is deleted with it.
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
