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

            migrationBuilder.DropColumn(
                name: "HousekeepingChangedAt",
                schema: "albetro",
                table: "rooms");

            migrationBuilder.DropColumn(
                name: "HousekeepingChangedByUserId",
                schema: "albetro",
                table: "rooms");

            migrationBuilder.DropColumn(
                name: "HousekeepingStatus",
                schema: "albetro",
                table: "rooms");

            migrationBuilder.DropColumn(
                name: "HousekeepingVersion",
                schema: "albetro",
                table: "rooms");
        }
    }
}
