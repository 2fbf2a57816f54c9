/*
 * Adds room accommodation to the albetro schema: nullable room and reservation links on
 * sales_checks, an on/off flag on business_settings, and three new tables, room_blocks, rooms and
 * reservations. Up creates the tables in dependency order, since each new table references the one
 * before it, then adds the indexes, and adds the sales_checks foreign keys last so that their
 * target tables already exist. Down works in reverse: it first drops the sales_checks foreign keys
 * so that rooms and reservations can be dropped, then the tables, then the indexes and columns.
 * Every foreign key here uses Restrict, so deleting a referenced business, block, room or
 * reservation fails rather than cascading.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Albetro.LocalApi.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AlbetroDbContext))]
    [Migration("20260905120000_AddAccommodation")]
    public partial class AddAccommodation : global::Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so every existing sales check gets null and stays valid; a
            // check with no reservation simply keeps null.
            migrationBuilder.AddColumn<Guid>(
                name: "ReservationId",
                schema: "albetro",
                table: "sales_checks",
                type: "uuid",
                nullable: true);

            // Also nullable; checks with a null RoomId fall outside the filtered unique index
            // created below, so they are not limited.
            migrationBuilder.AddColumn<Guid>(
                name: "RoomId",
                schema: "albetro",
                table: "sales_checks",
                type: "uuid",
                nullable: true);

            // The column is NOT NULL, so the default of false is needed to fill existing rows.
            // Without it PostgreSQL would reject the column on a non-empty table. Every existing
            // business therefore starts with accommodation switched off.
            migrationBuilder.AddColumn<bool>(
                name: "AccommodationEnabled",
                schema: "albetro",
                table: "business_settings",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Room blocks are created first because rooms reference them through BlockId.
            migrationBuilder.CreateTable(
                name: "room_blocks",
                schema: "albetro",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    Version = table.Column<int>(type: "integer", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // Only BusinessId is a foreign key; block names are unique per business
                    // through IX_room_blocks_BusinessId_Name below, not through a constraint here.
                    table.PrimaryKey("PK_room_blocks", x => x.Id);
                    // Restrict means a business that still owns room blocks cannot be deleted
                    // until the blocks are removed.
                    table.ForeignKey(
                        name: "FK_room_blocks_businesses_BusinessId",
                        column: x => x.BusinessId,
                        principalSchema: "albetro",
                        principalTable: "businesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Each room belongs to both a business and a block, and both are required, so a room
            // can't exist outside a block.
            migrationBuilder.CreateTable(
                name: "rooms",
                schema: "albetro",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    BlockId = table.Column<Guid>(type: "uuid", nullable: false),
                    Number = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    Name = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    RoomType = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: true),
                    Capacity = table.Column<int>(type: "integer", nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    Version = table.Column<int>(type: "integer", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_rooms", x => x.Id);
                    // The identifier is double-quoted because PostgreSQL folds unquoted names to
                    // lower case and would not match the mixed-case column. A capacity of 0 or
                    // below is rejected, so a room holds at least one guest.
                    table.CheckConstraint("CK_rooms_capacity", "\"Capacity\" > 0");
                    table.ForeignKey(
                        name: "FK_rooms_businesses_BusinessId",
                        column: x => x.BusinessId,
                        principalSchema: "albetro",
                        principalTable: "businesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // A block that still has rooms cannot be deleted, because the delete is
                    // restricted.
                    table.ForeignKey(
                        name: "FK_rooms_room_blocks_BlockId",
                        column: x => x.BlockId,
                        principalSchema: "albetro",
                        principalTable: "room_blocks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Reservations come last because they reference rooms. ArrivalDate and DepartureDate
            // are plain dates with no time zone, while the audit and check-in times are timestamps
            // with time zone.
            migrationBuilder.CreateTable(
                name: "reservations",
                schema: "albetro",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    RoomId = table.Column<Guid>(type: "uuid", nullable: false),
                    CommandId = table.Column<Guid>(type: "uuid", nullable: false),
                    GuestName = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    GuestPhone = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    Adults = table.Column<int>(type: "integer", nullable: false),
                    Children = table.Column<int>(type: "integer", nullable: false),
                    ArrivalDate = table.Column<DateOnly>(type: "date", nullable: false),
                    DepartureDate = table.Column<DateOnly>(type: "date", nullable: false),
                    Status = table.Column<string>(type: "character varying(24)", maxLength: 24, nullable: false),
                    Note = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    RoomAccountCheckId = table.Column<Guid>(type: "uuid", nullable: true),
                    CheckedInAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    CheckedOutAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    Version = table.Column<int>(type: "integer", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_reservations", x => x.Id);
                    // Every reservation needs at least one adult, while the number of children may
                    // be zero.
                    table.CheckConstraint("CK_reservations_adults", "\"Adults\" > 0");
                    table.CheckConstraint("CK_reservations_children", "\"Children\" >= 0");
                    // The comparison is strict, so a stay arriving on day 10 and leaving on day 10
                    // is rejected, and leaving on day 11 is the shortest allowed stay.
                    table.CheckConstraint("CK_reservations_dates", "\"DepartureDate\" > \"ArrivalDate\"");
                    table.ForeignKey(
                        name: "FK_reservations_businesses_BusinessId",
                        column: x => x.BusinessId,
                        principalSchema: "albetro",
                        principalTable: "businesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // A room with any reservations, whatever their status, cannot be deleted.
                    table.ForeignKey(
                        name: "FK_reservations_rooms_RoomId",
                        column: x => x.RoomId,
                        principalSchema: "albetro",
                        principalTable: "rooms",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // The filtered unique index allows at most one check per business and room among rows
            // whose Status is Open, PaymentPending, PartiallyPaid or Paid. For example, with one
            // Open check on room R, a second Open check for R fails. Once the first check moves to
            // a status outside that list, a new one can be created. Rows with a null RoomId are
            // skipped by the filter.
            migrationBuilder.CreateIndex(
                name: "IX_sales_checks_BusinessId_RoomId_Active",
                schema: "albetro",
                table: "sales_checks",
                columns: new[] { "BusinessId", "RoomId" },
                unique: true,
                filter: "\"RoomId\" IS NOT NULL AND \"Status\" IN ('Open', 'PaymentPending', 'PartiallyPaid', 'Paid')");

            // This plain index serves lookups and the foreign key on ReservationId, and it allows
            // many checks per reservation.
            migrationBuilder.CreateIndex(
                name: "IX_sales_checks_ReservationId",
                schema: "albetro",
                table: "sales_checks",
                column: "ReservationId");

            // This non-unique index complements the filtered one above. It covers every check on a
            // room whatever its status.
            migrationBuilder.CreateIndex(
                name: "IX_sales_checks_RoomId",
                schema: "albetro",
                table: "sales_checks",
                column: "RoomId");

            // The index supports queries that list one business's reservations by arrival date.
            migrationBuilder.CreateIndex(
                name: "IX_reservations_BusinessId_ArrivalDate",
                schema: "albetro",
                table: "reservations",
                columns: new[] { "BusinessId", "ArrivalDate" });

            // The unique index rejects a second reservation with the same CommandId, so repeating
            // a command cannot store two reservations.
            migrationBuilder.CreateIndex(
                name: "IX_reservations_CommandId",
                schema: "albetro",
                table: "reservations",
                column: "CommandId",
                unique: true);

            // The partial unique index allows at most one reservation per room with Status equal
            // to 'CheckedIn'. Any number of reservations in other statuses can share the room.
            migrationBuilder.CreateIndex(
                name: "IX_reservations_RoomId_CheckedIn",
                schema: "albetro",
                table: "reservations",
                column: "RoomId",
                unique: true,
                filter: "\"Status\" = 'CheckedIn'");

            // The index supports lookups of a room's reservations by status; it is not unique.
            migrationBuilder.CreateIndex(
                name: "IX_reservations_RoomId_Status",
                schema: "albetro",
                table: "reservations",
                columns: new[] { "RoomId", "Status" });

            // Block names must differ within a business, but two businesses may use the same name.
            migrationBuilder.CreateIndex(
                name: "IX_room_blocks_BusinessId_Name",
                schema: "albetro",
                table: "room_blocks",
                columns: new[] { "BusinessId", "Name" },
                unique: true);

            // The index is not unique, so two rooms in one block may share a sort order.
            migrationBuilder.CreateIndex(
                name: "IX_rooms_BlockId_SortOrder",
                schema: "albetro",
                table: "rooms",
                columns: new[] { "BlockId", "SortOrder" });

            // Room numbers are unique across the whole business, not just within a block, so two
            // blocks cannot both have a room numbered 101.
            migrationBuilder.CreateIndex(
                name: "IX_rooms_BusinessId_Number",
                schema: "albetro",
                table: "rooms",
                columns: new[] { "BusinessId", "Number" },
                unique: true);

            // The foreign key is added only now because the reservations table must exist before
            // sales_checks can reference it.
            migrationBuilder.AddForeignKey(
                name: "FK_sales_checks_reservations_ReservationId",
                schema: "albetro",
                table: "sales_checks",
                column: "ReservationId",
                principalSchema: "albetro",
                principalTable: "reservations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // A room that any sales check points to cannot be deleted.
            migrationBuilder.AddForeignKey(
                name: "FK_sales_checks_rooms_RoomId",
                schema: "albetro",
                table: "sales_checks",
                column: "RoomId",
                principalSchema: "albetro",
                principalTable: "rooms",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // The two sales_checks foreign keys are dropped first because they reference
            // reservations and rooms, which are dropped next.
            migrationBuilder.DropForeignKey(
                name: "FK_sales_checks_reservations_ReservationId",
                schema: "albetro",
                table: "sales_checks");

            migrationBuilder.DropForeignKey(
                name: "FK_sales_checks_rooms_RoomId",
                schema: "albetro",
                table: "sales_checks");

            // Reservations are dropped before rooms and rooms before room_blocks, because each of
            // these tables references the next.
            migrationBuilder.DropTable(
                name: "reservations",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "rooms",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "room_blocks",
                schema: "albetro");

            // These indexes are on sales_checks, which stays in place, so they are removed
            // explicitly rather than going with a dropped table.
            migrationBuilder.DropIndex(
                name: "IX_sales_checks_BusinessId_RoomId_Active",
                schema: "albetro",
                table: "sales_checks");

            migrationBuilder.DropIndex(
                name: "IX_sales_checks_ReservationId",
                schema: "albetro",
                table: "sales_checks");

            migrationBuilder.DropIndex(
                name: "IX_sales_checks_RoomId",
                schema: "albetro",
                table: "sales_checks");

            // The column is dropped after its index and foreign key have already been removed
            // above.
            migrationBuilder.DropColumn(
                name: "ReservationId",
                schema: "albetro",
                table: "sales_checks");

            migrationBuilder.DropColumn(
                name: "RoomId",
                schema: "albetro",
                table: "sales_checks");

            // The settings flag is removed last, and any values stored in it are lost.
            migrationBuilder.DropColumn(
                name: "AccommodationEnabled",
                schema: "albetro",
                table: "business_settings");
        }
    }
}
