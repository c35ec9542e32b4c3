/*
 * Moves the EvviToContext schema forward by removing the Serial and XmlRef columns from DDInfo and
 * adding a Permissions table whose rows each point to both a project and a project driver. Up
 * applies that change and Down reverses it. Up and Down act only on the tables they name.
 * BuildTargetModel describes the whole model as it stands once Up has run, and EF Core reads it as
 * this migration's target model. The table, column and key names in Up must match those in the
 * model, or the two will describe different schemas.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using evvito.Database;

namespace evvito.Migrations
{
    /// <summary>
    /// Binds this migration to EvviToContext. The Migration id sets its place in the
    /// applied-migrations history, so renaming it makes the tool treat it as a different migration.
    /// </summary>
    [DbContext(typeof(EvviToContext))]
    [Migration("20190724101638_PermissionMigration")]
    public class PermissionMigration : Migration
    {
        /// <summary>
        /// Runs in order: the DDInfo columns are dropped, then Permissions is created, then its
        /// indexes are added. The foreign keys need the ProjectDriverInfo and ProjectInfo tables to
        /// exist already, so an earlier migration must have created them.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping a column also drops the values it held. Applying this step on a populated
            // database loses every stored Serial and XmlRef value, and Down cannot bring them
            // back.
            migrationBuilder.DropColumn(
                name: "Serial",
                table: "DDInfo");

            migrationBuilder.DropColumn(
                name: "XmlRef",
                table: "DDInfo");

            // Id, DriverId, ProjectId and BitIndex are all non-nullable. Every insert must
            // therefore supply both owner ids and a bit index, while Name may be left null.
            migrationBuilder.CreateTable(
                name: "Permissions",
                columns: table => new
                {
                    Id = table.Column<long>(nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.NpgsqlValueGenerationStrategy.SerialColumn),
                    DriverId = table.Column<long>(nullable: false),
                    Name = table.Column<string>(nullable: true),
                    ProjectId = table.Column<long>(nullable: false),
                    BitIndex = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    // The primary key uses the serial Id, so each row gets its identity from the
                    // database sequence rather than from the caller.
                    table.PrimaryKey("PK_Permissions", x => x.Id);
                    // Cascade here means deleting a ProjectDriverInfo row deletes its permissions.
                    // ProjectDriverInfo itself cascades from ProjectInfo, so deleting a project
                    // reaches Permissions by two paths. PostgreSQL accepts that.
                    table.ForeignKey(
                        name: "FK_Permissions_ProjectDriverInfo_DriverId",
                        column: x => x.DriverId,
                        principalTable: "ProjectDriverInfo",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // The second owner link also cascades. A permission cannot outlive either its
                    // project or its driver.
                    table.ForeignKey(
                        name: "FK_Permissions_ProjectInfo_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "ProjectInfo",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // PostgreSQL does not index foreign-key columns by itself. This index and the next
            // keep lookups by driver or by project, and the cascade checks on delete, from
            // scanning the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_Permissions_DriverId",
                table: "Permissions",
                column: "DriverId");

            migrationBuilder.CreateIndex(
                name: "IX_Permissions_ProjectId",
                table: "Permissions",
                column: "ProjectId");
        }

        /// <summary>
        /// Reverses Up. Dropping Permissions discards every permission row. The re-added DDInfo
        /// columns come back empty, not with their old contents.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Permissions is dropped first because nothing depends on it. Its own foreign keys go
            // with the table.
            migrationBuilder.DropTable(
                name: "Permissions");

            // The column is restored as a nullable string so existing DDInfo rows stay valid. Each
            // of those rows gets null in it.
            migrationBuilder.AddColumn<string>(
                name: "Serial",
                table: "DDInfo",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "XmlRef",
                table: "DDInfo",
                nullable: true);
        }

        /// <summary>
        /// Declares every entity in two passes: properties, keys and indexes for each entity first,
        /// then a second block per entity for its relationships. Entity names are given as strings,
        /// so a renamed model class must be changed here by hand.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // Sets SerialColumn as the default key generation for the model. A MaxIdentifierLength
            // of 63 matches PostgreSQL's limit on identifier length, so EF Core shortens generated
            // names that would exceed it.
            modelBuilder
                .HasAnnotation("Npgsql:ValueGenerationStrategy", Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.NpgsqlValueGenerationStrategy.SerialColumn)
                .HasAnnotation("ProductVersion", "2.2.4-servicing-10062")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            // Constant, Feature, InternalProperty, OperatingMode, Permission and Switch each keep
            // a DriverId and a ProjectId. Each of them indexes both columns.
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

            // DdInfo has no surrogate key. Its DriverId is both its primary key and its link to
            // ProjectDriverInfo, so each driver has at most one DdInfo row.
            modelBuilder.Entity("evvito.Models.DdInfo", b =>
                {
                    b.Property<long>("DriverId");

                    b.Property<string>("BasicCode");

                    b.Property<string>("Description");

                    b.Property<string>("DeviceTypeName");

                    b.Property<string>("DocUrl");

                    b.Property<string>("EcgType");

                    b.Property<string>("FwVersion");

                    b.Property<string>("Gtin");

                    b.Property<string>("HwVersion");

                    b.Property<string>("InterfaceType");

                    b.Property<string>("ModelId");

                    b.Property<string>("Naed");

                    b.Property<string>("PicRef");

                    b.Property<long>("ProjectId");

                    b.HasKey("DriverId");

                    // The unique index on ProjectId limits each project to one DdInfo row.
                    // Inserting a second row for the same project fails.
                    b.HasIndex("ProjectId")
                        .IsUnique();

                    b.ToTable("DDInfo");
                });

            modelBuilder.Entity("evvito.Models.EnumPropertyElement", b =>
                {
                    b.Property<long>("EnumPropertyValueId");

                    b.Property<long>("Value");

                    b.Property<string>("Label");

                    // The composite key lets the same Value appear under different enum property
                    // values. Within one EnumPropertyValueId, a repeated Value is rejected.
                    b.HasKey("EnumPropertyValueId", "Value");

                    b.ToTable("EnumPropertyElement");
                });

            // EnumPropertyValue, ExpPropertyValue, HexBytesPropertyValue and ScalePropertyValue
            // are each keyed by PropertyId, which is shared with InternalProperty. Each property
            // can have at most one row of each kind.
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

                    // Name is required because it is part of the alternate key below. A key column
                    // cannot be null.
                    b.Property<string>("Name")
                        .IsRequired();

                    b.Property<long>("ProjectId");

                    b.Property<string>("PropertiesSet");

                    b.HasKey("Id");

                    // The alternate key on (Name, DriverId) makes feature names unique per driver.
                    // For example, two drivers may each have a feature with the same name, but one
                    // driver cannot have two.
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

            modelBuilder.Entity("evvito.Models.HexBytesPropertyValue", b =>
                {
                    b.Property<long>("PropertyId");

                    b.Property<string>("Default");

                    b.Property<string>("Initial");

                    // The property name Lenght is kept exactly as written, because the column name
                    // is built from it.
                    b.Property<long>("Lenght");

                    b.Property<string>("Off");

                    b.HasKey("PropertyId");

                    b.ToTable("HexBytesPropertyValue");
                });

            // InternalProperty also carries the DisplayInfo fields in its own table. The second
            // pass declares them as owned.
            modelBuilder.Entity("evvito.Models.InternalProperty", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("AccessType");

                    b.Property<long>("DriverId");

                    b.Property<int>("Format");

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

            // The table name here must stay Permissions, matching the table Up creates. Otherwise
            // the model would point at a table that does not exist.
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

            // PfOptions is keyed by ProjectId alone and so holds one set of option flags per
            // project.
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

                    // Mapping Xml to PostgreSQL's xml column type makes the database reject text
                    // that is not well-formed XML when it is stored.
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

            modelBuilder.Entity("evvito.Models.ScalePropertyValue", b =>
                {
                    b.Property<long>("PropertyId");

                    b.Property<long>("Default");

                    b.Property<long>("Exponent");

                    // Initial and Off are the only nullable numeric columns in ScalePropertyValue.
                    // The other numbers must always be present.
                    b.Property<long?>("Initial");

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

                    b.Property<string>("Name");

                    b.Property<long>("ProjectId");

                    b.Property<string>("Value");

                    b.HasKey("Id");

                    b.HasIndex("DriverId");

                    b.HasIndex("ProjectId");

                    // OperatingMode and Switch map to the plural tables OperatingModes and
                    // Switches. The other entities use their singular names.
                    b.ToTable("Switches");
                });

            // Each relationship pass gives no navigation on the dependent side, only the
            // foreign-key name and the cascade rule. Every relationship in this model cascades, so
            // removing a project removes everything below it.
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

            // WithOne makes both links one-to-one. The foreign key is placed on DdInfo, so DdInfo
            // is the dependent side of each.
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

            modelBuilder.Entity("evvito.Models.EnumPropertyElement", b =>
                {
                    // WithMany("Values") names the collection on EnumPropertyValue that holds its
                    // elements. Deleting an enum property value deletes its elements.
                    b.HasOne("evvito.Models.EnumPropertyValue")
                        .WithMany("Values")
                        .HasForeignKey("EnumPropertyValueId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("evvito.Models.EnumPropertyValue", b =>
                {
                    // The foreign key is the dependent's primary key, so the EnumValue navigation
                    // on InternalProperty points to at most one row.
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

                    // Info is an owned DisplayInfo. It has no identity of its own and is keyed by
                    // its owner's id.
                    b.OwnsOne("evvito.Models.DisplayInfo", "Info", b1 =>
                        {
                            b1.Property<long>("InternalPropertyId");

                            b1.Property<string>("DisplayName");

                            b1.Property<string>("Name");

                            b1.Property<string>("Unit");

                            b1.Property<int>("ValueType");

                            b1.HasKey("InternalPropertyId");

                            // Mapping the owned type to InternalProperty puts its columns in the
                            // owner's row rather than in a separate table.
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

            // The relationships match the foreign keys Up creates, including both cascades. A
            // change to one side must be repeated on the other.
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
                    // ProjectDriverInfo is itself a dependent of ProjectInfo. This is the link
                    // that lets a project delete cascade through drivers to their permissions,
                    // switches and other child rows.
                    b.HasOne("evvito.Models.ProjectInfo")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("evvito.Models.ScalePropertyValue", b =>
                {
                    // ScaleValue completes the set of one-to-one value rows that InternalProperty
                    // can have. Deleting the property removes that row too.
                    b.HasOne("evvito.Models.InternalProperty")
                        .WithOne("ScaleValue")
                        .HasForeignKey("evvito.Models.ScalePropertyValue", "PropertyId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("evvito.Models.Switch", b =>
                {
                    // Switch follows the same two-owner pattern as Constant, Feature and
                    // Permission, with both links set to cascade.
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
