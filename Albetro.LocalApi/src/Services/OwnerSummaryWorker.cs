using Albetro.LocalApi.Data;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Sends the owner's daily summaries to the central. A pass checks today on every run (resent when
/// changed or after the heartbeat interval) and the previous days once an hour. Failures are logged
/// at most once an hour and retried on the next pass.
/// </summary>
public sealed class OwnerSummaryWorker(
    IServiceScopeFactory scopeFactory,
    OwnerSummaryState summaryState,
    MaintenanceModeCoordinator maintenance,
    CloudJobGate gate,
    ILogger<OwnerSummaryWorker> logger) : BackgroundService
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
                await using var operation = await maintenance.EnterOperationAsync(stoppingToken);
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, maintenance.WorkerCancellationToken);
                await using var scope = scopeFactory.CreateAsyncScope();
                // Only the business's current writer reports its figures.
                if (await gate.RunsHereAsync(scope.ServiceProvider.GetRequiredService<AlbetroDbContext>(), linked.Token))
                    await scope.ServiceProvider.GetRequiredService<OwnerSummaryService>().SendAllAsync(linked.Token);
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
                    logger.LogWarning("Sahip özeti bu turda gönderilemedi: {Reason}", CentralApiException.Describe(ex));
                    lastWarning = now;
                }
            }

            try
            {
                await summaryState.WaitForWakeAsync(PollInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }
}
