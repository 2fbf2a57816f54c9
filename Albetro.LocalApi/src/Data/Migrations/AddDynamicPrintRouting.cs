/*
 * Extends the albetro PostgreSQL schema so that order items can be routed to printers through
 * preparation groups rather than through a single kitchen role. Up first adds a nullable
 * sales-order link to print_jobs. It then creates preparation_groups and three tables that hang
 * off it: per-item print destinations, group-to-printer assignments and product-to-group links. A
 * raw SQL block seeds every existing business with one group named 'Mutfak', attaches all its
 * products to that group, copies its 'Kitchen' printer role assignments into group assignments and
 * back-fills the sales-order link on kitchen print jobs. Indexes and the print_jobs foreign key
 * come last, so the unique indexes and the new constraint are checked against the seeded data.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Albetro.LocalApi.Data.Migrations;

[DbContext(typeof(AlbetroDbContext))]
[Migration("20260728001527_AddDynamicPrintRouting")]
public partial class AddDynamicPrintRouting : Migration
{
    /// <summary>
    /// The steps run in the order written, and that order matters. Each CreateTable needs the
    /// tables it references to exist already, and the seed SQL needs all four new tables. The
    /// unique indexes and the print_jobs foreign key are built only after the seed rows are in
    /// place.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The column is nullable so existing print_jobs rows stay valid. Rows are filled only by
        // the UPDATE in the seed SQL, and any job without a matching sales order keeps NULL.
        migrationBuilder.AddColumn<Guid>(
            name: "SalesOrderId",
            schema: "albetro",
            table: "print_jobs",
            type: "uuid",
            nullable: true);

        // Holds the preparation groups of each business. Deleting a business is blocked while it
        // still owns groups, because of Restrict. Uniqueness of Name within a business and the
        // SortOrder lookup index are added further down, not here.
        migrationBuilder.CreateTable(
            name: "preparation_groups",
            schema: "albetro",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                Name = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                SortOrder = table.Column<int>(type: "integer", nullable: false),
                IsActive = table.Column<bool>(type: "boolean", nullable: false),
                CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_preparation_groups", x => x.Id);
                table.ForeignKey(
                    name: "FK_preparation_groups_businesses_BusinessId",
                    column: x => x.BusinessId,
                    principalSchema: "albetro",
                    principalTable: "businesses",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        // Records which printer and which preparation group an individual order item is sent to.
        // An item may appear in several rows, one per printer and group pairing, and the unique
        // index created below stops the same pairing from being stored twice.
        migrationBuilder.CreateTable(
            name: "order_item_print_destinations",
            schema: "albetro",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                OrderItemId = table.Column<Guid>(type: "uuid", nullable: false),
                PrinterId = table.Column<Guid>(type: "uuid", nullable: false),
                PreparationGroupId = table.Column<Guid>(type: "uuid", nullable: false),
                CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_order_item_print_destinations", x => x.Id);
                table.ForeignKey(
                    name: "FK_order_item_print_destinations_businesses_BusinessId",
                    column: x => x.BusinessId,
                    principalSchema: "albetro",
                    principalTable: "businesses",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
                // Deleting an order item deletes its destination rows through Cascade. The
                // business, group and printer keys all use Restrict, so none of those can be
                // deleted while any destination still points at them.
                table.ForeignKey(
                    name: "FK_order_item_print_destinations_order_items_OrderItemId",
                    column: x => x.OrderItemId,
                    principalSchema: "albetro",
                    principalTable: "order_items",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                // The constraint name is kept exactly as written, including the trailing '~'. Any
                // later migration that drops or renames this constraint must use the same string.
                table.ForeignKey(
                    name: "FK_order_item_print_destinations_preparation_groups_Preparatio~",
                    column: x => x.PreparationGroupId,
                    principalSchema: "albetro",
                    principalTable: "preparation_groups",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_order_item_print_destinations_printers_PrinterId",
                    column: x => x.PrinterId,
                    principalSchema: "albetro",
                    principalTable: "printers",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        // Assigns printers to preparation groups and carries the test-print state over from
        // printer_role_assignments. Status and AssignedByLabel are required, so the seed copy
        // below needs non-null values in those source columns. The three LastTest columns stay
        // nullable for printers that were never tested.
        migrationBuilder.CreateTable(
            name: "preparation_group_printers",
            schema: "albetro",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                PreparationGroupId = table.Column<Guid>(type: "uuid", nullable: false),
                PrinterId = table.Column<Guid>(type: "uuid", nullable: false),
                Status = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                AssignedByLabel = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                LastTestPrintJobId = table.Column<Guid>(type: "uuid", nullable: true),
                LastTestedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                LastTestErrorCode = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: true),
                IsActive = table.Column<bool>(type: "boolean", nullable: false),
                CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_preparation_group_printers", x => x.Id);
                table.ForeignKey(
                    name: "FK_preparation_group_printers_businesses_BusinessId",
                    column: x => x.BusinessId,
                    principalSchema: "albetro",
                    principalTable: "businesses",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_preparation_group_printers_preparation_groups_PreparationGr~",
                    column: x => x.PreparationGroupId,
                    principalSchema: "albetro",
                    principalTable: "preparation_groups",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
                // Restrict here means a print job recorded as a printer's latest test print cannot
                // be deleted until this column is cleared or pointed at another job.
                table.ForeignKey(
                    name: "FK_preparation_group_printers_print_jobs_LastTestPrintJobId",
                    column: x => x.LastTestPrintJobId,
                    principalSchema: "albetro",
                    principalTable: "print_jobs",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_preparation_group_printers_printers_PrinterId",
                    column: x => x.PrinterId,
                    principalSchema: "albetro",
                    principalTable: "printers",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        // Maps products to preparation groups. Cascade on ProductId removes a product's mappings
        // along with the product. Restrict on the group key blocks deleting a group that still has
        // products mapped to it.
        migrationBuilder.CreateTable(
            name: "product_preparation_groups",
            schema: "albetro",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                PreparationGroupId = table.Column<Guid>(type: "uuid", nullable: false),
                CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_product_preparation_groups", x => x.Id);
                table.ForeignKey(
                    name: "FK_product_preparation_groups_businesses_BusinessId",
                    column: x => x.BusinessId,
                    principalSchema: "albetro",
                    principalTable: "businesses",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_product_preparation_groups_preparation_groups_PreparationGr~",
                    column: x => x.PreparationGroupId,
                    principalSchema: "albetro",
                    principalTable: "preparation_groups",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_product_preparation_groups_products_ProductId",
                    column: x => x.ProductId,
                    principalSchema: "albetro",
                    principalTable: "products",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Seeds routing from existing data, and the statement order is required: the groups must
        // exist before the two joins on Name = 'Mutfak' can find them. Each business gets exactly
        // one such group and the table starts empty, so each product yields one mapping. For
        // example, a business with 12 products and 2 'Kitchen' assignments gets 1 group, 12
        // product mappings and 2 printer assignments. Copied assignments keep their original
        // CreatedAt, while UpdatedAt is set to NOW().
        migrationBuilder.Sql(
            """
            INSERT INTO albetro.preparation_groups
                ("Id", "BusinessId", "Name", "SortOrder", "IsActive", "CreatedAt", "UpdatedAt")
            SELECT gen_random_uuid(), b."Id", 'Mutfak', 0, TRUE, NOW(), NOW()
            FROM albetro.businesses b;

            INSERT INTO albetro.product_preparation_groups
                ("Id", "BusinessId", "ProductId", "PreparationGroupId", "CreatedAt", "UpdatedAt")
            SELECT gen_random_uuid(), p."BusinessId", p."Id", g."Id", NOW(), NOW()
            FROM albetro.products p
            INNER JOIN albetro.preparation_groups g
                ON g."BusinessId" = p."BusinessId" AND g."Name" = 'Mutfak';

            INSERT INTO albetro.preparation_group_printers
                ("Id", "BusinessId", "PreparationGroupId", "PrinterId", "Status",
                 "AssignedByLabel", "LastTestPrintJobId", "LastTestedAt",
                 "LastTestErrorCode", "IsActive", "CreatedAt", "UpdatedAt")
            SELECT gen_random_uuid(), a."BusinessId", g."Id", a."PrinterId", a."Status",
                   a."AssignedByLabel", a."LastTestPrintJobId", a."LastTestedAt",
                   a."LastTestErrorCode", TRUE, a."CreatedAt", NOW()
            FROM albetro.printer_role_assignments a
            INNER JOIN albetro.preparation_groups g
                ON g."BusinessId" = a."BusinessId" AND g."Name" = 'Mutfak'
            WHERE a."Role" = 'Kitchen';

            UPDATE albetro.print_jobs p
            SET "SalesOrderId" = o."Id"
            FROM albetro.sales_orders o
            WHERE p."IdempotencyKey" = o."CommandId"
              AND p."Type" = 'KitchenOrder';
            """);

        // This composite index, on SalesOrderId then Type, serves lookups of one order's jobs of a
        // given type. It is not unique, so an order can have several jobs of the same type.
        migrationBuilder.CreateIndex(
            name: "IX_print_jobs_SalesOrderId_Type",
            schema: "albetro",
            table: "print_jobs",
            columns: new[] { "SalesOrderId", "Type" });

        // Lets the destinations of one printer within one business be found without a full scan.
        // Many rows may share the same pair.
        migrationBuilder.CreateIndex(
            name: "IX_order_item_print_destinations_BusinessId_PrinterId",
            schema: "albetro",
            table: "order_item_print_destinations",
            columns: new[] { "BusinessId", "PrinterId" });

        // Unique, so the same item cannot be routed twice to the same printer for the same group.
        // The item can still go to one printer under two groups, or to two printers under one
        // group.
        migrationBuilder.CreateIndex(
            name: "IX_order_item_print_destinations_OrderItemId_PrinterId_Prepara~",
            schema: "albetro",
            table: "order_item_print_destinations",
            columns: new[] { "OrderItemId", "PrinterId", "PreparationGroupId" },
            unique: true);

        // Supports the Restrict check when a preparation group is deleted, since the database must
        // look up rows that reference it.
        migrationBuilder.CreateIndex(
            name: "IX_order_item_print_destinations_PreparationGroupId",
            schema: "albetro",
            table: "order_item_print_destinations",
            column: "PreparationGroupId");

        // Supports the Restrict check when a printer is deleted, which has to search this table
        // for referencing destinations.
        migrationBuilder.CreateIndex(
            name: "IX_order_item_print_destinations_PrinterId",
            schema: "albetro",
            table: "order_item_print_destinations",
            column: "PrinterId");

        // Non-unique index for listing the active or inactive printer assignments of one business.
        migrationBuilder.CreateIndex(
            name: "IX_preparation_group_printers_BusinessId_IsActive",
            schema: "albetro",
            table: "preparation_group_printers",
            columns: new[] { "BusinessId", "IsActive" });

        migrationBuilder.CreateIndex(
            name: "IX_preparation_group_printers_LastTestPrintJobId",
            schema: "albetro",
            table: "preparation_group_printers",
            column: "LastTestPrintJobId");

        // Unique per group and printer, and built after the seed. If printer_role_assignments held
        // two 'Kitchen' rows for the same business and printer, the copy would create duplicates
        // and this index creation would fail.
        migrationBuilder.CreateIndex(
            name: "IX_preparation_group_printers_PreparationGroupId_PrinterId",
            schema: "albetro",
            table: "preparation_group_printers",
            columns: new[] { "PreparationGroupId", "PrinterId" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_preparation_group_printers_PrinterId",
            schema: "albetro",
            table: "preparation_group_printers",
            column: "PrinterId");

        // Unique per business and name, which is what lets the seed joins on Name = 'Mutfak' match
        // a single group per business. The SortOrder index below is not unique, so groups may
        // share a position.
        migrationBuilder.CreateIndex(
            name: "IX_preparation_groups_BusinessId_Name",
            schema: "albetro",
            table: "preparation_groups",
            columns: new[] { "BusinessId", "Name" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_preparation_groups_BusinessId_SortOrder",
            schema: "albetro",
            table: "preparation_groups",
            columns: new[] { "BusinessId", "SortOrder" });

        // Non-unique index for finding all products of one group within a business.
        migrationBuilder.CreateIndex(
            name: "IX_product_preparation_groups_BusinessId_PreparationGroupId",
            schema: "albetro",
            table: "product_preparation_groups",
            columns: new[] { "BusinessId", "PreparationGroupId" });

        migrationBuilder.CreateIndex(
            name: "IX_product_preparation_groups_PreparationGroupId",
            schema: "albetro",
            table: "product_preparation_groups",
            column: "PreparationGroupId");

        // Unique, so a product is mapped to a given group at most once, though it may belong to
        // several groups.
        migrationBuilder.CreateIndex(
            name: "IX_product_preparation_groups_ProductId_PreparationGroupId",
            schema: "albetro",
            table: "product_preparation_groups",
            columns: new[] { "ProductId", "PreparationGroupId" },
            unique: true);

        // Added after the back-fill, so the constraint is validated against values copied from
        // sales_orders.Id, which satisfy it. The UPDATE links a print job to a sales order when
        // its IdempotencyKey equals the order's CommandId and its Type is 'KitchenOrder'; all
        // other jobs keep NULL. Restrict blocks deleting a sales order that still has linked print
        // jobs.
        migrationBuilder.AddForeignKey(
            name: "FK_print_jobs_sales_orders_SalesOrderId",
            schema: "albetro",
            table: "print_jobs",
            column: "SalesOrderId",
            principalSchema: "albetro",
            principalTable: "sales_orders",
            principalColumn: "Id",
            onDelete: ReferentialAction.Restrict);
    }
}
