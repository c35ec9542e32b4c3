/*
 * Reshapes the PostgreSQL schema for driver properties and records the model that results. Up
 * drops several per-type value columns and moves the name, display name and unit of Property into
 * Info_-prefixed columns. It adds a Discriminator so one Property table can hold more than one
 * entity type, loosens the columns only the derived type uses, and creates an OperatingModes table
 * tied to ProjectDriverInfo. Down undoes these steps roughly in reverse, but the columns it
 * re-creates come back with defaults, not with the data Up dropped. BuildTargetModel describes the
 * model as it stands once Up has run, and EF Core takes it as this migration's target model.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using System;
using evvito.Database;

namespace evvito.Migrations
{
    /// <summary>
    /// Ties this migration to EvviToContext, and the Migration attribute's id sets where it falls
    /// in the ordered migration history. Renaming that id makes the tools treat it as a different,
    /// unapplied migration.
    /// </summary>
    [DbContext(typeof(EvviToContext))]
    [Migration("20190607073439_PropertyRefactoring")]
    public class PropertyRefactoring : Migration
    {
        /// <summary>
        /// Drops come first, then renames, nullability changes, new columns and the new table. Any
        /// step that names a renamed column must run after that rename, because each call addresses
        /// the column by its name at that moment.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns throws away their stored values. Down re-creates SetValue,
            // Max and Min only as zero-filled columns, so rolling back does not bring the data
            // back.
            migrationBuilder.DropColumn(
                name: "SetValue",
                table: "ScalePropertyValue");

            // Description leaves Property entirely. OperatingModes gets its own Description column
            // below, but no step copies data into it.
            migrationBuilder.DropColumn(
                name: "Description",
                table: "Property");

            migrationBuilder.DropColumn(
                name: "SetValue",
                table: "ExpPropertyValue");

            migrationBuilder.DropColumn(
                name: "Max",
                table: "EnumPropertyValue");

            migrationBuilder.DropColumn(
                name: "Min",
                table: "EnumPropertyValue");

            migrationBuilder.DropColumn(
                name: "SetValue",
                table: "EnumPropertyValue");

            // Info_ is the column prefix EF Core uses for members of the owned DisplayInfo type,
            // which is stored in the Property table under the navigation Info. These renames keep
            // existing names, display names and units readable through Property.Info.
            migrationBuilder.RenameColumn(
                name: "Unit",
                table: "Property",
                newName: "Info_Unit");

            migrationBuilder.RenameColumn(
                name: "Name",
                table: "Property",
                newName: "Info_Name");

            migrationBuilder.RenameColumn(
                name: "DisplayName",
                table: "Property",
                newName: "Info_DisplayName");

            // Value becomes ProgrammingValue, the name InternalProperty maps in the target model,
            // and the stored strings stay where they are.
            migrationBuilder.RenameColumn(
                name: "Value",
                table: "Property",
                newName: "ProgrammingValue");

            // On HexBytesPropertyValue the old SetValue survives as Off because it is renamed, not
            // dropped. The same-named column on the scale, exp and enum value tables is dropped
            // above.
            migrationBuilder.RenameColumn(
                name: "SetValue",
                table: "HexBytesPropertyValue",
                newName: "Off");

            // Off already exists on ScalePropertyValue and only loses its NOT NULL constraint,
            // which matches the long? Off in the target model.
            migrationBuilder.AlterColumn<long>(
                name: "Off",
                table: "ScalePropertyValue",
                nullable: true,
                oldClrType: typeof(long));

            // No default is given, so Initial starts as NULL on each existing scale row.
            migrationBuilder.AddColumn<long>(
                name: "Initial",
                table: "ScalePropertyValue",
                nullable: true);

            // ProjectDriverInfoId, PermissionIndex and Format belong only to InternalProperty. Now
            // that Property and InternalProperty share one table, base-type rows have no value for
            // them, so the columns must accept NULL even though the model declares them
            // non-nullable.
            migrationBuilder.AlterColumn<long>(
                name: "ProjectDriverInfoId",
                table: "Property",
                nullable: true,
                oldClrType: typeof(long));

            migrationBuilder.AlterColumn<long>(
                name: "PermissionIndex",
                table: "Property",
                nullable: true,
                oldClrType: typeof(long));

            migrationBuilder.AlterColumn<int>(
                name: "Format",
                table: "Property",
                nullable: true,
                oldClrType: typeof(int));

            // The column is NOT NULL and has to be filled when it is added, so existing rows get 0
            // as their ValueType.
            migrationBuilder.AddColumn<int>(
                name: "Info_ValueType",
                table: "Property",
                nullable: false,
                defaultValue: 0);

            // EF Core reads this column to decide which entity type a row becomes, matching it
            // against the values set by HasDiscriminator in the target model. Because the column
            // is NOT NULL, existing rows take the default given here.
            migrationBuilder.AddColumn<string>(
                name: "Discriminator",
                table: "Property",
                nullable: false,
                defaultValue: "");

            // HexBytesPropertyValue gains an Initial string that stays NULL on existing rows.
            migrationBuilder.AddColumn<string>(
                name: "Initial",
                table: "HexBytesPropertyValue",
                nullable: true,
                defaultValue: null);

            // Id is a PostgreSQL serial column, so the database assigns ids on insert. ValuesSet
            // is a single nullable string column.
            migrationBuilder.CreateTable(
                name: "OperatingModes",
                columns: table => new
                {
                    Id = table.Column<long>(nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn),
                    ProjectDriverInfoId = table.Column<long>(nullable: false),
                    Description = table.Column<string>(nullable: true),
                    DisplayName = table.Column<string>(nullable: true),
                    Name = table.Column<string>(nullable: true),
                    ValuesSet = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    // ProjectDriverInfoId is NOT NULL, so an operating mode cannot be stored
                    // without a driver info to point to.
                    table.PrimaryKey("PK_OperatingModes", x => x.Id);
                    // With cascade delete, deleting a ProjectDriverInfo row makes the database
                    // delete that driver's operating modes as well.
                    table.ForeignKey(
                        name: "FK_OperatingModes_ProjectDriverInfo_ProjectDriverInfoId",
                        column: x => x.ProjectDriverInfoId,
                        principalTable: "ProjectDriverInfo",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // PostgreSQL does not index a foreign key column on its own. This index serves both
            // lookups of one driver's modes and the cascade deletes above.
            migrationBuilder.CreateIndex(
                name: "IX_OperatingModes_ProjectDriverInfoId",
                table: "OperatingModes",
                column: "ProjectDriverInfoId");
        }

        /// <summary>
        /// Reverses Up, starting with the table Up created last. It restores structure but not
        /// content: dropped columns come back with defaults, and putting NOT NULL back fails if any
        /// row holds NULL in those columns.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its primary key, foreign key and index, so none of
            // them needs a step of its own.
            migrationBuilder.DropTable(
                name: "OperatingModes");

            migrationBuilder.DropColumn(
                name: "Initial",
                table: "ScalePropertyValue");

            migrationBuilder.DropColumn(
                name: "Info_ValueType",
                table: "Property");

            // Once Discriminator is gone, nothing records which rows were InternalProperty.
            migrationBuilder.DropColumn(
                name: "Discriminator",
                table: "Property");

            migrationBuilder.DropColumn(
                name: "Initial",
                table: "HexBytesPropertyValue");

            // These renames return the Info_ columns and ProgrammingValue to the plain names that
            // Up started from.
            migrationBuilder.RenameColumn(
                name: "Info_Unit",
                table: "Property",
                newName: "Unit");

            migrationBuilder.RenameColumn(
                name: "Info_Name",
                table: "Property",
                newName: "Name");

            migrationBuilder.RenameColumn(
                name: "Info_DisplayName",
                table: "Property",
                newName: "DisplayName");

            migrationBuilder.RenameColumn(
                name: "ProgrammingValue",
                table: "Property",
                newName: "Value");

            migrationBuilder.RenameColumn(
                name: "Off",
                table: "HexBytesPropertyValue",
                newName: "SetValue");

            migrationBuilder.AlterColumn<long>(
                name: "Off",
                table: "ScalePropertyValue",
                nullable: true,
                oldClrType: typeof(long),
                oldNullable: true);

            // SetValue comes back as NOT NULL, so each existing scale row gets 0, not the value Up
            // dropped.
            migrationBuilder.AddColumn<long>(
                name: "SetValue",
                table: "ScalePropertyValue",
                nullable: false,
                defaultValue: 0L);

            // PostgreSQL rejects setting NOT NULL while any row holds NULL here. For example, a
            // base-type Property row inserted after Up has no ProjectDriverInfoId, and this step
            // fails on it.
            migrationBuilder.AlterColumn<long>(
                name: "ProjectDriverInfoId",
                table: "Property",
                nullable: false,
                oldClrType: typeof(long),
                oldNullable: true);

            migrationBuilder.AlterColumn<long>(
                name: "PermissionIndex",
                table: "Property",
                nullable: false,
                oldClrType: typeof(long),
                oldNullable: true);

            migrationBuilder.AlterColumn<int>(
                name: "Format",
                table: "Property",
                nullable: false,
                oldClrType: typeof(int),
                oldNullable: true);

            // Description comes back nullable, so existing rows read NULL.
            migrationBuilder.AddColumn<string>(
                name: "Description",
                table: "Property",
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "SetValue",
                table: "ExpPropertyValue",
                nullable: false,
                defaultValue: 0L);

            // Max and Min come back as 0. An enum row that held Min 5 and Max 10 before Up reads 0
            // and 0 after Down.
            migrationBuilder.AddColumn<long>(
                name: "Max",
                table: "EnumPropertyValue",
                nullable: false,
                defaultValue: 0L);

            migrationBuilder.AddColumn<long>(
                name: "Min",
                table: "EnumPropertyValue",
                nullable: false,
                defaultValue: 0L);

            migrationBuilder.AddColumn<long>(
                name: "SetValue",
                table: "EnumPropertyValue",
                nullable: false,
                defaultValue: 0L);
        }

        /// <summary>
        /// Entity types are named by string and configured through generic Property&lt;T&gt; calls,
        /// so this description does not change even if the model classes change later. Scalar
        /// properties and keys come first, and a second block per entity further down adds the
        /// relationships.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {

            // MaxIdentifierLength 63 matches PostgreSQL's identifier limit, so EF Core shortens
            // generated constraint and index names that run past it. SerialColumn is the default
            // strategy for generated keys across the model.
            modelBuilder
    .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn)
    .HasAnnotation("ProductVersion", "2.2.4-servicing-10062")
    .HasAnnotation("Relational:MaxIdentifierLength", 63);

            // DdInfo has no separate key. ProjectDriverInfoId is both its key and its foreign key,
            // so each driver info has at most one DdInfo row.
            modelBuilder.Entity("evvito.Models.DdInfo", b =>
                {
                    b.Property<long>("ProjectDriverInfoId");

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

                    b.Property<string>("Serial");

                    b.Property<string>("XmlRef");

                    b.HasKey("ProjectDriverInfoId");

                    // The table name DDInfo is cased differently from the entity name, and
                    // PostgreSQL matches quoted identifiers case-sensitively.
                    b.ToTable("DDInfo");
                });

            modelBuilder.Entity("evvito.Models.EnumPropertyElement", b =>
                {
                    b.Property<long>("EnumPropertyValueId");

                    b.Property<long>("Value");

                    b.Property<string>("Label");

                    // With this composite key, a value appears at most once per enum property. For
                    // example, (7, 2) and (8, 2) can coexist, but a second (7, 2) is rejected.
                    b.HasKey("EnumPropertyValueId", "Value");

                    b.ToTable("EnumPropertyElement");
                });

            // After Up only Default is left here, and the allowed values live in
            // EnumPropertyElement rows.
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

            modelBuilder.Entity("evvito.Models.GeoLocation", b =>
                {
                    b.Property<long>("ProjectInfoId");

                    b.Property<double>("Latitude");

                    b.Property<double>("Longitude");

                    b.Property<double>("TimeZone");

                    b.HasKey("ProjectInfoId");

                    b.ToTable("GeoLocation");
                });

            // Off and Initial are strings here, while on ScalePropertyValue they are long?.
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

            // This entry mirrors the OperatingModes table that Up creates.
            modelBuilder.Entity("evvito.Models.OperatingMode", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Description");

                    b.Property<string>("DisplayName");

                    b.Property<string>("Name");

                    b.Property<long>("ProjectDriverInfoId");

                    b.Property<string>("ValuesSet");

                    b.HasKey("Id");

                    b.HasIndex("ProjectDriverInfoId");

                    b.ToTable("OperatingModes");
                });

            modelBuilder.Entity("evvito.Models.PfOptions", b =>
                {
                    b.Property<long>("ProjectInfoId");

                    b.Property<bool>("DisableFamilyProgramming");

                    b.Property<bool>("IsProtected");

                    b.Property<string>("Key");

                    b.Property<bool>("LockSetup");

                    b.Property<bool>("Verify");

                    b.HasKey("ProjectInfoId");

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

                    // Xml maps to PostgreSQL's xml column type, so the database only accepts
                    // well-formed XML content there.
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

                    b.Property<DateTime>("LastModifiedDate");

                    b.Property<string>("Name");

                    b.Property<string>("OrderCode");

                    b.HasKey("Id");

                    b.ToTable("ProjectInfo");
                });

            // Property keeps only Id and Discriminator as its own columns. Its display data come
            // from the owned Info, and the driver-specific data from InternalProperty.
            modelBuilder.Entity("evvito.Models.Property", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Discriminator")
                        .IsRequired();

                    b.HasKey("Id");

                    b.ToTable("Property");

                    // Rows whose Discriminator is "Property" are read as base Property objects.
                    b.HasDiscriminator<string>("Discriminator").HasValue("Property");
                });

            modelBuilder.Entity("evvito.Models.ScalePropertyValue", b =>
                {
                    b.Property<long>("PropertyId");

                    b.Property<long>("Default");

                    b.Property<long>("Exponent");

                    b.Property<long?>("Initial");

                    b.Property<long>("Max");

                    b.Property<long>("Min");

                    b.Property<double>("Multiplier");

                    b.Property<long?>("Off");

                    b.Property<long>("Offset");

                    b.HasKey("PropertyId");

                    b.ToTable("ScalePropertyValue");
                });

            // InternalProperty shares the Property table as one hierarchy. Its columns are
            // non-nullable here, yet Up made them nullable in the table so that base-type rows can
            // leave them empty.
            modelBuilder.Entity("evvito.Models.InternalProperty", b =>
                {
                    b.HasBaseType("evvito.Models.Property");

                    b.Property<string>("AccessType");

                    b.Property<int>("Format");

                    b.Property<long>("PermissionIndex");

                    b.Property<string>("ProgrammingValue");

                    b.Property<long>("ProjectDriverInfoId");

                    b.HasIndex("ProjectDriverInfoId");

                    // "InternalProperty" is the Discriminator value EF Core writes for these rows
                    // and expects when reading them back.
                    b.HasDiscriminator().HasValue("InternalProperty");
                });

            modelBuilder.Entity("evvito.Models.DdInfo", b =>
                {
                    // Because the foreign key sits on DdInfo, ProjectDriverInfo is the principal
                    // side, and deleting it removes its DdInfo row.
                    b.HasOne("evvito.Models.ProjectDriverInfo", "ProjectDriverInfo")
                        .WithOne("DDInfo")
                        .HasForeignKey("evvito.Models.DdInfo", "ProjectDriverInfoId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("evvito.Models.EnumPropertyElement", b =>
                {
                    // Deleting an EnumPropertyValue removes all of its elements.
                    b.HasOne("evvito.Models.EnumPropertyValue", "EnumProperty")
                        .WithMany("Values")
                        .HasForeignKey("EnumPropertyValueId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("evvito.Models.EnumPropertyValue", b =>
                {
                    b.HasOne("evvito.Models.InternalProperty", "Property")
                        .WithOne("EnumValue")
                        .HasForeignKey("evvito.Models.EnumPropertyValue", "PropertyId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("evvito.Models.ExpPropertyValue", b =>
                {
                    b.HasOne("evvito.Models.InternalProperty", "Property")
                        .WithOne("ExpValue")
                        .HasForeignKey("evvito.Models.ExpPropertyValue", "PropertyId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("evvito.Models.GeoLocation", b =>
                {
                    b.HasOne("evvito.Models.ProjectInfo", "Project")
                        .WithOne("GeoLocation")
                        .HasForeignKey("evvito.Models.GeoLocation", "ProjectInfoId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("evvito.Models.HexBytesPropertyValue", b =>
                {
                    b.HasOne("evvito.Models.InternalProperty", "Property")
                        .WithOne("HexBytesValue")
                        .HasForeignKey("evvito.Models.HexBytesPropertyValue", "PropertyId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("evvito.Models.OperatingMode", b =>
                {
                    b.HasOne("evvito.Models.ProjectDriverInfo", "ProjectDriverInfo")
                        .WithMany("OperatingModes")
                        .HasForeignKey("ProjectDriverInfoId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("evvito.Models.PfOptions", b =>
                {
                    b.HasOne("evvito.Models.ProjectInfo", "Project")
                        .WithOne("Options")
                        .HasForeignKey("evvito.Models.PfOptions", "ProjectInfoId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("evvito.Models.ProductionFile", b =>
                {
                    b.HasOne("evvito.Models.ProjectInfo", "Project")
                        .WithMany("ProductionFiles")
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Deletes chain down from here. Removing a ProjectInfo removes its ProjectDriverInfo
            // rows, then their InternalProperty, DdInfo and OperatingMode rows, then the value
            // rows keyed by those properties, and finally the enum elements.
            modelBuilder.Entity("evvito.Models.ProjectDriverInfo", b =>
                {
                    b.HasOne("evvito.Models.ProjectInfo", "Project")
                        .WithMany("Drivers")
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("evvito.Models.Property", b =>
                {
                    // DisplayInfo is owned: it has no table of its own, is keyed by PropertyId and
                    // is stored in the Property row itself, which is where the Info_ columns come
                    // from.
                    b.OwnsOne("evvito.Models.DisplayInfo", "Info", b1 =>
                        {
                            b1.Property<long>("PropertyId");

                            b1.Property<string>("DisplayName");

                            b1.Property<string>("Name");

                            b1.Property<string>("Unit");

                            b1.Property<int>("ValueType");

                            b1.HasKey("PropertyId");

                            b1.ToTable("Property");

                            // This link back to Property makes DisplayInfo's key equal its owner's
                            // Id, and its cascade ties the two lifetimes together.
                            b1.HasOne("evvito.Models.Property")
                                .WithOne("Info")
                                .HasForeignKey("evvito.Models.DisplayInfo", "PropertyId")
                                .OnDelete(DeleteBehavior.Cascade);
                        });
                });

            modelBuilder.Entity("evvito.Models.ScalePropertyValue", b =>
                {
                    b.HasOne("evvito.Models.InternalProperty", "Property")
                        .WithOne("ScaleValue")
                        .HasForeignKey("evvito.Models.ScalePropertyValue", "PropertyId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("evvito.Models.InternalProperty", b =>
                {
                    // The foreign key sits on InternalProperty, not Property, so only derived rows
                    // link to a driver, and the model treats that link as required.
                    b.HasOne("evvito.Models.ProjectDriverInfo", "ProjectDriverInfo")
                        .WithMany("Properties")
                        .HasForeignKey("ProjectDriverInfoId")
                        .OnDelete(DeleteBehavior.Cascade);
                });
                }
    }
}
