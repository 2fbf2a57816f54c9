using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace Albetro.LocalApi.Data.Migrations
{
    [DbContext(typeof(AlbetroDbContext))]
    [Migration("20260823103946_AddInventoryModule")]
    public partial class AddInventoryModule : Migration
    {
        /// <summary>
        /// Rolls the inventory module back; every stock row and each business's inventory switch
        /// are deleted, and running Up again will not restore them.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropped before stock_items so movement rows go first.
            migrationBuilder.DropTable(
                name: "stock_movements",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "stock_items",
                schema: "albetro");

            // Removes the switch itself, losing each stored setting.
            migrationBuilder.DropColumn(
                name: "InventoryEnabled",
                table: "business_settings",
                schema: "albetro");
        }
    }
}
