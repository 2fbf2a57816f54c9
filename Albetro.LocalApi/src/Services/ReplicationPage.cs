using Albetro.LocalApi.Contracts;

namespace Albetro.LocalApi.Services;

// Checkpoint'ten sonraki bir sayfa değişiklik; daha sayfa varsa More ile işaretlenir.
public sealed record ReplicationPage(IReadOnlyList<ReplicationChange> Changes, bool More);
