/*
 * An Entity Framework Core migration for PostgreSQL in the "albetro" schema. Up adds a required
 * GuestIdentityRequired flag to business_settings. It then creates reservation_guests, where each
 * row is one ordered guest of a reservation and belongs to a business, and indexes that table.
 * Down undoes both steps in reverse order, and the new table's foreign keys need businesses and
 * reservations to exist already.
 */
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
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so the false default gives every existing
            // business_settings row a value; without it, adding the column to a populated table
            // would fail.
            migrationBuilder.AddColumn<bool>(
                name: "GuestIdentityRequired",
                schema: "albetro",
                table: "business_settings",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Only FirstName, LastName, Nationality and DocumentType are required among the text
            // fields. Nationality holds at most 2 characters, and IdentityPurgedAt stays null
            // until something writes a time.
            migrationBuilder.CreateTable(
                name: "reservation_guests",
                schema: "albetro",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    ReservationId = table.Column<Guid>(type: "uuid", nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    FirstName = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false),
                    LastName = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false),
                    Nationality = table.Column<string>(type: "character varying(2)", maxLength: 2, nullable: false),
                    DocumentType = table.Column<string>(type: "character varying(24)", maxLength: 24, nullable: false),
                    DocumentNumber = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: true),
                    FatherName = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: true),
                    MotherName = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: true),
                    BirthDate = table.Column<DateOnly>(type: "date", nullable: true),
                    BirthPlace = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: true),
                    Gender = table.Column<string>(type: "character varying(8)", maxLength: 8, nullable: true),
                    IdentityPurgedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // Id has no database default in this migration, so each insert must supply its
                    // own uuid.
                    table.PrimaryKey("PK_reservation_guests", x => x.Id);
                    // The database rejects a negative SortOrder, for example -1, whatever the
                    // application sends.
                    table.CheckConstraint("CK_reservation_guests_order", "\"SortOrder\" >= 0");
                    // Restrict makes deleting a business fail while guest rows still reference it,
                    // instead of cascading.
                    table.ForeignKey(
                        name: "FK_reservation_guests_businesses_BusinessId",
                        column: x => x.BusinessId,
                        principalSchema: "albetro",
                        principalTable: "businesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // A reservation with guest rows cannot be deleted until those rows are removed
                    // first.
                    table.ForeignKey(
                        name: "FK_reservation_guests_reservations_ReservationId",
                        column: x => x.ReservationId,
                        principalSchema: "albetro",
                        principalTable: "reservations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateIndex(
                name: "IX_reservation_guests_BusinessId",
                schema: "albetro",
                table: "reservation_guests",
                column: "BusinessId");

            // This index serves queries that filter or sort guests on IdentityPurgedAt, such as
            // rows where it is still null.
            migrationBuilder.CreateIndex(
                name: "IX_reservation_guests_IdentityPurgedAt",
                schema: "albetro",
                table: "reservation_guests",
                column: "IdentityPurgedAt");

            // Each reservation can hold only one guest per SortOrder, so two guests at 0 on the
            // same reservation are rejected. Because ReservationId leads, this index also serves
            // lookups by reservation alone.
            migrationBuilder.CreateIndex(
                name: "IX_reservation_guests_ReservationId_SortOrder",
                schema: "albetro",
                table: "reservation_guests",
                columns: new[] { "ReservationId", "SortOrder" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its indexes and constraints and discards all stored
            // guest rows.
            migrationBuilder.DropTable(
                name: "reservation_guests",
                schema: "albetro");

            // The column is dropped after the table, mirroring Up in reverse, and each business's
            // stored flag value is lost.
            migrationBuilder.DropColumn(
                name: "GuestIdentityRequired",
                table: "business_settings",
                schema: "albetro");
        }
    }
}
