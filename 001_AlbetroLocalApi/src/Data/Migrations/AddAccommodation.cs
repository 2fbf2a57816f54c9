using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Albetro.LocalApi.Data.Migrations
{
    /// <inheritdoc />
    public partial class AddAccommodation : global::Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Down(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Foreign keys on sales_checks are dropped first because PostgreSQL refuses to drop
            // reservations or rooms while sales_checks still references them.
            migrationBuilder.DropForeignKey(
                name: "FK_sales_checks_reservations_ReservationId",
                schema: "albetro",
                table: "sales_checks");

            migrationBuilder.DropForeignKey(
                name: "FK_sales_checks_rooms_RoomId",
                schema: "albetro",
                table: "sales_checks");

            // Reservations go before rooms and room_blocks so that any constraint between these
            // tables no longer blocks the later drops.
            migrationBuilder.DropTable(
                name: "reservations",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "rooms",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "room_blocks",
                schema: "albetro");

            // Indexes are dropped before their columns. Dropping a column would remove them
            // anyway, but the explicit step keeps this migration mirroring Up.
            migrationBuilder.DropIndex(
                name: "IX_sales_checks_BusinessId_RoomId_Active",
                schema: "albetro",
                table: "sales_checks");

            migrationBuilder.DropIndex(
                name: "IX_sales_checks_ReservationId",
                schema: "albetro",
                table: "sales_checks");

            migrationBuilder.DropIndex(
                name: "IX_sales_checks_RoomId",
                schema: "albetro",
                table: "sales_checks");

            // Dropping these columns permanently discards every check's room and reservation link.
            // Rolling forward again restores the columns empty.
            migrationBuilder.DropColumn(
                name: "ReservationId",
                schema: "albetro",
                table: "sales_checks");

            migrationBuilder.DropColumn(
                name: "RoomId",
                schema: "albetro",
                table: "sales_checks");

            migrationBuilder.DropColumn(
                name: "AccommodationEnabled",
                schema: "albetro",
                table: "business_settings");
        }
    }
}
