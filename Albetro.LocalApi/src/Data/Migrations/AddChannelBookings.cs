/*
 * An Entity Framework Core migration that extends the albetro reservations table with channel
 * booking fields and adds two channel tables, each with foreign keys and indexes. Up first adds
 * the reservation columns, then creates channel_booking_issues and channel_room_type_maps, and
 * last builds indexes, including indexes on the columns just added. Down removes the same objects,
 * tables first and reservation columns last, and their data is lost. The column types (uuid,
 * character varying, timestamp with time zone) and the quoted filter identifier are PostgreSQL
 * syntax.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Albetro.LocalApi.Data.Migrations
{
    public partial class AddChannelBookings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so reservations that already exist, and any later ones without a channel
            // booking, remain valid with no value here; the unique index created further down
            // skips those rows.
            migrationBuilder.AddColumn<string>(
                name: "ChannelBookingId",
                schema: "albetro",
                table: "reservations",
                type: "character varying(100)",
                maxLength: 100,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ChannelName",
                schema: "albetro",
                table: "reservations",
                type: "character varying(64)",
                maxLength: 64,
                nullable: true);

            // Non-nullable, so a default is needed when the column is added to a table that may
            // already hold rows; every existing reservation gets false.
            migrationBuilder.AddColumn<bool>(
                name: "ChannelPrepaid",
                schema: "albetro",
                table: "reservations",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Nullable, like the other channel fields, so rows that predate this migration need no
            // revision number.
            migrationBuilder.AddColumn<int>(
                name: "ChannelRevision",
                schema: "albetro",
                table: "reservations",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "GuestEmail",
                schema: "albetro",
                table: "reservations",
                type: "character varying(200)",
                maxLength: 200,
                nullable: true);

            // Each row stores a channel booking message for one business, with its full body in
            // the unbounded PayloadJson text column. The room type, reservation link and
            // resolution fields are nullable, so a row can be stored before any of them is known.
            // The timestamp columns have no database default, so inserts must supply CreatedAt and
            // UpdatedAt.
            migrationBuilder.CreateTable(
                name: "channel_booking_issues",
                schema: "albetro",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    ChannelName = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    BookingId = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    Revision = table.Column<int>(type: "integer", nullable: false),
                    Kind = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    GuestName = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    ArrivalDate = table.Column<DateOnly>(type: "date", nullable: true),
                    DepartureDate = table.Column<DateOnly>(type: "date", nullable: true),
                    ChannelRoomTypeCode = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    RoomTypeId = table.Column<Guid>(type: "uuid", nullable: true),
                    PayloadJson = table.Column<string>(type: "text", nullable: false),
                    Reason = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    Status = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    ReservationId = table.Column<Guid>(type: "uuid", nullable: true),
                    ResolvedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    ResolvedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_channel_booking_issues", x => x.Id);
                    // All three foreign keys use Restrict: deleting a referenced user, business or
                    // reservation fails while an issue row still points at it, instead of
                    // cascading or setting the column to null.
                    table.ForeignKey(
                        name: "FK_channel_booking_issues_app_users_ResolvedByUserId",
                        column: x => x.ResolvedByUserId,
                        principalSchema: "albetro",
                        principalTable: "app_users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_channel_booking_issues_businesses_BusinessId",
                        column: x => x.BusinessId,
                        principalSchema: "albetro",
                        principalTable: "businesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_channel_booking_issues_reservations_ReservationId",
                        column: x => x.ReservationId,
                        principalSchema: "albetro",
                        principalTable: "reservations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Links a business's channel room type code to one of its internal room types; both
            // the code and the room type are required.
            migrationBuilder.CreateTable(
                name: "channel_room_type_maps",
                schema: "albetro",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    ChannelRoomTypeCode = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    RoomTypeId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // Restrict on both keys means a business or room type cannot be deleted while
                    // a mapping still refers to it.
                    table.PrimaryKey("PK_channel_room_type_maps", x => x.Id);
                    table.ForeignKey(
                        name: "FK_channel_room_type_maps_businesses_BusinessId",
                        column: x => x.BusinessId,
                        principalSchema: "albetro",
                        principalTable: "businesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_channel_room_type_maps_room_types_RoomTypeId",
                        column: x => x.RoomTypeId,
                        principalSchema: "albetro",
                        principalTable: "room_types",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // The filter limits uniqueness to rows with a channel booking id. For example, two
            // reservations in one business with channel "X" and booking id "123" conflict and the
            // second insert fails, while any number of reservations with a null id can coexist.
            // The identifier is quoted because PostgreSQL folds unquoted names to lower case.
            migrationBuilder.CreateIndex(
                name: "IX_reservations_Channel",
                schema: "albetro",
                table: "reservations",
                columns: new[] { "BusinessId", "ChannelName", "ChannelBookingId" },
                unique: true,
                filter: "\"ChannelBookingId\" IS NOT NULL");

            // Also serves lookups by BusinessId alone, because BusinessId is its leading column,
            // so no separate index on that foreign key is created.
            migrationBuilder.CreateIndex(
                name: "IX_channel_booking_issues_BusinessId_Status",
                schema: "albetro",
                table: "channel_booking_issues",
                columns: new[] { "BusinessId", "Status" });

            // Allows at most one issue row per business, channel, booking, revision and kind. For
            // example, revision 3 of booking "A1" can have one row for each Kind value, and
            // storing the same combination again raises a unique violation.
            migrationBuilder.CreateIndex(
                name: "IX_channel_booking_issues_Message",
                schema: "albetro",
                table: "channel_booking_issues",
                columns: new[] { "BusinessId", "ChannelName", "BookingId", "Revision", "Kind" },
                unique: true);

            // Single-column indexes on the nullable foreign keys keep reference checks cheap, for
            // example when a reservation or user is deleted and Restrict must look for rows that
            // point at it.
            migrationBuilder.CreateIndex(
                name: "IX_channel_booking_issues_ReservationId",
                schema: "albetro",
                table: "channel_booking_issues",
                column: "ReservationId");

            migrationBuilder.CreateIndex(
                name: "IX_channel_booking_issues_ResolvedByUserId",
                schema: "albetro",
                table: "channel_booking_issues",
                column: "ResolvedByUserId");

            // This index and the next make the mapping one-to-one within a business. One code
            // cannot map to two room types, and one room type cannot take two codes; a second row
            // with either value repeated for the same business is rejected.
            migrationBuilder.CreateIndex(
                name: "IX_channel_room_type_maps_BusinessId_ChannelRoomTypeCode",
                schema: "albetro",
                table: "channel_room_type_maps",
                columns: new[] { "BusinessId", "ChannelRoomTypeCode" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_channel_room_type_maps_BusinessId_RoomTypeId",
                schema: "albetro",
                table: "channel_room_type_maps",
                columns: new[] { "BusinessId", "RoomTypeId" },
                unique: true);

            // Needed for foreign key checks on RoomTypeId alone, since both composite indexes
            // above start with BusinessId.
            migrationBuilder.CreateIndex(
                name: "IX_channel_room_type_maps_RoomTypeId",
                schema: "albetro",
                table: "channel_room_type_maps",
                column: "RoomTypeId");
        }

        /// <summary>
        /// Removes the objects in reverse dependency order: the new tables first, then the filtered
        /// index, then the reservation columns it covers.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table also drops its indexes and foreign keys, so those need no separate
            // calls.
            migrationBuilder.DropTable("channel_booking_issues", "albetro");
            migrationBuilder.DropTable("channel_room_type_maps", "albetro");

            // Dropped explicitly before the ChannelName and ChannelBookingId columns it indexes
            // are removed.
            migrationBuilder.DropIndex("IX_reservations_Channel", "reservations", "albetro");

            // Any values stored in these columns are discarded; running Up again restores the
            // columns empty, with ChannelPrepaid reset to false.
            migrationBuilder.DropColumn("ChannelBookingId", "reservations", "albetro");
            migrationBuilder.DropColumn("ChannelName", "reservations", "albetro");
            migrationBuilder.DropColumn("ChannelPrepaid", "reservations", "albetro");
            migrationBuilder.DropColumn("ChannelRevision", "reservations", "albetro");
            migrationBuilder.DropColumn("GuestEmail", "reservations", "albetro");
        }
    }
}
