/*
 * An Entity Framework Core migration that removes the Allocation table. Up drops the table; Down
 * recreates it with the same columns, key, foreign key to Property and index, so the schema can be
 * rolled back. BuildTargetModel describes the whole entity model as it stands once Up has run,
 * with no Allocation entity in it. The tooling compares against that description when it works out
 * later schema changes.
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
    /// Entity Framework pairs this migration with EvviToContext through these attributes, and the
    /// migration id orders it among the others and is recorded in the history table once applied,
    /// so renaming it makes the tool treat it as a new, unapplied step.
    /// </summary>
    [DbContext(typeof(EvviToContext))]
    [Migration("20190531123503_RemovedAllocationsEntity")]
    public class RemovedAllocationsEntity : Migration
    {
        /// <summary>
        /// Dropping the table deletes every Allocation row, and Down brings back only the empty
        /// structure, so rolling back does not restore data.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // In PostgreSQL, dropping a table also removes its primary key, foreign key and
            // indexes, so no separate drop calls are needed before this one.
            migrationBuilder.DropTable("Allocation");
        }

        /// <summary>
        /// Mirrors the schema the table had before Up. The constraint and index names must match
        /// what Up removed so that migrating forward again drops the same objects.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Column names come from the anonymous object's property names. Priority is the only
            // column declared nullable. Id carries the serial annotation, so PostgreSQL fills it
            // from a sequence when rows are inserted without an Id.
            migrationBuilder.CreateTable(
                "Allocation",
                table => new
                {
                    Id = table.Column<long>()
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn),
                    Percentage = table.Column<long>(),
                    MaxSetting = table.Column<long>(),
                    MinSetting = table.Column<long>(),
                    SettingIndex = table.Column<long>(),
                    Priority = table.Column<int>(nullable: true),
                    StepSetting = table.Column<long>(),
                    Mode = table.Column<int>(),
                    PropertyId = table.Column<long>()
                },
                constraints: table =>
                {
                    // Names the key explicitly, following Entity Framework's PK_ naming
                    // convention, so later migrations can refer to the constraint by name.
                    table.PrimaryKey("PK_Allocation", x => x.Id);
                    // With cascade, deleting a Property row also deletes the Allocation rows that
                    // point at it. This runs after the Property table exists, because the foreign
                    // key needs its target.
                    table.ForeignKey("FK_Allocation_Property_PropertyId", x => x.PropertyId, "Property", "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created after CreateTable because the index needs the table. It speeds up lookups of
            // allocations by property and the cascade deletes from Property.
            migrationBuilder.CreateIndex("IX_Allocation_PropertyId", "Allocation", "PropertyId");
        }

        /// <summary>
        /// Entities are named by strings rather than CLR types, so this snapshot does not depend on
        /// the current model classes. Entity properties are declared first and relationships in a
        /// second pass further down.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // The serial strategy here is the default for every generated key below. A
            // MaxIdentifierLength of 63 matches PostgreSQL's identifier limit, so longer generated
            // names get truncated to fit.
            modelBuilder
                .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn)
                .HasAnnotation("ProductVersion", "2.2.4-servicing-10062")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            // The key ProjectDriverInfoId is also the foreign key in the one-to-one relationship
            // configured below, so each ProjectDriverInfo has at most one DdInfo row. The table
            // name DDInfo differs in case from the entity name.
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

                b.ToTable("DDInfo");
            });

            // The composite key lets the same Value appear under different enum properties, but
            // only once within a single EnumPropertyValue.
            modelBuilder.Entity("evvito.Models.EnumPropertyElement", b =>
            {
                b.Property<long>("EnumPropertyValueId");

                b.Property<long>("Value");

                b.Property<string>("Label");

                b.HasKey("EnumPropertyValueId", "Value");

                b.ToTable("EnumPropertyElement");
            });

            // Keyed by PropertyId alone, like the other value tables ExpPropertyValue,
            // HexBytesPropertyValue and ScalePropertyValue. A property can therefore have at most
            // one row in each of them.
            modelBuilder.Entity("evvito.Models.EnumPropertyValue", b =>
            {
                b.Property<long>("PropertyId");

                b.Property<long>("Default");

                b.Property<long>("Max");

                b.Property<long>("Min");

                b.Property<long>("SetValue");

                b.HasKey("PropertyId");

                b.ToTable("EnumPropertyValue");
            });

            modelBuilder.Entity("evvito.Models.ExpPropertyValue", b =>
            {
                b.Property<long>("PropertyId");

                b.Property<long>("Default");

                b.Property<long>("SetValue");

                b.Property<long>("StartIndex");

                // The values are kept in one string column, not as child rows as with enum
                // elements.
                b.Property<string>("Values");

                b.HasKey("PropertyId");

                b.ToTable("ExpPropertyValue");
            });

            // Shares ProjectInfo's key, so each project has at most one location. The one-to-one
            // link is configured with GeoLocation as the dependent.
            modelBuilder.Entity("evvito.Models.GeoLocation", b =>
            {
                b.Property<long>("ProjectInfoId");

                b.Property<double>("Latitude");

                b.Property<double>("Longitude");

                b.Property<double>("TimeZone");

                b.HasKey("ProjectInfoId");

                b.ToTable("GeoLocation");
            });

            modelBuilder.Entity("evvito.Models.HexBytesPropertyValue", b =>
            {
                b.Property<long>("PropertyId");

                b.Property<string>("Default");

                b.Property<long>("Lenght");

                b.Property<string>("SetValue");

                b.HasKey("PropertyId");

                b.ToTable("HexBytesPropertyValue");
            });

            // Like GeoLocation, this is a one-per-project table keyed by ProjectInfoId.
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

            // Id has no explicit strategy, so it uses the model-wide serial default. Npgsql maps
            // the byte array to a bytea column.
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

                // With the PostgreSQL xml column type, the server rejects text that is not
                // well-formed XML on insert or update.
                b.Property<string>("Xml")
                    .HasColumnType("xml");

                b.HasKey("Id");

                b.HasIndex("ProjectId");

                b.ToTable("ProjectDriverInfo");
            });

            // ProjectInfo has no foreign keys of its own. Drivers, production files, options and
            // location all depend on it.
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

            // Property is the principal for the four value tables, and it belongs to a
            // ProjectDriverInfo through ProjectDriverInfoId.
            modelBuilder.Entity("evvito.Models.Property", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd();

                b.Property<string>("AccessType");

                b.Property<string>("Description");

                b.Property<string>("DisplayName");

                b.Property<int>("Format");

                b.Property<string>("Name");

                b.Property<long>("PermissionIndex");

                b.Property<long>("ProjectDriverInfoId");

                b.Property<string>("Unit");

                b.Property<string>("Value");

                b.HasKey("Id");

                b.HasIndex("ProjectDriverInfoId");

                b.ToTable("Property");
            });

            modelBuilder.Entity("evvito.Models.ScalePropertyValue", b =>
            {
                b.Property<long>("PropertyId");

                b.Property<long>("Default");

                b.Property<long>("Exponent");

                b.Property<long>("Max");

                b.Property<long>("Min");

                b.Property<double>("Multiplier");

                b.Property<long>("Off");

                b.Property<long>("Offset");

                b.Property<long>("SetValue");

                b.HasKey("PropertyId");

                b.ToTable("ScalePropertyValue");
            });

            // The relationship pass starts here. HasForeignKey names the dependent type because,
            // in a one-to-one, either side could otherwise hold the key.
            modelBuilder.Entity("evvito.Models.DdInfo", b =>
            {
                b.HasOne("evvito.Models.ProjectDriverInfo", "ProjectDriverInfo")
                    .WithOne("DDInfo")
                    .HasForeignKey("evvito.Models.DdInfo", "ProjectDriverInfoId")
                    .OnDelete(DeleteBehavior.Cascade);
            });

            // One EnumPropertyValue owns many elements, exposed as its Values navigation. Deletes
            // chain down the model: removing a ProjectInfo cascades to ProjectDriverInfo, then
            // Property, then EnumPropertyValue, then these elements.
            modelBuilder.Entity("evvito.Models.EnumPropertyElement", b =>
            {
                b.HasOne("evvito.Models.EnumPropertyValue", "EnumProperty")
                    .WithMany("Values")
                    .HasForeignKey("EnumPropertyValueId")
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity("evvito.Models.EnumPropertyValue", b =>
            {
                b.HasOne("evvito.Models.Property", "Property")
                    .WithOne("EnumValue")
                    .HasForeignKey("evvito.Models.EnumPropertyValue", "PropertyId")
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity("evvito.Models.ExpPropertyValue", b =>
            {
                b.HasOne("evvito.Models.Property", "Property")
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
                b.HasOne("evvito.Models.Property", "Property")
                    .WithOne("HexBytesValue")
                    .HasForeignKey("evvito.Models.HexBytesPropertyValue", "PropertyId")
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity("evvito.Models.PfOptions", b =>
            {
                b.HasOne("evvito.Models.ProjectInfo", "Project")
                    .WithOne("Options")
                    .HasForeignKey("evvito.Models.PfOptions", "ProjectInfoId")
                    .OnDelete(DeleteBehavior.Cascade);
            });

            // One project has many production files. They are indexed by ProjectId and deleted
            // together with the project.
            modelBuilder.Entity("evvito.Models.ProductionFile", b =>
            {
                b.HasOne("evvito.Models.ProjectInfo", "Project")
                    .WithMany("ProductionFiles")
                    .HasForeignKey("ProjectId")
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity("evvito.Models.ProjectDriverInfo", b =>
            {
                b.HasOne("evvito.Models.ProjectInfo", "Project")
                    .WithMany("Drivers")
                    .HasForeignKey("ProjectId")
                    .OnDelete(DeleteBehavior.Cascade);
            });

            // This is the cascade link that carries project deletes down into properties and their
            // value rows.
            modelBuilder.Entity("evvito.Models.Property", b =>
            {
                b.HasOne("evvito.Models.ProjectDriverInfo", "ProjectDriverInfo")
                    .WithMany("Properties")
                    .HasForeignKey("ProjectDriverInfoId")
                    .OnDelete(DeleteBehavior.Cascade);
            });

            // Last of the one-to-one value links. Like the other three, it deletes the value row
            // when its Property is deleted.
            modelBuilder.Entity("evvito.Models.ScalePropertyValue", b =>
            {
                b.HasOne("evvito.Models.Property", "Property")
                    .WithOne("ScaleValue")
                    .HasForeignKey("evvito.Models.ScalePropertyValue", "PropertyId")
                    .OnDelete(DeleteBehavior.Cascade);
            });
        }
    }
}
