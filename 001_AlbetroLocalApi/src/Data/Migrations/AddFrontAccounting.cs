using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Albetro.LocalApi.Data;

#nullable disable

namespace Albetro.LocalApi.Data.Migrations;

/// <inheritdoc />
public partial class AddFrontAccounting : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rolling back deletes every row in these tables, and re-applying Up recreates them empty.
        // PostgreSQL refuses to drop a table that a remaining foreign key still references, so any
        // reordering must keep referencing tables ahead of the tables they point to.
        migrationBuilder.DropTable(
            name: "fin_attachments",
            schema: "albetro");

        migrationBuilder.DropTable(
            name: "fin_counterparties",
            schema: "albetro");

        migrationBuilder.DropTable(
            name: "fin_transaction_lines",
            schema: "albetro");

        migrationBuilder.DropTable(
            name: "fin_transactions",
            schema: "albetro");

        migrationBuilder.DropTable(
            name: "fin_documents",
            schema: "albetro");

        migrationBuilder.DropTable(
            name: "fin_accounts",
            schema: "albetro");

        // Dropping these columns discards each business's stored enabled flag and start date.
        migrationBuilder.DropColumn(
            name: "FrontAccountingEnabled",
            schema: "albetro",
            table: "business_settings");

        migrationBuilder.DropColumn(
            name: "FrontAccountingStartDate",
            schema: "albetro",
            table: "business_settings");
    }
}
