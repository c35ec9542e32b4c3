/*
 * Adds a non-nullable ProgramAs column to PfOptions and a nullable FeatureDependencies column to
 * Feature; Down drops both again.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace evvito.Migrations
{
    public partial class Pfoptions : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing PfOptions rows get "master", since a non-nullable column needs a value for
            // every row.
            migrationBuilder.AddColumn<string>(
                name: "ProgramAs",
                table: "PfOptions",
                nullable: false,
                defaultValue: "master");

            migrationBuilder.AddColumn<string>(
                name: "FeatureDependencies",
                table: "Feature",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns discards any values stored in them.
            migrationBuilder.DropColumn(
                name: "ProgramAs",
                table: "PfOptions");

            migrationBuilder.DropColumn(
                name: "FeatureDependencies",
                table: "Feature");
        }
    }
}
