/*
 * Creates the reservation_deposits table in the albetro schema, adds indexes for its lookup paths,
 * and removes the table again on rollback. Up builds the columns, a positive-amount check and
 * restricting foreign keys to users, businesses, cash movements, cash shifts, reservations and
 * sales checks. It then adds a unique index on CommandId, a composite index on business and time,
 * and one index per foreign-key column. The DbContext and Migration attributes bind the class to
 * AlbetroDbContext and give the id that orders it among the context's migrations.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Albetro.LocalApi.Data.Migrations
{
    /// <summary>
    /// Adds the <c>reservation_deposits</c> ledger: one row per deposit received, refunded or
    /// kept for a reservation, with its amount, method and the cash records it touched. Existing
    /// reservations simply start with no entries, so nothing is backfilled.
    /// </summary>
    [DbContext(typeof(AlbetroDbContext))]
    [Migration("20260919120000_AddReservationDeposits")]
    public partial class AddReservationDeposits : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Money is kept as a whole-number bigint rather than a decimal, so sums are exact
            // integer arithmetic. Method, Note and the three cash-link ids are the only nullable
            // columns, so a deposit can exist without any cash record attached. Type, Method and
            // Note are bounded varchar columns, and longer strings are rejected by the database
            // rather than truncated.
            migrationBuilder.CreateTable(
                name: "reservation_deposits",
                schema: "albetro",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    ReservationId = table.Column<Guid>(type: "uuid", nullable: false),
                    CommandId = table.Column<Guid>(type: "uuid", nullable: false),
                    Type = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    AmountKurus = table.Column<long>(type: "bigint", nullable: false),
                    Method = table.Column<string>(type: "character varying(24)", maxLength: 24, nullable: true),
                    Note = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    OccurredAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    CashShiftId = table.Column<Guid>(type: "uuid", nullable: true),
                    CashMovementId = table.Column<Guid>(type: "uuid", nullable: true),
                    IncomeCheckId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_reservation_deposits", x => x.Id);
                    // The check rejects zero and negative amounts: 500 is accepted, while 0 or
                    // -500 fail the insert. Whether an entry adds or removes money therefore has
                    // to be read from Type, never from the amount's sign.
                    table.CheckConstraint("CK_reservation_deposits_amount", "\"AmountKurus\" > 0");
                    // Every foreign key in this table uses Restrict, so deleting a user, business,
                    // cash record, reservation or sales check fails while any deposit row still
                    // points at it. The ledger rows are never removed or nulled by a cascade.
                    table.ForeignKey(
                        name: "FK_reservation_deposits_app_users_CreatedByUserId",
                        column: x => x.CreatedByUserId,
                        principalSchema: "albetro",
                        principalTable: "app_users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_reservation_deposits_businesses_BusinessId",
                        column: x => x.BusinessId,
                        principalSchema: "albetro",
                        principalTable: "businesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_reservation_deposits_cash_movements_CashMovementId",
                        column: x => x.CashMovementId,
                        principalSchema: "albetro",
                        principalTable: "cash_movements",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_reservation_deposits_cash_shifts_CashShiftId",
                        column: x => x.CashShiftId,
                        principalSchema: "albetro",
                        principalTable: "cash_shifts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_reservation_deposits_reservations_ReservationId",
                        column: x => x.ReservationId,
                        principalSchema: "albetro",
                        principalTable: "reservations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // IncomeCheckId points into sales_checks, and like the other nullable links, a
                    // null value skips the constraint check entirely.
                    table.ForeignKey(
                        name: "FK_reservation_deposits_sales_checks_IncomeCheckId",
                        column: x => x.IncomeCheckId,
                        principalSchema: "albetro",
                        principalTable: "sales_checks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // BusinessId leads the key, so this index serves lookups filtered by business and
            // ranged or sorted by OccurredAt. Because it is the leading column, it also covers
            // lookups by business alone, which is why no single-column BusinessId index is
            // created.
            migrationBuilder.CreateIndex(
                name: "IX_reservation_deposits_BusinessId_OccurredAt",
                schema: "albetro",
                table: "reservation_deposits",
                columns: new[] { "BusinessId", "OccurredAt" });

            // PostgreSQL does not index foreign-key columns on its own, so these per-column
            // indexes let the Restrict checks and lookups by linked record avoid scanning the
            // whole table.
            migrationBuilder.CreateIndex(
                name: "IX_reservation_deposits_CashMovementId",
                schema: "albetro",
                table: "reservation_deposits",
                column: "CashMovementId");

            migrationBuilder.CreateIndex(
                name: "IX_reservation_deposits_CashShiftId",
                schema: "albetro",
                table: "reservation_deposits",
                column: "CashShiftId");

            // Being unique, this index rejects a second row carrying the same CommandId, so
            // repeating one command can write at most one ledger entry.
            migrationBuilder.CreateIndex(
                name: "IX_reservation_deposits_CommandId",
                schema: "albetro",
                table: "reservation_deposits",
                column: "CommandId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_reservation_deposits_CreatedByUserId",
                schema: "albetro",
                table: "reservation_deposits",
                column: "CreatedByUserId");

            migrationBuilder.CreateIndex(
                name: "IX_reservation_deposits_IncomeCheckId",
                schema: "albetro",
                table: "reservation_deposits",
                column: "IncomeCheckId");

            migrationBuilder.CreateIndex(
                name: "IX_reservation_deposits_ReservationId",
                schema: "albetro",
                table: "reservation_deposits",
                column: "ReservationId");
        }

        /// <summary>
        /// Dropping the table also removes its indexes, check constraint and foreign keys, along
        /// with every deposit row. The referenced tables are left as they are.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The table lives in the albetro schema, so the schema argument must match where it
            // was created or the drop targets the wrong table.
            migrationBuilder.DropTable("reservation_deposits", "albetro");
        }
    }
}
