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
    /// <summary>
    /// Reverts the room guest QR feature: the request table goes first, then the rooms index and
    /// column, then the three business_settings flags. Any guest requests, room QR codes and flag
    /// values are deleted with them.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(name: "room_guest_requests", schema: "albetro");
        // The index covers GuestQrCode, so it is dropped before the column it depends on.
        migrationBuilder.DropIndex(name: "IX_rooms_BusinessId_GuestQrCode", table: "rooms", schema: "albetro");
        migrationBuilder.DropColumn(name: "GuestQrCode", table: "rooms", schema: "albetro");
        migrationBuilder.DropColumn(name: "RoomQrCleaningEnabled", table: "business_settings", schema: "albetro");
        migrationBuilder.DropColumn(name: "RoomQrEnabled", table: "business_settings", schema: "albetro");
        migrationBuilder.DropColumn(name: "RoomQrOrdersEnabled", table: "business_settings", schema: "albetro");
    }
}
