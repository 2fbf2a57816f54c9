using System.Collections.Concurrent;

namespace Albetro.LocalApi.Services;

/// <summary>
/// In-memory record of the owner summaries already sent, per business and day, and the wake-up
/// signal of their worker. Cleared on restart, so the first pass after a start sends again.
/// </summary>
public sealed class OwnerSummaryState
{
    /// <summary>
    /// Max count 1 collapses any number of wake-ups into one pending signal.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);

    /// <summary>
    /// Serializes sending, so two callers never upload the same day at once.
    /// </summary>
    internal SemaphoreSlim Gate { get; } = new(1, 1);

    /// <summary>
    /// Fingerprint of the summary last sent for a business day.
    /// </summary>
    internal ConcurrentDictionary<(Guid BusinessId, DateOnly Day), string> SentFingerprints { get; } = new();

    /// <summary>
    /// When the summary of a business day was last sent.
    /// </summary>
    internal ConcurrentDictionary<(Guid BusinessId, DateOnly Day), DateTimeOffset> SentAt { get; } = new();

    /// <summary>
    /// When the previous days of a business were last checked for changes.
    /// </summary>
    internal ConcurrentDictionary<Guid, DateTimeOffset> LastRecentDaysSweep { get; } = new();

    public void WakeWorker()
    {
        try
        {
            _wake.Release();
        }
        catch (SemaphoreFullException)
        {
            // Already signalled; the worker takes the latest state on its next pass.
        }
    }

    /// <summary>
    /// True when woken, false when the delay ran out; cancellation throws.
    /// </summary>
    public Task<bool> WaitForWakeAsync(TimeSpan delay, CancellationToken cancellationToken) =>
        _wake.WaitAsync(delay, cancellationToken);
}
