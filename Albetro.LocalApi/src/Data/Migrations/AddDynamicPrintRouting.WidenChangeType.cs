/*
 * Widens the ChangeType column of task_change_logs from 20 to 30 characters on upgrade and
 * restores the 20-character limit on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Albetro.LocalApi.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AlbetroDbContext))]
    [Migration("20260728001527_AddDynamicPrintRouting")]
    public partial class AddDynamicPrintRouting : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Quoting "ChangeType" preserves its mixed-case name.
            migrationBuilder.Sql(
                """ALTER TABLE task_change_logs ALTER COLUMN "ChangeType" TYPE varchar(30);""");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rollback needs every stored ChangeType value to fit within 20 characters again.
            migrationBuilder.Sql(
                """ALTER TABLE task_change_logs ALTER COLUMN "ChangeType" TYPE varchar(20);""");
        }
    }
}
