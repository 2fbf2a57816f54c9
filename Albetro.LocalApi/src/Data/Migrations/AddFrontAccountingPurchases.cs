/*
 * Links stock movements to their source finance documents and adds a minimal document-lines table
 * in the albetro schema. Up adds a nullable DocumentId column to stock_movements, creates
 * fin_document_lines, indexes the new column and adds a Restrict foreign key to fin_documents,
 * which must already exist. Down undoes these steps, removing the foreign key before the index and
 * column it depends on.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional
#nullable disable

namespace Albetro.LocalApi.Data.Migrations;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;


/// <inheritdoc />
[DbContext(typeof(AlbetroDbContext))]
[Migration("20261106072356_AddFrontAccountingPurchases")]
public partial class AddFrontAccountingPurchases : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable, so existing stock_movements rows keep a null DocumentId and need no backfill,
        // and movements with no source document stay valid.
        migrationBuilder.AddColumn<Guid>(
            name: "DocumentId",
            schema: "albetro",
            table: "stock_movements",
            type: "uuid",
            nullable: true);

        // This migration gives fin_document_lines no foreign keys or indexes beyond its primary
        // key, so it stands apart from the other changes.
        migrationBuilder.CreateTable(
            name: "fin_document_lines",
            schema: "albetro",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                // No database default is declared for Id, so each inserted row must carry its own
                // Guid.
                table.PrimaryKey("PK_fin_document_lines", x => x.Id);
            });

        // Lets lookups of movements by document, and the Restrict check when a fin_documents row
        // is deleted, avoid scanning stock_movements.
        migrationBuilder.CreateIndex(
            name: "IX_stock_movements_DocumentId",
            schema: "albetro",
            table: "stock_movements",
            column: "DocumentId");

        // A stock movement may point at the purchase document it came from; that document cannot
        // be deleted while a movement still points at it.
        migrationBuilder.AddForeignKey(
            name: "FK_stock_movements_fin_documents_DocumentId",
            schema: "albetro",
            table: "stock_movements",
            column: "DocumentId",
            principalSchema: "albetro",
            principalTable: "fin_documents",
            principalColumn: "Id",
            onDelete: ReferentialAction.Restrict);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The key must go first, because the index and column it uses are removed below.
        migrationBuilder.DropForeignKey(
            name: "FK_stock_movements_fin_documents_DocumentId",
            schema: "albetro",
            table: "stock_movements");

        // Dropping this table deletes any rows it holds, and nothing else in the schema refers to
        // it here.
        migrationBuilder.DropTable(
            name: "fin_document_lines",
            schema: "albetro");

        // The index is dropped before its column.
        migrationBuilder.DropIndex(
            name: "IX_stock_movements_DocumentId",
            schema: "albetro",
            table: "stock_movements");

        migrationBuilder.DropColumn(
            name: "DocumentId",
            schema: "albetro",
            table: "stock_movements");
    }
}
