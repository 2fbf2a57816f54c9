using Microsoft.EntityFrameworkCore;

using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Services;

/// <summary>
/// One payment-ledger row reduced to the fields the master Z-report folds into its cash total.
/// </summary>
internal readonly record struct CashPaymentRow(
    PaymentStatus Status,
    long AmountKurus,
    long TipKurus,
    bool Paired = false,
    bool IsReversal = false);

/// <summary>
/// One cashbox movement row: its movement type and amount in kurus.
/// </summary>
internal readonly record struct CashMovementRow(CashMovementType Type, long AmountKurus);

/// <summary>
/// Per-business catalog-side revision — a cheap fingerprint each client polls so it can tell
/// whether its cached catalog snapshot is still current, without downloading the data.
/// Stateless: the value is the sum of the per-table versions composed with the row counts,
/// so a delete, a reorder, and non-optimistic seeds all move it.
/// </summary>
public static class CatalogRevision
{
    /// <summary>
    /// Result looks like "12.340.3.17.0000abcd": product count, product version sum, category
    /// count, category version sum, quick-note stamp.
    /// </summary>
    public static async Task<string> GetAsync(
        AlbetroDbContext db, Guid businessId, CancellationToken cancellationToken)
    {
        // GroupBy on a constant folds every row of the business into one group, so count and sum
        // come back in a single query; with no rows the result is null and the revision uses 0 for
        // both.
        var p = await db.Products.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .GroupBy(_ => 1)
            .Select(g => new { Count = g.Count(), Sum = g.Sum(x => x.Version) })
            .SingleOrDefaultAsync(cancellationToken);
        var c = await db.ProductCategories.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .GroupBy(_ => 1)
            .Select(g => new { Count = g.Count(), Sum = g.Sum(x => x.Version) })
            .SingleOrDefaultAsync(cancellationToken);
        var quickNotes = await db.BusinessSettings.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .Select(x => x.QuickNotes)
            .SingleOrDefaultAsync(cancellationToken);
        // The quick-note list rides the catalog-side poll (it's a configurable picker, not a
        // sale), so fold a stable fingerprint of it into the revision — editing the list dirties
        // the client's catalog cache like any other catalog edit. FNV-1a is deterministic, unlike
        // string.GetHashCode, so the revision is identical across processes and restarts.
        return $"{p?.Count ?? 0}.{p?.Sum ?? 0L}.{c?.Count ?? 0}.{c?.Sum ?? 0L}.{Stamp(quickNotes)}";
    }

    private static string Stamp(string? text)
    {
        // Null and empty settings both stamp as "0", so clearing the list and never setting it
        // give the same revision.
        if (string.IsNullOrEmpty(text)) return "0";
        unchecked
        {
            uint hash = 2166136261;
            // Hashes UTF-16 code units, not bytes, and unchecked lets the multiply wrap at 32
            // bits.
            foreach (var ch in text) hash = (hash ^ ch) * 16777619;
            // Eight lowercase hex digits, zero-padded, so a hash of 0xAB stamps as "000000ab".
            return hash.ToString("x8");
        }
    }
}
