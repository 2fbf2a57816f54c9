using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Services;

/// <summary>
/// The set of payment rows a cashier must not be able to act on themselves:
/// each row in a real (purchase, reversal) pair, and the refund its achat sits
/// under. A single source of the pairing rule, so the PCPoS read API and the
/// cash-close totals cannot drift apart.
///
/// The reversal's CashPaymentId is a weak reference: ON DELETE SET NULL severs
/// the pair once a purchase is hard-deleted, which an accepted sync proposal's
/// cascade legitimately does -- orphaning its target's Payments rows. An
/// unpaired reversal is ordinary void of an open check, never a lock on the
/// unrelated tab that happened to sit under it when the sever made the id point
/// there.
/// </summary>
public static class ReversalPairing
{
    /// <summary>Error code stamped on every row payment reversal writes.</summary>
    public const string ReversalErrorCode = "PAYMENT_REVERSAL";

    public static HashSet<Guid> PairedIds(
        IEnumerable<(Guid Id, PaymentStatus Status, string? ErrorCode, Guid? CashPaymentId)> payments)
    {
        // Materialized once because the rows are enumerated twice and the source may be a one-shot
        // query.
        var rows = payments.ToList();
        // Only succeeded rows can be a pair's target, so a reversal pointing at a failed or
        // reversed row locks nothing.
        var succeeded = rows
            .Where(payment => payment.Status == PaymentStatus.Succeeded)
            .Select(payment => payment.Id)
            .ToHashSet();

        var paired = new HashSet<Guid>();
        foreach (var payment in rows)
        {
            if (payment.Status != PaymentStatus.Reversed) continue;
            if (payment.ErrorCode != ReversalErrorCode) continue;
            // A null CashPaymentId, left after the purchase was hard-deleted, is the unpaired case
            // and locks nothing.
            if (payment.CashPaymentId is not { } target) continue;
            if (!succeeded.Contains(target)) continue;
            // Both sides are locked; a purchase with several matching reversals is still added
            // only once.
            paired.Add(payment.Id);
            paired.Add(target);
        }
        return paired;
    }
}
