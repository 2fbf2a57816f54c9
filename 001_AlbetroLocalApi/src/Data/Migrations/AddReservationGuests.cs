using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Albetro.LocalApi.Data;

#nullable disable

namespace Albetro.LocalApi.Data.Migrations
{
    /// <inheritdoc />
    public partial class AddReservationGuests : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping reservation_guests deletes every stored guest row; rolling back this step
            // loses that data permanently.
            migrationBuilder.DropTable(
                name: "reservation_guests",
                schema: "albetro");

            // Removing GuestIdentityRequired discards each business's identity-check setting, so
            // re-applying Up cannot restore earlier values.
            migrationBuilder.DropColumn(
                name: "GuestIdentityRequired",
                table: "business_settings",
                schema: "albetro");
        }
    }
}
