/*
 * Every six hours, starting two minutes after start-up, opens a fresh scope and database context
 * and purges guest identity details whose retention has passed. Each pass runs as one operation
 * under the maintenance coordinator, ends the worker on host shutdown, and is retried on the next
 * tick after any other failure.
 */
using Albetro.LocalApi.Data;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Erases guest identity details once their retention period has passed
/// (<see cref="GuestIdentity.PurgeExpiredAsync"/>), a few times a day.
/// </summary>
public sealed class GuestIdentityWorker(
    IServiceScopeFactory scopeFactory,
    MaintenanceModeCoordinator maintenance,
    ILogger<GuestIdentityWorker> logger) : BackgroundService
{
    private static readonly TimeSpan InitialDelay = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan Interval = TimeSpan.FromHours(6);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Task.Delay(InitialDelay, stoppingToken);
        // Because the loop is do-while, the first pass runs as soon as the initial delay ends
        // rather than six hours later.
        using var timer = new PeriodicTimer(Interval);
        do
        {
            try
            {
                await using var operation = await maintenance.EnterOperationAsync(stoppingToken);
                // Either host shutdown or the coordinator's worker token cancels the purge, and
                // which one fired decides the catch clause taken below.
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, maintenance.WorkerCancellationToken);
                await using var scope = scopeFactory.CreateAsyncScope();
                var db = scope.ServiceProvider.GetRequiredService<AlbetroDbContext>();
                var erased = await GuestIdentity.PurgeExpiredAsync(db, DateTimeOffset.UtcNow, linked.Token);
                if (erased > 0)
                {
                    logger.LogInformation(
                        "Saklama süresi dolan {Count} konaklayanın kimlik ayrıntıları silindi.", erased);
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Shutdown ends the worker, while a cancellation from the coordinator alone falls
                // to the next clause and the loop continues.
                return;
            }
            catch (OperationCanceledException)
            {
                // Maintenance cancelled this pass; the next tick tries again.
            }
            catch (Exception ex) // broad: a background worker must never die
            {
                logger.LogWarning(ex, "Kimlik ayrıntıları bu turda silinemedi; yeniden denenecek.");
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}
