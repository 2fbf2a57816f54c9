using Albetro.LocalApi.Data;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Posts the due nights of checked-in stays to their room accounts (<see cref="NightCharges.PostDueForAllAsync"/>)
/// every few minutes, so a night is charged soon after the business's check-out hour.
/// </summary>
public sealed class NightChargeWorker(
    IServiceScopeFactory scopeFactory,
    MaintenanceModeCoordinator maintenance,
    ILogger<NightChargeWorker> logger) : BackgroundService
{
    private static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);

    /// <summary>Repeated failures are logged at most once an hour.</summary>
    private static readonly TimeSpan WarningInterval = TimeSpan.FromHours(1);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        DateTimeOffset? lastWarning = null;
        await Task.Delay(InitialDelay, stoppingToken);
        using var timer = new PeriodicTimer(Interval);
        do
        {
            try
            {
                // A maintenance operation (restore, repair) waits for the pass, and can cancel it.
                await using var operation = await maintenance.EnterOperationAsync(stoppingToken);
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, maintenance.WorkerCancellationToken);
                await using var scope = scopeFactory.CreateAsyncScope();
                var db = scope.ServiceProvider.GetRequiredService<AlbetroDbContext>();
                var posted = await NightCharges.PostDueForAllAsync(db, DateTimeOffset.UtcNow, linked.Token);
                if (posted > 0)
                {
                    logger.LogInformation("Oda hesaplarına {Count} gecelik konaklama ücreti yazıldı.", posted);
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (OperationCanceledException)
            {
                // Maintenance cancelled this pass; the next tick tries again.
            }
            catch (Exception ex) // broad: a background worker must never die
            {
                var now = DateTimeOffset.UtcNow;
                if (lastWarning == null || now - lastWarning >= WarningInterval)
                {
                    logger.LogWarning(ex, "Gece ücretleri bu turda yazılamadı; yeniden denenecek.");
                    lastWarning = now;
                }
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}
