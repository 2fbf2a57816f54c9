using Albetro.LocalApi.Data;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Sends the e-document requests that are due: checks and stays that have ended, requests queued
/// at the integrator, and requests that waited for the connection. Runs every 30 seconds; failures
/// are logged at most once an hour.
/// </summary>
public sealed class EDocumentRequestWorker(
    IServiceScopeFactory scopeFactory,
    MaintenanceModeCoordinator maintenance,
    CloudJobGate gate,
    ILogger<EDocumentRequestWorker> logger) : BackgroundService
{
    private static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(20);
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
                {
                    var resumed = await scope.ServiceProvider.GetRequiredService<EDocumentRequestService>()
                        .SendDueAsync(DateTimeOffset.UtcNow, linked.Token);
                    if (resumed > 0)
                        logger.LogInformation("{Count} fatura isteği gönderildi.", resumed);
                }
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
                    logger.LogWarning("Fatura istekleri bu turda gönderilemedi: {Reason}", CentralApiException.Describe(ex));
                    lastWarning = now;
                }
            }

            if (!await timer.WaitForNextTickAsync(stoppingToken))
                break;
        }
    }
}
