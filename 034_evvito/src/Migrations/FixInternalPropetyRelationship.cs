/*
 * An Entity Framework Core migration that renames the Property table to InternalProperty and
 * reattaches everything that depends on it. Up first drops the five foreign keys and the primary
 * key whose names embed the old table name, removes the Discriminator column, renames the table
 * and its index, and makes three columns non-nullable. It then re-adds the primary key and the
 * foreign keys under the new names, all with cascade delete. Down runs the same sequence in
 * reverse. The paired BuildTargetModel in the designer partial class records the model this
 * migration leads to.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace evvito.Migrations
{
    public partial class FixInternalPropetyRelationship : Migration
    {
        /// <summary>
        /// Fixes Properties table name
        /// Fixes PermissionIndex column type
        /// Fixes the Foreign Keys
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Drop constrains, and rename table from Property to InternalProperty
            migrationBuilder.DropForeignKey(
                name: "FK_EnumPropertyValue_Property_PropertyId",
                table: "EnumPropertyValue");

            // Each value table holds a foreign key named after the old principal table, so the key
            // must be dropped here and re-added under a new name once the rename is done.
            migrationBuilder.DropForeignKey(
                name: "FK_ExpPropertyValue_Property_PropertyId",
                table: "ExpPropertyValue");

            migrationBuilder.DropForeignKey(
                name: "FK_HexBytesPropertyValue_Property_PropertyId",
                table: "HexBytesPropertyValue");

            // This key points the other way, from Property to ProjectDriverInfo, and it carries
            // the old table name as its own prefix.
            migrationBuilder.DropForeignKey(
                name: "FK_Property_ProjectDriverInfo_ProjectDriverInfoId",
                table: "Property");

            migrationBuilder.DropForeignKey(
                name: "FK_ScalePropertyValue_Property_PropertyId",
                table: "ScalePropertyValue");

            // Renaming a table does not rename its constraint, so the primary key is dropped and
            // later re-added as PK_InternalProperty.
            migrationBuilder.DropPrimaryKey(
                name: "PK_Property",
                table: "Property");

            // Wrongly created attribute
            migrationBuilder.DropColumn(
                name: "Discriminator",
                table: "Property");

            // This runs only after every constraint that names Property has been dropped, and
            // before anything is re-added.
            migrationBuilder.RenameTable(name: "Property", newName: "InternalProperty");

            // The table argument already uses the new name because RenameTable has run. Without
            // this step the index would keep its old prefix while the model expects
            // IX_InternalProperty_ProjectDriverInfoId.
            migrationBuilder.RenameIndex(
                name: "IX_Property_ProjectDriverInfoId",
                newName: "IX_InternalProperty_ProjectDriverInfoId",
                table: "InternalProperty");

            // In the existing table,
            // ProjectDriverInfoId, PermissionIndex and Format were created as nullable,
            // Reset to non nullable

            migrationBuilder.AlterColumn<long>(
                name: "ProjectDriverInfoId",
                table: "InternalProperty",
                nullable: false,
                oldClrType: typeof(long),
                oldNullable: true);

            // No default value is given, so a row that still holds NULL here makes the ALTER to
            // NOT NULL fail.
            migrationBuilder.AlterColumn<long>(
                name: "PermissionIndex",
                table: "InternalProperty",
                nullable: false,
                oldClrType: typeof(long),
                oldNullable: true);

            // Format is stored as an int, matching Property<int>("Format") in the designer model.
            migrationBuilder.AlterColumn<int>(
                name: "Format",
                table: "InternalProperty",
                nullable: false,
                oldClrType: typeof(int),
                oldNullable: true);

            // The primary key must exist before the foreign keys below, because each of them
            // references Id as its principal column.
            migrationBuilder.AddPrimaryKey(
                name: "PK_InternalProperty",
                table: "InternalProperty",
                column: "Id");


            // Recreate foreign keys
            migrationBuilder.AddForeignKey(
                name: "FK_EnumPropertyValue_InternalProperty_PropertyId",
                table: "EnumPropertyValue",
                column: "PropertyId",
                principalTable: "InternalProperty",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // With cascade, deleting an InternalProperty row also deletes its ExpPropertyValue
            // row, matching the WithOne("ExpValue") relationship.
            migrationBuilder.AddForeignKey(
                name: "FK_ExpPropertyValue_InternalProperty_PropertyId",
                table: "ExpPropertyValue",
                column: "PropertyId",
                principalTable: "InternalProperty",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // The same cascade rule applies here, so removing a property also removes its hex
            // bytes value.
            migrationBuilder.AddForeignKey(
                name: "FK_HexBytesPropertyValue_InternalProperty_PropertyId",
                table: "HexBytesPropertyValue",
                column: "PropertyId",
                principalTable: "InternalProperty",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Deleting a ProjectDriverInfo cascades to its InternalProperty rows, and from there
            // through the keys around it to their value rows.
            migrationBuilder.AddForeignKey(
                name: "FK_InternalProperty_ProjectDriverInfo_ProjectDriverInfoId",
                table: "InternalProperty",
                column: "ProjectDriverInfoId",
                principalTable: "ProjectDriverInfo",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // This is the last of the five keys, so after it every dependent table points at
            // InternalProperty again.
            migrationBuilder.AddForeignKey(
                name: "FK_ScalePropertyValue_InternalProperty_PropertyId",
                table: "ScalePropertyValue",
                column: "PropertyId",
                principalTable: "InternalProperty",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }
        /// <summary>
        /// Down mirrors Up: it drops the new constraints, renames back, relaxes nullability,
        /// restores Discriminator, then re-adds the old keys.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The drop order matches Up, so no constraint still refers to InternalProperty when
            // the table is renamed.
            migrationBuilder.DropForeignKey(
                name: "FK_EnumPropertyValue_InternalProperty_PropertyId",
                table: "EnumPropertyValue");

            migrationBuilder.DropForeignKey(
                name: "FK_ExpPropertyValue_InternalProperty_PropertyId",
                table: "ExpPropertyValue");

            migrationBuilder.DropForeignKey(
                name: "FK_HexBytesPropertyValue_InternalProperty_PropertyId",
                table: "HexBytesPropertyValue");

            migrationBuilder.DropForeignKey(
                name: "FK_InternalProperty_ProjectDriverInfo_ProjectDriverInfoId",
                table: "InternalProperty");

            migrationBuilder.DropForeignKey(
                name: "FK_ScalePropertyValue_InternalProperty_PropertyId",
                table: "ScalePropertyValue");

            migrationBuilder.DropPrimaryKey(
                name: "PK_InternalProperty",
                table: "InternalProperty");

            // The table name is reverted only after its primary key and every foreign key on it
            // have been dropped.
            migrationBuilder.RenameTable(name: "InternalProperty", newName: "Property");

            // The table argument is now Property, because the rename above has already run.
            migrationBuilder.RenameIndex(
                name: "IX_InternalProperty_ProjectDriverInfoId",
                newName: "IX_Property_ProjectDriverInfoId",
                table: "Property");

            // Going from NOT NULL to nullable does not depend on the existing data, so this step
            // does not fail on the rows already present.
            migrationBuilder.AlterColumn<long>(
                name: "ProjectDriverInfoId",
                table: "Property",
                nullable: true,
                oldClrType: typeof(long));

            migrationBuilder.AlterColumn<long>(
                name: "PermissionIndex",
                table: "Property",
                nullable: true,
                oldClrType: typeof(long));

            migrationBuilder.AlterColumn<int>(
                name: "Format",
                table: "Property",
                nullable: true,
                oldClrType: typeof(int));

            // The column is NOT NULL, so the default is what lets it be added to a table that
            // already has rows. The values that Up dropped are not restored.
            migrationBuilder.AddColumn<string>(
                name: "Discriminator",
                table: "Property",
                nullable: false,
                defaultValue: "");

            // The primary key is restored under its old name before the foreign keys that depend
            // on it.
            migrationBuilder.AddPrimaryKey(
                name: "PK_Property",
                table: "Property",
                column: "Id");

            // The old constraint names are reused, returning the schema to the state before Up
            // ran.
            migrationBuilder.AddForeignKey(
                name: "FK_EnumPropertyValue_Property_PropertyId",
                table: "EnumPropertyValue",
                column: "PropertyId",
                principalTable: "Property",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_ExpPropertyValue_Property_PropertyId",
                table: "ExpPropertyValue",
                column: "PropertyId",
                principalTable: "Property",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_HexBytesPropertyValue_Property_PropertyId",
                table: "HexBytesPropertyValue",
                column: "PropertyId",
                principalTable: "Property",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // This is the dependent-side key again, restored with cascade from ProjectDriverInfo.
            migrationBuilder.AddForeignKey(
                name: "FK_Property_ProjectDriverInfo_ProjectDriverInfoId",
                table: "Property",
                column: "ProjectDriverInfoId",
                principalTable: "ProjectDriverInfo",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_ScalePropertyValue_Property_PropertyId",
                table: "ScalePropertyValue",
                column: "PropertyId",
                principalTable: "Property",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }
    }
}
