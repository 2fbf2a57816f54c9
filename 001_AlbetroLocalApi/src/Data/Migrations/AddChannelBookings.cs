using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Albetro.LocalApi.Data.Migrations
{
    public partial class AddChannelBookings : Migration
    {
        /// <summary>
        /// Undoes this migration. Rows in the dropped tables and values in the dropped columns are
        /// lost, and applying the migration again does not bring them back.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable("channel_booking_issues", "albetro");
            migrationBuilder.DropTable("channel_room_type_maps", "albetro");

            // The index is removed before the reservation columns below are dropped.
            migrationBuilder.DropIndex("IX_reservations_Channel", "reservations", "albetro");

            migrationBuilder.DropColumn("ChannelBookingId", "reservations", "albetro");
            migrationBuilder.DropColumn("ChannelName", "reservations", "albetro");
            migrationBuilder.DropColumn("ChannelPrepaid", "reservations", "albetro");
            migrationBuilder.DropColumn("ChannelRevision", "reservations", "albetro");
            migrationBuilder.DropColumn("GuestEmail", "reservations", "albetro");
        }
    }
}
