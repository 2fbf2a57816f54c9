/*
 * Reverts the print routing schema in the albetro schema: it removes the print job link to sales
 * orders, drops the four routing tables, then removes the index and the SalesOrderId column from
 * print_jobs.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Albetro.LocalApi.Data;

#nullable disable

namespace Albetro.LocalApi.Data.Migrations
{
    public partial class AddDynamicPrintRouting : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key is dropped first because it is built on SalesOrderId, which is
            // removed at the end.
            migrationBuilder.DropForeignKey(
                name: "FK_print_jobs_sales_orders_SalesOrderId",
                schema: "albetro",
                table: "print_jobs");

            migrationBuilder.DropTable(
                name: "order_item_print_destinations",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "preparation_group_printers",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "product_preparation_groups",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "preparation_groups",
                schema: "albetro");

            // This index includes SalesOrderId, so it must go before that column is dropped.
            migrationBuilder.DropIndex(
                name: "IX_print_jobs_SalesOrderId_Type",
                schema: "albetro",
                table: "print_jobs");

            // Any sales order links already stored on existing print jobs are lost here.
            migrationBuilder.DropColumn(
                name: "SalesOrderId",
                schema: "albetro",
                table: "print_jobs");
        }
    }
}
