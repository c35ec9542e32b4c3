using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using evvito.Database;

namespace evvito.Migrations
{
    [DbContext(typeof(EvviToContext))]
    [Migration("20190624122356_DbEntitiesRefactoring1")]
    public class DbEntitiesRefactoring1 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_DDInfo_ProjectDriverInfo_ProjectDriverInfoId",
                table: "DDInfo");

            migrationBuilder.DropForeignKey(
                name: "FK_GeoLocation_ProjectInfo_ProjectInfoId",
                table: "GeoLocation");

            migrationBuilder.DropForeignKey(
                name: "FK_InternalProperty_ProjectDriverInfo_ProjectDriverInfoId",
                table: "InternalProperty");

            migrationBuilder.DropForeignKey(
                name: "FK_OperatingModes_ProjectDriverInfo_ProjectDriverInfoId",
                table: "OperatingModes");

            migrationBuilder.DropForeignKey(
                name: "FK_PfOptions_ProjectInfo_ProjectInfoId",
                table: "PfOptions");

            migrationBuilder.DropIndex(
                name: "IX_InternalProperty_ProjectDriverInfoId",
                table: "InternalProperty");

            migrationBuilder.DropPrimaryKey(
                name: "PK_DDInfo",
                table: "DDInfo");

            migrationBuilder.DropColumn(
                name: "LastModifiedDate",
                table: "ProjectInfo");

            migrationBuilder.RenameColumn(
                name: "ProjectInfoId",
                table: "PfOptions",
                newName: "ProjectId");

            migrationBuilder.RenameColumn(
                name: "ProjectDriverInfoId",
                table: "OperatingModes",
                newName: "DriverId");

            migrationBuilder.RenameIndex(
                name: "IX_OperatingModes_ProjectDriverInfoId",
                table: "OperatingModes",
                newName: "IX_OperatingModes_DriverId");

            migrationBuilder.RenameColumn(
                name: "ProjectDriverInfoId",
                table: "InternalProperty",
                newName: "DriverId");

            migrationBuilder.RenameColumn(
                name: "ProjectInfoId",
                table: "GeoLocation",
                newName: "ProjectId");

            migrationBuilder.RenameColumn(
                name: "ProjectDriverInfoId",
                table: "DDInfo",
                newName: "DriverId");

            migrationBuilder.AddColumn<long>(
                name: "ProjectId",
                table: "OperatingModes",
                nullable: false,
                defaultValue: 0L);

            migrationBuilder.AddColumn<string>(
                name: "FeatureSet",
                table: "OperatingModes",
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "ProjectId",
                table: "InternalProperty",
                nullable: false,
                defaultValue: 0L);

            migrationBuilder.AddColumn<long>(
                name: "ProjectId",
                table: "DDInfo",
                nullable: false,
                defaultValue: 0L);

            migrationBuilder.Sql(@"UPDATE ""OperatingModes"" SET ""ProjectId"" = d.""ProjectId"" FROM ""ProjectDriverInfo"" d WHERE d.""Id"" = ""OperatingModes"".""DriverId"";");
            migrationBuilder.Sql(@"UPDATE ""InternalProperty"" SET ""ProjectId"" = d.""ProjectId"" FROM ""ProjectDriverInfo"" d WHERE d.""Id"" = ""InternalProperty"".""DriverId"";");
            migrationBuilder.Sql(@"UPDATE ""DDInfo"" SET ""ProjectId"" = d.""ProjectId"" FROM ""ProjectDriverInfo"" d WHERE d.""Id"" = ""DDInfo"".""DriverId"";");

            migrationBuilder.AddPrimaryKey(
                name: "PK_DDInfo",
                table: "DDInfo",
                column: "DriverId");

            migrationBuilder.CreateTable(
                name: "Feature",
                columns: table => new
                {
                    Id = table.Column<long>(nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    DisplayName = table.Column<string>(nullable: true),
                    DriverId = table.Column<long>(nullable: false),
                    ProjectId = table.Column<long>(nullable: false),
                    Name = table.Column<string>(nullable: false),
                    PropertiesSet = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Feature", x => x.Id);
                    table.UniqueConstraint("AK_Feature_Name_DriverId", x => new { x.Name, x.DriverId });
                    table.ForeignKey(
                        name: "FK_Feature_ProjectDriverInfo_DriverId",
                        column: x => x.DriverId,
                        principalTable: "ProjectDriverInfo",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_Feature_ProjectInfo_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "ProjectInfo",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "IX_OperatingModes_ProjectId",
                table: "OperatingModes",
                column: "ProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_InternalProperty_DriverId",
                table: "InternalProperty",
                column: "DriverId");

            migrationBuilder.CreateIndex(
                name: "IX_InternalProperty_ProjectId",
                table: "InternalProperty",
                column: "ProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_DDInfo_ProjectId",
                table: "DDInfo",
                column: "ProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_Feature_DriverId",
                table: "Feature",
                column: "DriverId");

            migrationBuilder.CreateIndex(
                name: "IX_Feature_ProjectId",
                table: "Feature",
                column: "ProjectId");

            migrationBuilder.AddForeignKey(
                name: "FK_DDInfo_ProjectDriverInfo_DriverId",
                table: "DDInfo",
                column: "DriverId",
                principalTable: "ProjectDriverInfo",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_DDInfo_ProjectInfo_ProjectId",
                table: "DDInfo",
                column: "ProjectId",
                principalTable: "ProjectInfo",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_GeoLocation_ProjectInfo_ProjectId",
                table: "GeoLocation",
                column: "ProjectId",
                principalTable: "ProjectInfo",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_InternalProperty_ProjectDriverInfo_DriverId",
                table: "InternalProperty",
                column: "DriverId",
                principalTable: "ProjectDriverInfo",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_InternalProperty_ProjectInfo_ProjectId",
                table: "InternalProperty",
                column: "ProjectId",
                principalTable: "ProjectInfo",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_OperatingModes_ProjectDriverInfo_DriverId",
                table: "OperatingModes",
                column: "DriverId",
                principalTable: "ProjectDriverInfo",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_OperatingModes_ProjectInfo_ProjectId",
                table: "OperatingModes",
                column: "ProjectId",
                principalTable: "ProjectInfo",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_PfOptions_ProjectInfo_ProjectId",
                table: "PfOptions",
                column: "ProjectId",
                principalTable: "ProjectInfo",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_DDInfo_ProjectDriverInfo_DriverId",
                table: "DDInfo");

            migrationBuilder.DropForeignKey(
                name: "FK_DDInfo_ProjectInfo_ProjectId",
                table: "DDInfo");

            migrationBuilder.DropForeignKey(
                name: "FK_GeoLocation_ProjectInfo_ProjectId",
                table: "GeoLocation");

            migrationBuilder.DropForeignKey(
                name: "FK_InternalProperty_ProjectDriverInfo_DriverId",
                table: "InternalProperty");

            migrationBuilder.DropForeignKey(
                name: "FK_InternalProperty_ProjectInfo_ProjectId",
                table: "InternalProperty");

            migrationBuilder.DropForeignKey(
                name: "FK_OperatingModes_ProjectDriverInfo_DriverId",
                table: "OperatingModes");

            migrationBuilder.DropForeignKey(
                name: "FK_OperatingModes_ProjectInfo_ProjectId",
                table: "OperatingModes");

            migrationBuilder.DropForeignKey(
                name: "FK_PfOptions_ProjectInfo_ProjectId",
                table: "PfOptions");

            migrationBuilder.DropTable(
                name: "Feature");

            migrationBuilder.DropIndex(
                name: "IX_OperatingModes_ProjectId",
                table: "OperatingModes");

            migrationBuilder.DropIndex(
                name: "IX_InternalProperty_DriverId",
                table: "InternalProperty");

            migrationBuilder.DropIndex(
                name: "IX_InternalProperty_ProjectId",
                table: "InternalProperty");

            migrationBuilder.DropPrimaryKey(
                name: "PK_DDInfo",
                table: "DDInfo");

            migrationBuilder.DropIndex(
                name: "IX_DDInfo_ProjectId",
                table: "DDInfo");

            migrationBuilder.DropColumn(
                name: "ProjectId",
                table: "OperatingModes");

            migrationBuilder.DropColumn(
                name: "FeatureSet",
                table: "OperatingModes");

            migrationBuilder.DropColumn(
                name: "ProjectId",
                table: "InternalProperty");

            migrationBuilder.DropColumn(
                name: "ProjectId",
                table: "DDInfo");

            migrationBuilder.RenameColumn(
                name: "ProjectId",
                table: "PfOptions",
                newName: "ProjectInfoId");

            migrationBuilder.RenameColumn(
                name: "DriverId",
                table: "OperatingModes",
                newName: "ProjectDriverInfoId");

            migrationBuilder.RenameIndex(
                name: "IX_OperatingModes_DriverId",
                table: "OperatingModes",
                newName: "IX_OperatingModes_ProjectDriverInfoId");

            migrationBuilder.RenameColumn(
                name: "DriverId",
                table: "InternalProperty",
                newName: "ProjectDriverInfoId");

            migrationBuilder.RenameColumn(
                name: "ProjectId",
                table: "GeoLocation",
                newName: "ProjectInfoId");

            migrationBuilder.RenameColumn(
                name: "DriverId",
                table: "DDInfo",
                newName: "ProjectDriverInfoId");

            migrationBuilder.AddColumn<DateTime>(
                name: "LastModifiedDate",
                table: "ProjectInfo",
                nullable: false,
                defaultValue: new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified));

            migrationBuilder.AddPrimaryKey(
                name: "PK_DDInfo",
                table: "DDInfo",
                column: "ProjectDriverInfoId");

            migrationBuilder.CreateIndex(
                name: "IX_InternalProperty_ProjectDriverInfoId",
                table: "InternalProperty",
                column: "ProjectDriverInfoId");

            migrationBuilder.AddForeignKey(
                name: "FK_DDInfo_ProjectDriverInfo_ProjectDriverInfoId",
                table: "DDInfo",
                column: "ProjectDriverInfoId",
                principalTable: "ProjectDriverInfo",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_GeoLocation_ProjectInfo_ProjectInfoId",
                table: "GeoLocation",
                column: "ProjectInfoId",
                principalTable: "ProjectInfo",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_InternalProperty_ProjectDriverInfo_ProjectDriverInfoId",
                table: "InternalProperty",
                column: "ProjectDriverInfoId",
                principalTable: "ProjectDriverInfo",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_OperatingModes_ProjectDriverInfo_ProjectDriverInfoId",
                table: "OperatingModes",
                column: "ProjectDriverInfoId",
                principalTable: "ProjectDriverInfo",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_PfOptions_ProjectInfo_ProjectInfoId",
                table: "PfOptions",
                column: "ProjectInfoId",
                principalTable: "ProjectInfo",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
                .HasAnnotation("ProductVersion", "2.2.4-servicing-10062")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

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

                    b.Property<string>("Serial");

                    b.Property<string>("XmlRef");

                    b.HasKey("DriverId");

                    b.HasIndex("ProjectId")
                        .IsUnique();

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

            modelBuilder.Entity("evvito.Models.Feature", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("DisplayName");

                    b.Property<long>("DriverId");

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

                    b.Property<long>("DriverId");

                    b.Property<int>("Format");

                    b.Property<long>("PermissionIndex");

                    b.Property<string>("ProgrammingValue");

                    b.Property<long>("ProjectId");

                    b.HasKey("Id");

                    b.HasIndex("DriverId");

                    b.HasIndex("ProjectId")
                        .IsUnique();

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
                    b.HasOne("evvito.Models.EnumPropertyValue")
                        .WithMany("Values")
                        .HasForeignKey("EnumPropertyValueId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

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
                        .WithOne()
                        .HasForeignKey("evvito.Models.InternalProperty", "ProjectId")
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
                    b.HasOne("evvito.Models.ProjectInfo")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("evvito.Models.ScalePropertyValue", b =>
                {
                    b.HasOne("evvito.Models.InternalProperty")
                        .WithOne("ScaleValue")
                        .HasForeignKey("evvito.Models.ScalePropertyValue", "PropertyId")
                        .OnDelete(DeleteBehavior.Cascade);
                });
#pragma warning restore 612, 618
        }
    }
}
