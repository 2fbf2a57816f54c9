using Albetro.LocalApi.Data;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Menu sync with the central: first applies the menu changes made in the owner's web panel, then
/// publishes the menu snapshot with its images. Runs every minute, and at once when a product
/// changes or the relay rings the menu-changes doorbell. Failures are logged at most once an hour.
/// </summary>
public sealed class MenuSyncWorker(
    IServiceScopeFactory scopeFactory,
    MenuSnapshotState menuState,
    MaintenanceModeCoordinator maintenance,
    CloudJobGate gate,
    ILogger<MenuSyncWorker> logger) : BackgroundService
{
    private static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan WarningInterval = TimeSpan.FromHours(1);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        DateTimeOffset? lastWarning = null;
        await Task.Delay(InitialDelay, stoppingToken);
        while (true)
        {
            try
            {
                // Holding a maintenance operation keeps a restore from starting mid-pass.
                await using var operation = await maintenance.EnterOperationAsync(stoppingToken);
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, maintenance.WorkerCancellationToken);
                await using var scope = scopeFactory.CreateAsyncScope();
                // Only the business's current writer applies and publishes the menu.
                if (await gate.RunsHereAsync(scope.ServiceProvider.GetRequiredService<AlbetroDbContext>(), linked.Token))
                {
                    var result = await scope.ServiceProvider.GetRequiredService<MenuChangeApplier>().ApplyAllAsync(linked.Token);
                    if (result.Applied + result.Rejected > 0)
                    {
                        logger.LogInformation(
                            "Sahip panelinden menü değişiklikleri işlendi: {Applied} uygulandı, {Rejected} reddedildi.",
                            result.Applied, result.Rejected);
                    }
                    await scope.ServiceProvider.GetRequiredService<MenuSnapshotService>().PublishAllAsync(linked.Token);
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (OperationCanceledException)
            {
                // Maintenance cancelled the pass; the next one runs after the wait.
            }
            catch (Exception ex) // broad: a background worker must never die
            {
                var now = DateTimeOffset.UtcNow;
                if (lastWarning == null || now - lastWarning >= WarningInterval)
                {
                    logger.LogWarning("Menü eşitlemesi bu turda olmadı: {Reason}", CentralApiException.Describe(ex));
                    lastWarning = now;
                }
            }

            try
            {
                await menuState.WaitForWakeAsync(PollInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }
}
