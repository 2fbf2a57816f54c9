using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static partial class AdjustmentEndpoints
{
    private static async Task<decimal> PaidQuantityAsync(
        Guid checkId,
        Guid itemId,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        // A reversal is itself a Reversed payment with error code PAYMENT_REVERSAL that points at
        // the payment it undoes; collecting those targets lets the sum skip originals that were
        // reversed.
        var reversedIds = await db.Payments.AsNoTracking()
            .Where(x =>
                x.CheckId == checkId &&
                x.Status == PaymentStatus.Reversed &&
                x.ErrorCode == ReversalPairing.ReversalErrorCode &&
                x.ReversalOfPaymentId != null)
            .Select(x => x.ReversalOfPaymentId!.Value)
            .ToListAsync(cancellationToken);

        // Only Succeeded or ReversalPending payments on this check count, and allocation quantities are
        // summed, so the result is a quantity, not money.
        var paid = await db.PaymentItemAllocations.AsNoTracking()
            .Join(
                db.Payments.AsNoTracking(),
                allocation => allocation.PaymentId,
                payment => payment.Id,
                (allocation, payment) => new { allocation, payment })
            .Where(x =>
                x.payment.CheckId == checkId &&
                (x.payment.Status == PaymentStatus.Succeeded || x.payment.Status == PaymentStatus.ReversalPending) &&
                !reversedIds.Contains(x.payment.Id) &&
                x.allocation.OrderItemId == itemId)
            .SumAsync(x => (decimal?)x.allocation.Quantity, cancellationToken);

        // SumAsync over no matching rows yields null, so an item with no live allocations reports
        // zero paid.
        return paid ?? 0m;
    }
}
