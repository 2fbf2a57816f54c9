/*
 * Adds housekeeping state to the albetro.rooms table and creates an albetro.room_maintenances
 * table for dated maintenance records per room and business. Up adds the five room columns first,
 * then builds the new table with its check constraint and foreign keys, then creates the indexes,
 * and adds the rooms-to-app_users foreign key last, once its column and index exist. Down undoes
 * this in reverse dependency order, removing constraints and the dependent table before the
 * columns they rely on.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using NpgsqlTypes;
using Albetro.LocalApi.Data;

#nullable disable

namespace Albetro.LocalApi.Data.Migrations
{
    public partial class AddHousekeeping : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with no default, so every existing room gets NULL here.
            migrationBuilder.AddColumn<DateOnly>(
                name: "DoNotDisturbDate",
                schema: "albetro",
                table: "rooms",
                type: "date",
                nullable: true);

            // Existing rows need a value because the column is NOT NULL, so each one gets
            // 0001-01-01 00:00 at zero offset until the application writes a real time.
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "HousekeepingChangedAt",
                schema: "albetro",
                table: "rooms",
                type: "timestamp with time zone",
                nullable: false,
                defaultValue: new DateTimeOffset(new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), new TimeSpan(0, 0, 0, 0, 0)));

            // Nullable so existing rooms need no user; the foreign key on this column is added at
            // the end of Up.
            migrationBuilder.AddColumn<Guid>(
                name: "HousekeepingChangedByUserId",
                schema: "albetro",
                table: "rooms",
                type: "uuid",
                nullable: true);

            // Existing rooms start as "Clean"; PostgreSQL rejects any value longer than 16
            // characters.
            migrationBuilder.AddColumn<string>(
                name: "HousekeepingStatus",
                schema: "albetro",
                table: "rooms",
                type: "character varying(16)",
                maxLength: 16,
                nullable: false,
                defaultValue: "Clean");

            // Every existing room starts at 0.
            migrationBuilder.AddColumn<int>(
                name: "HousekeepingVersion",
                schema: "albetro",
                table: "rooms",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // CreatedAt and UpdatedAt are NOT NULL with no database default, so every insert must
            // supply both.
            migrationBuilder.CreateTable(
                name: "room_maintenances",
                schema: "albetro",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    RoomId = table.Column<Guid>(type: "uuid", nullable: false),
                    Reason = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    StartDate = table.Column<DateOnly>(type: "date", nullable: false),
                    EndDate = table.Column<DateOnly>(type: "date", nullable: true),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    EndedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    EndedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // No database default is declared for Id, so the key value must come with each
                    // insert.
                    table.PrimaryKey("PK_room_maintenances", x => x.Id);
                    // A NULL EndDate leaves the maintenance open-ended. An EndDate equal to
                    // StartDate passes, while one a day before StartDate is rejected.
                    table.CheckConstraint("CK_room_maintenances_dates", "\"EndDate\" IS NULL OR \"EndDate\" >= \"StartDate\"");
                    // With Restrict, deleting an app_users row fails while any maintenance record
                    // names it as creator; a NULL CreatedByUserId references nobody.
                    table.ForeignKey(
                        name: "FK_room_maintenances_app_users_CreatedByUserId",
                        column: x => x.CreatedByUserId,
                        principalSchema: "albetro",
                        principalTable: "app_users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // The same Restrict rule applies to the user recorded as ending the
                    // maintenance.
                    table.ForeignKey(
                        name: "FK_room_maintenances_app_users_EndedByUserId",
                        column: x => x.EndedByUserId,
                        principalSchema: "albetro",
                        principalTable: "app_users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // A business cannot be deleted while it still has maintenance records.
                    table.ForeignKey(
                        name: "FK_room_maintenances_businesses_BusinessId",
                        column: x => x.BusinessId,
                        principalSchema: "albetro",
                        principalTable: "businesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // A room cannot be deleted while maintenance records point to it; dropping
                    // this table in Down removes all four of these constraints with it.
                    table.ForeignKey(
                        name: "FK_room_maintenances_rooms_RoomId",
                        column: x => x.RoomId,
                        principalSchema: "albetro",
                        principalTable: "rooms",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // PostgreSQL does not index foreign key columns on its own, so this index backs
            // lookups by this user and the Restrict check when an app_users row is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_rooms_HousekeepingChangedByUserId",
                schema: "albetro",
                table: "rooms",
                column: "HousekeepingChangedByUserId");

            // BusinessId leads, so this index also serves queries that filter by business alone.
            migrationBuilder.CreateIndex(
                name: "IX_room_maintenances_BusinessId_RoomId",
                schema: "albetro",
                table: "room_maintenances",
                columns: new[] { "BusinessId", "RoomId" });

            // This index supports the Restrict check on deleting the creating user.
            migrationBuilder.CreateIndex(
                name: "IX_room_maintenances_CreatedByUserId",
                schema: "albetro",
                table: "room_maintenances",
                column: "CreatedByUserId");

            // This index supports the Restrict check on deleting the ending user.
            migrationBuilder.CreateIndex(
                name: "IX_room_maintenances_EndedByUserId",
                schema: "albetro",
                table: "room_maintenances",
                column: "EndedByUserId");

            // RoomId gets its own index because the composite index cannot serve lookups by room
            // without a business.
            migrationBuilder.CreateIndex(
                name: "IX_room_maintenances_RoomId",
                schema: "albetro",
                table: "room_maintenances",
                column: "RoomId");

            // Existing rooms hold NULL in this column, so the constraint validates on creation;
            // afterwards, deleting a user still referenced by a room fails.
            migrationBuilder.AddForeignKey(
                name: "FK_rooms_app_users_HousekeepingChangedByUserId",
                schema: "albetro",
                table: "rooms",
                column: "HousekeepingChangedByUserId",
                principalSchema: "albetro",
                principalTable: "app_users",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key has to go first: while it exists, PostgreSQL will not drop the
            // HousekeepingChangedByUserId column it depends on.
            migrationBuilder.DropForeignKey(
                name: "FK_rooms_app_users_HousekeepingChangedByUserId",
                schema: "albetro",
                table: "rooms");

            // Removing this table deletes every maintenance record.
            migrationBuilder.DropTable(
                name: "room_maintenances",
                schema: "albetro");

            // The index is dropped explicitly before its column, keeping this step independent of
            // PostgreSQL dropping dependent indexes automatically.
            migrationBuilder.DropIndex(
                name: "IX_rooms_HousekeepingChangedByUserId",
                schema: "albetro",
                table: "rooms");

            // Dropping these columns discards their stored data; running Up again restores the
            // columns but not the values.
            migrationBuilder.DropColumn(
                name: "DoNotDisturbDate",
                schema: "albetro",
                table: "rooms");

            // If Up runs again, every row gets the 0001-01-01 default once more.
            migrationBuilder.DropColumn(
                name: "HousekeepingChangedAt",
                schema: "albetro",
                table: "rooms");

            // This drop can only succeed because the foreign key was removed at the start of Down.
            migrationBuilder.DropColumn(
                name: "HousekeepingChangedByUserId",
                schema: "albetro",
                table: "rooms");

            // If Up runs again, every room reads "Clean" regardless of its earlier state.
            migrationBuilder.DropColumn(
                name: "HousekeepingStatus",
                schema: "albetro",
                table: "rooms");

            // If Up runs again, every room restarts at 0.
            migrationBuilder.DropColumn(
                name: "HousekeepingVersion",
                schema: "albetro",
                table: "rooms");
        }
    }
}
