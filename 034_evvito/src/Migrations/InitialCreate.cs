/*
 * Drops and describes a PostgreSQL schema for projects, their drivers, per-driver properties and
 * the typed value rows attached to each property. Down removes every table in dependency order,
 * and BuildTargetModel records the entity model that EF Core treats as the schema's state once
 * this migration has run. That model is built in two passes: columns and keys for each entity
 * first, then the relationships between them. Every relationship cascades on delete, so removing
 * one ProjectInfo row removes the whole tree beneath it.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace evvito.Migrations
{
    public partial class InitialCreate : Migration
    {
        /// <summary>
        /// Reverts the schema by dropping all thirteen tables. Each table is dropped only after
        /// every table whose foreign key points at it, so no drop is blocked by a remaining
        /// reference.
        /// </summary>
        protected override void Down (MigrationBuilder migrationBuilder)
        {
            // Allocation references Property, so it goes before Property further down.
            migrationBuilder.DropTable (name: "Allocation");

            migrationBuilder.DropTable (name: "DDInfo");

            migrationBuilder.DropTable (name: "EnumPropertyElement");

            migrationBuilder.DropTable (name: "ExpPropertyValue");

            migrationBuilder.DropTable (name: "GeoLocation");

            migrationBuilder.DropTable (name: "HexBytesPropertyValue");

            migrationBuilder.DropTable (name: "PfOptions");

            migrationBuilder.DropTable (name: "ProductionFile");

            migrationBuilder.DropTable (name: "ScalePropertyValue");

            // EnumPropertyValue can only go after EnumPropertyElement, whose composite key
            // includes a foreign key to it.
            migrationBuilder.DropTable (name: "EnumPropertyValue");

            // Property is dropped only after all five tables that reference it (Allocation,
            // EnumPropertyValue, ExpPropertyValue, HexBytesPropertyValue, ScalePropertyValue) are
            // gone.
            migrationBuilder.DropTable (name: "Property");

            migrationBuilder.DropTable (name: "ProjectDriverInfo");

            // ProjectInfo is the root of every chain of foreign keys, so it must be the last table
            // dropped.
            migrationBuilder.DropTable (name: "ProjectInfo");
        }

        /// <summary>
        /// Declares the full entity model by string names, without referring to the model classes.
        /// Entities come first, and the relationships follow in a second block, so each HasOne can
        /// name a target type that has already been declared.
        /// </summary>
        protected override void BuildTargetModel (ModelBuilder modelBuilder)
        {
            // With SerialColumn, every key marked ValueGeneratedOnAdd gets a PostgreSQL serial
            // column. The limit of 63 matches PostgreSQL's maximum identifier length.
            modelBuilder
                .HasAnnotation ("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn)
                .HasAnnotation ("ProductVersion", "2.2.4-servicing-10062")
                .HasAnnotation ("Relational:MaxIdentifierLength", 63);

            modelBuilder.Entity ("evvito.Models.Allocation", b => {
                // A long key with ValueGeneratedOnAdd is filled by the database on insert, so new
                // rows leave Id unset.
                b.Property<long> ("Id")
                    .ValueGeneratedOnAdd ();

                b.Property<long> ("BitCount");

                b.Property<long> ("BitOffset");

                b.Property<long> ("ByteCount");

                b.Property<long> ("ByteOffset");

                // InterfaceType is the only nullable numeric column here, so an allocation may
                // have no interface type, while every other column in this entity is required.
                b.Property<int?> ("InterfaceType");

                b.Property<long> ("MemoryBank");

                b.Property<int> ("NetworkByteOrder");

                b.Property<long> ("PropertyId");

                b.HasKey ("Id");

                // PropertyId is a plain foreign key in a one-to-many relation, so it gets its own
                // index. One-to-one dependents use their foreign key as the primary key and need
                // no extra index.
                b.HasIndex ("PropertyId");

                b.ToTable ("Allocation");
            });

            // The primary key is also the foreign key to ProjectDriverInfo, so each driver can
            // have at most one DdInfo row. There is no separate generated Id.
            modelBuilder.Entity ("evvito.Models.DdInfo", b => {
                b.Property<long> ("ProjectDriverInfoId");

                b.Property<string> ("BasicCode");

                b.Property<string> ("Description");

                b.Property<string> ("DeviceTypeName");

                b.Property<string> ("DocUrl");

                b.Property<string> ("EcgType");

                b.Property<string> ("FwVersion");

                b.Property<string> ("Gtin");

                b.Property<string> ("HwVersion");

                b.Property<string> ("InterfaceType");

                b.Property<string> ("ModelId");

                b.Property<string> ("Naed");

                b.Property<string> ("PicRef");

                b.Property<string> ("Serial");

                b.Property<string> ("XmlRef");

                b.HasKey ("ProjectDriverInfoId");

                // The entity is named DdInfo but is mapped to the table "DDInfo", which is the
                // name Down drops.
                b.ToTable ("DDInfo");
            });

            modelBuilder.Entity ("evvito.Models.EnumPropertyElement", b => {
                b.Property<long> ("EnumPropertyValueId");

                b.Property<long> ("Value");

                b.Property<string> ("Label");

                // The composite key makes Value unique only within one enum value. Two elements
                // with Value 3 can coexist under different EnumPropertyValueId values, but not
                // under the same one.
                b.HasKey ("EnumPropertyValueId", "Value");

                b.ToTable ("EnumPropertyElement");
            });

            // Keyed by PropertyId, as are the Exp, HexBytes and Scale value tables, so one
            // Property holds at most one row of each kind.
            modelBuilder.Entity ("evvito.Models.EnumPropertyValue", b => {
                b.Property<long> ("PropertyId");

                b.Property<long> ("Default");

                b.Property<long> ("Max");

                b.Property<long> ("Min");

                b.Property<long> ("SetValue");

                b.HasKey ("PropertyId");

                b.ToTable ("EnumPropertyValue");
            });

            modelBuilder.Entity ("evvito.Models.ExpPropertyValue", b => {
                b.Property<long> ("PropertyId");

                b.Property<long> ("Default");

                b.Property<long> ("SetValue");

                b.Property<long> ("StartIndex");

                b.Property<string> ("Values");

                b.HasKey ("PropertyId");

                b.ToTable ("ExpPropertyValue");
            });

            modelBuilder.Entity ("evvito.Models.GeoLocation", b => {
                b.Property<long> ("ProjectInfoId");

                b.Property<double> ("Latitude");

                b.Property<double> ("Longitude");

                b.Property<double> ("TimeZone");

                b.HasKey ("ProjectInfoId");

                b.ToTable ("GeoLocation");
            });

            modelBuilder.Entity ("evvito.Models.HexBytesPropertyValue", b => {
                b.Property<long> ("PropertyId");

                b.Property<string> ("Default");

                // The column is named Lenght, and queries and the navigation mapping must use that
                // exact name.
                b.Property<long> ("Lenght");

                b.Property<string> ("SetValue");

                b.HasKey ("PropertyId");

                b.ToTable ("HexBytesPropertyValue");
            });

            // Shares its key with ProjectInfo, like GeoLocation, giving each project at most one
            // options row.
            modelBuilder.Entity ("evvito.Models.PfOptions", b => {
                b.Property<long> ("ProjectInfoId");

                b.Property<bool> ("DisableFamilyProgramming");

                b.Property<bool> ("IsProtected");

                b.Property<string> ("Key");

                b.Property<bool> ("LockSetup");

                b.Property<bool> ("Verify");

                b.HasKey ("ProjectInfoId");

                b.ToTable ("PfOptions");
            });

            modelBuilder.Entity ("evvito.Models.ProductionFile", b => {
                b.Property<long> ("Id")
                    .ValueGeneratedOnAdd ();

                // A byte[] property maps to a PostgreSQL bytea column holding the file contents.
                b.Property<byte[]> ("Binary");

                b.Property<DateTime> ("CreationDate");

                b.Property<long> ("ProjectId");

                b.HasKey ("Id");

                b.HasIndex ("ProjectId");

                b.ToTable ("ProductionFile");
            });

            modelBuilder.Entity ("evvito.Models.ProjectDriverInfo", b => {
                b.Property<long> ("Id")
                    .ValueGeneratedOnAdd ();

                b.Property<long> ("ProjectId");

                // Stored in PostgreSQL's native xml type rather than text, so the database parses
                // any value written to it as XML.
                b.Property<string> ("Xml")
                    .HasColumnType ("xml");

                b.HasKey ("Id");

                b.HasIndex ("ProjectId");

                b.ToTable ("ProjectDriverInfo");
            });

            modelBuilder.Entity ("evvito.Models.ProjectInfo", b => {
                b.Property<long> ("Id")
                    .ValueGeneratedOnAdd ();

                b.Property<DateTime> ("CreationDate");

                b.Property<string> ("Customer");

                b.Property<string> ("Description");

                b.Property<bool> ("Done");

                b.Property<DateTime> ("LastModifiedDate");

                b.Property<string> ("Name");

                b.Property<string> ("OrderCode");

                b.HasKey ("Id");

                b.ToTable ("ProjectInfo");
            });

            modelBuilder.Entity ("evvito.Models.Property", b => {
                b.Property<long> ("Id")
                    .ValueGeneratedOnAdd ();

                b.Property<string> ("AccessType");

                b.Property<string> ("Description");

                b.Property<string> ("DisplayName");

                b.Property<int> ("Format");

                b.Property<string> ("Name");

                b.Property<long> ("PermissionIndex");

                b.Property<long> ("ProjectDriverInfoId");

                b.Property<string> ("Unit");

                b.Property<string> ("Value");

                b.HasKey ("Id");

                b.HasIndex ("ProjectDriverInfoId");

                b.ToTable ("Property");
            });

            modelBuilder.Entity ("evvito.Models.ScalePropertyValue", b => {
                b.Property<long> ("PropertyId");

                b.Property<long> ("Default");

                b.Property<long> ("Exponent");

                b.Property<long> ("Max");

                b.Property<long> ("Min");

                b.Property<double> ("Multiplier");

                b.Property<long> ("Off");

                b.Property<long> ("Offset");

                b.Property<long> ("SetValue");

                b.HasKey ("PropertyId");

                b.ToTable ("ScalePropertyValue");
            });

            // Relationship pass. Every link below uses DeleteBehavior.Cascade, so a delete removes
            // dependent rows in the database instead of failing on a foreign key.
            modelBuilder.Entity ("evvito.Models.Allocation", b => {
                b.HasOne ("evvito.Models.Property", "Property")
                    .WithMany ("Allocations")
                    .HasForeignKey ("PropertyId")
                    .OnDelete (DeleteBehavior.Cascade);
            });

            // A one-to-one relationship needs the dependent type named explicitly in
            // HasForeignKey, since either side could otherwise hold the key. Here DdInfo holds it.
            modelBuilder.Entity ("evvito.Models.DdInfo", b => {
                b.HasOne ("evvito.Models.ProjectDriverInfo", "ProjectDriverInfo")
                    .WithOne ("DDInfo")
                    .HasForeignKey ("evvito.Models.DdInfo", "ProjectDriverInfoId")
                    .OnDelete (DeleteBehavior.Cascade);
            });

            // One EnumPropertyValue owns many elements through its Values navigation. Deleting the
            // enum value deletes its elements.
            modelBuilder.Entity ("evvito.Models.EnumPropertyElement", b => {
                b.HasOne ("evvito.Models.EnumPropertyValue", "EnumProperty")
                    .WithMany ("Values")
                    .HasForeignKey ("EnumPropertyValueId")
                    .OnDelete (DeleteBehavior.Cascade);
            });

            modelBuilder.Entity ("evvito.Models.EnumPropertyValue", b => {
                b.HasOne ("evvito.Models.Property", "Property")
                    .WithOne ("EnumValue")
                    .HasForeignKey ("evvito.Models.EnumPropertyValue", "PropertyId")
                    .OnDelete (DeleteBehavior.Cascade);
            });

            modelBuilder.Entity ("evvito.Models.ExpPropertyValue", b => {
                b.HasOne ("evvito.Models.Property", "Property")
                    .WithOne ("ExpValue")
                    .HasForeignKey ("evvito.Models.ExpPropertyValue", "PropertyId")
                    .OnDelete (DeleteBehavior.Cascade);
            });

            modelBuilder.Entity ("evvito.Models.GeoLocation", b => {
                b.HasOne ("evvito.Models.ProjectInfo", "Project")
                    .WithOne ("GeoLocation")
                    .HasForeignKey ("evvito.Models.GeoLocation", "ProjectInfoId")
                    .OnDelete (DeleteBehavior.Cascade);
            });

            modelBuilder.Entity ("evvito.Models.HexBytesPropertyValue", b => {
                b.HasOne ("evvito.Models.Property", "Property")
                    .WithOne ("HexBytesValue")
                    .HasForeignKey ("evvito.Models.HexBytesPropertyValue", "PropertyId")
                    .OnDelete (DeleteBehavior.Cascade);
            });

            modelBuilder.Entity ("evvito.Models.PfOptions", b => {
                b.HasOne ("evvito.Models.ProjectInfo", "Project")
                    .WithOne ("Options")
                    .HasForeignKey ("evvito.Models.PfOptions", "ProjectInfoId")
                    .OnDelete (DeleteBehavior.Cascade);
            });

            // For example, deleting a ProjectInfo cascades here to its ProductionFiles and,
            // through the links that follow, to its Drivers, their Properties and each property's
            // allocations and value rows.
            modelBuilder.Entity ("evvito.Models.ProductionFile", b => {
                b.HasOne ("evvito.Models.ProjectInfo", "Project")
                    .WithMany ("ProductionFiles")
                    .HasForeignKey ("ProjectId")
                    .OnDelete (DeleteBehavior.Cascade);
            });

            modelBuilder.Entity ("evvito.Models.ProjectDriverInfo", b => {
                b.HasOne ("evvito.Models.ProjectInfo", "Project")
                    .WithMany ("Drivers")
                    .HasForeignKey ("ProjectId")
                    .OnDelete (DeleteBehavior.Cascade);
            });

            // Property is the middle level of the cascade. Removing a ProjectDriverInfo deletes
            // its properties, which in turn deletes each property's allocations and typed value
            // rows.
            modelBuilder.Entity ("evvito.Models.Property", b => {
                b.HasOne ("evvito.Models.ProjectDriverInfo", "ProjectDriverInfo")
                    .WithMany ("Properties")
                    .HasForeignKey ("ProjectDriverInfoId")
                    .OnDelete (DeleteBehavior.Cascade);
            });

            // The last of the four one-to-one value links from Property. ScaleValue, like
            // EnumValue, ExpValue and HexBytesValue, is reached only through its owning Property.
            modelBuilder.Entity ("evvito.Models.ScalePropertyValue", b => {
                b.HasOne ("evvito.Models.Property", "Property")
                    .WithOne ("ScaleValue")
                    .HasForeignKey ("evvito.Models.ScalePropertyValue", "PropertyId")
                    .OnDelete (DeleteBehavior.Cascade);
            });
        }
    }
}
