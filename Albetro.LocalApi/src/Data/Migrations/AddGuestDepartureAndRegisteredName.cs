using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Albetro.LocalApi.Data.Migrations;

/// <summary>
/// Migrasi tambahan:
///   - reservation_guests.DepartedAt: tanggal keberangkatan riil tamu.
///   - kbs_notifications.RegisteredName: nama di KBS setelah didaftarkan.
/// </summary>
[DbContext(typeof(AlbetroDbContext))]
[Migration("20261030005938_AddGuestDepartureAndRegisteredName")]
public partial class AddGuestDepartureAndRegisteredName : Migration
{
    /// <summary>
    /// Both columns are nullable, so rows that already exist take NULL and nothing has to be
    /// backfilled; a NOT NULL column here would need a default value.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Tanggal keberangkatan riil tamu (checkout aktual), nullable.
        migrationBuilder.AddColumn<DateTimeOffset>(
            name: "DepartedAt",
            schema: "albetro",
            table: "reservation_guests",
            type: "timestamp with time zone",
            nullable: true);

        // Nama resmi tamu di KBS setelah didaftarkan. Maksimal 121 karakter.
        migrationBuilder.AddColumn<string>(
            name: "RegisteredName",
            schema: "albetro",
            table: "kbs_notifications",
            type: "character varying(121)",
            maxLength: 121,
            nullable: true);
    }

    /// <summary>
    /// Down drops both columns, so any departure dates and registered names stored since Up are
    /// lost when the migration is rolled back.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Each drop removes a column that Up added in the same schema and table.
        migrationBuilder.DropColumn(name: "DepartedAt", schema: "albetro", table: "reservation_guests");
        migrationBuilder.DropColumn(name: "RegisteredName", schema: "albetro", table: "kbs_notifications");
    }
}
