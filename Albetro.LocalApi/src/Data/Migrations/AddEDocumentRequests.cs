/*
 * Schema migration for the AlbetroDbContext database that adds e-document support inside the
 * albetro schema. Up adds three status columns to cloud_connections. It then creates the
 * e_document_buyers and e_document_requests tables, with foreign keys to businesses and
 * sales_checks, and builds their indexes. Down runs when the migration is reverted: it drops both
 * tables and then the three columns, so any data held in them is lost.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Albetro.LocalApi.Data.Migrations
{
    [DbContext(typeof(AlbetroDbContext))]
    [Migration("20261002120000_AddEDocumentRequests")]
    public partial class AddEDocumentRequests : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so rows already in cloud_connections get NULL here rather
            // than a made-up time.
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "EDocumentsCheckedAt",
                schema: "albetro",
                table: "cloud_connections",
                type: "timestamp with time zone",
                nullable: true);

            // The text is capped at 300 characters by the column type, so longer values are
            // rejected by PostgreSQL rather than cut short.
            migrationBuilder.AddColumn<string>(
                name: "EDocumentsMessage",
                schema: "albetro",
                table: "cloud_connections",
                type: "character varying(300)",
                maxLength: 300,
                nullable: true);

            // The column is NOT NULL, so the default of false is what fills every existing row
            // when the column is added; without it the ALTER would fail on a non-empty table.
            migrationBuilder.AddColumn<bool>(
                name: "EDocumentsReady",
                schema: "albetro",
                table: "cloud_connections",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Saved buyer records per business; TaxId and Name are required, while the address and
            // contact fields may be left empty.
            migrationBuilder.CreateTable(
                name: "e_document_buyers",
                schema: "albetro",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    TaxId = table.Column<string>(type: "character varying(11)", maxLength: 11, nullable: false),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    FamilyName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    TaxOffice = table.Column<string>(type: "text", nullable: true),
                    AddressLine = table.Column<string>(type: "text", nullable: true),
                    District = table.Column<string>(type: "text", nullable: true),
                    City = table.Column<string>(type: "text", nullable: true),
                    Email = table.Column<string>(type: "text", nullable: true),
                    LastUsedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // The key is the Guid Id alone; the table has no database-side default, so
                    // each insert must supply it.
                    table.PrimaryKey("PK_e_document_buyers", x => x.Id);
                    // Cascade means deleting a business also deletes all of its saved buyers.
                    table.ForeignKey(
                        name: "FK_e_document_buyers_businesses_BusinessId",
                        column: x => x.BusinessId,
                        principalSchema: "albetro",
                        principalTable: "businesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // One row per requested document. The buyer's details are copied into their own
            // columns and do not reference e_document_buyers. Editing or deleting a saved buyer
            // therefore leaves earlier requests unchanged. Attempts and NextAttemptAt are required
            // and have no default, so every insert must provide a count and a next-attempt time.
            migrationBuilder.CreateTable(
                name: "e_document_requests",
                schema: "albetro",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CheckId = table.Column<Guid>(type: "uuid", nullable: false),
                    Status = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    SubmissionId = table.Column<Guid>(type: "uuid", nullable: false),
                    BuyerName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    BuyerTaxId = table.Column<string>(type: "character varying(11)", maxLength: 11, nullable: true),
                    BuyerFamilyName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    BuyerTaxOffice = table.Column<string>(type: "text", nullable: true),
                    BuyerAddressLine = table.Column<string>(type: "text", nullable: true),
                    BuyerDistrict = table.Column<string>(type: "text", nullable: true),
                    BuyerCity = table.Column<string>(type: "text", nullable: true),
                    BuyerEmail = table.Column<string>(type: "text", nullable: true),
                    BuyerIsEInvoiceUser = table.Column<bool>(type: "boolean", nullable: true),
                    BuyerMaskedTaxId = table.Column<string>(type: "character varying(11)", maxLength: 11, nullable: false),
                    CentralDocumentId = table.Column<Guid>(type: "uuid", nullable: true),
                    Kind = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: true),
                    Number = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: true),
                    Message = table.Column<string>(type: "text", nullable: true),
                    RequestedBy = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    Attempts = table.Column<int>(type: "integer", nullable: false),
                    NextAttemptAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    IssuedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    RequestedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // Primary key on the Guid Id. SubmissionId is a separate column with its own
                    // unique index below.
                    table.PrimaryKey("PK_e_document_requests", x => x.Id);
                    // Restrict makes PostgreSQL refuse to delete a business while any request
                    // still points at it. This contrasts with the cascade on buyers above.
                    table.ForeignKey(
                        name: "FK_e_document_requests_businesses_BusinessId",
                        column: x => x.BusinessId,
                        principalSchema: "albetro",
                        principalTable: "businesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Restrict here likewise blocks deleting a sales check that has a request row.
                    table.ForeignKey(
                        name: "FK_e_document_requests_sales_checks_CheckId",
                        column: x => x.CheckId,
                        principalSchema: "albetro",
                        principalTable: "sales_checks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // The unique pair allows the same TaxId under different businesses but only once
            // within one business. A second insert for the same pair fails.
            migrationBuilder.CreateIndex(
                name: "IX_e_document_buyers_BusinessId_TaxId",
                schema: "albetro",
                table: "e_document_buyers",
                columns: new[] { "BusinessId", "TaxId" },
                unique: true);

            // A plain, non-unique index, so a business can have many requests.
            migrationBuilder.CreateIndex(
                name: "IX_e_document_requests_BusinessId",
                schema: "albetro",
                table: "e_document_requests",
                column: "BusinessId");

            // Unique, so each sales check can have at most one request row, and a second insert
            // for the same CheckId fails.
            migrationBuilder.CreateIndex(
                name: "IX_e_document_requests_CheckId",
                schema: "albetro",
                table: "e_document_requests",
                column: "CheckId",
                unique: true);

            // Column order matters: the index serves lookups that fix Status and then filter or
            // sort on NextAttemptAt. It does not help queries on NextAttemptAt alone.
            migrationBuilder.CreateIndex(
                name: "IX_e_document_requests_Status_NextAttemptAt",
                schema: "albetro",
                table: "e_document_requests",
                columns: new[] { "Status", "NextAttemptAt" });

            // Unique, so no two requests can share a SubmissionId.
            migrationBuilder.CreateIndex(
                name: "IX_e_document_requests_SubmissionId",
                schema: "albetro",
                table: "e_document_requests",
                column: "SubmissionId",
                unique: true);
        }

        /// <summary>
        /// Reverts Up. The tables are dropped before the columns, and neither table references the
        /// other, so their relative order is free.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its primary key, foreign key and unique index.
            migrationBuilder.DropTable(
                name: "e_document_buyers",
                schema: "albetro");

            // Its indexes on BusinessId, CheckId, Status with NextAttemptAt, and SubmissionId go
            // with the table.
            migrationBuilder.DropTable(
                name: "e_document_requests",
                schema: "albetro");

            // Removes the column along with any check times stored in it.
            migrationBuilder.DropColumn(
                name: "EDocumentsCheckedAt",
                schema: "albetro",
                table: "cloud_connections");

            // Any stored messages are discarded with the column.
            migrationBuilder.DropColumn(
                name: "EDocumentsMessage",
                schema: "albetro",
                table: "cloud_connections");

            // This is the last of the three columns added at the start of Up, so cloud_connections
            // ends with its earlier shape.
            migrationBuilder.DropColumn(
                name: "EDocumentsReady",
                schema: "albetro",
                table: "cloud_connections");
        }
    }
}
