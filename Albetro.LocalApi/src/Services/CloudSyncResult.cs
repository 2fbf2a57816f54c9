/*
 * Immutable positional record holding sync counts, last accepted sequence and an optional
 * completion time, compared by value.
 */
namespace Albetro.LocalApi.Services;

public sealed record CloudSyncResult(
    int AcceptedCount,
    int DuplicateCount,
    long PendingEventCount,
    long LastAcceptedSequence,
    DateTimeOffset? CompletedAt);
