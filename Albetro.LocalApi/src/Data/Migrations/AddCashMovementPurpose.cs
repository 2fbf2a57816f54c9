/*
 * Adds two nullable columns to the albetro.cash_movements table: a string Purpose of at most 16
 * characters and a uuid PurposeAccountId. Rolling back drops both columns again.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Data;

#nullable disable

namespace Albetro.LocalApi.Data.Migrations
{
    [DbContext(typeof(AlbetroDbContext))]
    [Migration("20261106084003_AddCashMovementPurpose")]
    public partial class AddCashMovementPurpose : Migration
    {
        /// <summary>
        /// Both columns are nullable, so existing rows need no default value and stay valid after
        /// the upgrade.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "Purpose",
                schema: "albetro",
                table: "cash_movements",
                type: "character varying(16)",
                maxLength: 16,
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "PurposeAccountId",
                schema: "albetro",
                table: "cash_movements",
                type: "uuid",
                nullable: true);
        }

        /// <summary>
        /// Reverses Up by dropping the same two columns, which discards any values already stored
        /// in them.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "Purpose",
                schema: "albetro",
                table: "cash_movements");

            migrationBuilder.DropColumn(
                name: "PurposeAccountId",
                schema: "albetro",
                table: "cash_movements");
        }
    }
}
