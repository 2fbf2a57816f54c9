using System.Collections.Concurrent;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Wake-up signal for the menu snapshot worker — pokes it the instant a product
/// mutation (or an explicit publish) happens, instead of waiting out its poll
/// interval.
/// </summary>
public sealed class MenuSnapshotState
{
    /// <summary>
    /// Max count 1 collapses any number of wake-ups into one pending signal.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);

    /// <summary>
    /// Per branch, the publish key of the snapshot last handed on for publishing
    /// and the time it was sent.
    /// </summary>
    internal ConcurrentDictionary<Guid, (string PublishKey, DateTimeOffset SentAt)> Sent { get; } = new();

    /// <summary>
    /// Per-product image key cache, keyed by product id and tagged with the
    /// product's image update time and sort order.
    /// </summary>
    internal ConcurrentDictionary<Guid, (DateTimeOffset? ImageUpdatedAt, int SortOrder, string Key)> ImageHashes { get; } = new();

    /// <summary>
    /// Serializes access to the shared snapshot state.
    /// </summary>
    internal SemaphoreSlim Gate { get; } = new(1, 1);

    public void WakeWorker()
    {
        try
        {
            // Release succeeds only while no signal is pending; a second call before the worker
            // waits throws SemaphoreFullException.
            _wake.Release();
        }
        catch (SemaphoreFullException)
        {
            // Already signalled — the worker will pick up the latest change on
            // its next pass regardless.
        }
    }

    /// <summary>
    /// Returns true when woken and false when the delay ran out, so the worker polls even without a
    /// signal. Cancellation throws rather than returning.
    /// </summary>
    public Task<bool> WaitForWakeAsync(TimeSpan delay, CancellationToken cancellationToken) =>
        _wake.WaitAsync(delay, cancellationToken);
}
