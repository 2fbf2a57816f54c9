namespace Albetro.LocalApi.Services;

/// <summary>
/// Reports the server's devices to the central: a heartbeat every minute, and the full inventory at
/// start, every six hours, and whenever the devices seen by the health registry change. Failures
/// are logged at most once an hour.
/// </summary>
public sealed class DeviceInventoryWorker(
    IServiceScopeFactory scopeFactory,
    DeviceHealthRegistry healthRegistry,
    MaintenanceModeCoordinator maintenance,
    ILogger<DeviceInventoryWorker> logger) : BackgroundService
{
    private static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan InventoryInterval = TimeSpan.FromHours(6);
    private static readonly TimeSpan WarningInterval = TimeSpan.FromHours(1);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        DateTimeOffset? lastWarning = null;
        DateTimeOffset? lastInventory = null;
        string? lastSignature = null;
        await Task.Delay(InitialDelay, stoppingToken);
        using var timer = new PeriodicTimer(HeartbeatInterval);
        while (true)
        {
            try
            {
                await using var operation = await maintenance.EnterOperationAsync(stoppingToken);
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, maintenance.WorkerCancellationToken);
                await using var scope = scopeFactory.CreateAsyncScope();
                var reporter = scope.ServiceProvider.GetRequiredService<DeviceInventoryReporter>();
                var now = DateTimeOffset.UtcNow;
                var signature = healthRegistry.BuildInventorySignature(now);
                if (lastInventory is null || now - lastInventory >= InventoryInterval || signature != lastSignature)
                {
                    // Remembered only once an inventory went out, so a paired-later business gets
                    // one on the next pass.
                    if (await reporter.ReportAllAsync(linked.Token))
                    {
                        lastInventory = now;
                        lastSignature = signature;
                    }
                }
                await reporter.ReportHeartbeatAllAsync(linked.Token);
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
                    logger.LogWarning("Cihaz envanteri bu turda gönderilemedi: {Reason}", CentralApiException.Describe(ex));
                    lastWarning = now;
                }
            }

            if (!await timer.WaitForNextTickAsync(stoppingToken))
                break;
        }
    }
}
