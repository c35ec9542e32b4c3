using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;
using evvito.Database;

namespace evvito.Migrations
{
    [DbContext(typeof(EvviToContext))]
    [Migration("20190528103159_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "EnumPropertyElement",
                columns: table => new
                {
                    EnumPropertyValueId = table.Column<int>(nullable: false),
                    Value = table.Column<int>(nullable: false)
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
