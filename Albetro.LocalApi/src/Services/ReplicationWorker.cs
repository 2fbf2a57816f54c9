using System.Threading.Channels;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;

namespace Albetro.LocalApi.Services;

// Eşitlemeyi yapan işçi: ReplicationClient'ı çalıştırır ve idle aralığıyla bekler.
// Sağlayıcıyı her turda yeni kapsamda çözer; böylece canlı ayar değişikliği bir sonraki turda geçerli olur.
public sealed class ReplicationWorker : BackgroundService
{
    // Birden çok değişiklik neredeyse aynı anda gelirse bir kez uyandırmak yeterli.
    internal static readonly TimeSpan CoalesceDelay = TimeSpan.FromSeconds(1);

    private readonly IServiceScopeFactory _scopes;
    private readonly ChangeSignals _signals;
    private readonly ReplicationFlush _flush;
    private readonly IConfiguration _configuration;
    private readonly ILogger<ReplicationWorker> _log;

    public ReplicationWorker(
        IServiceScopeFactory scopes, ChangeSignals signals, ReplicationFlush flush,
        IConfiguration configuration, ILogger<ReplicationWorker> logger)
    {
        _scopes = scopes;
        _signals = signals;
        _flush = flush;
        _configuration = configuration;
        _log = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Interval is read once at startup and clamped to 1..300 seconds; a value of 0 or 1000
        // becomes 1 or 300.
        var idle = TimeSpan.FromSeconds(Math.Clamp(
            _configuration.GetValue("Replication:IntervalSeconds", 10), 1, 300));
        using var subscription = _signals.Subscribe();
        try
        {
            // İlk tur başlangıç gecikmesinden sonra gelir; acil istek bu beklemeyi kısaltır.
            var initial = TimeSpan.FromSeconds(Math.Clamp(
                _configuration.GetValue("Replication:InitialDelaySeconds", 20), 0, 300));
            // A fresh empty channel is passed so local change signals cannot cut the initial delay
            // short; only an urgent request or the timeout ends it.
            await WaitAsync(Channel.CreateUnbounded<string>().Reader, _flush.Urgent, initial, TimeSpan.Zero, stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                // Each round reports its result to the flush gate even when it throws, so callers
                // waiting in CatchUpAsync are always released.
                var wait = await RunRoundAsync(async cancellationToken =>
                    {
                        // Sağlayıcıyı her turda yeni kapsamda çöz: canlı ayar değişikliği bir sonraki turda geçerli olsun.
                        using var scope = _scopes.CreateScope();
                        var client = scope.ServiceProvider.GetRequiredService<ReplicationClient>();
                        var wait = await client.RunOnceAsync(idle, cancellationToken);
                        return new ReplicationRound(
                            wait, client.CaughtUp, client.CloudUnreachable, client.CentralUnreachable);
                    },
                    _flush, _log, stoppingToken);
                // The wait returned by the round sets the timer; zero or negative means the next
                // round starts immediately.
                await WaitAsync(subscription.Reader, _flush.Urgent, wait, CoalesceDelay, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }

    // Tur hatası işçiyi durdurmaz: bulut ulaşılamıyor sayılır ve 30 saniye sonra yeniden denenir.
    internal static async Task<TimeSpan> RunRoundAsync(
        Func<CancellationToken, Task<ReplicationRound>> round, ReplicationFlush flush,
        ILogger logger, CancellationToken cancellationToken)
    {
        ReplicationRound result;
        try
        {
            // A cancellation caused by the stopping token propagates to ExecuteAsync; any other
            // exception, including a cancellation from elsewhere, is turned into a failed round.
            result = await round(cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            logger.LogWarning(ex, "Eşitleme turu bitmedi; sonra yeniden denenecek.");
            // CentralUnreachable keeps its default of false here, so a thrown round marks only the
            // cloud as unreachable.
            result = new ReplicationRound(TimeSpan.FromSeconds(30), CaughtUp: false, CloudUnreachable: true);
        }
        flush.RoundCompleted(
            result.CaughtUp, result.CloudUnreachable, result.CentralUnreachable);
        return result.Wait;
    }

    // Zamanlayıcı beklemeyi sınırlar; yeni yerel değişiklik veya acil istek erken uyandırır.
    internal static async Task WaitAsync(ChannelReader<string> changes, ChannelReader<bool> urgent, TimeSpan wait, TimeSpan coalesce, CancellationToken cancellationToken)
    {
        if (wait <= TimeSpan.Zero)
        {
            return;
        }
        using var timer = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timer.CancelAfter(wait);
        try
        {
            // Both waits share the timer token, so when the timeout elapses both tasks are
            // canceled and WhenAny returns a canceled task.
            var change = changes.WaitToReadAsync(timer.Token).AsTask();
            var hurry = urgent.WaitToReadAsync(timer.Token).AsTask();
            var first = await Task.WhenAny(change, hurry);
            // Timeout or shutdown: nothing is drained, so signals that arrive late are kept for
            // the next wait.
            if (first.IsCanceled)
            {
                return;
            }
            // Önce değişiklik geldiyse kısa süre daha bekle ki yakın değişiklikler tek turda toplansın;
            // acil istek bu beklemeyi keser.
            if (first == change && !hurry.IsCompleted)
            {
                // The delay can end by cancellation when the overall wait expires; WhenAny does
                // not throw, so draining still happens.
                await Task.WhenAny(Task.Delay(coalesce, timer.Token), hurry);
            }
            // Bekleyen sinyalleri boşalt: gelecek tur hepsini kapsar.
            while (changes.TryRead(out _)) { }
            while (urgent.TryRead(out _)) { }
        }
        finally
        {
            // Canceling here also ends whichever WaitToReadAsync task did not finish, so it does
            // not outlive this call.
            timer.Cancel();
        }
    }
}

// Bir turun sonucu: sonraki bekleme ve turun işaretleri.
public readonly record struct ReplicationRound(TimeSpan Wait, bool CaughtUp, bool CloudUnreachable = false, bool CentralUnreachable = false);
