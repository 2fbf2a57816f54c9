/*
 * An Entity Framework Core migration on the albetro schema: Up adds one column each to two
 * existing tables, and Down removes exactly those columns, so reverting undoes the schema change
 * but keeps no values written to them.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Albetro.LocalApi.Data;

#nullable disable

namespace Albetro.LocalApi.Data.Migrations
{
    /// <summary>
    /// Adds two nullable date columns to support the front-accounting
    /// period-freeze feature:
    /// - fin_transactions.LateFromDate
    /// - business_settings.FrontAccountingClosedThrough
    /// </summary>
    [DbContext(typeof(AlbetroDbContext))]
    [Migration("20261106000843_AddFrontAccountingClosing")]
    public partial class AddFrontAccountingClosing : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with no default, so existing transaction rows get NULL and need no
            // backfill; DateOnly is stored as the SQL date type given here.
            migrationBuilder.AddColumn<DateOnly>(
                name: "LateFromDate",
                table: "fin_transactions",
                type: "date",
                nullable: true,
                schema: "albetro");

            // Also nullable, so existing settings rows start with NULL here.
            migrationBuilder.AddColumn<DateOnly>(
                name: "FrontAccountingClosedThrough",
                table: "business_settings",
                type: "date",
                nullable: true,
                schema: "albetro");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any dates stored in it.
            migrationBuilder.DropColumn(
                name: "LateFromDate",
                table: "fin_transactions",
                schema: "albetro");

            migrationBuilder.DropColumn(
                name: "FrontAccountingClosedThrough",
                table: "business_settings",
                schema: "albetro");
        }
    }
}
