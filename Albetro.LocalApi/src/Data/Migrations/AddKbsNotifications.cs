/*
 * Creates two tables in the albetro schema and the indexes on them, and Down drops both tables
 * again. kbs_connections holds one row per business, and kbs_notifications holds per-guest rows
 * with a status, an attempt count and a next-attempt time. Up creates both tables before any
 * index, because each index needs its table to exist. The foreign keys point at businesses,
 * reservations and reservation_guests, so those tables must already exist when this migration
 * runs. The attributes bind the migration to AlbetroDbContext and give it the identifier EF Core
 * records in its migrations history.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Albetro.LocalApi.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AlbetroDbContext))]
    [Migration("20261029120000_AddKbsNotifications")]
    public partial class AddKbsNotifications : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Text columns are bounded varchar, so PostgreSQL rejects a longer value with an error
            // rather than truncating it; for example, a 21-character FacilityCode fails. UserName
            // and PasswordSetAt are the only nullable columns here.
            migrationBuilder.CreateTable(
                name: "kbs_connections",
                schema: "albetro",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    System = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    FacilityCode = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    UserName = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    Enabled = table.Column<bool>(type: "boolean", nullable: false),
                    PasswordSetAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_kbs_connections", x => x.Id);
                    // Restrict means a business row cannot be deleted while any connection row
                    // still references it.
                    table.ForeignKey(
                        name: "FK_kbs_connections_businesses_BusinessId",
                        column: x => x.BusinessId,
                        principalSchema: "albetro",
                        principalTable: "businesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // SentAt may stay null, but NextAttemptAt is required, so every notification row must
            // be given a next-attempt time when it is inserted.
            migrationBuilder.CreateTable(
                name: "kbs_notifications",
                schema: "albetro",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    ReservationId = table.Column<Guid>(type: "uuid", nullable: false),
                    ReservationGuestId = table.Column<Guid>(type: "uuid", nullable: false),
                    Kind = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    Status = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    Attempts = table.Column<int>(type: "integer", nullable: false),
                    LastError = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    RemoteReference = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    SentAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    NextAttemptAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_kbs_notifications", x => x.Id);
                    // The database checks this on every insert and update: Attempts = 0 passes,
                    // and Attempts = -1 fails the whole statement.
                    table.CheckConstraint("CK_kbs_notifications_attempts", "\"Attempts\" >= 0");
                    table.ForeignKey(
                        name: "FK_kbs_notifications_businesses_BusinessId",
                        column: x => x.BusinessId,
                        principalSchema: "albetro",
                        principalTable: "businesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Unlike the other two keys on this table, this one cascades, so deleting a
                    // reservation_guests row also deletes all of its notification rows.
                    table.ForeignKey(
                        name: "FK_kbs_notifications_reservation_guests_ReservationGuestId",
                        column: x => x.ReservationGuestId,
                        principalSchema: "albetro",
                        principalTable: "reservation_guests",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Restrict means deleting a reservation fails while notification rows still
                    // reference it, unless those rows are removed first, for example by the guest
                    // cascade above.
                    table.ForeignKey(
                        name: "FK_kbs_notifications_reservations_ReservationId",
                        column: x => x.ReservationId,
                        principalSchema: "albetro",
                        principalTable: "reservations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // With unique set, a business can have at most one connection row, and inserting a
            // second row with the same BusinessId fails with a unique violation.
            migrationBuilder.CreateIndex(
                name: "IX_kbs_connections_BusinessId",
                schema: "albetro",
                table: "kbs_connections",
                column: "BusinessId",
                unique: true);

            // Indexes the BusinessId foreign key, which PostgreSQL does not index on its own, so
            // checks and lookups by business avoid a full scan.
            migrationBuilder.CreateIndex(
                name: "IX_kbs_notifications_BusinessId",
                schema: "albetro",
                table: "kbs_notifications",
                column: "BusinessId");

            // Putting the guest column first lets one guest's notifications be read in CreatedAt
            // order straight from the index.
            migrationBuilder.CreateIndex(
                name: "IX_kbs_notifications_ReservationGuestId_CreatedAt",
                schema: "albetro",
                table: "kbs_notifications",
                columns: new[] { "ReservationGuestId", "CreatedAt" });

            migrationBuilder.CreateIndex(
                name: "IX_kbs_notifications_ReservationId",
                schema: "albetro",
                table: "kbs_notifications",
                column: "ReservationId");

            // Status leads, so an equality match on one status can then scan a range of
            // NextAttemptAt within it, such as rows of that status due before a given time.
            migrationBuilder.CreateIndex(
                name: "IX_kbs_notifications_Status_NextAttemptAt",
                schema: "albetro",
                table: "kbs_notifications",
                columns: new[] { "Status", "NextAttemptAt" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back deletes both tables and every row in them from the albetro schema, so
            // any stored connections and notifications are lost.
            migrationBuilder.DropTable(
                name: "kbs_connections",
                schema: "albetro");

            // Neither table references the other, so these two drops can run in either order.
            migrationBuilder.DropTable(
                name: "kbs_notifications",
                schema: "albetro");
        }
    }
}
