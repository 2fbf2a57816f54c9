/*
 * An Entity Framework Core migration over the albetro schema on PostgreSQL. Up adds six nullable
 * columns across fin_documents, fin_accounts and business_settings, then creates three indexes,
 * one of them over the new RegisterId column. Down reverses this, dropping the indexes before the
 * columns they cover.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Albetro.LocalApi.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AlbetroDbContext))]
    [Migration("20261105015416_AddFrontAccountingPosting")]
    public partial class AddFrontAccountingPosting : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing fin_documents rows simply get null and no default value is
            // needed for the column to be added.
            migrationBuilder.AddColumn<Guid>(
                name: "ClassifiedTransactionId",
                schema: "albetro",
                table: "fin_documents",
                type: "uuid",
                nullable: true);

            // Capped at 100 characters. Uniqueness per business is enforced by the filtered index
            // created at the end of Up, not by the column itself.
            migrationBuilder.AddColumn<string>(
                name: "RegisterId",
                schema: "albetro",
                table: "fin_accounts",
                type: "character varying(100)",
                maxLength: 100,
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "FrontAccountingCardAccountId",
                schema: "albetro",
                table: "business_settings",
                type: "uuid",
                nullable: true);

            // Stored as timestamp with time zone, so PostgreSQL keeps an absolute instant rather
            // than the offset of the DateTimeOffset that was written. It starts as null on every
            // existing settings row.
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "FrontAccountingPostedThrough",
                schema: "albetro",
                table: "business_settings",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "FrontAccountingShiftCloseAccountId",
                schema: "albetro",
                table: "business_settings",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "FrontAccountingTransferAccountId",
                schema: "albetro",
                table: "business_settings",
                type: "uuid",
                nullable: true);

            // The column order matters: the index serves queries that match BusinessId and then
            // filter or sort on UpdatedAt, but it does not help queries on UpdatedAt alone.
            migrationBuilder.CreateIndex(
                name: "IX_payments_BusinessId_UpdatedAt",
                schema: "albetro",
                table: "payments",
                columns: new[] { "BusinessId", "UpdatedAt" });

            migrationBuilder.CreateIndex(
                name: "IX_fin_documents_ClassifiedTransactionId",
                schema: "albetro",
                table: "fin_documents",
                column: "ClassifiedTransactionId");

            // The filter leaves null RegisterId rows out of the index, so a business may have any
            // number of accounts without one. Two accounts in the same business that both have
            // RegisterId "A" are rejected. The name is quoted because PostgreSQL folds unquoted
            // identifiers to lower case.
            migrationBuilder.CreateIndex(
                name: "IX_fin_accounts_BusinessId_RegisterId",
                schema: "albetro",
                table: "fin_accounts",
                columns: new[] { "BusinessId", "RegisterId" },
                unique: true,
                filter: "\"RegisterId\" IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The indexes are dropped while their columns still exist. Dropping a column in
            // PostgreSQL also removes the indexes on it, so a later DropIndex would fail.
            migrationBuilder.DropIndex(
                name: "IX_payments_BusinessId_UpdatedAt",
                schema: "albetro",
                table: "payments");

            migrationBuilder.DropIndex(
                name: "IX_fin_documents_ClassifiedTransactionId",
                schema: "albetro",
                table: "fin_documents");

            migrationBuilder.DropIndex(
                name: "IX_fin_accounts_BusinessId_RegisterId",
                schema: "albetro",
                table: "fin_accounts");

            // Dropping these columns discards the values stored in them, so running Down cannot be
            // undone by running Up again.
            migrationBuilder.DropColumn(
                name: "ClassifiedTransactionId",
                schema: "albetro",
                table: "fin_documents");

            migrationBuilder.DropColumn(
                name: "RegisterId",
                schema: "albetro",
                table: "fin_accounts");

            migrationBuilder.DropColumn(
                name: "FrontAccountingCardAccountId",
                schema: "albetro",
                table: "business_settings");

            migrationBuilder.DropColumn(
                name: "FrontAccountingPostedThrough",
                schema: "albetro",
                table: "business_settings");

            migrationBuilder.DropColumn(
                name: "FrontAccountingShiftCloseAccountId",
                schema: "albetro",
                table: "business_settings");

            migrationBuilder.DropColumn(
                name: "FrontAccountingTransferAccountId",
                schema: "albetro",
                table: "business_settings");
        }
    }
}
