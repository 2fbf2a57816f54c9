using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Albetro.LocalApi.Data;

#nullable disable

namespace Albetro.LocalApi.Data.Migrations
{
    [DbContext(typeof(AlbetroDbContext))]
    [Migration("20260912120000_AddNightCharges")]
    public partial class AddNightCharges : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<Guid>(
                name: "RoomTypeId",
                schema: "albetro",
                table: "rooms",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "NightChargesActive",
                schema: "albetro",
                table: "reservations",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<long>(
                name: "SpecialNightlyPriceKurus",
                schema: "albetro",
                table: "reservations",
                type: "bigint",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "AccommodationTaxBasisPoints",
                schema: "albetro",
                table: "business_settings",
                type: "integer",
                nullable: false,
                defaultValue: 200);

            migrationBuilder.AddColumn<int>(
                name: "AccommodationVatBasisPoints",
                schema: "albetro",
                table: "business_settings",
                type: "integer",
                nullable: false,
                defaultValue: 1000);

            migrationBuilder.AddColumn<int>(
                name: "CheckOutHour",
                schema: "albetro",
                table: "business_settings",
                type: "integer",
                nullable: false,
                defaultValue: 12);

            migrationBuilder.AddColumn<bool>(
                name: "NightChargesEnabled",
                schema: "albetro",
                table: "business_settings",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.CreateTable(
                name: "rate_periods",
                schema: "albetro",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false),
                    StartDate = table.Column<DateOnly>(type: "date", nullable: false),
                    EndDate = table.Column<DateOnly>(type: "date", nullable: false),
                    Version = table.Column<int>(type: "integer", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_rate_periods", x => x.Id);
                    table.CheckConstraint("CK_rate_periods_dates", "\"EndDate\" >= \"StartDate\"");
                    table.ForeignKey(
                        name: "FK_rate_periods_businesses_BusinessId",
                        column: x => x.BusinessId,
                        principalSchema: "albetro",
                        principalTable: "businesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "reservation_nights",
                schema: "albetro",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    ReservationId = table.Column<Guid>(type: "uuid", nullable: false),
                    NightDate = table.Column<DateOnly>(type: "date", nullable: false),
                    PriceKurus = table.Column<long>(type: "bigint", nullable: true),
                    PriceSource = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    OrderItemId = table.Column<Guid>(type: "uuid", nullable: true),
                    PostedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_reservation_nights", x => x.Id);
                    table.CheckConstraint("CK_reservation_nights_price", "\"PriceKurus\" IS NULL OR \"PriceKurus\" >= 0");
                    table.ForeignKey(
                        name: "FK_reservation_nights_businesses_BusinessId",
                        column: x => x.BusinessId,
                        principalSchema: "albetro",
                        principalTable: "businesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_reservation_nights_reservations_ReservationId",
                        column: x => x.ReservationId,
                        principalSchema: "albetro",
                        principalTable: "reservations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "room_types",
                schema: "albetro",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false),
                    NightlyPriceKurus = table.Column<long>(type: "bigint", nullable: true),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    Version = table.Column<int>(type: "integer", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_room_types", x => x.Id);
                    table.CheckConstraint("CK_room_types_price", "\"NightlyPriceKurus\" IS NULL OR \"NightlyPriceKurus\" >= 0");
                    table.ForeignKey(
                        name: "FK_room_types_businesses_BusinessId",
                        column: x => x.BusinessId,
                        principalSchema: "albetro",
                        principalTable: "businesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "rate_period_prices",
                schema: "albetro",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    PeriodId = table.Column<Guid>(type: "uuid", nullable: false),
                    RoomTypeId = table.Column<Guid>(type: "uuid", nullable: false),
                    NightlyPriceKurus = table.Column<long>(type: "bigint", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_rate_period_prices", x => x.Id);
                    table.CheckConstraint("CK_rate_period_prices_price", "\"NightlyPriceKurus\" >= 0");
                    table.ForeignKey(
                        name: "FK_rate_period_prices_rate_periods_PeriodId",
                        column: x => x.PeriodId,
                        principalSchema: "albetro",
                        principalTable: "rate_periods",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_rate_period_prices_room_types_RoomTypeId",
                        column: x => x.RoomTypeId,
                        principalSchema: "albetro",
                        principalTable: "room_types",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateIndex(
                name: "IX_rooms_RoomTypeId",
                schema: "albetro",
                table: "rooms",
                column: "RoomTypeId");

            migrationBuilder.CreateIndex(
                name: "IX_rate_period_prices_PeriodId_RoomTypeId",
                schema: "albetro",
                table: "rate_period_prices",
                columns: new[] { "PeriodId", "RoomTypeId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_rate_period_prices_RoomTypeId",
                schema: "albetro",
                table: "rate_period_prices",
                column: "RoomTypeId");

            migrationBuilder.CreateIndex(
                name: "IX_rate_periods_BusinessId_StartDate",
                schema: "albetro",
                table: "rate_periods",
                columns: new[] { "BusinessId", "StartDate" });

            migrationBuilder.CreateIndex(
                name: "IX_reservation_nights_BusinessId",
                schema: "albetro",
                table: "reservation_nights",
                column: "BusinessId");

            migrationBuilder.CreateIndex(
                name: "IX_reservation_nights_OrderItemId",
                schema: "albetro",
                table: "reservation_nights",
                column: "OrderItemId");

            migrationBuilder.CreateIndex(
                name: "IX_reservation_nights_ReservationId_NightDate",
                schema: "albetro",
                table: "reservation_nights",
                columns: new[] { "ReservationId", "NightDate" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_room_types_BusinessId_Name",
                schema: "albetro",
                table: "room_types",
                columns: new[] { "BusinessId", "Name" },
                unique: true);

            migrationBuilder.AddForeignKey(
                name: "FK_rooms_room_types_RoomTypeId",
                schema: "albetro",
                table: "rooms",
                column: "RoomTypeId",
                principalSchema: "albetro",
                principalTable: "room_types",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_rooms_room_types_RoomTypeId",
                schema: "albetro",
                table: "rooms");

            migrationBuilder.DropTable(
                name: "rate_period_prices",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "reservation_nights",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "rate_periods",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "room_types",
                schema: "albetro");

            migrationBuilder.DropIndex(
                name: "IX_rooms_RoomTypeId",
                schema: "albetro",
                table: "rooms");

            migrationBuilder.DropColumn(
                name: "RoomTypeId",
                schema: "albetro",
                table: "rooms");

            migrationBuilder.DropColumn(
                name: "NightChargesActive",
                schema: "albetro",
                table: "reservations");

            migrationBuilder.DropColumn(
                name: "SpecialNightlyPriceKurus",
                schema: "albetro",
                table: "reservations");

            migrationBuilder.DropColumn(
                name: "AccommodationTaxBasisPoints",
                schema: "albetro",
                table: "business_settings");

            migrationBuilder.DropColumn(
                name: "AccommodationVatBasisPoints",
                schema: "albetro",
                table: "business_settings");

            migrationBuilder.DropColumn(
                name: "CheckOutHour",
                schema: "albetro",
                table: "business_settings");

            migrationBuilder.DropColumn(
                name: "NightChargesEnabled",
                schema: "albetro",
                table: "business_settings");
        }
    }
}
