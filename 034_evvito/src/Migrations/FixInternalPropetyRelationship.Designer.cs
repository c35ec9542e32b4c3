using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using evvito.Database;

namespace evvito.Migrations
{
    [DbContext(typeof(EvviToContext))]
    [Migration("20190610103136_FixInternalPropetyRelationship")]
    partial class FixInternalPropetyRelationship
    {
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("Npgsql:ValueGenerationStrategy", Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.NpgsqlValueGenerationStrategy.SerialColumn)
                .HasAnnotation("ProductVersion", "2.2.4-servicing-10062")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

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

            modelBuilder.Entity("evvito.Models.EnumPropertyElement", b =>
                {
                    b.Property<long>("EnumPropertyValueId");

                    b.Property<long>("Value");

                    b.Property<string>("Label");

                    b.HasKey("EnumPropertyValueId", "Value");

                    b.ToTable("EnumPropertyElement");
                });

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

            modelBuilder.Entity("evvito.Models.InternalProperty", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("AccessType");

                    b.Property<int>("Format");

                    b.Property<long>("PermissionIndex");

                    b.Property<string>("ProgrammingValue");

                    b.Property<long>("ProjectDriverInfoId");

                    b.HasKey("Id");

                    b.HasIndex("ProjectDriverInfoId");

                    b.ToTable("InternalProperty");
                });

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

                    b.Property<bool>("LockSetup");

                    b.Property<string>("ReworkKey");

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

            modelBuilder.Entity("evvito.Models.DdInfo", b =>
                {
                    b.HasOne("evvito.Models.ProjectDriverInfo", "ProjectDriverInfo")
                        .WithOne("DDInfo")
                        .HasForeignKey("evvito.Models.DdInfo", "ProjectDriverInfoId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("evvito.Models.EnumPropertyElement", b =>
                {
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

            modelBuilder.Entity("evvito.Models.InternalProperty", b =>
                {
                    b.HasOne("evvito.Models.ProjectDriverInfo", "ProjectDriverInfo")
                        .WithMany("Properties")
                        .HasForeignKey("ProjectDriverInfoId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.OwnsOne("evvito.Models.DisplayInfo", "Info", b1 =>
                        {
                            b1.Property<long>("InternalPropertyId");

                            b1.Property<string>("DisplayName");

                            b1.Property<string>("Name");

                            b1.Property<string>("Unit");

                            b1.Property<int>("ValueType");

                            b1.HasKey("InternalPropertyId");

                            b1.ToTable("InternalProperty");

                            b1.HasOne("evvito.Models.InternalProperty")
                                .WithOne("Info")
                                .HasForeignKey("evvito.Models.DisplayInfo", "InternalPropertyId")
                                .OnDelete(DeleteBehavior.Cascade);
                        });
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

            modelBuilder.Entity("evvito.Models.ProjectDriverInfo", b =>
                {
                    b.HasOne("evvito.Models.ProjectInfo", "Project")
                        .WithMany("Drivers")
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("evvito.Models.ScalePropertyValue", b =>
                {
                    b.HasOne("evvito.Models.InternalProperty", "Property")
                        .WithOne("ScaleValue")
                        .HasForeignKey("evvito.Models.ScalePropertyValue", "PropertyId")
                        .OnDelete(DeleteBehavior.Cascade);
                });
#pragma warning restore 612, 618
        }
    }
}
