/*
 * Creates the initial database schema for EvviToContext through Entity Framework Core migrations:
 * Up adds a schema named gis, six int sequences, seventeen tables with their keys and foreign
 * keys, and thirteen indexes, and Down drops the seventeen tables and six sequences again. Up
 * creates every principal table before any table whose foreign key points at it, and it adds all
 * indexes only after every table exists. Down runs that dependency order in reverse, so each
 * dependent table is gone before the table it references. The tables are linked through point,
 * other_station, other_track and spatial_ref_sys.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using System;
using evvito.Database;

// ReSharper disable once CheckNamespace
namespace evvito.Migrations
{
    /// <summary>
    /// The DbContext attribute ties this migration to EvviToContext, so the migrations tooling only
    /// applies it for that context. The Migration attribute supplies the id that EF Core sorts
    /// migrations by and writes to its history table once the migration is applied. Changing that
    /// id makes an already migrated database treat this migration as new.
    /// </summary>
    [DbContext(typeof(EvviToContext))]
    [Migration("20190528103159_InitialCreate")]
    public class InitialCreate : Migration
    {
        /// <summary>
        /// Applies the schema in dependency order. gleisbildseite comes before point, point before
        /// spur, other_station before line_spatial_type and signal_identity, other_track before
        /// spatial_ref_sys, and spatial_ref_sys before epsg_geography_columns. Moving a CreateTable
        /// above its principal makes the foreign key creation fail, because the referenced table
        /// would not exist yet.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.EnsureSchema(
                name: "gis");

            // All six sequences are int sequences created independently of the tables. Nothing in
            // this migration binds any column default to them, so code that uses them has to call
            // them by name.
            migrationBuilder.CreateSequence<int>(
                name: "package_seq");

            migrationBuilder.CreateSequence<int>(
                name: "projekt_port_seq");

            migrationBuilder.CreateSequence<int>(
                name: "signal_identity_seq");

            migrationBuilder.CreateSequence<int>(
                name: "signal_seq");

            migrationBuilder.CreateSequence<int>(
                name: "signaltyp_seq");

            migrationBuilder.CreateSequence<int>(
                name: "spr_hst");

            // The role id is a string primary key with no length limit. name and normalized_name
            // are capped at 256 characters so the unique index created further down can cover
            // normalized_name.
            migrationBuilder.CreateTable(
                name: "application_roles",
                columns: table => new
                {
                    id = table.Column<string>(nullable: false),
                    concurrency_stamp = table.Column<string>(nullable: true),
                    name = table.Column<string>(maxLength: 256, nullable: true),
                    normalized_name = table.Column<string>(maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_asp_net_roles", x => x.id);
                });

            // Holds the user account state. access_failed_count, the confirmation flags,
            // lockout_enabled and two_factor_enabled are non-null, so every insert must supply
            // them. lockout_end is a nullable DateTimeOffset, so a user can exist without any
            // lockout time stored.
            migrationBuilder.CreateTable(
                name: "application_users",
                columns: table => new
                {
                    id = table.Column<string>(nullable: false),
                    access_failed_count = table.Column<int>(nullable: false),
                    concurrency_stamp = table.Column<string>(nullable: true),
                    email = table.Column<string>(maxLength: 256, nullable: true),
                    email_confirmed = table.Column<bool>(nullable: false),
                    lockout_enabled = table.Column<bool>(nullable: false),
                    lockout_end = table.Column<DateTimeOffset>(nullable: true),
                    normalized_email = table.Column<string>(maxLength: 256, nullable: true),
                    normalized_user_name = table.Column<string>(maxLength: 256, nullable: true),
                    password_hash = table.Column<string>(nullable: true),
                    phone_number = table.Column<string>(nullable: true),
                    phone_number_confirmed = table.Column<bool>(nullable: false),
                    security_stamp = table.Column<string>(nullable: true),
                    two_factor_enabled = table.Column<bool>(nullable: false),
                    user_name = table.Column<string>(maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_asp_net_users", x => x.id);
                });

            // This is the principal table for point. A gleisbildseite row that still has points
            // pointing at it cannot be deleted, because that foreign key uses Restrict. b_vorlage
            // is stored as raw bytes with no size limit.
            migrationBuilder.CreateTable(
                name: "gleisbildseite",
                columns: table => new
                {
                    id = table.Column<int>(nullable: false),
                    b_vorlage = table.Column<byte[]>(nullable: true),
                    name = table.Column<string>(maxLength: 150, nullable: true),
                    name_zusatz = table.Column<string>(maxLength: 150, nullable: true),
                    stellwerk = table.Column<string>(maxLength: 150, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_gleisbildseite", x => x.id);
                });

            // gleisbildseite_hst requires dst_name and caps it at 20 characters, the same width as
            // other_station.dst_name. No foreign key here ties the two together, so the database
            // accepts names that match no station.
            migrationBuilder.CreateTable(
                name: "gleisbildseite_hst",
                columns: table => new
                {
                    id = table.Column<int>(nullable: false),
                    dst_name = table.Column<string>(maxLength: 20, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_gleisbildseite_hst", x => x.id);
                });

            // content uses the jsonb column type, so the value is stored as structured JSON rather
            // than as plain text. The key is an unbounded string id.
            migrationBuilder.CreateTable(
                name: "help_content",
                columns: table => new
                {
                    id = table.Column<string>(nullable: false),
                    content = table.Column<string>(type: "jsonb", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_help_content", x => x.id);
                });

            // created_on is required. migration_name and sql_script may be null, and the int id is
            // the only key, so several rows can carry the same migration_name.
            migrationBuilder.CreateTable(
                name: "loaded_migration",
                columns: table => new
                {
                    id = table.Column<int>(nullable: false),
                    created_on = table.Column<DateTime>(nullable: false),
                    migration_name = table.Column<string>(maxLength: 200, nullable: true),
                    sql_script = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_loaded_migration", x => x.id);
                });

            // resource_name is the primary key, so each resource name can have only one row.
            // Recording the same resource a second time has to update that row, since a second
            // insert is rejected as a duplicate key.
            migrationBuilder.CreateTable(
                name: "loaded_resource",
                columns: table => new
                {
                    resource_name = table.Column<string>(nullable: false),
                    last_modification = table.Column<DateTime>(nullable: false),
                    sql_script = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_loaded_resource", x => x.resource_name);
                });

            // The id is a string of up to 100 characters. alert_operator is a nullable bool, so it
            // has three states: true, false, or not set. execution_time_ms is a long, which leaves
            // room for durations beyond the int range.
            migrationBuilder.CreateTable(
                name: "ls_modul_file_failure_issue",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 100, nullable: false),
                    frame = table.Column<string>(nullable: true),
                    subframe = table.Column<string>(nullable: true),
                    time_stamp = table.Column<DateTime>(nullable: false),
                    alert_operator = table.Column<bool>(nullable: true),
                    execution_time_ms = table.Column<long>(nullable: false),
                    number_of_failed_modules = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_ls_modul_file_failure_issue", x => x.id);
                });

            // Like the file-failure table, this table has a string id of up to 100 characters and
            // a nullable alert_operator. The four module and schedule counters and the two flags
            // are non-null, so each row must carry all of them.
            migrationBuilder.CreateTable(
                name: "ls_modul_store_issue",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 100, nullable: false),
                    frame = table.Column<string>(nullable: true),
                    issuer = table.Column<string>(nullable: true),
                    subframe = table.Column<string>(nullable: true),
                    time_stamp = table.Column<DateTime>(nullable: false),
                    alert_operator = table.Column<bool>(nullable: true),
                    execution_time_ms = table.Column<long>(nullable: false),
                    number_loaded_modules = table.Column<int>(nullable: false),
                    number_reloaded_modules = table.Column<int>(nullable: false),
                    number_schedules = table.Column<int>(nullable: false),
                    number_unloaded_modules = table.Column<int>(nullable: false),
                    ls_add_load_directories_result = table.Column<string>(nullable: true),
                    real_actions_executed = table.Column<bool>(nullable: false),
                    use_local_file_system = table.Column<bool>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_ls_modul_store_issue", x => x.id);
                });

            // dst_name is both the natural primary key and the column that line_spatial_type and
            // signal_identity reference. Changing its type or length means changing those
            // referencing columns as well. ds100_rl100_generation is the only other required
            // column.
            migrationBuilder.CreateTable(
                name: "other_station",
                columns: table => new
                {
                    dst_name = table.Column<string>(maxLength: 20, nullable: false),
                    ds100 = table.Column<string>(maxLength: 7, nullable: true),
                    ds100_rl100_generation = table.Column<int>(nullable: false),
                    ds100_url = table.Column<string>(maxLength: 200, nullable: true),
                    iso_code = table.Column<string>(maxLength: 2, nullable: true),
                    rl100 = table.Column<string>(maxLength: 4, nullable: true),
                    wb_court_reference = table.Column<string>(maxLength: 10, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_other_station", x => x.dst_name);
                });

            // track_geometry maps a two-dimensional double array to the column type given
            // explicitly here. The provider needs a mapping for that type, or the migration fails.
            // This table is the principal for spatial_ref_sys.ProjectionDbContexttId.
            migrationBuilder.CreateTable(
                name: "other_track",
                columns: table => new
                {
                    id = table.Column<int>(nullable: false),
                    epsg_code = table.Column<int>(nullable: true),
                    ga_url = table.Column<string>(maxLength: 200, nullable: true),
                    geo_distance = table.Column<double>(nullable: true),
                    parent_dst_name = table.Column<string>(maxLength: 20, nullable: true),
                    track_geometry = table.Column<double[,]>(type: "tbox", nullable: true),
                    track_id = table.Column<string>(maxLength: 10, nullable: true),
                    wb_court_reference = table.Column<string>(maxLength: 10, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_other_track", x => x.id);
                });

            // Within point, the primary key is the pair (id, subid), so one id can appear with
            // several subid values. Inserts that leave out subid get 1, and inserts that leave out
            // signal_dyn_phi0 get 90.0.
            migrationBuilder.CreateTable(
                name: "point",
                columns: table => new
                {
                    id = table.Column<int>(nullable: false),
                    subid = table.Column<int>(nullable: false, defaultValue: 1),
                    gleisbildseite_id = table.Column<int>(nullable: true),
                    point_type = table.Column<int>(nullable: false),
                    signal_dyn_phi0 = table.Column<double>(nullable: false, defaultValue: 90.0),
                    x = table.Column<double>(nullable: false),
                    y = table.Column<double>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_point", x => new { x.id, x.subid });
                    // spur's foreign keys reference (id, gleisbildseite_id), not the primary key.
                    // A foreign key has to target a primary or alternate key, so this unique
                    // constraint supplies that target. For example, rows (5,1) and (5,2) are
                    // allowed by the primary key, but they cannot both have gleisbildseite_id 3.
                    // With page ids 3 and 4 they can.
                    table.UniqueConstraint("ak_point_id_gleisbildseite_id", x => new { x.id, x.gleisbildseite_id });
                    // Restrict means that deleting a gleisbildseite row fails while any point
                    // still refers to it. Those points must be removed or reassigned first.
                    table.ForeignKey(
                        name: "fk_point_gleisbildseite_gleisbildseite_id",
                        column: x => x.gleisbildseite_id,
                        principalTable: "gleisbildseite",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // The key is the sep_section string of up to 200 characters. gis_track holds bytes in
            // a geometry-typed column and is required.
            migrationBuilder.CreateTable(
                name: "line_spatial_type",
                columns: table => new
                {
                    sep_section = table.Column<string>(maxLength: 200, nullable: false),
                    dst_name = table.Column<string>(nullable: false),
                    gis_track = table.Column<byte[]>(type: "geometry", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_line_spatial_type", x => x.sep_section);
                    // Each row must name an existing other_station. Deleting a station that a row
                    // still refers to is refused.
                    table.ForeignKey(
                        name: "fk_line_spatial_type_other_station_dst_name",
                        column: x => x.dst_name,
                        principalTable: "other_station",
                        principalColumn: "dst_name",
                        onDelete: ReferentialAction.Restrict);
                });

            // Keyed by srid. The nullable ProjectionDbContexttId links a row to other_track, and
            // leaving it null means the row has no track.
            migrationBuilder.CreateTable(
                name: "spatial_ref_sys",
                columns: table => new
                {
                    srid = table.Column<int>(nullable: false),
                    auth_name = table.Column<string>(maxLength: 256, nullable: true),
                    auth_srid = table.Column<int>(nullable: true),
                    ProjectionDbContexttId = table.Column<int>(nullable: true),
                    proj4text = table.Column<string>(maxLength: 2048, nullable: true),
                    srtext = table.Column<string>(maxLength: 2048, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_spatial_ref_sys", x => x.srid);
                    // Restrict stops an other_track row from being deleted while a spatial_ref_sys
                    // row still points at it.
                    table.ForeignKey(
                        name: "fk_spatial_ref_sys_other_track_ProjectionDbContexttId",
                        column: x => x.ProjectionDbContexttId,
                        principalTable: "other_track",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // This table reuses the other_station dst_name link. signal_name, valid_from, valid_to
            // and is_dummy_signal are all required, so a signal identity always has both ends of
            // its validity range stored.
            migrationBuilder.CreateTable(
                name: "signal_identity",
                columns: table => new
                {
                    id = table.Column<int>(nullable: false),
                    dst_name = table.Column<string>(maxLength: 20, nullable: false),
                    is_dummy_signal = table.Column<bool>(nullable: false),
                    signal_name = table.Column<string>(maxLength: 30, nullable: false),
                    valid_from = table.Column<System.DateTime>(nullable: false),
                    valid_to = table.Column<System.DateTime>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_signal_identity", x => x.id);
                    table.ForeignKey(
                        name: "fk_signal_identity_other_station_dst_name",
                        column: x => x.dst_name,
                        principalTable: "other_station",
                        principalColumn: "dst_name",
                        onDelete: ReferentialAction.Restrict);
                });

            // A spur row joins two point rows on the same gleisbildseite. spus_from and spus_to
            // each pair with the shared gleisbildseite_id to match a point's (id,
            // gleisbildseite_id) alternate key. All of these columns are non-null, so both points
            // must exist with that exact page id.
            migrationBuilder.CreateTable(
                name: "spur",
                columns: table => new
                {
                    gleisbildseite_spur_id = table.Column<string>(maxLength: 80, nullable: false),
                    spus_from = table.Column<int>(nullable: false),
                    spus_to = table.Column<int>(nullable: false),
                    gleisbildseite_id = table.Column<int>(nullable: false),
                    name = table.Column<string>(maxLength: 80, nullable: false),
                    spur_typ = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_spur", x => x.gleisbildseite_spur_id);
                    // Cascade means that deleting the point named by spus_from also deletes this
                    // spur row.
                    table.ForeignKey(
                        name: "fk_spur_point_gleisbildseite_spus_from_gleisbildseite_id",
                        columns: x => new { x.spus_from, x.gleisbildseite_id },
                        principalTable: "point",
                        principalColumns: new[] { "id", "gleisbildseite_id" },
                        onDelete: ReferentialAction.Cascade);
                    // The spus_to link cascades the same way, so deleting a point removes every
                    // spur that starts or ends at it.
                    table.ForeignKey(
                        name: "fk_spur_point_gleisbildseite_spus_to_gleisbildseite_id",
                        columns: x => new { x.spus_to, x.gleisbildseite_id },
                        principalTable: "point",
                        principalColumns: new[] { "id", "gleisbildseite_id" },
                        onDelete: ReferentialAction.Cascade);
                });

            // The primary key is the triple of schema, table and column name, so the same column
            // name can repeat across tables and schemas. Each row must reference a spatial_ref_sys
            // srid.
            migrationBuilder.CreateTable(
                name: "epsg_geography_columns",
                columns: table => new
                {
                    f_table_schema = table.Column<string>(maxLength: 256, nullable: false),
                    f_table_name = table.Column<string>(maxLength: 256, nullable: false),
                    f_geography_column = table.Column<string>(maxLength: 256, nullable: false),
                    coord_dimension = table.Column<int>(nullable: false),
                    srid = table.Column<int>(nullable: false),
                    type = table.Column<string>(maxLength: 30, nullable: false),
                    epsg_spatial_ref_systemsrid = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_epsg_geography_columns", x => new { x.f_table_schema, x.f_table_name, x.f_geography_column });
                    // Cascade means that deleting a spatial_ref_sys row also deletes every
                    // epsg_geography_columns row that points at it.
                    table.ForeignKey(
                        name: "fk_epsg_geography_columns_spatial_ref_sys_epsg_spatial_ref_sys~",
                        column: x => x.epsg_spatial_ref_systemsrid,
                        principalTable: "spatial_ref_sys",
                        principalColumn: "srid",
                        onDelete: ReferentialAction.Cascade);
                });

            // This index is unique, so two roles whose normalized names are equal cannot both be
            // stored. Null values are not compared with one another.
            migrationBuilder.CreateIndex(
                name: "ix_application_roles_normalized_name",
                table: "application_roles",
                column: "normalized_name",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_application_users_normalized_email",
                table: "application_users",
                column: "normalized_email");

            // Neither index on normalized_email is unique, so several accounts may share a
            // normalized email, and a lookup by email can return more than one user.
            migrationBuilder.CreateIndex(
                name: "EmailIndex",
                table: "application_users",
                column: "normalized_email");

            // This index is unique on normalized_user_name, which makes the database itself reject
            // a second user with the same normalized name.
            migrationBuilder.CreateIndex(
                name: "UserNameIndex",
                table: "application_users",
                column: "normalized_user_name",
                unique: true);

            // x is the leading column of this composite index. It helps queries that filter on x,
            // or on x and y together, but not on y alone.
            migrationBuilder.CreateIndex(
                name: "ix_point_coordinates",
                table: "point",
                columns: new[] { "x", "y" });

            // This index backs the point foreign key. Deleting a gleisbildseite row has to look up
            // referencing points to enforce Restrict.
            migrationBuilder.CreateIndex(
                name: "ix_point_gleisbildseite_id",
                table: "point",
                column: "gleisbildseite_id");

            migrationBuilder.CreateIndex(
                name: "ix_spatial_ref_sys_auth_srid",
                table: "spatial_ref_sys",
                column: "auth_srid");

            migrationBuilder.CreateIndex(
                name: "ix_spatial_ref_sys_ProjectionDbContexttId",
                table: "spatial_ref_sys",
                column: "ProjectionDbContexttId");

            // This index matches the spus_from foreign key column for column, so deleting a point
            // can find the spur rows to cascade without scanning spur.
            migrationBuilder.CreateIndex(
                name: "ix_spur_spus_from_gleisbildseite_id",
                table: "spur",
                columns: new[] { "spus_from", "gleisbildseite_id" });

            // This is the same support for the spus_to foreign key.
            migrationBuilder.CreateIndex(
                name: "ix_spur_spus_to_gleisbildseite_id",
                table: "spur",
                columns: new[] { "spus_to", "gleisbildseite_id" });

            // This index lets a delete from spatial_ref_sys find the epsg_geography_columns rows
            // that it cascades to.
            migrationBuilder.CreateIndex(
                name: "ix_epsg_geography_columns_epsg_spatial_ref_systemsrid",
                table: "epsg_geography_columns",
                column: "epsg_spatial_ref_systemsrid");

            // This index backs the line_spatial_type link to other_station, which is checked
            // whenever a station is deleted.
            migrationBuilder.CreateIndex(
                name: "ix_line_spatial_type_dst_name",
                table: "line_spatial_type",
                column: "dst_name");

            // This index backs the signal_identity link to other_station, which Restrict checks
            // before a station row is deleted.
            migrationBuilder.CreateIndex(
                name: "ix_signal_identity_dst_name",
                table: "signal_identity",
                column: "dst_name");
        }

        /// <summary>
        /// Drops each dependent table before the table it references: epsg_geography_columns before
        /// spatial_ref_sys, spatial_ref_sys before other_track, spur before point, signal_identity
        /// and line_spatial_type before other_station, and point before gleisbildseite. Swapping
        /// any of those pairs makes the drop fail on the foreign key that is still in place. The
        /// sequences go last, since no table here depends on them.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "application_roles");

            migrationBuilder.DropTable(
                name: "application_users");

            migrationBuilder.DropTable(
                name: "epsg_geography_columns");

            migrationBuilder.DropTable(
                name: "gleisbildseite_hst");

            migrationBuilder.DropTable(
                name: "help_content");

            migrationBuilder.DropTable(
                name: "loaded_migration");

            migrationBuilder.DropTable(
                name: "loaded_resource");

            migrationBuilder.DropTable(
                name: "ls_modul_file_failure_issue");

            migrationBuilder.DropTable(
                name: "ls_modul_store_issue");

            migrationBuilder.DropTable(
                name: "signal_identity");

            migrationBuilder.DropTable(
                name: "spatial_ref_sys");

            migrationBuilder.DropTable(
                name: "spur");

            migrationBuilder.DropTable(
                name: "line_spatial_type");

            migrationBuilder.DropTable(
                name: "point");

            migrationBuilder.DropTable(
                name: "other_station");

            migrationBuilder.DropTable(
                name: "other_track");

            migrationBuilder.DropTable(
                name: "gleisbildseite");

            migrationBuilder.DropSequence(
                name: "package_seq");

            migrationBuilder.DropSequence(
                name: "projekt_port_seq");

            migrationBuilder.DropSequence(
                name: "signal_identity_seq");

            migrationBuilder.DropSequence(
                name: "signal_seq");

            migrationBuilder.DropSequence(
                name: "signaltyp_seq");

            migrationBuilder.DropSequence(
                name: "spr_hst");
        }
    }
}
