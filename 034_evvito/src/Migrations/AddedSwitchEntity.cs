/*
 * Creates the Switches table for the Switch entity, each row holding a nullable Name and Value
 * string tied to one driver-info row and one project. Up builds the table, its two cascading
 * foreign keys and an index on each key column; Down drops the table again. The partial class's
 * other half records the resulting model.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

// ReSharper disable IdentifierTypo
// ReSharper disable StringLiteralTypo
namespace evvito.Migrations
{
	public partial class AddedSwitchEntity : Migration
	{
		protected override void Up(MigrationBuilder migrationBuilder)
		{
			// The ProjectId index on InternalProperty is dropped here and recreated under the same
			// name and column below, in both Up and Down.
			migrationBuilder.DropIndex(
				name: "IX_InternalProperty_ProjectId",
				table: "InternalProperty");

			migrationBuilder.CreateTable(
				name: "Switches",
				columns: table => new
				{
					Id = table.Column<long>(nullable: false)
						  .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn),
					DriverId = table.Column<long>(nullable: false),
					ProjectId = table.Column<long>(nullable: false),
					Name = table.Column<string>(nullable: true),
					Value = table.Column<string>(nullable: true)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_Switches", x => x.Id);
					// Cascade means deleting a ProjectDriverInfo or ProjectInfo row also deletes
					// its switches.
					table.ForeignKey(
						name: "FK_Switches_ProjectDriverInfo_DriverId",
						column: x => x.DriverId,
						principalTable: "ProjectDriverInfo",
						principalColumn: "Id",
						onDelete: ReferentialAction.Cascade);
					table.ForeignKey(
						name: "FK_Switches_ProjectInfo_ProjectId",
						column: x => x.ProjectId,
						principalTable: "ProjectInfo",
						principalColumn: "Id",
						onDelete: ReferentialAction.Cascade);
				});

			migrationBuilder.CreateIndex(
				name: "IX_InternalProperty_ProjectId",
				table: "InternalProperty",
				column: "ProjectId");

			migrationBuilder.CreateIndex(
				name: "IX_Switches_DriverId",
				table: "Switches",
				column: "DriverId");

			migrationBuilder.CreateIndex(
				name: "IX_Switches_ProjectId",
				table: "Switches",
				column: "ProjectId");
		}

		protected override void Down(MigrationBuilder migrationBuilder)
		{
			// Dropping the table also removes its own indexes and foreign keys, so they need no
			// separate calls.
			migrationBuilder.DropTable(
				name: "Switches");

			migrationBuilder.DropIndex(
				name: "IX_InternalProperty_ProjectId",
				table: "InternalProperty");

			migrationBuilder.CreateIndex(
				name: "IX_InternalProperty_ProjectId",
				table: "InternalProperty",
				column: "ProjectId");
		}
	}

	// ReSharper restore StringLiteralTypo
	// ReSharper restore IdentifierTypo
}
