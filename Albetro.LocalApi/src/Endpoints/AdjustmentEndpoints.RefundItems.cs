/*
 * Works out which order items a refund on a check gives back and turns them into per-item payment
 * allocation rows. It also builds the name-and-quantity list that the audit keeps.
 * ResolveRefundItemsAsync calls AlreadyRefundedByItemAsync, so every item is checked against the
 * units earlier reversals already took back. RefundedItemsAsync reads the same requests on its
 * own. A failure comes back as a RefundItemResolution with null allocations and a Turkish message.
 */
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static partial class AdjustmentEndpoints
{
    /// <summary>
    /// Sums, per order item, the allocated units of this check's payments that are Reversed and
    /// point at an original payment. Payments carrying ReversalPairing.ReversalErrorCode are left
    /// out. An item with no such rows is absent from the result, which callers read as zero.
    /// </summary>
    private static async Task<Dictionary<Guid, decimal>> AlreadyRefundedByItemAsync(Guid checkId, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        return await (
            from allocation in db.PaymentItemAllocations.AsNoTracking()
            join payment in db.Payments.AsNoTracking() on allocation.PaymentId equals payment.Id
            where payment.CheckId == checkId
                && payment.Status == PaymentStatus.Reversed
                && payment.ReversalOfPaymentId != null
                && payment.ErrorCode != ReversalPairing.ReversalErrorCode
            group allocation by allocation.OrderItemId into byItem
            select new { byItem.Key, Quantity = byItem.Sum(x => x.Quantity) })
            .ToDictionaryAsync(x => x.Key, x => x.Quantity, cancellationToken);
    }

    /// <summary>
    /// Turns the items named by a refund into allocation rows. No items gives an empty list;
    /// otherwise each item must be on the check, may give back at most its paid units not yet
    /// refunded, and the rounded shares must add up to the refund amount.
    /// </summary>
    private static async Task<RefundItemResolution> ResolveRefundItemsAsync(
        Guid businessId,
        Guid checkId,
        long amountKurus,
        IReadOnlyList<RefundItemRequest>? requests,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        // A refund with no items is amount-only, so it gets an empty allocation list and no error.
        if (requests is null || requests.Count == 0)
            return new RefundItemResolution([], null);
        // One bad line, with an empty item id or a quantity of zero or less, rejects the whole
        // request.
        if (requests.Any(x => x.OrderItemId == Guid.Empty || x.Quantity <= 0))
            return new RefundItemResolution(null, "İade satırı geçersiz: her satırda ürün ve sıfırdan büyük miktar olmalıdır.");

        // Lines for the same item are merged: two lines of 1 unit for one item become a request
        // for 2.
        var requested = requests
            .GroupBy(x => x.OrderItemId)
            .ToDictionary(x => x.Key, x => x.Sum(value => value.Quantity));
        var itemIds = requested.Keys.ToList();
        var items = await (
                from item in db.OrderItems.AsNoTracking()
                join order in db.Orders.AsNoTracking() on item.OrderId equals order.Id
                where item.BusinessId == businessId && order.CheckId == checkId && itemIds.Contains(item.Id)
                select item)
            .ToListAsync(cancellationToken);
        // The query keeps only items of this business whose order sits on this check. A shorter
        // list means some id is unknown or belongs elsewhere, so the refund fails as a whole.
        if (items.Count != itemIds.Count)
            return new RefundItemResolution(null, "İade edilecek ürünlerden biri bu adisyonda yok; adisyonu yenileyin.");

        var refunded = await AlreadyRefundedByItemAsync(checkId, db, cancellationToken);
        var allocations = new List<PaymentItemAllocation>();
        foreach (var item in items)
        {
            var quantity = requested[item.Id];
            // Only charged units count. If sold is zero, refundable is zero or less and the check
            // below returns before the division.
            var sold = item.Quantity - item.VoidedQuantity - item.CompedQuantity;
            var refundable = sold - refunded.GetValueOrDefault(item.Id);
            // With 3 sold, 1 already refunded and 3 requested, refundable is 2, so the refund
            // fails with a message allowing at most 2.
            if (quantity > refundable)
                return new RefundItemResolution(null, refundable <= 0
                    ? $"{item.ProductNameSnapshot} için iade edilecek adet kalmadı."
                    : $"{item.ProductNameSnapshot} için en çok {refundable.ToString("0.###", TurkishCulture)} adet iade edilebilir.");
            // Each unit is worth its share of the line total, which already leaves voided and comped
            // units out: 9000 for 3 units gives 6000 for 2.
            allocations.Add(new PaymentItemAllocation
            {
                BusinessId = businessId,
                OrderItemId = item.Id,
                Quantity = quantity,
                AmountKurus = (long)Math.Round(item.LineTotalKurus * quantity / sold, MidpointRounding.AwayFromZero)
            });
        }

        // The rounded shares must equal the amount exactly. Refunding 1 of 3 units from a 10000
        // line gives 3333.33, which rounds to 3333, so amountKurus must be 3333.
        return allocations.Sum(x => x.AmountKurus) == amountKurus
            ? new RefundItemResolution(allocations, null)
            : new RefundItemResolution(null, "İade tutarı seçilen ürünlerin tutarıyla aynı olmalıdır.");
    }

    /// <summary>
    /// The refunded items as the audit records them for the refund slip: name and quantity.
    /// </summary>
    private static async Task<object[]> RefundedItemsAsync(
        Guid checkId,
        IReadOnlyList<RefundItemRequest>? requests,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        // Same empty case as the resolver, so an amount-only refund records no items.
        if (requests is null || requests.Count == 0) return [];
        var ids = requests.Select(x => x.OrderItemId).Distinct().ToList();
        // Unlike the resolver, this lookup is not narrowed by business, only by check.
        var names = await (
                from item in db.OrderItems.AsNoTracking()
                join order in db.Orders.AsNoTracking() on item.OrderId equals order.Id
                where order.CheckId == checkId && ids.Contains(item.Id)
                select new { item.Id, item.ProductNameSnapshot })
            .ToDictionaryAsync(x => x.Id, x => x.ProductNameSnapshot, cancellationToken);
        // Lines are grouped per item as in the resolver. An id that was not found gets an empty
        // name.
        return requests
            .GroupBy(x => x.OrderItemId)
            .Select(x => (object)new { name = names.GetValueOrDefault(x.Key, ""), quantity = x.Sum(value => value.Quantity) })
            .ToArray();
    }
}
