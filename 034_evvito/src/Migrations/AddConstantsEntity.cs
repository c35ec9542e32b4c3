/*
 * Creates the Constant table, which holds name and value text rows, each tied to one project
 * driver info row and one project. Up creates the table with an auto-numbered key and two
 * cascading foreign keys, then adds an index on each foreign key column. Down drops the table, and
 * its keys and indexes go with it.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using evvito.Database;

namespace evvito.Migrations
{
    public partial class AddConstantsEntity : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "Constant",
                columns: table => new
                {
                    Id = table.Column<long>(nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.NpgsqlValueGenerationStrategy.SerialColumn),
                    DriverId = table.Column<long>(nullable: false),
                    ProjectId = table.Column<long>(nullable: false),
                    Name = table.Column<string>(nullable: true),
                    Value = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Constant", x => x.Id);
                    // Deleting a ProjectDriverInfo row deletes its Constant rows.
                    table.ForeignKey(
                        name: "FK_Constant_ProjectDriverInfo_DriverId",
                        column: x => x.DriverId,
                        principalTable: "ProjectDriverInfo",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // This is a second cascade path. A deleted project also reaches these rows
                    // through ProjectDriverInfo, which cascades from ProjectInfo as well.
                    table.ForeignKey(
                        name: "FK_Constant_ProjectInfo_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "ProjectInfo",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // PostgreSQL does not index foreign key columns by itself, so lookups and cascading
            // deletes by DriverId rely on this index.
            migrationBuilder.CreateIndex(
                name: "IX_Constant_DriverId",
                table: "Constant",
                column: "DriverId");

            migrationBuilder.CreateIndex(
                name: "IX_Constant_ProjectId",
                table: "Constant",
                column: "ProjectId");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "Constant");
        }
    }
}
