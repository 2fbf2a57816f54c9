using System.Collections.Concurrent;
using Albetro.LocalApi.Contracts;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Envanterin kanallara itilme durumu, işletme başına bellekte tutulur; süreç yeniden
/// başladığında sıfırlanır.
/// </summary>
public sealed class ChannelSyncState
{
    internal sealed class Business
    {
        /// <summary>
        /// Keyed by channel room type code and night, holding the last pushed availability and price.
        /// </summary>
        public Dictionary<(string ChannelRoomTypeCode, DateOnly Date), (int Available, long? PriceKurus)> Pushed { get; set; } = new();
        public DateTimeOffset? LastPushAt { get; set; }
        public int LastPushRows { get; set; }
        public DateTimeOffset? LastFullPush { get; set; }
        public DateTimeOffset? LastApplyAt { get; set; }
        public DateTimeOffset? PausedUntil { get; set; }
        public string? PauseReason { get; set; }
        public HashSet<Guid> Warned { get; } = [];
    }

    private readonly ConcurrentDictionary<Guid, Business> _businesses = new();
    /// <summary>
    /// Creates an empty state on first use, so every business id gets an entry once touched.
    /// </summary>
    internal Business For(Guid businessId) => _businesses.GetOrAdd(businessId, _ => new Business());

    /// <summary>
    /// Does not create an entry: an unknown business reports zero rows and all times null.
    /// </summary>
    internal ChannelSyncStatus Status(Guid businessId)
        => _businesses.TryGetValue(businessId, out Business? business)
            ? new ChannelSyncStatus(business.LastPushAt, business.LastPushRows, business.LastFullPush,
                business.PausedUntil, business.PauseReason, business.LastApplyAt)
            : new ChannelSyncStatus(null, 0, null, null, null, null);
}

public sealed record ChannelSyncStatus(DateTimeOffset? LastPushAt, int LastPushRows,
    DateTimeOffset? LastFullPushAt, DateTimeOffset? PausedUntil, string? PauseReason, DateTimeOffset? LastApplyAt);

/// Bir eşitleme turunun sonucu: uygulanan mesajlar, sorunlar ve itilen satırlar.
public sealed record ChannelSyncResult(int Applied, int Issues, int PushedRows)
{
    /// <summary>
    /// Shared empty result for a round that applied, flagged and pushed nothing.
    /// </summary>
    public static readonly ChannelSyncResult None = new(0, 0, 0);
}
