/*
 * Creates the initial PostgreSQL schema with one ProjectInfo row at the root of each project.
 * GeoLocation and PfOptions use the project id as their own key, so a project has at most one of
 * each. ProductionFile and ProjectDriverInfo rows point back to the project, and each driver then
 * owns a DDInfo row, Property rows and, below each property, allocation and value rows. Every
 * foreign key cascades on delete, so removing one ProjectInfo row clears its whole tree. Up issues
 * the statements in order, and each table must exist before any table whose foreign key names it.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;
using evvito.Database;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace evvito.Migrations
{
    [DbContext(typeof(EvviToContext))]
    [Migration("20190528103159_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        /// <summary>
        /// Runs when this migration is applied, for example by Database.Migrate. It only creates
        /// tables and indexes, so the schema must not already hold tables with these names.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Tables as in BuildTargetModel, principals first; EnumPropertyElement follows.
            migrationBuilder.CreateTable(
                name: "ProjectInfo",
                columns: table => new
                {
                    Id = table.Column<long>(nullable: false).Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn),
                    CreationDate = table.Column<DateTime>(nullable: false),
                    Customer = table.Column<string>(nullable: true),
                    Description = table.Column<string>(nullable: true),
                    Done = table.Column<bool>(nullable: false),
                    LastModifiedDate = table.Column<DateTime>(nullable: false),
                    Name = table.Column<string>(nullable: true),
                    OrderCode = table.Column<string>(nullable: true),
                },
                constraints: table =>
                {
                    // Id uses the Npgsql serial strategy, so the database fills it from a
                    // sequence. Inserts leave it out and read the new value back, which is how EF
                    // Core assigns Id after SaveChanges.
                    table.PrimaryKey("PK_ProjectInfo", x => x.Id);
                });

            // Holds a project's coordinates and time zone. All three are non-null doubles, so a
            // row can only be written with every value present.
            migrationBuilder.CreateTable(
                name: "GeoLocation",
                columns: table => new
                {
                    ProjectInfoId = table.Column<long>(nullable: false),
                    Latitude = table.Column<double>(nullable: false),
                    Longitude = table.Column<double>(nullable: false),
                    TimeZone = table.Column<double>(nullable: false),
                },
                constraints: table =>
                {
                    // The primary key is also the foreign key to ProjectInfo, which makes the
                    // relation one-to-one. A second row for the same project fails on the key. The
                    // key already gives an index, so no CreateIndex follows.
                    table.PrimaryKey("PK_GeoLocation", x => x.ProjectInfoId);
                    // Cascade means that deleting the project also deletes its location row, with
                    // no separate delete needed.
                    table.ForeignKey(
                        name: "FK_GeoLocation_ProjectInfo_ProjectInfoId",
                        column: x => x.ProjectInfoId,
                        principalTable: "ProjectInfo",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Holds one set of production options per project. Key is the only nullable column;
            // every flag is a non-null boolean and must be supplied on insert.
            migrationBuilder.CreateTable(
                name: "PfOptions",
                columns: table => new
                {
                    ProjectInfoId = table.Column<long>(nullable: false),
                    DisableFamilyProgramming = table.Column<bool>(nullable: false),
                    IsProtected = table.Column<bool>(nullable: false),
                    Key = table.Column<string>(nullable: true),
                    LockSetup = table.Column<bool>(nullable: false),
                    Verify = table.Column<bool>(nullable: false),
                },
                constraints: table =>
                {
                    // As with GeoLocation, the project id is the whole key, so a project has at
                    // most one options row.
                    table.PrimaryKey("PK_PfOptions", x => x.ProjectInfoId);
                    // The options row is removed together with its project through the cascade.
                    table.ForeignKey(
                        name: "FK_PfOptions_ProjectInfo_ProjectInfoId",
                        column: x => x.ProjectInfoId,
                        principalTable: "ProjectInfo",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Stores generated files, any number per project. Binary is nullable and maps to
            // bytea, so a row can exist without file content, while CreationDate is required.
            migrationBuilder.CreateTable(
                name: "ProductionFile",
                columns: table => new
                {
                    Id = table.Column<long>(nullable: false).Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn),
                    Binary = table.Column<byte[]>(nullable: true),
                    CreationDate = table.Column<DateTime>(nullable: false),
                    ProjectId = table.Column<long>(nullable: false),
                },
                constraints: table =>
                {
                    // The file's own serial Id is the key here, so one project can hold many
                    // files, unlike the one-to-one tables above.
                    table.PrimaryKey("PK_ProductionFile", x => x.Id);
                    // Deleting a project also deletes all of its stored files.
                    table.ForeignKey(
                        name: "FK_ProductionFile_ProjectInfo_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "ProjectInfo",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // PostgreSQL does not index foreign key columns on its own. This index serves lookups
            // of a project's files and the cascade delete, which would otherwise scan the whole
            // table.
            migrationBuilder.CreateIndex(
                name: "IX_ProductionFile_ProjectId",
                table: "ProductionFile",
                column: "ProjectId");

            // Holds one row per driver in a project, with its description in Xml. The column uses
            // the PostgreSQL xml type, so the server rejects text that is not well-formed XML,
            // while null is allowed.
            migrationBuilder.CreateTable(
                name: "ProjectDriverInfo",
                columns: table => new
                {
                    Id = table.Column<long>(nullable: false).Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn),
                    ProjectId = table.Column<long>(nullable: false),
                    Xml = table.Column<string>(type: "xml", nullable: true),
                },
                constraints: table =>
                {
                    // Driver ids are serial and global, not per project. DDInfo and Property refer
                    // to this Id.
                    table.PrimaryKey("PK_ProjectDriverInfo", x => x.Id);
                    // Deleting a project removes its drivers, and that in turn cascades to their
                    // DDInfo, Property and deeper rows.
                    table.ForeignKey(
                        name: "FK_ProjectDriverInfo_ProjectInfo_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "ProjectInfo",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Indexes ProjectId for listing a project's drivers and for the cascade from
            // ProjectInfo.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectDriverInfo_ProjectId",
                table: "ProjectDriverInfo",
                column: "ProjectId");

            // Holds descriptive metadata for one driver. Every column apart from the key is
            // nullable text, so a row may be inserted with only the driver id.
            migrationBuilder.CreateTable(
                name: "DDInfo",
                columns: table => new
                {
                    ProjectDriverInfoId = table.Column<long>(nullable: false),
                    BasicCode = table.Column<string>(nullable: true),
                    Description = table.Column<string>(nullable: true),
                    DeviceTypeName = table.Column<string>(nullable: true),
                    DocUrl = table.Column<string>(nullable: true),
                    EcgType = table.Column<string>(nullable: true),
                    FwVersion = table.Column<string>(nullable: true),
                    Gtin = table.Column<string>(nullable: true),
                    HwVersion = table.Column<string>(nullable: true),
                    InterfaceType = table.Column<string>(nullable: true),
                    ModelId = table.Column<string>(nullable: true),
                    Naed = table.Column<string>(nullable: true),
                    PicRef = table.Column<string>(nullable: true),
                    Serial = table.Column<string>(nullable: true),
                    XmlRef = table.Column<string>(nullable: true),
                },
                constraints: table =>
                {
                    // The key is the driver id, so each driver has at most one DDInfo row.
                    table.PrimaryKey("PK_DDInfo", x => x.ProjectDriverInfoId);
                    // This table is the principal for nothing, so the cascade from a driver ends
                    // here.
                    table.ForeignKey(
                        name: "FK_DDInfo_ProjectDriverInfo_ProjectDriverInfoId",
                        column: x => x.ProjectDriverInfoId,
                        principalTable: "ProjectDriverInfo",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Holds a driver's properties, any number per driver. Format and PermissionIndex are
            // required numbers, while the name, display and value texts may be null.
            migrationBuilder.CreateTable(
                name: "Property",
                columns: table => new
                {
                    Id = table.Column<long>(nullable: false).Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn),
                    AccessType = table.Column<string>(nullable: true),
                    Description = table.Column<string>(nullable: true),
                    DisplayName = table.Column<string>(nullable: true),
                    Format = table.Column<int>(nullable: false),
                    Name = table.Column<string>(nullable: true),
                    PermissionIndex = table.Column<long>(nullable: false),
                    ProjectDriverInfoId = table.Column<long>(nullable: false),
                    Unit = table.Column<string>(nullable: true),
                    Value = table.Column<string>(nullable: true),
                },
                constraints: table =>
                {
                    // Property Id is the principal key for Allocation and for the four value
                    // tables created below, so Property must come before them.
                    table.PrimaryKey("PK_Property", x => x.Id);
                    // Deleting a driver deletes its properties, and the cascade continues into the
                    // allocation and value tables.
                    table.ForeignKey(
                        name: "FK_Property_ProjectDriverInfo_ProjectDriverInfoId",
                        column: x => x.ProjectDriverInfoId,
                        principalTable: "ProjectDriverInfo",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Indexes ProjectDriverInfoId for loading a driver's properties and for the cascade
            // from ProjectDriverInfo.
            migrationBuilder.CreateIndex(
                name: "IX_Property_ProjectDriverInfoId",
                table: "Property",
                column: "ProjectDriverInfoId");

            // Describes where a property sits in memory (bank, byte and bit offsets and counts),
            // with any number of rows per property. InterfaceType is the only nullable column.
            migrationBuilder.CreateTable(
                name: "Allocation",
                columns: table => new
                {
                    Id = table.Column<long>(nullable: false).Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn),
                    BitCount = table.Column<long>(nullable: false),
                    BitOffset = table.Column<long>(nullable: false),
                    ByteCount = table.Column<long>(nullable: false),
                    ByteOffset = table.Column<long>(nullable: false),
                    InterfaceType = table.Column<int?>(nullable: true),
                    MemoryBank = table.Column<long>(nullable: false),
                    NetworkByteOrder = table.Column<int>(nullable: false),
                    PropertyId = table.Column<long>(nullable: false),
                },
                constraints: table =>
                {
                    // Allocation rows have their own serial key, so one property may have several
                    // allocations.
                    table.PrimaryKey("PK_Allocation", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Allocation_Property_PropertyId",
                        column: x => x.PropertyId,
                        principalTable: "Property",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Indexes PropertyId for the many-to-one link and the cascade from Property.
            migrationBuilder.CreateIndex(
                name: "IX_Allocation_PropertyId",
                table: "Allocation",
                column: "PropertyId");

            // Holds the enum settings of one property: Default, Min, Max and SetValue are all
            // required. Its PropertyId is the principal column that EnumPropertyElement later
            // references.
            migrationBuilder.CreateTable(
                name: "EnumPropertyValue",
                columns: table => new
                {
                    PropertyId = table.Column<long>(nullable: false),
                    Default = table.Column<long>(nullable: false),
                    Max = table.Column<long>(nullable: false),
                    Min = table.Column<long>(nullable: false),
                    SetValue = table.Column<long>(nullable: false),
                },
                constraints: table =>
                {
                    // Keyed by the property id, so each property has at most one enum value row.
                    table.PrimaryKey("PK_EnumPropertyValue", x => x.PropertyId);
                    table.ForeignKey(
                        name: "FK_EnumPropertyValue_Property_PropertyId",
                        column: x => x.PropertyId,
                        principalTable: "Property",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Holds a property's Exp value settings. Values is the only nullable column, and the
            // row is one-to-one with its property.
            migrationBuilder.CreateTable(
                name: "ExpPropertyValue",
                columns: table => new
                {
                    PropertyId = table.Column<long>(nullable: false),
                    Default = table.Column<long>(nullable: false),
                    SetValue = table.Column<long>(nullable: false),
                    StartIndex = table.Column<long>(nullable: false),
                    Values = table.Column<string>(nullable: true),
                },
                constraints: table =>
                {
                    // The key equals the property id. Nothing in the schema stops one property
                    // from also having rows in the other value tables.
                    table.PrimaryKey("PK_ExpPropertyValue", x => x.PropertyId);
                    table.ForeignKey(
                        name: "FK_ExpPropertyValue_Property_PropertyId",
                        column: x => x.PropertyId,
                        principalTable: "Property",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Holds hex byte settings. Default and SetValue are nullable text, and the length
            // column keeps its name Lenght as spelled here.
            migrationBuilder.CreateTable(
                name: "HexBytesPropertyValue",
                columns: table => new
                {
                    PropertyId = table.Column<long>(nullable: false),
                    Default = table.Column<string>(nullable: true),
                    Lenght = table.Column<long>(nullable: false),
                    SetValue = table.Column<string>(nullable: true),
                },
                constraints: table =>
                {
                    // One row at most per property, deleted together with it.
                    table.PrimaryKey("PK_HexBytesPropertyValue", x => x.PropertyId);
                    table.ForeignKey(
                        name: "FK_HexBytesPropertyValue_Property_PropertyId",
                        column: x => x.PropertyId,
                        principalTable: "Property",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Holds scale settings. Multiplier is the only double; Min, Max, Exponent, Offset,
            // Off, Default and SetValue are required integers.
            migrationBuilder.CreateTable(
                name: "ScalePropertyValue",
                columns: table => new
                {
                    PropertyId = table.Column<long>(nullable: false),
                    Default = table.Column<long>(nullable: false),
                    Exponent = table.Column<long>(nullable: false),
                    Max = table.Column<long>(nullable: false),
                    Min = table.Column<long>(nullable: false),
                    Multiplier = table.Column<double>(nullable: false),
                    Off = table.Column<long>(nullable: false),
                    Offset = table.Column<long>(nullable: false),
                    SetValue = table.Column<long>(nullable: false),
                },
                constraints: table =>
                {
                    // Keyed by the property id, so each property has at most one scale row.
                    table.PrimaryKey("PK_ScalePropertyValue", x => x.PropertyId);
                    table.ForeignKey(
                        name: "FK_ScalePropertyValue_Property_PropertyId",
                        column: x => x.PropertyId,
                        principalTable: "Property",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Holds the labelled entries of an enum value, two levels below Property. Deleting a
            // Property cascades through EnumPropertyValue down to these elements.
            migrationBuilder.CreateTable(
                name: "EnumPropertyElement",
                columns: table => new
                {
                    EnumPropertyValueId = table.Column<int>(nullable: false),
                    Value = table.Column<int>(nullable: false),
                    Label = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    // The composite key allows each value only once per parent entry, so inserting
                    // a duplicate pair fails.
                    table.PrimaryKey("PK_EnumPropertyElement", x => new { x.EnumPropertyValueId, x.Value });
                    // The EnumPropertyValue table must already exist when this runs. Deleting a
                    // parent row also deletes all of its elements.
                    table.ForeignKey(
                        name: "FK_EnumPropertyElement_EnumPropertyValue_EnumPropertyValueId",
                        column: x => x.EnumPropertyValueId,
                        principalTable: "EnumPropertyValue",
                        principalColumn: "PropertyId",
                        onDelete: ReferentialAction.Cascade);
                });
       }
    }
}
