using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using NpgsqlTypes;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;

#nullable disable

namespace Albetro.LocalApi.Data.Migrations
{
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "audit_events",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "order_items",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "outbox_events",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "payments",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "print_attempts",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "printer_role_assignments",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "products",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "sales_orders",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "terminals",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "print_jobs",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "product_categories",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "sales_checks",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "printers",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "app_users",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "service_points",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "service_areas",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "businesses",
                schema: "albetro");
        }
    }
}
