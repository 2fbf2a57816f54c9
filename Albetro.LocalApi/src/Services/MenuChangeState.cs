using System.Collections.Concurrent;

namespace Albetro.LocalApi.Services;

/// <summary>
/// How many pending menu changes from the central were applied and how many rejected.
/// </summary>
public sealed record MenuChangeApplyResult(int Applied, int Rejected);

/// <summary>
/// Process-wide memory of the menu change applier. Lives only in memory, so a restart gives every
/// pending change fresh attempts.
/// </summary>
public sealed class MenuChangeState
{
    /// <summary>
    /// Consecutive unexpected failures per change id; cleared once the change's result is posted.
    /// </summary>
    internal ConcurrentDictionary<Guid, int> FailedAttempts { get; } = new();
}
