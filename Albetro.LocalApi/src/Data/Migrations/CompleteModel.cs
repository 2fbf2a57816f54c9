/*
 * EF Core applies this migration when it is pending. Up adds columns to tables that may already
 * hold data, then creates four tables, and last their indexes. Every added column is either
 * nullable or has a default, so existing rows get null or that default and each ALTER succeeds on
 * a populated table. The new tables reference businesses, sales_orders, order_items, products,
 * stock_items and preparation_groups, which must already exist, and preparation_tickets is created
 * before preparation_ticket_items because the latter points at it. Down reverses the work,
 * dropping each child table before its parent and then removing the added columns along with their
 * data.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Albetro.LocalApi.Data.Migrations;

/// <summary>
/// Brings the schema the earlier migrations leave behind up to the current model: the kitchen
/// preparation tickets, recipe lines and support request owners, and the columns that later code
/// added to the earlier tables.
/// </summary>
[DbContext(typeof(AlbetroDbContext))]
[Migration("20261214120000_CompleteModel")]
public partial class CompleteModel : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable with no default, so every order that exists when this runs gets null.
        migrationBuilder.AddColumn<DateTimeOffset>(
            name: "ServedAt",
            schema: "albetro",
            table: "sales_orders",
            type: "timestamp with time zone",
            nullable: true);

        // All four sales_checks columns added here are nullable, so existing checks get null in
        // each of them.
        migrationBuilder.AddColumn<DateTimeOffset>(
            name: "BillRequestedAt",
            schema: "albetro",
            table: "sales_checks",
            type: "timestamp with time zone",
            nullable: true);

        // Limited to 120 characters by the column type.
        migrationBuilder.AddColumn<string>(
            name: "BillRequestedBy",
            schema: "albetro",
            table: "sales_checks",
            type: "character varying(120)",
            maxLength: 120,
            nullable: true);

        migrationBuilder.AddColumn<DateTimeOffset>(
            name: "FirstClosedAt",
            schema: "albetro",
            table: "sales_checks",
            type: "timestamp with time zone",
            nullable: true);

        // A nullable integer with no check constraint, so the database accepts any integer value
        // here.
        migrationBuilder.AddColumn<int>(
            name: "GuestCount",
            schema: "albetro",
            table: "sales_checks",
            type: "integer",
            nullable: true);

        // Non-null, so the default false is written into every existing product row.
        migrationBuilder.AddColumn<bool>(
            name: "BlockWhenOutOfStock",
            schema: "albetro",
            table: "products",
            type: "boolean",
            nullable: false,
            defaultValue: false);

        // At most 300 characters; longer values are rejected by the column type.
        migrationBuilder.AddColumn<string>(
            name: "Description",
            schema: "albetro",
            table: "products",
            type: "character varying(300)",
            maxLength: 300,
            nullable: true);

        // Non-null with default false, which is filled into existing products.
        migrationBuilder.AddColumn<bool>(
            name: "SkipsPreparation",
            schema: "albetro",
            table: "products",
            type: "boolean",
            nullable: false,
            defaultValue: false);

        // Nullable, so existing products get null.
        migrationBuilder.AddColumn<DateTimeOffset>(
            name: "SoldOutUntil",
            schema: "albetro",
            table: "products",
            type: "timestamp with time zone",
            nullable: true);

        // Every existing product gets 0, so they all share the same value at first.
        migrationBuilder.AddColumn<int>(
            name: "SortOrder",
            schema: "albetro",
            table: "products",
            type: "integer",
            nullable: false,
            defaultValue: 0);

        // Existing products get Version 0. Unlike preparation_tickets, no check constraint keeps
        // this column above zero.
        migrationBuilder.AddColumn<int>(
            name: "Version",
            schema: "albetro",
            table: "products",
            type: "integer",
            nullable: false,
            defaultValue: 0);

        // As with products, existing categories get 0 and no check constraint is added.
        migrationBuilder.AddColumn<int>(
            name: "Version",
            schema: "albetro",
            table: "product_categories",
            type: "integer",
            nullable: false,
            defaultValue: 0);

        // A bigint with default 0L, which existing payments receive.
        migrationBuilder.AddColumn<long>(
            name: "TipKurus",
            schema: "albetro",
            table: "payments",
            type: "bigint",
            nullable: false,
            defaultValue: 0L);

        // The same kind of bigint column, defaulting to 0 for existing cash shifts.
        migrationBuilder.AddColumn<long>(
            name: "CashTipsKurus",
            schema: "albetro",
            table: "cash_shifts",
            type: "bigint",
            nullable: false,
            defaultValue: 0L);

        // Existing settings rows get false.
        migrationBuilder.AddColumn<bool>(
            name: "BlindCashCount",
            schema: "albetro",
            table: "business_settings",
            type: "boolean",
            nullable: false,
            defaultValue: false);

        // Non-null text, so existing rows take the given default value.
        migrationBuilder.AddColumn<string>(
            name: "FiscalPosConnectionType",
            schema: "albetro",
            table: "business_settings",
            type: "text",
            nullable: false,
            defaultValue: "");

        // The device id, host, merchant id, terminal id and terminal serial columns are all
        // nullable text with no length limit, so existing rows get null.
        migrationBuilder.AddColumn<string>(
            name: "FiscalPosDeviceId",
            schema: "albetro",
            table: "business_settings",
            type: "text",
            nullable: true);

        // Existing settings rows get false.
        migrationBuilder.AddColumn<bool>(
            name: "FiscalPosEnabled",
            schema: "albetro",
            table: "business_settings",
            type: "boolean",
            nullable: false,
            defaultValue: false);

        migrationBuilder.AddColumn<string>(
            name: "FiscalPosHost",
            schema: "albetro",
            table: "business_settings",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "FiscalPosMerchantId",
            schema: "albetro",
            table: "business_settings",
            type: "text",
            nullable: true);

        // Non-null, so existing rows get port 0.
        migrationBuilder.AddColumn<int>(
            name: "FiscalPosPort",
            schema: "albetro",
            table: "business_settings",
            type: "integer",
            nullable: false,
            defaultValue: 0);

        migrationBuilder.AddColumn<string>(
            name: "FiscalPosTerminalId",
            schema: "albetro",
            table: "business_settings",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "FiscalPosTerminalSerial",
            schema: "albetro",
            table: "business_settings",
            type: "text",
            nullable: true);

        // Existing settings rows get false.
        migrationBuilder.AddColumn<bool>(
            name: "OrderAlertsEnabled",
            schema: "albetro",
            table: "business_settings",
            type: "boolean",
            nullable: false,
            defaultValue: false);

        // The only added column with a non-zero default: existing settings rows get 15.
        migrationBuilder.AddColumn<int>(
            name: "OrderDelayMinutes",
            schema: "albetro",
            table: "business_settings",
            type: "integer",
            nullable: false,
            defaultValue: 15);

        // Limited to 520 characters by the column type.
        migrationBuilder.AddColumn<string>(
            name: "QuickNotes",
            schema: "albetro",
            table: "business_settings",
            type: "character varying(520)",
            maxLength: 520,
            nullable: true);

        // At most 240 characters.
        migrationBuilder.AddColumn<string>(
            name: "ReceiptFooter",
            schema: "albetro",
            table: "business_settings",
            type: "character varying(240)",
            maxLength: 240,
            nullable: true);

        // Existing settings rows get false.
        migrationBuilder.AddColumn<bool>(
            name: "RecipeEnabled",
            schema: "albetro",
            table: "business_settings",
            type: "boolean",
            nullable: false,
            defaultValue: false);

        // Existing settings rows get false.
        migrationBuilder.AddColumn<bool>(
            name: "StockAlertsEnabled",
            schema: "albetro",
            table: "business_settings",
            type: "boolean",
            nullable: false,
            defaultValue: false);

        // Nullable, so audit events recorded before this migration have null here.
        migrationBuilder.AddColumn<string>(
            name: "ActorLabel",
            schema: "albetro",
            table: "audit_events",
            type: "character varying(300)",
            maxLength: 300,
            nullable: true);

        // A nullable timestamp, so existing users get null.
        migrationBuilder.AddColumn<DateTimeOffset>(
            name: "LastFailedPinAt",
            schema: "albetro",
            table: "app_users",
            type: "timestamp with time zone",
            nullable: true);

        // Unbounded nullable text.
        migrationBuilder.AddColumn<string>(
            name: "SensitiveOverridesJson",
            schema: "albetro",
            table: "app_users",
            type: "text",
            nullable: true);

        // The unique index on OrderId and PreparationGroupId below limits this table to one row
        // per order and preparation group.
        migrationBuilder.CreateTable(
            name: "preparation_tickets",
            schema: "albetro",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                OrderId = table.Column<Guid>(type: "uuid", nullable: false),
                PreparationGroupId = table.Column<Guid>(type: "uuid", nullable: false),
                Status = table.Column<string>(type: "character varying(24)", maxLength: 24, nullable: false),
                SubmittedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                StartedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                ReadyAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                ServedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                CancelledAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                Version = table.Column<int>(type: "integer", nullable: false),
                CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_preparation_tickets", x => x.Id);
                // Rejects a Version of 0 or below at the database, on both insert and update.
                table.CheckConstraint("CK_preparation_tickets_version", "\"Version\" > 0");
                // Restrict on all three keys: a business, preparation group or order that still
                // has tickets cannot be deleted until its tickets are removed.
                table.ForeignKey(
                    name: "FK_preparation_tickets_businesses_BusinessId",
                    column: x => x.BusinessId,
                    principalSchema: "albetro",
                    principalTable: "businesses",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_preparation_tickets_preparation_groups_PreparationGroupId",
                    column: x => x.PreparationGroupId,
                    principalSchema: "albetro",
                    principalTable: "preparation_groups",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_preparation_tickets_sales_orders_OrderId",
                    column: x => x.OrderId,
                    principalSchema: "albetro",
                    principalTable: "sales_orders",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        // Links a product to a stock item with a quantity. numeric(18,3) keeps three decimal
        // places and up to 15 digits before the point.
        migrationBuilder.CreateTable(
            name: "recipe_lines",
            schema: "albetro",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                StockItemId = table.Column<Guid>(type: "uuid", nullable: false),
                Quantity = table.Column<decimal>(type: "numeric(18,3)", nullable: false),
                CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_recipe_lines", x => x.Id);
                // Cascade: deleting a business or a product deletes its recipe lines with it.
                table.ForeignKey(
                    name: "FK_recipe_lines_businesses_BusinessId",
                    column: x => x.BusinessId,
                    principalSchema: "albetro",
                    principalTable: "businesses",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_recipe_lines_products_ProductId",
                    column: x => x.ProductId,
                    principalSchema: "albetro",
                    principalTable: "products",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                // Restrict: a stock item cannot be deleted while any recipe line uses it.
                table.ForeignKey(
                    name: "FK_recipe_lines_stock_items_StockItemId",
                    column: x => x.StockItemId,
                    principalSchema: "albetro",
                    principalTable: "stock_items",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        // Only BusinessId gets a foreign key; the database does not check RequestId or UserId
        // against any table.
        migrationBuilder.CreateTable(
            name: "support_request_owners",
            schema: "albetro",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                RequestId = table.Column<Guid>(type: "uuid", nullable: false),
                UserId = table.Column<Guid>(type: "uuid", nullable: false),
                CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_support_request_owners", x => x.Id);
                // Cascade: deleting the business removes its rows here.
                table.ForeignKey(
                    name: "FK_support_request_owners_businesses_BusinessId",
                    column: x => x.BusinessId,
                    principalSchema: "albetro",
                    principalTable: "businesses",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Created after preparation_tickets because its foreign key needs that table to exist.
        migrationBuilder.CreateTable(
            name: "preparation_ticket_items",
            schema: "albetro",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                PreparationTicketId = table.Column<Guid>(type: "uuid", nullable: false),
                OrderItemId = table.Column<Guid>(type: "uuid", nullable: false),
                CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_preparation_ticket_items", x => x.Id);
                // Restrict toward businesses but Cascade from order items and tickets, so deleting
                // a ticket or an order item removes the matching rows here.
                table.ForeignKey(
                    name: "FK_preparation_ticket_items_businesses_BusinessId",
                    column: x => x.BusinessId,
                    principalSchema: "albetro",
                    principalTable: "businesses",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_preparation_ticket_items_order_items_OrderItemId",
                    column: x => x.OrderItemId,
                    principalSchema: "albetro",
                    principalTable: "order_items",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                // The name ends in "~" because it is cut to PostgreSQL's 63-byte identifier limit;
                // a later migration must use this exact name to drop or rename the key.
                table.ForeignKey(
                    name: "FK_preparation_ticket_items_preparation_tickets_PreparationTic~",
                    column: x => x.PreparationTicketId,
                    principalSchema: "albetro",
                    principalTable: "preparation_tickets",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // BusinessId leads this index, so it also serves lookups on that foreign key column;
        // PostgreSQL does not index foreign keys by itself.
        migrationBuilder.CreateIndex(
            name: "IX_preparation_ticket_items_BusinessId_OrderItemId",
            schema: "albetro",
            table: "preparation_ticket_items",
            columns: new[] { "BusinessId", "OrderItemId" });

        // Needed separately because neither composite index starts with OrderItemId; it serves the
        // cascade from order_items and lookups by order item.
        migrationBuilder.CreateIndex(
            name: "IX_preparation_ticket_items_OrderItemId",
            schema: "albetro",
            table: "preparation_ticket_items",
            column: "OrderItemId");

        // Unique: an order item appears at most once on the same ticket. When the save goes
        // through ConcurrencyHelper.SaveForCreateAsync, a duplicate insert is raised as a
        // concurrency conflict.
        migrationBuilder.CreateIndex(
            name: "IX_preparation_ticket_items_PreparationTicketId_OrderItemId",
            schema: "albetro",
            table: "preparation_ticket_items",
            columns: new[] { "PreparationTicketId", "OrderItemId" },
            unique: true);

        // Leading with BusinessId, then Status, then SubmittedAt, this index supports finding one
        // business's tickets in a given state in submission order, and also covers the BusinessId
        // foreign key.
        migrationBuilder.CreateIndex(
            name: "IX_preparation_tickets_BusinessId_Status_SubmittedAt",
            schema: "albetro",
            table: "preparation_tickets",
            columns: new[] { "BusinessId", "Status", "SubmittedAt" });

        // Unique: at most one ticket per order and preparation group, and its leading OrderId also
        // covers the foreign key to sales_orders. A second concurrent create breaks it, and
        // SaveForCreateAsync turns that unique violation into a concurrency conflict when the save
        // goes through it.
        migrationBuilder.CreateIndex(
            name: "IX_preparation_tickets_OrderId_PreparationGroupId",
            schema: "albetro",
            table: "preparation_tickets",
            columns: new[] { "OrderId", "PreparationGroupId" },
            unique: true);

        // Separate because the unique index above starts with OrderId and cannot serve lookups on
        // PreparationGroupId alone, which the Restrict check needs when a group is deleted.
        migrationBuilder.CreateIndex(
            name: "IX_preparation_tickets_PreparationGroupId",
            schema: "albetro",
            table: "preparation_tickets",
            column: "PreparationGroupId");

        // As the leading column, BusinessId is also covered here for its foreign key.
        migrationBuilder.CreateIndex(
            name: "IX_recipe_lines_BusinessId_ProductId",
            schema: "albetro",
            table: "recipe_lines",
            columns: new[] { "BusinessId", "ProductId" });

        // Unique: a stock item appears at most once in a product's recipe. The leading ProductId
        // also covers that foreign key and its cascade.
        migrationBuilder.CreateIndex(
            name: "IX_recipe_lines_ProductId_StockItemId",
            schema: "albetro",
            table: "recipe_lines",
            columns: new[] { "ProductId", "StockItemId" },
            unique: true);

        // StockItemId is second in the unique index, so it needs its own index for the Restrict
        // check when a stock item is deleted.
        migrationBuilder.CreateIndex(
            name: "IX_recipe_lines_StockItemId",
            schema: "albetro",
            table: "recipe_lines",
            column: "StockItemId");

        // Unique per business and request: a request has at most one owner row.
        migrationBuilder.CreateIndex(
            name: "IX_support_request_owners_BusinessId_RequestId",
            schema: "albetro",
            table: "support_request_owners",
            columns: new[] { "BusinessId", "RequestId" },
            unique: true);

        // Not unique, so one user can own many requests within a business.
        migrationBuilder.CreateIndex(
            name: "IX_support_request_owners_BusinessId_UserId",
            schema: "albetro",
            table: "support_request_owners",
            columns: new[] { "BusinessId", "UserId" });
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropped first because its foreign key references preparation_tickets, whose drop would
        // otherwise be blocked.
        migrationBuilder.DropTable(
            name: "preparation_ticket_items",
            schema: "albetro");

        migrationBuilder.DropTable(
            name: "recipe_lines",
            schema: "albetro");

        migrationBuilder.DropTable(
            name: "support_request_owners",
            schema: "albetro");

        // Dropped only after preparation_ticket_items, whose foreign key pointed here.
        migrationBuilder.DropTable(
            name: "preparation_tickets",
            schema: "albetro");

        // Dropping a column deletes its values; running Up again brings the column back as null or
        // its default, not the old data.
        migrationBuilder.DropColumn(
            name: "ServedAt",
            schema: "albetro",
            table: "sales_orders");

        migrationBuilder.DropColumn(
            name: "BillRequestedAt",
            schema: "albetro",
            table: "sales_checks");

        migrationBuilder.DropColumn(
            name: "BillRequestedBy",
            schema: "albetro",
            table: "sales_checks");

        migrationBuilder.DropColumn(
            name: "FirstClosedAt",
            schema: "albetro",
            table: "sales_checks");

        migrationBuilder.DropColumn(
            name: "GuestCount",
            schema: "albetro",
            table: "sales_checks");

        migrationBuilder.DropColumn(
            name: "BlockWhenOutOfStock",
            schema: "albetro",
            table: "products");

        migrationBuilder.DropColumn(
            name: "Description",
            schema: "albetro",
            table: "products");

        migrationBuilder.DropColumn(
            name: "SkipsPreparation",
            schema: "albetro",
            table: "products");

        migrationBuilder.DropColumn(
            name: "SoldOutUntil",
            schema: "albetro",
            table: "products");

        migrationBuilder.DropColumn(
            name: "SortOrder",
            schema: "albetro",
            table: "products");

        // The Version columns vanish with their values, and a rerun of Up restarts them at 0.
        migrationBuilder.DropColumn(
            name: "Version",
            schema: "albetro",
            table: "products");

        migrationBuilder.DropColumn(
            name: "Version",
            schema: "albetro",
            table: "product_categories");

        migrationBuilder.DropColumn(
            name: "TipKurus",
            schema: "albetro",
            table: "payments");

        migrationBuilder.DropColumn(
            name: "CashTipsKurus",
            schema: "albetro",
            table: "cash_shifts");

        // The settings columns follow in the order Up added them.
        migrationBuilder.DropColumn(
            name: "BlindCashCount",
            schema: "albetro",
            table: "business_settings");

        migrationBuilder.DropColumn(
            name: "FiscalPosConnectionType",
            schema: "albetro",
            table: "business_settings");

        migrationBuilder.DropColumn(
            name: "FiscalPosDeviceId",
            schema: "albetro",
            table: "business_settings");

        migrationBuilder.DropColumn(
            name: "FiscalPosEnabled",
            schema: "albetro",
            table: "business_settings");

        migrationBuilder.DropColumn(
            name: "FiscalPosHost",
            schema: "albetro",
            table: "business_settings");

        migrationBuilder.DropColumn(
            name: "FiscalPosMerchantId",
            schema: "albetro",
            table: "business_settings");

        migrationBuilder.DropColumn(
            name: "FiscalPosPort",
            schema: "albetro",
            table: "business_settings");

        migrationBuilder.DropColumn(
            name: "FiscalPosTerminalId",
            schema: "albetro",
            table: "business_settings");

        migrationBuilder.DropColumn(
            name: "FiscalPosTerminalSerial",
            schema: "albetro",
            table: "business_settings");

        migrationBuilder.DropColumn(
            name: "OrderAlertsEnabled",
            schema: "albetro",
            table: "business_settings");

        migrationBuilder.DropColumn(
            name: "OrderDelayMinutes",
            schema: "albetro",
            table: "business_settings");

        migrationBuilder.DropColumn(
            name: "QuickNotes",
            schema: "albetro",
            table: "business_settings");

        migrationBuilder.DropColumn(
            name: "ReceiptFooter",
            schema: "albetro",
            table: "business_settings");

        migrationBuilder.DropColumn(
            name: "RecipeEnabled",
            schema: "albetro",
            table: "business_settings");

        migrationBuilder.DropColumn(
            name: "StockAlertsEnabled",
            schema: "albetro",
            table: "business_settings");

        // Last come the audit and user columns, matching the end of Up.
        migrationBuilder.DropColumn(
            name: "ActorLabel",
            schema: "albetro",
            table: "audit_events");

        migrationBuilder.DropColumn(
            name: "LastFailedPinAt",
            schema: "albetro",
            table: "app_users");

        migrationBuilder.DropColumn(
            name: "SensitiveOverridesJson",
            schema: "albetro",
            table: "app_users");
    }
}
