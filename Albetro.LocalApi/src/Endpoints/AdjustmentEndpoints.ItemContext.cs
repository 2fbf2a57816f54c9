/*
 * Looks up an order item and its check within one business, and tells whether a check still holds
 * any unvoided quantity. LoadItemContextAsync queries without AsNoTracking, so the entities it
 * returns are tracked by the context; HasRemainingItemsAsync only reads, untracked.
 */
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Endpoints;

public static partial class AdjustmentEndpoints
{
    private static async Task<bool> HasRemainingItemsAsync(
        Guid checkId,
        OrderItem changedItem,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        // The changed item's in-memory values come first. For example, Quantity 3 with
        // VoidedQuantity 2 leaves 1, so this returns true without a query.
        if (changedItem.Quantity - changedItem.VoidedQuantity > 0m)
        {
            return true;
        }

        // The changed item's own row is excluded so that only its in-memory quantities count, and
        // items on cancelled orders are ignored.
        return await db.OrderItems
            .AsNoTracking()
            .Join(db.Orders.AsNoTracking(), item => item.OrderId, order => order.Id, (item, order) => new { item, order })
            .Where(pair => pair.order.CheckId == checkId
                           && pair.order.Status != OrderStatus.Cancelled
                           && pair.item.Id != changedItem.Id
                           && pair.item.Quantity - pair.item.VoidedQuantity > 0m)
            .Select(pair => pair.item.Id)
            .AnyAsync(cancellationToken);
    }

    private static async Task<(SalesCheck Check, OrderItem Item)?> LoadItemContextAsync(
        Guid businessId,
        Guid checkId,
        Guid itemId,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        var item = await db.OrderItems
            .Join(db.Orders, orderItem => orderItem.OrderId, order => order.Id, (orderItem, order) => new { orderItem, order })
            .Where(pair => pair.orderItem.Id == itemId && pair.order.CheckId == checkId && pair.order.BusinessId == businessId)
            .Select(pair => pair.orderItem)
            .SingleOrDefaultAsync(cancellationToken);
        // The item and the check are fetched in separate queries, and the result is null when
        // either is missing or outside the business.
        var check = await db.Checks.SingleOrDefaultAsync(
            x => x.Id == checkId && x.BusinessId == businessId,
            cancellationToken);
        if (item is not null && check is not null)
        {
            return (check, item);
        }

        return null;
    }
}
