/*
 * Adds inventory storage to the albetro schema. Up puts an inventory on/off flag on
 * business_settings, then creates stock_items and a stock_movements table whose rows point to a
 * business, a stock item and optionally an app user, and then adds lookup indexes. The tables are
 * created in dependency order: stock_movements has a foreign key into stock_items, so stock_items
 * must exist first. Down undoes the same steps in reverse order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace Albetro.LocalApi.Data.Migrations
{
    [DbContext(typeof(AlbetroDbContext))]
    [Migration("20260823103946_AddInventoryModule")]
    public partial class AddInventoryModule : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is NOT NULL, so the default of false fills every existing
            // business_settings row when the column is added; without a default, PostgreSQL
            // rejects adding a NOT NULL column to a table that already has rows.
            migrationBuilder.AddColumn<bool>(
                name: "InventoryEnabled",
                schema: "albetro",
                table: "business_settings",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // numeric(18,3) on Quantity and MinQuantity keeps three decimal places, so 2.125 is
            // stored exactly while 2.1255 is rounded to scale 3. MinQuantity is the only nullable
            // number here, so an item may have no minimum set.
            migrationBuilder.CreateTable(
                name: "stock_items",
                schema: "albetro",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(160)", maxLength: 160, nullable: false),
                    Unit = table.Column<string>(type: "character varying(24)", maxLength: 24, nullable: false),
                    Quantity = table.Column<decimal>(type: "numeric(18,3)", nullable: false),
                    MinQuantity = table.Column<decimal>(type: "numeric(18,3)", nullable: true),
                    CostKurus = table.Column<long>(type: "bigint", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_stock_items", x => x.Id);
                    // Cascade means deleting a business row also deletes its stock_items rows, and
                    // through the stock_items key below, their movements as well.
                    table.ForeignKey(
                        name: "FK_stock_items_businesses_BusinessId",
                        column: x => x.BusinessId,
                        principalSchema: "albetro",
                        principalTable: "businesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each movement stores both QuantityDelta and QuantityAfter as numeric(18,3), matching
            // the precision of stock_items.Quantity. OrderId is a nullable uuid with no foreign
            // key declared in this migration, so the database does not check it against any table.
            migrationBuilder.CreateTable(
                name: "stock_movements",
                schema: "albetro",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    StockItemId = table.Column<Guid>(type: "uuid", nullable: false),
                    CommandId = table.Column<Guid>(type: "uuid", nullable: false),
                    QuantityDelta = table.Column<decimal>(type: "numeric(18,3)", nullable: false),
                    QuantityAfter = table.Column<decimal>(type: "numeric(18,3)", nullable: false),
                    MovementType = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    Reason = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    OrderId = table.Column<Guid>(type: "uuid", nullable: true),
                    ActorUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    ActorLabel = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                    OccurredAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_stock_movements", x => x.Id);
                    // Restrict blocks deleting an app_users row while any movement still
                    // references it. ActorUserId is nullable, so a movement can be recorded with
                    // no user, and ActorLabel is a separate free-text column.
                    table.ForeignKey(
                        name: "FK_stock_movements_app_users_ActorUserId",
                        column: x => x.ActorUserId,
                        principalSchema: "albetro",
                        principalTable: "app_users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_stock_movements_businesses_BusinessId",
                        column: x => x.BusinessId,
                        principalSchema: "albetro",
                        principalTable: "businesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Cascade here removes an item's whole movement history when the item row is
                    // deleted.
                    table.ForeignKey(
                        name: "FK_stock_movements_stock_items_StockItemId",
                        column: x => x.StockItemId,
                        principalSchema: "albetro",
                        principalTable: "stock_items",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Leading with BusinessId serves lookups of one business's items, filtered on the
            // IsDeleted flag.
            migrationBuilder.CreateIndex(
                name: "IX_stock_items_BusinessId_IsDeleted",
                schema: "albetro",
                table: "stock_items",
                columns: new[] { "BusinessId", "IsDeleted" });

            // This index serves the Restrict check above, which must look for movements by
            // ActorUserId whenever an app user is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_stock_movements_ActorUserId",
                schema: "albetro",
                table: "stock_movements",
                column: "ActorUserId");

            // Supports listing a business's movements in time order without scanning other
            // businesses' rows.
            migrationBuilder.CreateIndex(
                name: "IX_stock_movements_BusinessId_OccurredAt",
                schema: "albetro",
                table: "stock_movements",
                columns: new[] { "BusinessId", "OccurredAt" });

            // Because the index is unique, inserting a second movement with a CommandId that is
            // already stored fails at the database. A repeated command therefore cannot add a
            // duplicate row.
            migrationBuilder.CreateIndex(
                name: "IX_stock_movements_CommandId",
                schema: "albetro",
                table: "stock_movements",
                column: "CommandId",
                unique: true);

            // StockItemId is the leading column, so this index also serves foreign-key lookups by
            // item, and no separate single-column index on StockItemId is created.
            migrationBuilder.CreateIndex(
                name: "IX_stock_movements_StockItemId_OccurredAt",
                schema: "albetro",
                table: "stock_movements",
                columns: new[] { "StockItemId", "OccurredAt" });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // stock_movements must be dropped first because its foreign key references
            // stock_items; dropping stock_items first would fail on that dependency.
            migrationBuilder.DropTable(
                name: "stock_movements",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "stock_items",
                schema: "albetro");

            // Dropping the column discards every stored flag value, and they are not restored if
            // Up runs again.
            migrationBuilder.DropColumn(
                name: "InventoryEnabled",
                table: "business_settings",
                schema: "albetro");
        }
    }
}
