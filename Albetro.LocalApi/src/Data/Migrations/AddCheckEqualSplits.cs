/*
 * Creates, and on rollback drops, a table in the albetro schema that ties each recorded equal
 * split to a business and to a sales check. Up builds the table first, then its two foreign keys,
 * then an index for each key. The Migration attribute's id fixes where this step runs among the
 * other migrations of AlbetroDbContext.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Albetro.LocalApi.Data.Migrations;

[DbContext(typeof(AlbetroDbContext))]
[Migration("20261026213141_AddCheckEqualSplits")]
public partial class AddCheckEqualSplits : Migration
{
    /// <summary>
    /// Each performed equal split of a check is one row; a check has at most one.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Every column is non-nullable, and the uuid and timestamp with time zone types are
        // PostgreSQL types; the amounts are whole bigint values held as long.
        migrationBuilder.CreateTable(
            name: "check_equal_splits",
            schema: "albetro",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                CheckId = table.Column<Guid>(type: "uuid", nullable: false),
                People = table.Column<int>(type: "integer", nullable: false),
                StartBalanceKurus = table.Column<long>(type: "bigint", nullable: false),
                GrandTotalKurus = table.Column<long>(type: "bigint", nullable: false),
                CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_check_equal_splits", x => x.Id);
                // Restrict blocks deleting a business while any of its split rows exist.
                table.ForeignKey(
                    name: "FK_check_equal_splits_businesses_BusinessId",
                    column: x => x.BusinessId,
                    principalSchema: "albetro",
                    principalTable: "businesses",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
                // Cascade deletes a check's split row together with the sales check it belongs to.
                table.ForeignKey(
                    name: "FK_check_equal_splits_sales_checks_CheckId",
                    column: x => x.CheckId,
                    principalSchema: "albetro",
                    principalTable: "sales_checks",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Non-unique, since one business can have many split rows.
        migrationBuilder.CreateIndex(
            name: "IX_check_equal_splits_BusinessId",
            schema: "albetro",
            table: "check_equal_splits",
            column: "BusinessId");

        // The unique flag is what enforces one row per check; a second insert for the same CheckId
        // fails.
        migrationBuilder.CreateIndex(
            name: "IX_check_equal_splits_CheckId",
            schema: "albetro",
            table: "check_equal_splits",
            column: "CheckId",
            unique: true);
    }

    /// <summary>
    /// Dropping the table discards the record of every equal split already performed; the
    /// payments made by those splits stay.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the table also removes its indexes and foreign keys, so they need no separate
        // drop calls.
        migrationBuilder.DropTable(
            name: "check_equal_splits",
            schema: "albetro");
    }
}
