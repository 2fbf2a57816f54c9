using System.Collections.Concurrent;

namespace Albetro.LocalApi.Endpoints;

/// <summary>
/// Tracks failed guest attempts per room over a sliding one-hour window; a room counts as locked
/// once 20 failures fall inside it.
/// </summary>
public sealed class RoomGuestAttempts
{
    internal const int Limit = 20;

    internal static readonly TimeSpan Window = TimeSpan.FromHours(1);

    /// <summary>
    /// Each queue keeps timestamps oldest first and is locked on itself, because Queue is not
    /// thread-safe.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Queue<DateTimeOffset>> _failures = new ConcurrentDictionary<Guid, Queue<DateTimeOffset>>();

    internal Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.UtcNow;

    public bool IsLocked(Guid roomId)
    {
        // A room with no recorded failure is not locked, and checking adds no entry.
        if (!_failures.TryGetValue(roomId, out Queue<DateTimeOffset>? failures))
        {
            return false;
        }

        lock (failures)
        {
            Prune(failures);
            return failures.Count >= Limit;
        }
    }

    public void Fail(Guid roomId)
    {
        Queue<DateTimeOffset> failures = _failures.GetOrAdd(roomId, (Guid _) => new Queue<DateTimeOffset>());
        lock (failures)
        {
            Prune(failures);
            failures.Enqueue(Now());
        }
    }

    private void Prune(Queue<DateTimeOffset> failures)
    {
        DateTimeOffset cutoff = Now() - Window;
        // A failure exactly one Window old is dropped: one at 10:00 no longer counts at 11:00.
        while (failures.Count > 0 && failures.Peek() <= cutoff)
        {
            failures.Dequeue();
        }
    }
}
