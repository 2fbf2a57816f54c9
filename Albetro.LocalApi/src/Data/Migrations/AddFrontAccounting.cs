/*
 * Sets up storage for front accounting in PostgreSQL's albetro schema. Up creates six tables that
 * share one layout: a uuid Id as primary key, a uuid BusinessId, and two non-null
 * timestamp-with-time-zone columns. It then adds an on/off flag and an optional start date to
 * business_settings. Down reverses all of this, dropping the tables in the opposite order to their
 * creation and then removing the two settings columns. No foreign keys or indexes are declared, so
 * none of these tables depends on another at the database level.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Albetro.LocalApi.Data;

#nullable disable

namespace Albetro.LocalApi.Data.Migrations;

/// <inheritdoc />
public partial class AddFrontAccounting : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // This program's model maps none of the front-accounting tables, so each gets only the
        // key, its business and the two timestamps every row here carries; later migrations add
        // the columns they index or alter.
        migrationBuilder.CreateTable(
            name: "fin_accounts",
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
                // The key is named PK_<table>, following the same pattern as every table below.
                // Dropping the table in Down removes the key with it.
                table.PrimaryKey("PK_fin_accounts", x => x.Id);
            });

        // This table has the same four columns as fin_accounts and no reference to it, so rows in
        // either table can be inserted or deleted independently.
        migrationBuilder.CreateTable(
            name: "fin_documents",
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
                table.PrimaryKey("PK_fin_documents", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "fin_transactions",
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
                table.PrimaryKey("PK_fin_transactions", x => x.Id);
            });

        // Nothing ties a line to a row in fin_transactions here. BusinessId is the only column
        // these tables share, and no constraint checks that it matches across them.
        migrationBuilder.CreateTable(
            name: "fin_transaction_lines",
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
                table.PrimaryKey("PK_fin_transaction_lines", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "fin_counterparties",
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
                table.PrimaryKey("PK_fin_counterparties", x => x.Id);
            });

        // This is the last of the six identical tables. Any column added to one of them later must
        // be added separately to each table that needs it.
        migrationBuilder.CreateTable(
            name: "fin_attachments",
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
                table.PrimaryKey("PK_fin_attachments", x => x.Id);
            });

        // The column is non-null, so PostgreSQL needs the default false to fill rows that already
        // exist in business_settings. Without a default, adding the column would fail on any table
        // that has rows. This means every existing business starts with the feature off.
        migrationBuilder.AddColumn<bool>(
            name: "FrontAccountingEnabled",
            schema: "albetro",
            table: "business_settings",
            type: "boolean",
            nullable: false,
            defaultValue: false);

        // The column is nullable and has no default, so every existing settings row gets NULL.
        // Code reading it must handle the case where no start date is set.
        migrationBuilder.AddColumn<DateOnly>(
            name: "FrontAccountingStartDate",
            schema: "albetro",
            table: "business_settings",
            type: "date",
            nullable: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Tables are dropped in the reverse order of Up. Since no foreign keys link them, this
        // order mirrors Up rather than being required by constraints.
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

        // Dropping the column discards every stored flag. Running Up again restores the column as
        // false for every row, not the earlier values.
        migrationBuilder.DropColumn(
            name: "FrontAccountingEnabled",
            schema: "albetro",
            table: "business_settings");

        // Any stored start dates are lost in the same way. A later Up brings them back as NULL.
        migrationBuilder.DropColumn(
            name: "FrontAccountingStartDate",
            schema: "albetro",
            table: "business_settings");
    }
}
