/*
 * An Entity Framework Core migration that reshapes the property-value tables. Up removes
 * ExpPropertyValue and EnumPropertyValue.Initial, adds flags and extra fields, turns two bigint
 * columns into strings, and creates TimeStampPropertyValue tied to InternalProperty. Down undoes
 * each change, but dropped tables and columns come back empty, so their rows are lost for good.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using evvito.Database;

namespace evvito.Migrations
{
    [DbContext(typeof(EvviToContext))]
    [Migration("20191023071026_PropertyChanges")]
    public partial class PropertyChanges : Migration
    {
        /// <summary>
        /// Applied when the schema moves forward to this migration; the steps run in the order
        /// written.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping the table discards its rows; Down rebuilds only its structure.
            migrationBuilder.DropTable(
                name: "ExpPropertyValue");

            migrationBuilder.DropColumn(
                name: "Initial",
                table: "EnumPropertyValue");

            // Existing InternalProperty rows get false, which lets a non-nullable column be added
            // to a table that already has data.
            migrationBuilder.AddColumn<bool>(
                name: "Hidden",
                table: "InternalProperty",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "Json",
                table: "InternalProperty",
                nullable: true);

            // No oldNullable is given, so the old bigint column was required; it becomes optional
            // text.
            migrationBuilder.AlterColumn<string>(
                name: "Default",
                table: "EnumPropertyValue",
                nullable: true,
                oldClrType: typeof(long),
                oldType: "bigint");

            migrationBuilder.AddColumn<string>(
                name: "ListReference",
                table: "EnumPropertyValue",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "Max",
                table: "EnumPropertyValue",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "Min",
                table: "EnumPropertyValue",
                nullable: true);

            // Value stays required, but only its type moves from bigint to string.
            migrationBuilder.AlterColumn<string>(
                name: "Value",
                table: "EnumPropertyElement",
                nullable: false,
                oldClrType: typeof(long),
                oldType: "bigint");

            // PropertyId is both primary key and foreign key, so each InternalProperty has at most
            // one timestamp row.
            migrationBuilder.CreateTable(
                name: "TimeStampPropertyValue",
                columns: table => new
                {
                    PropertyId = table.Column<long>(nullable: false),
                    Default = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TimeStampPropertyValue", x => x.PropertyId);
                    // With cascade delete, removing an InternalProperty row also removes its
                    // timestamp row.
                    table.ForeignKey(
                        name: "FK_TimeStampPropertyValue_InternalProperty_PropertyId",
                        column: x => x.PropertyId,
                        principalTable: "InternalProperty",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });
        }

        /// <summary>
        /// Reverts Up, mostly in reverse order: new objects are removed before the old shapes are
        /// restored.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Its rows are lost, since Up has no step that keeps them elsewhere.
            migrationBuilder.DropTable(
                name: "TimeStampPropertyValue");

            migrationBuilder.DropColumn(
                name: "Hidden",
                table: "InternalProperty");

            migrationBuilder.DropColumn(
                name: "Json",
                table: "InternalProperty");

            migrationBuilder.DropColumn(
                name: "ListReference",
                table: "EnumPropertyValue");

            migrationBuilder.DropColumn(
                name: "Max",
                table: "EnumPropertyValue");

            migrationBuilder.DropColumn(
                name: "Min",
                table: "EnumPropertyValue");

            // Default becomes required again, so rows where it is null stop this step from
            // succeeding.
            migrationBuilder.AlterColumn<long>(
                name: "Default",
                table: "EnumPropertyValue",
                nullable: false,
                oldClrType: typeof(string),
                oldNullable: true);

            // Initial comes back as a nullable column with no values; the values dropped in Up are
            // not recovered.
            migrationBuilder.AddColumn<long>(
                name: "Initial",
                table: "EnumPropertyValue",
                nullable: true);

            // Every stored Value must fit a bigint for this conversion to succeed.
            migrationBuilder.AlterColumn<long>(
                name: "Value",
                table: "EnumPropertyElement",
                nullable: false,
                oldClrType: typeof(string));

            // ExpPropertyValue is rebuilt with its former columns and the same one-to-one cascade
            // link to InternalProperty, but it has no rows.
            migrationBuilder.CreateTable(
                name: "ExpPropertyValue",
                columns: table => new
                {
                    PropertyId = table.Column<long>(nullable: false),
                    Base = table.Column<long>(nullable: false),
                    Default = table.Column<long>(nullable: true),
                    Max = table.Column<long>(nullable: false),
                    AccessLevel = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ExpPropertyValue", x => x.PropertyId);
                    table.ForeignKey(
                        name: "FK_ExpPropertyValue_InternalProperty_PropertyId",
                        column: x => x.PropertyId,
                        principalTable: "InternalProperty",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });
        }
    }
}
