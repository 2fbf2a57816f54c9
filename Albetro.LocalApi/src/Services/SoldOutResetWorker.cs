using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Data;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Makes products marked "sold out today" available again once their SoldOutUntil (the next local
/// midnight) has passed.
/// </summary>
public sealed class SoldOutResetWorker(
    IServiceScopeFactory scopeFactory,
    MaintenanceModeCoordinator maintenance,
    ILogger<SoldOutResetWorker> logger) : BackgroundService
{
    private static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);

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
                await using var operation = await maintenance.EnterOperationAsync(stoppingToken);
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, maintenance.WorkerCancellationToken);
                await using var scope = scopeFactory.CreateAsyncScope();
                var db = scope.ServiceProvider.GetRequiredService<AlbetroDbContext>();
                var now = DateTimeOffset.UtcNow;
                // Products are loaded and saved through the context, so their versions rise and
                // menu snapshots pick up the change.
                var due = await db.Products.Where(x => x.SoldOutUntil != null && x.SoldOutUntil <= now).ToListAsync(linked.Token);
                foreach (var product in due)
                {
                    product.IsAvailable = true;
                    product.SoldOutUntil = null;
                }
                if (due.Count > 0)
                {
                    await db.SaveChangesAsync(linked.Token);
                    logger.LogInformation("{Count} tükendi ürünü yeniden satışa açıldı.", due.Count);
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
                    logger.LogWarning(ex, "Tükendi ürünleri bu turda satışa açılamadı; yeniden denenecek.");
                    lastWarning = now;
                }
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}
