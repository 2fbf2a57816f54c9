using Albetro.LocalApi.Data;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Sends the outbox of every paired business to the central every 30 seconds. Failures are logged
/// at most once an hour and retried on the next pass; the connection keeps the last error for the
/// cloud status screen.
/// </summary>
public sealed class CloudSyncWorker(
    IServiceScopeFactory scopeFactory,
    MaintenanceModeCoordinator maintenance,
    CloudJobGate gate,
    ILogger<CloudSyncWorker> logger) : BackgroundService
{
    private static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan WarningInterval = TimeSpan.FromHours(1);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        DateTimeOffset? lastWarning = null;
        await Task.Delay(InitialDelay, stoppingToken);
        using var timer = new PeriodicTimer(Interval);
        while (true)
        {
            try
            {
                await using var operation = await maintenance.EnterOperationAsync(stoppingToken);
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, maintenance.WorkerCancellationToken);
                await using var scope = scopeFactory.CreateAsyncScope();
                if (await gate.RunsHereAsync(scope.ServiceProvider.GetRequiredService<AlbetroDbContext>(), linked.Token))
                    await scope.ServiceProvider.GetRequiredService<CloudSyncService>().SyncAllAsync(linked.Token);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (OperationCanceledException)
            {
                // Maintenance cancelled the pass; the next tick tries again.
            }
            catch (Exception ex) // broad: a background worker must never die
            {
                var now = DateTimeOffset.UtcNow;
                if (lastWarning == null || now - lastWarning >= WarningInterval)
                {
                    logger.LogWarning("Bulut eşitlemesi bu turda olmadı: {Reason}", CentralApiException.Describe(ex));
                    lastWarning = now;
                }
            }

            if (!await timer.WaitForNextTickAsync(stoppingToken))
                break;
        }
    }
}
