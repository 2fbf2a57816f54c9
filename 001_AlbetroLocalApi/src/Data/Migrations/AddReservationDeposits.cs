using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Albetro.LocalApi.Data.Migrations
{
    /// <summary>
    /// Adds the <c>reservation_deposits</c> side table backing the
    /// per-reservation deposit plan + ledger (startdl-13-31-31, 2026-03-30).
    /// One row per property_reservation_id; carries the precomputed
    /// <c>deadline_phases</c> (the canonical schedule) and the running
    /// <c>deadline_cents_paid</c> (the paid measure). Existing
    /// reservations seed their initial row lazily on first GET — no
    /// backfill needed here.
    /// </summary>
    public partial class AddReservationDeposits : Migration
    {
        /// <summary>
        /// Rolling back drops the whole table, so every stored deposit schedule and paid amount is
        /// lost; reapplying the migration starts empty and rows are seeded again only when first
        /// requested.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The table lives in the albetro schema, so the schema argument must match where it
            // was created or the drop targets the wrong table.
            migrationBuilder.DropTable("reservation_deposits", "albetro");
        }
    }
}
