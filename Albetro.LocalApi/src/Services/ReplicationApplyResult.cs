namespace Albetro.LocalApi.Services;

/// <summary>Bir çoğaltma paketinin uygulanma sonucu: uygulanan ve çakışan
/// değişiklik sayıları ile etkilenen tablolar.</summary>
public sealed record ReplicationApplyResult(int Applied, int Conflicts, IReadOnlySet<string> Tables);
