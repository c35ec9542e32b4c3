/*
 * Adds a nullable Initial column to three property-value tables and can remove it again. Up adds a
 * string column to HexBytesPropertyValue and a bigint column each to ExpPropertyValue and
 * EnumPropertyValue. Down drops the same three columns. BuildTargetModel records the full entity
 * model as it stands once Up has run. EF Core compares that model with the one in the next
 * migration to work out schema changes. It also uses it to check the model against the database,
 * so it must match the entity classes and the Up steps exactly.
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
    /// The DbContext attribute ties this migration to EvviToContext. The Migration attribute's id
    /// sets where it runs among the other migrations, which apply in ascending id order. Renaming
    /// the id makes EF treat this as a new migration not yet applied, so it would try to add the
    /// columns again.
    /// </summary>
    [DbContext(typeof(EvviToContext))]
    [Migration("20190916122049_reinsertInitialValues")]
    public class reinsertInitialValues : Migration
    {
        /// <summary>
        /// Adds the three columns one after another. Each column is nullable, so existing rows need
        /// no default value and just read NULL until the application writes one.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is a string here, unlike the two long columns below, because
            // HexBytesPropertyValue keeps its Default as a string as well.
            migrationBuilder.AddColumn<string>(
                name: "Initial",
                table: "HexBytesPropertyValue",
                nullable: true);

            // ExpPropertyValue and EnumPropertyValue get long columns to match their long Default
            // columns; in PostgreSQL these become nullable bigint.
            migrationBuilder.AddColumn<long>(
                name: "Initial",
                table: "ExpPropertyValue",
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "Initial",
                table: "EnumPropertyValue",
                nullable: true);
        }

        /// <summary>
        /// Undoes Up by dropping each added column. Any Initial values stored since Up ran are
        /// deleted with the columns and cannot come back through another Up.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "Initial",
                table: "HexBytesPropertyValue");

            migrationBuilder.DropColumn(
                name: "Initial",
                table: "ExpPropertyValue");

            migrationBuilder.DropColumn(
                name: "Initial",
                table: "EnumPropertyValue");
        }

        /// <summary>
        /// Declares every entity, key, index and relationship as a string-named model, so it does
        /// not depend on the current entity classes. Entity configuration comes first and
        /// relationships second, so every principal named in a HasOne is already declared when it
        /// is used.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // SerialColumn makes PostgreSQL generate values for the ValueGeneratedOnAdd keys below
            // through serial columns. MaxIdentifierLength of 63 is PostgreSQL's identifier limit,
            // and EF Core shortens longer generated constraint and index names to fit it.
            modelBuilder
                .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn)
                .HasAnnotation("ProductVersion", "2.2.6-servicing-10079")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            // Id is filled in by the database on insert, so new Constant rows should be saved with
            // Id left at 0. DriverId and ProjectId are non-nullable longs, so each row has to
            // point at both a ProjectDriverInfo and a ProjectInfo.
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

            // DdInfo has no generated key of its own. Its primary key DriverId is also its foreign
            // key to ProjectDriverInfo, which allows at most one DdInfo per driver info row.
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

                    // The unique index allows only one DdInfo row per ProjectId. A second insert
                    // for the same project fails at the database even if its DriverId is
                    // different.
                    b.HasIndex("ProjectId")
                        .IsUnique();

                    // The table name differs in case from the entity name. PostgreSQL keeps quoted
                    // identifiers case-sensitive, so any raw SQL has to use "DDInfo" exactly.
                    b.ToTable("DDInfo");
                });

            // Holds the labelled values of one EnumPropertyValue.
            modelBuilder.Entity("evvito.Models.EnumPropertyElement", b =>
                {
                    b.Property<long>("EnumPropertyValueId");

                    b.Property<long>("Value");

                    b.Property<string>("Label");

                    // The composite key allows each numeric Value only once within an
                    // EnumPropertyValueId. For example, a second element with value 3 for enum 10
                    // is rejected, but value 3 for enum 11 is allowed.
                    b.HasKey("EnumPropertyValueId", "Value");

                    b.ToTable("EnumPropertyElement");
                });

            // PropertyId is both the key and the foreign key to InternalProperty. Each
            // InternalProperty therefore has at most one enum value row.
            modelBuilder.Entity("evvito.Models.EnumPropertyValue", b =>
                {
                    b.Property<long>("PropertyId");

                    b.Property<long>("Default");

                    // Initial is a long? and so a nullable column, while Default is a plain long
                    // and NOT NULL. This matches the nullable column that Up adds.
                    b.Property<long?>("Initial");

                    b.HasKey("PropertyId");

                    b.ToTable("EnumPropertyValue");
                });

            // Values is a single string column, so any list the application keeps in it is encoded
            // inside that string and the database does not check it.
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

            // Name is the only string marked IsRequired here, so it is NOT NULL. The other strings
            // in this entity accept NULL.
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

                    // The alternate key creates a unique constraint on the pair (Name, DriverId).
                    // Two features under one driver cannot share a name, but the same name can
                    // appear under different drivers.
                    b.HasAlternateKey("Name", "DriverId");

                    b.HasIndex("DriverId");

                    b.HasIndex("ProjectId");

                    b.ToTable("Feature");
                });

            // ProjectId is both the key and the link to ProjectInfo, which allows at most one
            // location per project.
            modelBuilder.Entity("evvito.Models.GeoLocation", b =>
                {
                    b.Property<long>("ProjectId");

                    b.Property<double>("Latitude");

                    b.Property<double>("Longitude");

                    b.Property<double>("TimeZone");

                    b.HasKey("ProjectId");

                    b.ToTable("GeoLocation");
                });

            // Initial is a nullable string, like Default, and matches the column Up adds to this
            // table.
            modelBuilder.Entity("evvito.Models.HexBytesPropertyValue", b =>
                {
                    b.Property<long>("PropertyId");

                    b.Property<string>("Default");

                    b.Property<string>("Initial");

                    b.Property<long>("Lenght");

                    b.HasKey("PropertyId");

                    b.ToTable("HexBytesPropertyValue");
                });

            // Besides its own columns, this entity owns a DisplayInfo, configured in the
            // relationship section below. That DisplayInfo's columns are stored in this same
            // table.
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

            // BitIndex is an int, while most numeric columns in this model are longs.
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

            // ProjectId is the key and also the one-to-one link to ProjectInfo, so each project
            // has at most one options row. The bool columns are NOT NULL.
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

                    // A byte array property maps to PostgreSQL bytea, and the whole binary is
                    // stored inside the row.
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

                    // HasColumnType makes the column PostgreSQL's xml type instead of text.
                    // PostgreSQL rejects values that are not well-formed XML when they are
                    // written.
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

                    b.Property<string>("Owner");

                    b.HasKey("Id");

                    b.ToTable("ProjectInfo");
                });

            // Unlike the three tables Up changes, this entity already has a nullable Initial here.
            // Up leaves this table untouched.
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

                    // Off is nullable, while Offset, Min, Max and Exponent are NOT NULL.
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

            // Both relationships cascade, so a Constant row is removed when its ProjectDriverInfo
            // is deleted or when its ProjectInfo is deleted. Because ProjectDriverInfo itself
            // cascades from ProjectInfo, deleting a project reaches these rows by two paths.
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

            // Both links use WithOne, so DdInfo is the dependent in two one-to-one relationships.
            // Each foreign key names DdInfo explicitly because a one-to-one relationship needs to
            // be told which side holds it.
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

            // WithMany("Values") gives EnumPropertyValue a Values collection navigation. Deleting
            // an EnumPropertyValue cascades to all of its elements.
            modelBuilder.Entity("evvito.Models.EnumPropertyElement", b =>
                {
                    b.HasOne("evvito.Models.EnumPropertyValue")
                        .WithMany("Values")
                        .HasForeignKey("EnumPropertyValueId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // The one-to-one relationship uses the shared PropertyId key, reached from
            // InternalProperty through its EnumValue navigation. Deleting the property deletes the
            // enum value and, through the relationship above, its elements too.
            modelBuilder.Entity("evvito.Models.EnumPropertyValue", b =>
                {
                    b.HasOne("evvito.Models.InternalProperty")
                        .WithOne("EnumValue")
                        .HasForeignKey("evvito.Models.EnumPropertyValue", "PropertyId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Same shared-key pattern as the enum value, reached from InternalProperty through
            // ExpValue.
            modelBuilder.Entity("evvito.Models.ExpPropertyValue", b =>
                {
                    b.HasOne("evvito.Models.InternalProperty")
                        .WithOne("ExpValue")
                        .HasForeignKey("evvito.Models.ExpPropertyValue", "PropertyId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // WithMany() has no navigation name, so ProjectDriverInfo and ProjectInfo have no
            // collection of features. Features are found by querying on DriverId or ProjectId.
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

            // Deleting a ProjectInfo deletes its single GeoLocation row.
            modelBuilder.Entity("evvito.Models.GeoLocation", b =>
                {
                    b.HasOne("evvito.Models.ProjectInfo")
                        .WithOne()
                        .HasForeignKey("evvito.Models.GeoLocation", "ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Same shared-key one-to-one pattern, reached from InternalProperty through
            // HexBytesValue.
            modelBuilder.Entity("evvito.Models.HexBytesPropertyValue", b =>
                {
                    b.HasOne("evvito.Models.InternalProperty")
                        .WithOne("HexBytesValue")
                        .HasForeignKey("evvito.Models.HexBytesPropertyValue", "PropertyId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Deleting a driver info or a project removes its internal properties. That cascades
            // further into the four value tables that use PropertyId.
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

                    // OwnsOne stores DisplayInfo under the Info navigation. ToTable names the
                    // owner's own table, so these four columns are added to InternalProperty rows
                    // instead of a separate table. InternalPropertyId is the owner's key, so a
                    // DisplayInfo cannot exist without its InternalProperty.
                    b.OwnsOne("evvito.Models.DisplayInfo", "Info", b1 =>
                        {
                            b1.Property<long>("InternalPropertyId");

                            b1.Property<string>("DisplayName");

                            b1.Property<string>("Name");

                            b1.Property<string>("Unit");

                            b1.Property<int>("ValueType");

                            b1.HasKey("InternalPropertyId");

                            b1.ToTable("InternalProperty");

                            // This links the owned type back to its owner through the Info
                            // navigation. Cascade removes the owned values together with the
                            // owning row.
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

            modelBuilder.Entity("evvito.Models.ProductionFile", b =>
                {
                    b.HasOne("evvito.Models.ProjectInfo")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Deleting a ProjectInfo removes its driver info rows. Those deletes then cascade to
            // the Constant, DdInfo, Feature, InternalProperty, OperatingMode, Permission and
            // Switch rows that point at them.
            modelBuilder.Entity("evvito.Models.ProjectDriverInfo", b =>
                {
                    b.HasOne("evvito.Models.ProjectInfo")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Same shared-key one-to-one pattern as the other value tables, reached from
            // InternalProperty through ScaleValue.
            modelBuilder.Entity("evvito.Models.ScalePropertyValue", b =>
                {
                    b.HasOne("evvito.Models.InternalProperty")
                        .WithOne("ScaleValue")
                        .HasForeignKey("evvito.Models.ScalePropertyValue", "PropertyId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Like Constant and Feature, a Switch is deleted when either its driver info or its
            // project is deleted.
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
