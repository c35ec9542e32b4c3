/*
 * Adds the non-null DisplayIndex column to OperatingModes on upgrade and drops it on rollback.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using evvito.Database;

namespace evvito.Migrations
{
    [DbContext(typeof(EvviToContext))]
    [Migration("20190923143638_addedOpModeIndex")]
    public partial class addedOpModeIndex : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows receive 0, since a non-nullable column needs a value for them.
            migrationBuilder.AddColumn<long>(
                name: "DisplayIndex",
                table: "OperatingModes",
                nullable: false,
                defaultValue: 0L);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Stored display indexes are lost; reapplying Up resets them to 0.
            migrationBuilder.DropColumn(
                name: "DisplayIndex",
                table: "OperatingModes");
        }
    }
}
