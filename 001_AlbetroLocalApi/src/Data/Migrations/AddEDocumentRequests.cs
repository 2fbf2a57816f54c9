using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Albetro.LocalApi.Data.Migrations
{
    public partial class AddEDocumentRequests : Migration
    {
        /// <summary>
        /// Rolls the schema back; every row in both tables and every value in the three columns is
        /// lost, so a later re-apply starts with empty request tables.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Buyers are dropped before requests, so any buyer table reference to requests is
            // removed before the table it points at.
            migrationBuilder.DropTable(
                name: "e_document_buyers",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "e_document_requests",
                schema: "albetro");

            // The three cloud_connections status columns are dropped separately; the rows stay.
            migrationBuilder.DropColumn(
                name: "EDocumentsCheckedAt",
                schema: "albetro",
                table: "cloud_connections");

            migrationBuilder.DropColumn(
                name: "EDocumentsMessage",
                schema: "albetro",
                table: "cloud_connections");

            migrationBuilder.DropColumn(
                name: "EDocumentsReady",
                schema: "albetro",
                table: "cloud_connections");
        }
    }
}
