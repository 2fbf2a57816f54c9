using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Endpoints;
using Albetro.LocalApi.Printing;

namespace Albetro.LocalApi.Services;

// Prints kitchen tickets for orders that arrived through replication and wait in sync_kitchen_queue.
public static partial class ReplicationKitchen
{
    // Drains up to 100 queued orders, oldest first, and returns the number of tickets printed.
    // A queue row is removed only after its order has been dispatched, so a failure leaves it for the next pass.
    public static async Task<int> DispatchAsync(AlbetroDbContext db, CancellationToken cancellationToken)
    {
        // Read first, dispose the reader, and only then run commands: two operations must not share one
        // Npgsql connection at the same time.
        await db.Database.OpenConnectionAsync(cancellationToken);
        // The cast requires the context to run on Npgsql; with any other provider it throws before
        // anything is read.
        var connection = (NpgsqlConnection)db.Database.GetDbConnection();

        var queued = new List<Guid>();
        // Oldest first, at most 100 per pass; an empty queue yields zero and returns at once.
        await using (var select = new NpgsqlCommand("SELECT \"OrderId\" FROM albetro.sync_kitchen_queue ORDER BY \"CreatedAt\" LIMIT 100", connection))
        await using (var reader = await select.ExecuteReaderAsync(cancellationToken))
            while (await reader.ReadAsync(cancellationToken))
                queued.Add(reader.GetGuid(0));

        var printed = 0;
        foreach (var orderId in queued)
        {
            // Adds the count this call reports, so the total counts tickets, not orders.
            printed += await DispatchOrderAsync(db, orderId, cancellationToken);
            // Each row is deleted on its own right after its dispatch, so an exception stops the
            // loop and leaves that order and all later ones queued.
            await using var remove = new NpgsqlCommand("DELETE FROM albetro.sync_kitchen_queue WHERE \"OrderId\" = @order", connection);
            remove.Parameters.AddWithValue("order", orderId);
            await remove.ExecuteNonQueryAsync(cancellationToken);
        }

        return printed;
    }

    /// <summary>
    /// Queues the kitchen slips of one replicated order on this machine's printers. The order's
    /// preparation tickets arrived with it, so they give the groups and their lines; each confirmed
    /// printer of those groups gets one slip carrying its lines once and the group names as "A + B".
    /// Returns the number of slips queued; an order already sent to the kitchen here prints nothing.
    /// </summary>
    private static async Task<int> DispatchOrderAsync(AlbetroDbContext db, Guid orderId, CancellationToken cancellationToken)
    {
        var order = await db.Orders.AsNoTracking().SingleOrDefaultAsync(x => x.Id == orderId, cancellationToken);
        if (order is null
            || await db.PrintJobs.AnyAsync(x => x.SalesOrderId == orderId && x.Type == PrintJobType.KitchenOrder, cancellationToken))
            return 0;

        var tickets = await db.PreparationTickets.AsNoTracking()
            .Where(x => x.OrderId == orderId && x.Status != PreparationTicketStatus.Cancelled)
            .Join(db.PreparationGroups.AsNoTracking(), x => x.PreparationGroupId, x => x.Id, (ticket, group) => new { ticket.Id, Group = group })
            .ToListAsync(cancellationToken);
        var ticketIds = tickets.Select(x => x.Id).ToList();
        var ticketItems = await db.PreparationTicketItems.AsNoTracking()
            .Where(x => ticketIds.Contains(x.PreparationTicketId))
            .ToListAsync(cancellationToken);
        // Fully voided lines are left off; a partly voided line prints the quantity still due.
        var lines = await db.OrderItems.AsNoTracking()
            .Where(x => x.OrderId == orderId && x.Quantity - x.VoidedQuantity > 0)
            .OrderBy(x => x.CreatedAt).ThenBy(x => x.Id)
            .ToListAsync(cancellationToken);
        var itemsByGroup = tickets.ToDictionary(
            x => x.Group.Id,
            x => (x.Group, Items: lines.Where(item => ticketItems.Any(t => t.PreparationTicketId == x.Id && t.OrderItemId == item.Id)).ToList()));

        var groupIds = itemsByGroup.Where(x => x.Value.Items.Count > 0).Select(x => x.Key).ToList();
        var routes = await db.PreparationGroupPrinters.AsNoTracking()
            .Where(x => groupIds.Contains(x.PreparationGroupId) && x.IsActive && x.Status == PrinterAssignmentStatus.Confirmed)
            .Join(db.Printers.AsNoTracking().Where(x => x.IsActive), x => x.PrinterId, x => x.Id,
                (route, printer) => new { route.PreparationGroupId, Printer = printer })
            .ToListAsync(cancellationToken);
        if (routes.Count == 0) return 0;

        var check = await db.Checks.AsNoTracking().SingleAsync(x => x.Id == order.CheckId, cancellationToken);
        var placeName = await CafeEndpoints.CheckPlaceNameAsync(check.Channel, check.CustomerName, check.ServicePointId, db, cancellationToken, check.RoomId);
        var businessName = await db.Businesses.AsNoTracking().Where(x => x.Id == order.BusinessId).Select(x => x.Name).SingleAsync(cancellationToken);
        var now = DateTimeOffset.UtcNow;
        var slips = 0;
        foreach (var printerRoutes in routes.GroupBy(x => x.Printer.Id))
        {
            var printer = printerRoutes.First().Printer;
            var groups = printerRoutes.Select(x => itemsByGroup[x.PreparationGroupId].Group).OrderBy(x => x.SortOrder).ThenBy(x => x.Name).ToList();
            var items = lines.Where(item => groups.Any(group => itemsByGroup[group.Id].Items.Contains(item))).ToList();
            var payload = new ReceiptPayload(
                PrintJobType.KitchenOrder,
                businessName,
                placeName,
                check.Number,
                order.SequenceNumber,
                now,
                items.Select(x => new ReceiptItem(x.ProductNameSnapshot, x.Quantity - x.VoidedQuantity, x.UnitPriceKurus, x.LineTotalKurus, x.Note, 0m, x.VoidedQuantity, CafeEndpoints.OptionSummary(x.SelectedOptionsJson))).ToArray(),
                0,
                OutputGroupName: string.Join(" + ", groups.Select(x => x.Name)));
            db.PrintJobs.Add(new PrintJob
            {
                BusinessId = order.BusinessId,
                PrinterId = printer.Id,
                SalesOrderId = order.Id,
                Type = PrintJobType.KitchenOrder,
                Status = PrintJobStatus.Queued,
                IdempotencyKey = Guid.CreateVersion7(),
                PayloadJson = JsonSerializer.Serialize(payload, ReceiptSerialization.Options)
            });
            foreach (var group in groups)
                db.OrderItemPrintDestinations.AddRange(itemsByGroup[group.Id].Items.Select(item => new OrderItemPrintDestination
                {
                    BusinessId = order.BusinessId,
                    OrderItemId = item.Id,
                    PreparationGroupId = group.Id,
                    PrinterId = printer.Id
                }));
            slips++;
        }
        await db.SaveChangesAsync(cancellationToken);
        return slips;
    }
}
