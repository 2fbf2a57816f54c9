using System.Collections.Concurrent;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Holds a parsed menu-PDF import between the preview and execute steps of the
/// two-phase menu import flow, keyed by preview id and bound to one business.
/// Entries expire after 30 minutes and at most a handful are ever held at once.
/// </summary>
public sealed class MenuPdfImportStore
{
    static readonly TimeSpan Ttl = TimeSpan.FromMinutes(30);
    /// <summary>
    /// When full, the oldest entries are dropped before adding, so a new preview can evict another
    /// business's unconfirmed preview.
    /// </summary>
    const int MaxPreviews = 4;

    readonly object _lock = new();
    readonly Dictionary<Guid, Entry> _entries = new();

    sealed record Entry(Guid BusinessId, DateTimeOffset CreatedAt, IReadOnlyList<ParsedMenuItem> Items);

    public Guid Set(Guid businessId, IReadOnlyList<ParsedMenuItem> items)
    {
        // Ids are time-ordered but still unguessable enough to key a single preview; each call
        // creates a fresh entry, even for the same business.
        var id = Guid.CreateVersion7();
        lock (_lock)
        {
            EvictStale();
            while (_entries.Count >= MaxPreviews)
            {
                var oldest = _entries.OrderBy(kv => kv.Value.CreatedAt).First().Key;
                _entries.Remove(oldest);
            }
            _entries[id] = new Entry(businessId, DateTimeOffset.UtcNow, items);
        }
        return id;
    }

    public IReadOnlyList<ParsedMenuItem>? Get(Guid previewId, Guid businessId)
    {
        lock (_lock)
        {
            EvictStale();
            return _entries.TryGetValue(previewId, out var e) && e.BusinessId == businessId
                ? e.Items
                : null;
        }
    }

    public void Remove(Guid previewId)
    {
        // Remove does not check the business, so a caller must already have passed Get with the
        // right business id.
        lock (_lock) _entries.Remove(previewId);
    }

    void EvictStale()
    {
        var now = DateTimeOffset.UtcNow;
        var expired = _entries.Where(kv => now - kv.Value.CreatedAt > Ttl).Select(kv => kv.Key).ToList();
        foreach (var id in expired) _entries.Remove(id);
    }
}
