/*
 * Renames the PfOptions column "Key" to "ReworkKey" for EvviToContext and records the full entity
 * model as it stands once that rename is applied. Up performs the rename, and Down reverses it so
 * the schema can be rolled back. BuildTargetModel first declares every entity's columns, keys and
 * indexes. A second pass then wires the relationships between them, all of which cascade on
 * delete. Only the ReworkKey entry in that model reflects this step; the rest describes tables
 * this step leaves untouched.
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
    /// The DbContext attribute ties this migration to EvviToContext, and the Migration id is what
    /// Entity Framework sorts migrations by and stores in its history table to know whether this
    /// step has already run.
    /// </summary>
    [DbContext(typeof(EvviToContext))]
    [Migration("20190607091023_RenameReworkKey")]
	public class RenameReworkKey : Migration
	{
		/// <summary>
		/// RenameColumn keeps the existing values in the column, whereas removing "Key" and adding
		/// "ReworkKey" would discard them.
		/// </summary>
		protected override void Up(MigrationBuilder migrationBuilder)
		{
			migrationBuilder.RenameColumn(
				name: "Key",
				table: "PfOptions",
				newName: "ReworkKey");
		}

		/// <summary>
		/// Must mirror Up exactly: after Down the PfOptions column is named "Key" again, so code
		/// mapped to the earlier model keeps working.
		/// </summary>
		protected override void Down(MigrationBuilder migrationBuilder)
		{
			migrationBuilder.RenameColumn(
				name: "ReworkKey",
				table: "PfOptions",
				newName: "Key");
		}
        #region Model building
        /// <summary>
        /// The model here must agree with Up; PfOptions below lists ReworkKey and no Key property.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // SerialColumn makes each long key marked ValueGeneratedOnAdd a PostgreSQL serial
            // column, and 63 is the PostgreSQL limit on identifier length that names are kept
            // within.
            modelBuilder
                .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn)
                .HasAnnotation("ProductVersion", "2.2.4-servicing-10062")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            // DdInfo has no key of its own: ProjectDriverInfoId is both its primary key and its
            // foreign key, so each ProjectDriverInfo row has at most one DdInfo row.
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

            // Composite key: one enum property can hold many elements, but a given Value can
            // appear only once per EnumPropertyValueId, so inserting a duplicate pair fails.
            modelBuilder.Entity("evvito.Models.EnumPropertyElement", b =>
                {
                    b.Property<long>("EnumPropertyValueId");

                    b.Property<long>("Value");

                    b.Property<string>("Label");

                    b.HasKey("EnumPropertyValueId", "Value");

                    b.ToTable("EnumPropertyElement");
                });

            // EnumPropertyValue, ExpPropertyValue, HexBytesPropertyValue and ScalePropertyValue
            // are each keyed by PropertyId, which is also the foreign key to InternalProperty, so
            // a property carries at most one row of each kind.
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

            // Keyed by ProjectInfoId, so each project has at most one location row.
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

                    b.Property<string>("Initial");

                    b.Property<long>("Lenght");

                    b.Property<string>("Off");

                    b.HasKey("PropertyId");

                    b.ToTable("HexBytesPropertyValue");
                });

            // The many side of its relationship gets an index on the foreign key
            // ProjectDriverInfoId, which speeds lookups of a driver's modes and the cascading
            // delete.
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

            // ReworkKey is the column that Up renamed from Key; the other options and the
            // one-row-per-project key are unchanged.
            modelBuilder.Entity("evvito.Models.PfOptions", b =>
                {
                    b.Property<long>("ProjectInfoId");

                    b.Property<bool>("DisableFamilyProgramming");

                    b.Property<bool>("IsProtected");

                    b.Property<bool>("LockSetup");

                    b.Property<string>("ReworkKey");

                    b.Property<bool>("Verify");

                    b.HasKey("ProjectInfoId");

                    b.ToTable("PfOptions");
                });

            // Binary is mapped as a byte array, and ProjectId is indexed because a project can own
            // many production files.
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

                    // The Xml property is stored in a PostgreSQL xml column instead of plain text.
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

            // Property and InternalProperty share the Property table; Discriminator is required
            // and tells which type a row belongs to, with "Property" for the base type.
            modelBuilder.Entity("evvito.Models.Property", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Discriminator")
                        .IsRequired();

                    b.HasKey("Id");

                    b.ToTable("Property");

                    b.HasDiscriminator<string>("Discriminator").HasValue("Property");
                });

            // Initial and Off are the only nullable numbers here, so a scale property may lack
            // them while Min, Max, Default and the other values always hold a number.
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

            // HasBaseType puts these columns in the Property table as well, and rows with
            // Discriminator "InternalProperty" load as this type.
            modelBuilder.Entity("evvito.Models.InternalProperty", b =>
                {
                    b.HasBaseType("evvito.Models.Property");

                    b.Property<string>("AccessType");

                    b.Property<int>("Format");

                    b.Property<long>("PermissionIndex");

                    b.Property<string>("ProgrammingValue");

                    b.Property<long>("ProjectDriverInfoId");

                    b.HasIndex("ProjectDriverInfoId");

                    b.HasDiscriminator().HasValue("InternalProperty");
                });

            // Relationships are declared after every entity above, since each one names entity
            // types that must already be in the model.
            modelBuilder.Entity("evvito.Models.DdInfo", b =>
                {
                    // One-to-one with ProjectDriverInfo through the shared key; deleting the
                    // driver info also deletes its DdInfo row.
                    b.HasOne("evvito.Models.ProjectDriverInfo", "ProjectDriverInfo")
                        .WithOne("DDInfo")
                        .HasForeignKey("evvito.Models.DdInfo", "ProjectDriverInfoId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("evvito.Models.EnumPropertyElement", b =>
                {
                    // One-to-many: the Values collection of an EnumPropertyValue, removed with it
                    // on delete.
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

            // Deleting a ProjectInfo removes, through the cascades in this pass, its GeoLocation
            // and PfOptions rows, its ProductionFile rows and its ProjectDriverInfo rows.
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

            // Cascading from ProjectDriverInfo, so deleting a project reaches its operating modes
            // through its drivers.
            modelBuilder.Entity("evvito.Models.OperatingMode", b =>
                {
                    b.HasOne("evvito.Models.ProjectDriverInfo", "ProjectDriverInfo")
                        .WithMany("OperatingModes")
                        .HasForeignKey("ProjectDriverInfoId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // One-to-one through ProjectInfoId; the renamed ReworkKey column goes away with its
            // project.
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

            modelBuilder.Entity("evvito.Models.ProjectDriverInfo", b =>
                {
                    b.HasOne("evvito.Models.ProjectInfo", "Project")
                        .WithMany("Drivers")
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // DisplayInfo is an owned type stored in the same Property table, keyed by PropertyId
            // that equals the owning row's Id, so Info has no table of its own.
            modelBuilder.Entity("evvito.Models.Property", b =>
                {
                    b.OwnsOne("evvito.Models.DisplayInfo", "Info", b1 =>
                        {
                            b1.Property<long>("PropertyId");

                            b1.Property<string>("DisplayName");

                            b1.Property<string>("Name");

                            b1.Property<string>("Unit");

                            b1.Property<int>("ValueType");

                            b1.HasKey("PropertyId");

                            b1.ToTable("Property");

                            // Links the owned DisplayInfo back to its owning Property row, so
                            // deleting that row also deletes its display information.
                            b1.HasOne("evvito.Models.Property")
                                .WithOne("Info")
                                .HasForeignKey("evvito.Models.DisplayInfo", "PropertyId")
                                .OnDelete(DeleteBehavior.Cascade);
                        });
                });

            // Like the enum, exp and hex-bytes values, a scale value is deleted with its
            // InternalProperty.
            modelBuilder.Entity("evvito.Models.ScalePropertyValue", b =>
                {
                    b.HasOne("evvito.Models.InternalProperty", "Property")
                        .WithOne("ScaleValue")
                        .HasForeignKey("evvito.Models.ScalePropertyValue", "PropertyId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Last link in the cascade chain: deleting a ProjectInfo removes its drivers, each
            // driver removes its InternalProperty rows, and each of those removes its value rows
            // and, for enums, their elements.
            modelBuilder.Entity("evvito.Models.InternalProperty", b =>
                {
                    b.HasOne("evvito.Models.ProjectDriverInfo", "ProjectDriverInfo")
                        .WithMany("Properties")
                        .HasForeignKey("ProjectDriverInfoId")
                        .OnDelete(DeleteBehavior.Cascade);
                });
        }
        #endregion
    }
}
