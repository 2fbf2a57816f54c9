namespace Albetro.LocalApi.Services;

/// <summary>Kaç denemenin katlandığını rakam, nedenini kelime olarak ifade eden
/// özet bir dal kapanışı.</summary>
public sealed record FailureNotice(
    string ErrorKind, int Attempts, TimeSpan Duration)
{
    /// <summary>
    /// Rounded to the nearest minute, so 89 seconds gives 1 and 90 seconds gives 2.
    /// </summary>
    public int Minutes => (int)Math.Round(Duration.TotalMinutes);
}

/// <summary>
/// Aynı sınıftan ART ARDA başarısız adımı tek istisna örneğine indirir.
/// Adım BAŞARIYA DÖNERSE akış kapanır; yeniden denemek dalı ayrıca kapatmaz.
/// </summary>
/// <remarks>
/// Her örnek kendi durum sözlüğünü kendi kilidiyle saklar.
/// </remarks>
public sealed class RepeatedFailureLog
{
    private readonly TimeProvider _time;
    private readonly TimeSpan _summaryInterval;
    /// <summary>
    /// Keys compare ordinally, so keys differing only in case are separate streaks.
    /// </summary>
    private readonly Dictionary<string, Streak> _streaks = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    public RepeatedFailureLog(TimeProvider? timeProvider = null,
        TimeSpan? summaryInterval = null)
    {
        _time = timeProvider ?? TimeProvider.System;
        _summaryInterval = summaryInterval ?? TimeSpan.FromMinutes(30);
    }

    /// <summary>
    /// <c>null</c> döndürürse bu uyarı katlanmıştır; çağıran hiçbir şey yazmaz.
    /// Özet, son bildirimden en az özet aralığı geçince döner; süre akışın
    /// başından ölçülür.
    /// </summary>
    public FailureNotice? Observe(string key, string errorKind)
    {
        var now = _time.GetUtcNow();
        lock (_gate)
        {
            // A new key or a changed error kind starts a fresh streak and is always reported at
            // once with one attempt.
            if (!_streaks.TryGetValue(key, out var streak)
                || !string.Equals(streak.ErrorKind, errorKind, StringComparison.Ordinal))
            {
                _streaks[key] = new Streak(errorKind, now);
                return new FailureNotice(errorKind, Attempts: 1, TimeSpan.Zero);
            }

            streak.Attempts++;
            // Within the interval the attempt is still counted, only the report is suppressed.
            if (now - streak.LastReportedAt < _summaryInterval) return null;

            // The interval restarts from this report, while Duration stays measured from the
            // streak start; with a 30-minute interval, reports come at about 30, 60, 90 minutes.
            streak.LastReportedAt = now;
            return new FailureNotice(errorKind, streak.Attempts, now - streak.StartedAt);
        }
    }

    /// <summary>
    /// BAŞARIDA çağrılır; başarısızlık sürerken ÇAĞRILMAZ ki <c>Attempts</c>
    /// yalnız ardışık başarısızlıkları saysın. Yalnız açık bir akış varsa
    /// değer döner.
    /// </summary>
    public FailureNotice? Clear(string key)
    {
        var now = _time.GetUtcNow();
        lock (_gate)
        {
            // Returns null for an unknown key, so repeated successes report nothing.
            if (!_streaks.Remove(key, out var streak)) return null;
            return new FailureNotice(streak.ErrorKind, streak.Attempts, now - streak.StartedAt);
        }
    }

    private sealed class Streak(string errorKind, DateTimeOffset startedAt)
    {
        public string ErrorKind { get; } = errorKind;
        public DateTimeOffset StartedAt { get; } = startedAt;
        public DateTimeOffset LastReportedAt { get; set; } = startedAt;
        /// <summary>
        /// Starts at one because the failure that opens the streak is its first attempt.
        /// </summary>
        public int Attempts { get; set; } = 1;
    }
}
