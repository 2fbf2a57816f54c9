using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Endpoints;

public static partial class AdjustmentEndpoints
{
    /// <summary>
    /// Returns refunded quantity per order item for one check; items with no qualifying refund are
    /// absent from the map, so callers must treat a missing key as zero.
    /// </summary>
    private static async Task<Dictionary<Guid, decimal>> AlreadyRefundedByItemAsync(Guid checkId, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        // Only reversed payments pointing at an earlier payment count, excluding full reversals;
        // quantities are summed per item across all such refunds.
        return await (
            from allocation in db.PaymentItemAllocations.AsNoTracking()
            join payment in db.Payments.AsNoTracking() on allocation.PaymentId equals payment.Id
            where payment.CheckId == checkId
                && payment.Status == PaymentStatus.Reversed
                && payment.ReversalOfPaymentId != null
                && payment.ErrorCode != "PAYMENT_REVERSAL"
            group allocation by allocation.OrderItemId into byItem
            select new { byItem.Key, Quantity = byItem.Sum(x => x.Quantity) })
            .ToDictionaryAsync(x => x.Key, x => x.Quantity, cancellationToken);
    }
}
