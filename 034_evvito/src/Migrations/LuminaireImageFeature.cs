/*
 * Adds storage for luminaire images to the PostgreSQL schema through Entity Framework Core. Up
 * gives ProjectInfo a nullable LuminaireImageHash column that references a new
 * ProjectLuminaireImage table keyed by that hash, and Down removes both again in reverse
 * dependency order. BuildTargetModel records the full entity model as it stands once this
 * migration is applied, which EF Core reads as this migration's target model. Neither method keeps
 * state, but each builder call depends on the ones before it, so the order of calls matters.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using evvito.Database;

namespace evvito.Migrations
{
    /// <summary>
    /// The migration id's timestamp prefix fixes the order in which migrations are applied, and
    /// DbContext ties it to EvviToContext.
    /// </summary>
    [DbContext(typeof(EvviToContext))]
    [Migration("20191004084752_LuminaireImageFeature")]
    public class LuminaireImageFeature : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <summary>
        /// Runs when the migration is applied. The column and the new table must exist before the
        /// index and the foreign key that refer to them, so the four steps run in this order.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing ProjectInfo rows stay valid with no image and need no value to
            // be filled in.
            migrationBuilder.AddColumn<string>(
                name: "LuminaireImageHash",
                table: "ProjectInfo",
                nullable: true);

            // Hash is a non-null string and the primary key. Image holds raw bytes, which Npgsql
            // maps to a bytea column, and may be null.
            migrationBuilder.CreateTable(
                name: "ProjectLuminaireImage",
                columns: table => new
                {
                    Hash = table.Column<string>(nullable: false),
                    Image = table.Column<byte[]>(nullable: true)
                },
                constraints: table =>
                {
                    // The key allows one row per Hash, so inserting a second row with the same
                    // hash fails with a key violation rather than creating a duplicate.
                    table.PrimaryKey("PK_ProjectLuminaireImage", x => x.Hash);
                });

            // Unique, so one image row can be referenced by at most one project, and a second
            // project pointing at the same hash is rejected. PostgreSQL treats NULLs as distinct
            // in a unique index, so any number of projects may have no image.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectInfo_LuminaireImageHash",
                table: "ProjectInfo",
                column: "LuminaireImageHash",
                unique: true);

            // Restrict makes the database refuse to delete a ProjectLuminaireImage row while a
            // ProjectInfo row still points at its Hash. Clear or change the project's hash before
            // deleting the image.
            migrationBuilder.AddForeignKey(
                name: "FK_ProjectInfo_ProjectLuminaireImage_LuminaireImageHash",
                table: "ProjectInfo",
                column: "LuminaireImageHash",
                principalTable: "ProjectLuminaireImage",
                principalColumn: "Hash",
                onDelete: ReferentialAction.Restrict);
        }

        /// <summary>
        /// Reverses Up. The foreign key goes first because PostgreSQL will not drop a table that
        /// another table's constraint still references.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_ProjectInfo_ProjectLuminaireImage_LuminaireImageHash",
                table: "ProjectInfo");

            migrationBuilder.DropTable(
                name: "ProjectLuminaireImage");

            // The index is dropped before its column. Dropping the column first would already
            // remove the index, and this call would then fail on a missing index.
            migrationBuilder.DropIndex(
                name: "IX_ProjectInfo_LuminaireImageHash",
                table: "ProjectInfo");

            // Any stored hashes go with the column. The image bytes are already gone with the
            // table dropped above.
            migrationBuilder.DropColumn(
                name: "LuminaireImageHash",
                table: "ProjectInfo");
        }

        /// <summary>
        /// Describes the whole model after this migration, not only the luminaire changes. It must
        /// agree with what EvviToContext and the entity classes configure, and EF Core reads it
        /// rather than running it as SQL.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn)
                .HasAnnotation("ProductVersion", "2.2.6-servicing-10079")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            // Entity blocks here list properties, keys and indexes, and the relationships follow
            // in a second pass further down. Constant rows point at both a driver (DriverId) and a
            // project (ProjectId), and each of those columns is indexed.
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

            // The key is DriverId itself, so DdInfo has no generated id and there is at most one
            // DdInfo per ProjectDriverInfo.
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

                    // Unique, so each project has at most one DdInfo row.
                    b.HasIndex("ProjectId")
                        .IsUnique();

                    b.ToTable("DDInfo");
                });

            modelBuilder.Entity("evvito.Models.EnumPropertyElement", b =>
                {
                    b.Property<long>("EnumPropertyValueId");

                    b.Property<long>("Value");

                    b.Property<string>("Label");

                    // Composite key, so a numeric Value occurs once within one EnumPropertyValue.
                    // For example, (7, 0) and (7, 1) may coexist, but a second (7, 1) is rejected.
                    b.HasKey("EnumPropertyValueId", "Value");

                    b.ToTable("EnumPropertyElement");
                });

            // Keyed by PropertyId, which is also its foreign key to InternalProperty, so the value
            // row shares its property's id. Initial is nullable while Default is required.
            modelBuilder.Entity("evvito.Models.EnumPropertyValue", b =>
                {
                    b.Property<long>("PropertyId");

                    b.Property<long>("Default");

                    b.Property<long?>("Initial");

                    b.HasKey("PropertyId");

                    b.ToTable("EnumPropertyValue");
                });

            // Same key scheme as EnumPropertyValue, with StartIndex and a Values string added.
            modelBuilder.Entity("evvito.Models.ExpPropertyValue", b =>
                {
                    b.Property<long>("PropertyId");

                    b.Property<long>("Default");

                    b.Property<long?>("Initial");

                    b.Property<long>("StartIndex");

                    b.Property<string>("Values");

                    b.HasKey("PropertyId");

                    b.ToTable("ExpPropertyValue");
                });

            // Name is the only required string in this entity, and the other string columns accept
            // null.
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

                    // Alternate key: a Name may repeat across drivers but only once per DriverId.
                    // Two features with the same name under DriverId 3 are rejected by the unique
                    // constraint EF creates for it.
                    b.HasAlternateKey("Name", "DriverId");

                    b.HasIndex("DriverId");

                    b.HasIndex("ProjectId");

                    b.ToTable("Feature");
                });

            // One row per project, keyed by ProjectId instead of a generated id.
            modelBuilder.Entity("evvito.Models.GeoLocation", b =>
                {
                    b.Property<long>("ProjectId");

                    b.Property<double>("Latitude");

                    b.Property<double>("Longitude");

                    b.Property<double>("TimeZone");

                    b.HasKey("ProjectId");

                    b.ToTable("GeoLocation");
                });

            // Default and Initial are strings here, unlike the numeric value types, and neither is
            // required.
            modelBuilder.Entity("evvito.Models.HexBytesPropertyValue", b =>
                {
                    b.Property<long>("PropertyId");

                    b.Property<string>("Default");

                    b.Property<string>("Initial");

                    b.Property<long>("Lenght");

                    b.HasKey("PropertyId");

                    b.ToTable("HexBytesPropertyValue");
                });

            // The owned DisplayInfo configured in the relationship pass stores its fields in this
            // same InternalProperty table.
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

            // The table name differs from the entity name (OperatingModes), as with Permissions
            // and Switches, so raw SQL must use the table names.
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

                    b.Property<string>("ReworkKey");

                    b.Property<bool>("Verify");

                    b.HasKey("ProjectId");

                    b.ToTable("PfOptions");
                });

            // A project may have many ProductionFile rows, each with its own generated Id.
            modelBuilder.Entity("evvito.Models.ProductionFile", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<byte[]>("Binary");

                    b.Property<System.DateTime>("CreationDate");

                    b.Property<long>("ProjectId");

                    b.HasKey("Id");

                    b.HasIndex("ProjectId");

                    b.ToTable("ProductionFile");
                });

            // Xml uses PostgreSQL's xml column type, so the database rejects values that are not
            // well-formed XML.
            modelBuilder.Entity("evvito.Models.ProjectDriverInfo", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<long>("ProjectId");

                    b.Property<string>("Xml")
                        .HasColumnType("xml");

                    b.HasKey("Id");

                    b.HasIndex("ProjectId");

                    b.ToTable("ProjectDriverInfo");
                });

            // Includes the LuminaireImageHash column that Up adds.
            modelBuilder.Entity("evvito.Models.ProjectInfo", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<System.DateTime>("CreationDate");

                    b.Property<string>("Customer");

                    b.Property<string>("Description");

                    b.Property<bool>("Done");

                    b.Property<string>("LuminaireImageHash");

                    b.Property<string>("Name");

                    b.Property<string>("OrderCode");

                    b.Property<string>("Owner");

                    b.HasKey("Id");

                    // Mirrors the unique index created in Up, so the model and the schema agree.
                    b.HasIndex("LuminaireImageHash")
                        .IsUnique();

                    b.ToTable("ProjectInfo");
                });

            // Mirrors the table created in Up, with Hash as the only key.
            modelBuilder.Entity("evvito.Models.ProjectLuminaireImage", b =>
                {
                    b.Property<string>("Hash")
                        .ValueGeneratedOnAdd();

                    b.Property<byte[]>("Image");

                    b.HasKey("Hash");

                    b.ToTable("ProjectLuminaireImage");
                });

            // Initial and Off are nullable, and every other numeric field is required.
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

            // Mapped to the Switches table, with the same driver and project indexes as Constant.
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

            // Relationship pass. Constant, like Feature, InternalProperty, OperatingMode,
            // Permission and Switch, hangs off both ProjectDriverInfo and ProjectInfo with cascade
            // delete. Deleting a project therefore removes these rows both directly and through
            // its ProjectDriverInfo rows.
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

            // Both links are one-to-one: DriverId is the key, and ProjectId carries the unique
            // index declared above.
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

            // Deleting an EnumPropertyValue deletes its elements, which are reachable through its
            // Values navigation.
            modelBuilder.Entity("evvito.Models.EnumPropertyElement", b =>
                {
                    b.HasOne("evvito.Models.EnumPropertyValue")
                        .WithMany("Values")
                        .HasForeignKey("EnumPropertyValueId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // One-to-one from InternalProperty.EnumValue. The Exp, HexBytes and Scale value
            // entities follow the same pattern, so deleting a property removes whichever value
            // rows it has.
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

                    // DisplayInfo is an owned type with no table of its own. The ToTable call
                    // below puts its columns in InternalProperty, and its InternalPropertyId key
                    // is the owner's Id.
                    b.OwnsOne("evvito.Models.DisplayInfo", "Info", b1 =>
                        {
                            b1.Property<long>("InternalPropertyId");

                            b1.Property<string>("DisplayName");

                            b1.Property<string>("Name");

                            b1.Property<string>("Unit");

                            b1.Property<int>("ValueType");

                            b1.HasKey("InternalPropertyId");

                            b1.ToTable("InternalProperty");

                            // The link back to the owner ties each DisplayInfo to exactly one
                            // InternalProperty through its Info navigation, and it is removed with
                            // that property.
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

            // One PfOptions row per project, deleted together with the project.
            modelBuilder.Entity("evvito.Models.PfOptions", b =>
                {
                    b.HasOne("evvito.Models.ProjectInfo")
                        .WithOne()
                        .HasForeignKey("evvito.Models.PfOptions", "ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Deleting a project deletes all of its production files.
            modelBuilder.Entity("evvito.Models.ProductionFile", b =>
                {
                    b.HasOne("evvito.Models.ProjectInfo")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Deleting a project cascades to its ProjectDriverInfo rows, and from those to their
            // driver-scoped rows.
            modelBuilder.Entity("evvito.Models.ProjectDriverInfo", b =>
                {
                    b.HasOne("evvito.Models.ProjectInfo")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // No OnDelete is given, so EF's default for an optional relationship applies, which
            // matches the Restrict foreign key created in Up. WithOne corresponds to the unique
            // index on LuminaireImageHash.
            modelBuilder.Entity("evvito.Models.ProjectInfo", b =>
                {
                    b.HasOne("evvito.Models.ProjectLuminaireImage")
                        .WithOne()
                        .HasForeignKey("evvito.Models.ProjectInfo", "LuminaireImageHash");
                });

            // Deleting an InternalProperty removes its scale value row through the ScaleValue
            // link.
            modelBuilder.Entity("evvito.Models.ScalePropertyValue", b =>
                {
                    b.HasOne("evvito.Models.InternalProperty")
                        .WithOne("ScaleValue")
                        .HasForeignKey("evvito.Models.ScalePropertyValue", "PropertyId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Switches use the same two cascade paths as Constant, from the driver and from the
            // project.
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
