/*
 * An Entity Framework Core migration for room guest QR support, applied in PostgreSQL types under
 * the albetro schema. Up adds a nullable GuestQrCode column to rooms and three boolean flags to
 * business_settings. It then creates the room_guest_requests table with its foreign keys, and
 * indexes on both tables. Down reverses these steps, ending with the removal of the added columns.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional (migration-generated)

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Albetro.LocalApi.Data.Migrations;

/// <summary>
/// AddRoomGuestQr migration (QR dla gości).
/// Dodaje:
/// - Kolumna rooms.GuestQrCode (unikalny w ramach businessu).
/// - Tabela room_guest_requests (guest orders + cleaning requests).
/// - Flagi RoomQr* w business_settings.
/// </summary>
[DbContext(typeof(AlbetroDbContext))]
[Migration("20261120100002_AddRoomGuestQr")]
public partial class AddRoomGuestQr : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable, so existing rooms need no value when the column is added; codes are limited to
        // 10 characters.
        migrationBuilder.AddColumn<string>(
            name: "GuestQrCode",
            schema: "albetro",
            table: "rooms",
            type: "character varying(10)",
            maxLength: 10,
            nullable: true);

        // Existing business_settings rows receive true here and for RoomQrOrdersEnabled, but false
        // for RoomQrEnabled below.
        migrationBuilder.AddColumn<bool>(
            name: "RoomQrCleaningEnabled",
            schema: "albetro",
            table: "business_settings",
            type: "boolean",
            nullable: false,
            defaultValue: true);

        // Defaults to false, so every existing business starts with this flag off even though the
        // two sibling flags start on.
        migrationBuilder.AddColumn<bool>(
            name: "RoomQrEnabled",
            schema: "albetro",
            table: "business_settings",
            type: "boolean",
            nullable: false,
            defaultValue: false);

        migrationBuilder.AddColumn<bool>(
            name: "RoomQrOrdersEnabled",
            schema: "albetro",
            table: "business_settings",
            type: "boolean",
            nullable: false,
            defaultValue: true);

        // Each row ties one business, room and reservation together; Kind and Status are free
        // strings of at most 16 characters, and Note is optional with at most 140.
        migrationBuilder.CreateTable(
            name: "room_guest_requests",
            schema: "albetro",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                RoomId = table.Column<Guid>(type: "uuid", nullable: false),
                ReservationId = table.Column<Guid>(type: "uuid", nullable: false),
                Kind = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                Status = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                Note = table.Column<string>(type: "character varying(140)", maxLength: 140, nullable: true),
                OrderId = table.Column<Guid>(type: "uuid", nullable: true),
                CommandId = table.Column<Guid>(type: "uuid", nullable: false),
                ClosedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                ClosedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_room_guest_requests", x => x.Id);
                // Every foreign key here except OrderId uses Restrict, so deleting a referenced
                // user, business, reservation or room fails while any request row still points at
                // it.
                table.ForeignKey(
                    name: "FK_room_guest_requests_app_users_ClosedByUserId",
                    column: x => x.ClosedByUserId,
                    principalSchema: "albetro",
                    principalTable: "app_users",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_room_guest_requests_businesses_BusinessId",
                    column: x => x.BusinessId,
                    principalSchema: "albetro",
                    principalTable: "businesses",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_room_guest_requests_reservations_ReservationId",
                    column: x => x.ReservationId,
                    principalSchema: "albetro",
                    principalTable: "reservations",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_room_guest_requests_rooms_RoomId",
                    column: x => x.RoomId,
                    principalSchema: "albetro",
                    principalTable: "rooms",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
                // Unlike the other keys, deleting a sales order sets OrderId to null on its
                // requests instead of blocking the delete, which works because OrderId is
                // nullable.
                table.ForeignKey(
                    name: "FK_room_guest_requests_sales_orders_OrderId",
                    column: x => x.OrderId,
                    principalSchema: "albetro",
                    principalTable: "sales_orders",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.SetNull);
            });

        // Uniqueness holds per business and only among rooms that have a code. For example, two
        // rooms of one business both given code A1 are rejected, while the same code in two
        // different businesses, or any number of rooms with no code, is allowed.
        migrationBuilder.CreateIndex(
            name: "IX_rooms_BusinessId_GuestQrCode",
            schema: "albetro",
            table: "rooms",
            columns: new[] { "BusinessId", "GuestQrCode" },
            unique: true,
            filter: "\"GuestQrCode\" IS NOT NULL");

        // The unique pair means a second request with the same CommandId within one business
        // violates the index and is not inserted.
        migrationBuilder.CreateIndex(
            name: "IX_room_guest_requests_BusinessId_CommandId",
            schema: "albetro",
            table: "room_guest_requests",
            columns: new[] { "BusinessId", "CommandId" },
            unique: true);

        // Not unique; it serves lookups by business, room and status, and its leading BusinessId
        // column also covers queries filtering on business alone.
        migrationBuilder.CreateIndex(
            name: "IX_room_guest_requests_BusinessId_RoomId_Status",
            schema: "albetro",
            table: "room_guest_requests",
            columns: new[] { "BusinessId", "RoomId", "Status" });

        // Single-column indexes on the remaining foreign key columns, matching the keys declared
        // in the table constraints.
        migrationBuilder.CreateIndex(
            name: "IX_room_guest_requests_ClosedByUserId",
            schema: "albetro",
            table: "room_guest_requests",
            column: "ClosedByUserId");

        migrationBuilder.CreateIndex(
            name: "IX_room_guest_requests_OrderId",
            schema: "albetro",
            table: "room_guest_requests",
            column: "OrderId");

        migrationBuilder.CreateIndex(
            name: "IX_room_guest_requests_ReservationId",
            schema: "albetro",
            table: "room_guest_requests",
            column: "ReservationId");

        migrationBuilder.CreateIndex(
            name: "IX_room_guest_requests_RoomId",
            schema: "albetro",
            table: "room_guest_requests",
            column: "RoomId");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the table also removes its foreign keys and its own indexes, so none of them is
        // dropped separately.
        migrationBuilder.DropTable(name: "room_guest_requests", schema: "albetro");
        // The index covers GuestQrCode, so it is dropped before that column.
        migrationBuilder.DropIndex(name: "IX_rooms_BusinessId_GuestQrCode", table: "rooms", schema: "albetro");
        migrationBuilder.DropColumn(name: "GuestQrCode", table: "rooms", schema: "albetro");
        // Dropping the flag columns discards whatever values businesses had set; reapplying Up
        // restores only the defaults.
        migrationBuilder.DropColumn(name: "RoomQrCleaningEnabled", table: "business_settings", schema: "albetro");
        migrationBuilder.DropColumn(name: "RoomQrEnabled", table: "business_settings", schema: "albetro");
        migrationBuilder.DropColumn(name: "RoomQrOrdersEnabled", table: "business_settings", schema: "albetro");
    }
}
