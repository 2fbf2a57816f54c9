using System.Collections.Concurrent;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Remembers which products were already reported as reaching no preparation group, so the
/// waiter is told once per product rather than on every order. The memory lasts until the
/// server restarts.
/// </summary>
public sealed class UnroutedProductNotices
{
    private readonly ConcurrentDictionary<(Guid BusinessId, Guid ProductId), byte> _noticed = new();

    /// <summary>Returns the products not reported before, and marks them as reported.</summary>
    public IReadOnlyList<Guid> ConsumeNew(Guid businessId, IEnumerable<Guid> productIds) =>
        productIds.Distinct().Where(id => _noticed.TryAdd((businessId, id), 0)).ToList();
}
