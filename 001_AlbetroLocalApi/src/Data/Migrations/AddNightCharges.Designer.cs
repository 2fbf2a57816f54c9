using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Albetro.LocalApi.Data;

#nullable disable

namespace Albetro.LocalApi.Data.Migrations
{
    public partial class AddNightCharges : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_rooms_room_types_RoomTypeId",
                schema: "albetro",
                table: "rooms");

            migrationBuilder.DropTable(
                name: "rate_period_prices",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "reservation_nights",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "rate_periods",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "room_types",
                schema: "albetro");

            migrationBuilder.DropIndex(
                name: "IX_rooms_RoomTypeId",
                schema: "albetro",
                table: "rooms");

            migrationBuilder.DropColumn(
                name: "RoomTypeId",
                schema: "albetro",
                table: "rooms");

            migrationBuilder.DropColumn(
                name: "NightChargesActive",
                schema: "albetro",
                table: "reservations");

            migrationBuilder.DropColumn(
                name: "SpecialNightlyPriceKurus",
                schema: "albetro",
                table: "reservations");

            migrationBuilder.DropColumn(
                name: "AccommodationTaxBasisPoints",
                schema: "albetro",
                table: "business_settings");

            migrationBuilder.DropColumn(
                name: "AccommodationVatBasisPoints",
                schema: "albetro",
                table: "business_settings");

            migrationBuilder.DropColumn(
                name: "CheckOutHour",
                schema: "albetro",
                table: "business_settings");

            migrationBuilder.DropColumn(
                name: "NightChargesEnabled",
                schema: "albetro",
                table: "business_settings");
        }
    }
}
