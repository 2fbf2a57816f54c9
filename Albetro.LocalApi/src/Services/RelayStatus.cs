using System.Collections.Concurrent;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Snapshot of a business's relay connection: whether it is connected, when that last
/// changed, and <c>LastError</c>, a short reason for the last failure if any.
/// </summary>
public sealed record RelayConnectionState(bool Connected, DateTimeOffset ChangedAt, string? LastError);

/// <summary>
/// Thread-safe in-memory state tracker for the per-business relay links. Lives purely in
/// memory — cleared on process restart.
/// </summary>
public sealed class RelayStatus
{
    private readonly ConcurrentDictionary<Guid, RelayConnectionState> _states = new();

    /// <summary>
    /// Returns null for a business never set or since removed.
    /// </summary>
    public RelayConnectionState? Get(Guid businessId) =>
        _states.TryGetValue(businessId, out var s) ? s : null;

    /// <summary>
    /// Overwrites any earlier entry and stamps the change with the current UTC time, even when the
    /// connected flag is unchanged, so ChangedAt records the latest call.
    /// </summary>
    internal void Set(Guid businessId, bool connected, string? lastError = null) =>
        _states[businessId] = new RelayConnectionState(connected, DateTimeOffset.UtcNow, lastError);

    /// <summary>
    /// Removing an absent business does nothing.
    /// </summary>
    internal void Remove(Guid businessId) => _states.TryRemove(businessId, out _);
}
