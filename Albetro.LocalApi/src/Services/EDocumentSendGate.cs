using System.Collections.Concurrent;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Process-wide coordination of e-document sending: one lock per request, so a caller and the
/// background loop never submit the same request twice, and per business the time of the last
/// status and cancellation check, so concurrent callers ask the cloud only once per interval.
/// </summary>
public sealed class EDocumentSendGate
{
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _requests = new();
    private readonly Dictionary<Guid, DateTimeOffset> _statusChecks = new();
    private readonly Dictionary<Guid, DateTimeOffset> _cancellationChecks = new();
    private readonly Lock _lock = new();

    internal SemaphoreSlim For(Guid requestId) => _requests.GetOrAdd(requestId, _ => new SemaphoreSlim(1, 1));

    /// <summary>
    /// True for the one caller that should ask the cloud now: no check started within maxAge. A
    /// zero maxAge always asks.
    /// </summary>
    internal bool TryStartStatusCheck(Guid businessId, DateTimeOffset now, TimeSpan maxAge) =>
        TryStart(_statusChecks, businessId, now, maxAge);

    internal bool TryStartCancellationCheck(Guid businessId, DateTimeOffset now, TimeSpan interval) =>
        TryStart(_cancellationChecks, businessId, now, interval);

    private bool TryStart(Dictionary<Guid, DateTimeOffset> started, Guid businessId, DateTimeOffset now, TimeSpan interval)
    {
        lock (_lock)
        {
            if (started.TryGetValue(businessId, out var last) && now - last < interval)
                return false;
            started[businessId] = now;
            return true;
        }
    }
}
