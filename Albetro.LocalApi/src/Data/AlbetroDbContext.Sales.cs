/*
 * Maps the sales entities (checks, orders, order items, kitchen tickets, print destinations,
 * payments and payment allocations) to PostgreSQL tables through the ModelBuilder passed in. Each
 * block gets the entity builder, names its table with any check constraints, then sets keys,
 * column limits, indexes and foreign keys. Enum statuses are stored as strings, and several index
 * filters compare those strings directly. Most foreign keys use Restrict, so principals with
 * dependents cannot be deleted. Cascade is used only where ticket items, print destinations or
 * allocations hang off a ticket, order item or payment.
 */
using Albetro.LocalApi.Domain;
using Microsoft.EntityFrameworkCore;

namespace Albetro.LocalApi.Data;

public sealed partial class AlbetroDbContext : DbContext
{
    private static void ConfigureSales(ModelBuilder modelBuilder)
    {
        var check = modelBuilder.Entity<SalesCheck>();
        // Column names are double-quoted in the constraint SQL because they are PascalCase and
        // PostgreSQL folds unquoted names to lower case.
        check.ToTable("sales_checks", table =>
        {
            table.HasCheckConstraint("CK_sales_checks_subtotal", "\"SubtotalKurus\" >= 0");
            table.HasCheckConstraint("CK_sales_checks_discount", "\"DiscountKurus\" >= 0");
            table.HasCheckConstraint("CK_sales_checks_total", "\"GrandTotalKurus\" >= 0");
        });
        check.HasKey(x => x.Id);
        // Storing the enum as its name means renaming an enum member changes stored values and
        // breaks the partial index filters below, which match these names as text.
        check.Property(x => x.Status).HasConversion<string>().HasMaxLength(24);
        check.Property(x => x.Channel).HasConversion<string>().HasMaxLength(24);
        check.Property(x => x.CustomerName).HasMaxLength(120);
        check.Property(x => x.CustomerPhone).HasMaxLength(32);
        check.Property(x => x.BillRequestedBy).HasMaxLength(120);
        // PostgreSQL fills Number from the albetro.check_number_sequence sequence, and
        // ValueGeneratedOnAdd makes EF read it back after insert. The sequence is not per
        // business, so numbers within one business can have gaps; uniqueness per business comes
        // from the index two lines below.
        check.Property(x => x.Number).HasDefaultValueSql("nextval('albetro.check_number_sequence')").ValueGeneratedOnAdd();
        // EF puts the original Version in the UPDATE's WHERE clause; if another writer changed the
        // row, zero rows match and SaveChanges throws DbUpdateConcurrencyException.
        check.Property(x => x.Version).IsConcurrencyToken();
        // A second check saved with the same CommandId is rejected by the database rather than
        // creating a duplicate.
        check.HasIndex(x => x.CommandId).IsUnique();
        check.HasIndex(x => new { x.BusinessId, x.Number }).IsUnique();
        check.HasIndex(x => new { x.BusinessId, x.Status });
        // Partial unique index: a business can hold only one check per service point while its
        // status is Open, PaymentPending, PartiallyPaid or Paid. Checks with a null service point
        // or in any other status are outside the filter and unlimited.
        check.HasIndex(x => new { x.BusinessId, x.ServicePointId })
            .IsUnique()
            .HasFilter("\"ServicePointId\" IS NOT NULL AND \"Status\" IN ('Open', 'PaymentPending', 'PartiallyPaid', 'Paid')");
        check.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Restrict);
        check.HasOne<ServicePoint>().WithMany().HasForeignKey(x => x.ServicePointId).OnDelete(DeleteBehavior.Restrict);
        check.HasOne<AppUser>().WithMany().HasForeignKey(x => x.OpenedByUserId).OnDelete(DeleteBehavior.Restrict);
        // Self-reference for merged checks; Restrict stops deleting a check that another check was
        // merged into.
        check.HasOne<SalesCheck>().WithMany().HasForeignKey(x => x.MergedIntoCheckId).OnDelete(DeleteBehavior.Restrict);
        // Same one-active-check rule as the service point index, but per room, with an explicit
        // index name.
        check.HasIndex(x => new { x.BusinessId, x.RoomId })
            .IsUnique()
            .HasDatabaseName("IX_sales_checks_BusinessId_RoomId_Active")
            .HasFilter("\"RoomId\" IS NOT NULL AND \"Status\" IN ('Open', 'PaymentPending', 'PartiallyPaid', 'Paid')");
        check.HasOne<Room>().WithMany().HasForeignKey(x => x.RoomId).OnDelete(DeleteBehavior.Restrict);
        check.HasOne<Reservation>().WithMany().HasForeignKey(x => x.ReservationId).OnDelete(DeleteBehavior.Restrict);

        var order = modelBuilder.Entity<SalesOrder>();
        // With the unique (CheckId, SequenceNumber) index below, each order on a check gets a
        // distinct positive sequence number.
        order.ToTable("sales_orders", table => table.HasCheckConstraint("CK_sales_orders_sequence", "\"SequenceNumber\" > 0"));
        order.HasKey(x => x.Id);
        order.Property(x => x.Status).HasConversion<string>().HasMaxLength(24);
        order.HasIndex(x => x.CommandId).IsUnique();
        order.HasIndex(x => new { x.CheckId, x.SequenceNumber }).IsUnique();
        order.HasIndex(x => new { x.BusinessId, x.Status });
        order.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Restrict);
        order.HasOne<SalesCheck>().WithMany().HasForeignKey(x => x.CheckId).OnDelete(DeleteBehavior.Restrict);

        var item = modelBuilder.Entity<OrderItem>();
        item.ToTable("order_items", table =>
        {
            table.HasCheckConstraint("CK_order_items_unit_price", "\"UnitPriceKurus\" >= 0");
            table.HasCheckConstraint("CK_order_items_quantity", "\"Quantity\" > 0");
            // Example: with Quantity 3, VoidedQuantity 1 is valid, but 3.5 fails both this bound
            // and the one below.
            table.HasCheckConstraint("CK_order_items_voided_quantity", "\"VoidedQuantity\" >= 0 AND \"VoidedQuantity\" <= \"Quantity\"");
            // Voided and comped together may not exceed the ordered amount: Quantity 3, voided 1,
            // comped 2 passes; comped 2.5 gives 3.5 and is rejected.
            table.HasCheckConstraint("CK_order_items_adjusted_quantity", "\"CompedQuantity\" >= 0 AND \"VoidedQuantity\" + \"CompedQuantity\" <= \"Quantity\"");
            table.HasCheckConstraint("CK_order_items_line_total", "\"LineTotalKurus\" >= 0");
            // Rates are basis points, so 10000 is 100% and 1800 is 18%.
            table.HasCheckConstraint("CK_order_items_tax_rate", "\"TaxRateBasisPoints\" >= 0 AND \"TaxRateBasisPoints\" <= 10000");
            table.HasCheckConstraint("CK_order_items_accommodation_tax_rate", "\"AccommodationTaxRateBasisPoints\" >= 0 AND \"AccommodationTaxRateBasisPoints\" <= 10000");
            // A non-accommodation item must carry an accommodation tax rate of zero.
            table.HasCheckConstraint("CK_order_items_accommodation_tax_usage", "\"IsAccommodation\" OR \"AccommodationTaxRateBasisPoints\" = 0");
        });
        item.HasKey(x => x.Id);
        item.Property(x => x.ProductNameSnapshot).HasMaxLength(160).IsRequired();
        // Precision (12, 3) allows nine integer digits and three decimals, so fractional amounts
        // such as 0.250 fit.
        item.Property(x => x.Quantity).HasPrecision(12, 3);
        item.Property(x => x.VoidedQuantity).HasPrecision(12, 3);
        item.Property(x => x.CompedQuantity).HasPrecision(12, 3);
        item.Property(x => x.Note).HasMaxLength(500);
        // Stored as PostgreSQL jsonb and required, so the column cannot be null.
        item.Property(x => x.SelectedOptionsJson).HasColumnType("jsonb").IsRequired();
        item.HasIndex(x => new { x.BusinessId, x.OrderId });
        item.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Restrict);
        item.HasOne<SalesOrder>().WithMany().HasForeignKey(x => x.OrderId).OnDelete(DeleteBehavior.Restrict);
        item.HasOne<Product>().WithMany().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Restrict);

        var ticket = modelBuilder.Entity<PreparationTicket>();
        ticket.ToTable("preparation_tickets", table => table.HasCheckConstraint("CK_preparation_tickets_version", "\"Version\" > 0"));
        ticket.HasKey(x => x.Id);
        ticket.Property(x => x.Status).HasConversion<string>().HasMaxLength(24);
        ticket.Property(x => x.Version).IsConcurrencyToken();
        // At most one ticket per order and preparation group.
        ticket.HasIndex(x => new { x.OrderId, x.PreparationGroupId }).IsUnique();
        ticket.HasIndex(x => new { x.BusinessId, x.Status, x.SubmittedAt });
        ticket.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Restrict);
        ticket.HasOne<SalesOrder>().WithMany().HasForeignKey(x => x.OrderId).OnDelete(DeleteBehavior.Restrict);
        ticket.HasOne<PreparationGroup>().WithMany().HasForeignKey(x => x.PreparationGroupId).OnDelete(DeleteBehavior.Restrict);

        var ticketItem = modelBuilder.Entity<PreparationTicketItem>();
        ticketItem.ToTable("preparation_ticket_items");
        ticketItem.HasKey(x => x.Id);
        ticketItem.HasIndex(x => new { x.PreparationTicketId, x.OrderItemId }).IsUnique();
        ticketItem.HasIndex(x => new { x.BusinessId, x.OrderItemId });
        ticketItem.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Restrict);
        // Deleting a ticket or an order item removes its ticket item rows.
        ticketItem.HasOne<PreparationTicket>().WithMany().HasForeignKey(x => x.PreparationTicketId).OnDelete(DeleteBehavior.Cascade);
        ticketItem.HasOne<OrderItem>().WithMany().HasForeignKey(x => x.OrderItemId).OnDelete(DeleteBehavior.Cascade);

        var destination = modelBuilder.Entity<OrderItemPrintDestination>();
        destination.ToTable("order_item_print_destinations");
        destination.HasKey(x => x.Id);
        // One destination row per order item, printer and preparation group combination.
        destination.HasIndex(x => new { x.OrderItemId, x.PrinterId, x.PreparationGroupId }).IsUnique();
        destination.HasIndex(x => new { x.BusinessId, x.PrinterId });
        destination.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Restrict);
        destination.HasOne<OrderItem>().WithMany().HasForeignKey(x => x.OrderItemId).OnDelete(DeleteBehavior.Cascade);
        destination.HasOne<PreparationGroup>().WithMany().HasForeignKey(x => x.PreparationGroupId).OnDelete(DeleteBehavior.Restrict);
        destination.HasOne<Printer>().WithMany().HasForeignKey(x => x.PrinterId).OnDelete(DeleteBehavior.Restrict);

        var payment = modelBuilder.Entity<Payment>();
        payment.ToTable("payments", table =>
        {
            // AmountKurus must be positive, so a payment row cannot carry a zero or negative
            // amount.
            table.HasCheckConstraint("CK_payments_amount", "\"AmountKurus\" > 0");
            // The two constraints tie cash figures together: tendering 20000 against an amount of
            // 15000 requires ChangeAmountKurus of exactly 5000.
            table.HasCheckConstraint("CK_payments_tendered", "\"TenderedAmountKurus\" >= \"AmountKurus\"");
            table.HasCheckConstraint("CK_payments_change", "\"ChangeAmountKurus\" = \"TenderedAmountKurus\" - \"AmountKurus\"");
        });
        payment.HasKey(x => x.Id);
        payment.Property(x => x.Method).HasConversion<string>().HasMaxLength(24);
        payment.Property(x => x.Status).HasConversion<string>().HasMaxLength(24);
        payment.Property(x => x.ExternalReference).HasMaxLength(160);
        payment.Property(x => x.ErrorCode).HasMaxLength(80);
        payment.HasIndex(x => x.CommandId).IsUnique();
        payment.HasIndex(x => new { x.BusinessId, x.CheckId, x.Status });
        payment.HasIndex(x => x.ExternalReference);
        payment.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Restrict);
        payment.HasOne<SalesCheck>().WithMany().HasForeignKey(x => x.CheckId).OnDelete(DeleteBehavior.Restrict);
        payment.HasOne<Terminal>().WithMany().HasForeignKey(x => x.TerminalId).OnDelete(DeleteBehavior.Restrict);
        payment.HasOne<CashShift>().WithMany().HasForeignKey(x => x.CashShiftId).OnDelete(DeleteBehavior.Restrict);
        // Self-reference for reversal payments; the original payment cannot be deleted while a
        // reversal points at it.
        payment.HasOne<Payment>().WithMany().HasForeignKey(x => x.ReversalOfPaymentId).OnDelete(DeleteBehavior.Restrict);

        var allocation = modelBuilder.Entity<PaymentItemAllocation>();
        allocation.ToTable("payment_item_allocations", table =>
        {
            table.HasCheckConstraint("CK_payment_item_allocations_quantity", "\"Quantity\" > 0");
            table.HasCheckConstraint("CK_payment_item_allocations_amount", "\"AmountKurus\" >= 0");
        });
        // A payment allocates to a given order item only once; the separate OrderItemId index
        // serves lookups by item.
        allocation.HasIndex(x => new { x.PaymentId, x.OrderItemId }).IsUnique();
        allocation.HasIndex(x => x.OrderItemId);
        // Deleting a payment deletes its allocations, while an order item that has allocations
        // cannot be deleted.
        allocation.HasOne<Payment>().WithMany().HasForeignKey(x => x.PaymentId).OnDelete(DeleteBehavior.Cascade);
        allocation.HasOne<OrderItem>().WithMany().HasForeignKey(x => x.OrderItemId).OnDelete(DeleteBehavior.Restrict);
    }
}
