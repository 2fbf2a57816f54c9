using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Albetro.LocalApi.Data.Migrations
{
    /// <inheritdoc />
    public partial class AddKbsNotifications : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back deletes both tables and every row in them from the albetro schema, so
            // any stored connections and notifications are lost.
            migrationBuilder.DropTable(
                name: "kbs_connections",
                schema: "albetro");

            // The schema name must match the one the tables were created in, or the drop targets
            // the wrong table.
            migrationBuilder.DropTable(
                name: "kbs_notifications",
                schema: "albetro");
        }
    }
}
