using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Data;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Periodic channel I/O: asks central for channel-originated bookings and applies them locally,
/// reports each result, and pushes fresh per-channel-room-type-code availability. Failures are
/// logged at most once an hour and retried on the next pass.
/// </summary>
public sealed class ChannelSyncWorker(
    IServiceScopeFactory scopeFactory,
    IConfiguration configuration,
    MaintenanceModeCoordinator maintenance,
    CloudJobGate gate,
    ILogger<ChannelSyncWorker> logger) : BackgroundService
{
    /// <summary>
    /// Caps repeated failure warnings at one per hour while passes keep failing.
    /// </summary>
    private static readonly TimeSpan WarningInterval = TimeSpan.FromHours(1);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Clamped to at least 1 second, so a zero or negative setting still waits briefly before
        // the first pass.
        var initialDelay = TimeSpan.FromSeconds(Math.Max(1, configuration.GetValue("Cloud:ChannelSyncInitialDelaySeconds", 60)));
        // Clamped to at least 10 seconds; the default is 30.
        var interval = TimeSpan.FromSeconds(Math.Max(10, configuration.GetValue("Cloud:ChannelSyncIntervalSeconds", 30)));
        DateTimeOffset? lastWarning = null;

        await Task.Delay(initialDelay, stoppingToken);
        using var timer = new PeriodicTimer(interval);
        while (true)
        {
            try
            {
                // Holding a maintenance operation for the pass keeps maintenance from starting
                // mid-sync.
                await using var operation = await maintenance.EnterOperationAsync(stoppingToken);
                // Either host shutdown or a maintenance request cancels the pass.
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, maintenance.WorkerCancellationToken);
                await using var scope = scopeFactory.CreateAsyncScope();

                // Cloud jobs follow the license's bound terminal, which may be another box.
                var holdsJobs = await gate.RunsHereAsync(
                    scope.ServiceProvider.GetRequiredService<AlbetroDbContext>(), linked.Token);
                if (holdsJobs)
                {
                    var sync = scope.ServiceProvider.GetRequiredService<ChannelSyncService>();
                    // Every cloud-enabled business (independent central registrations),
                    // all on the same access credential / bound terminal.
                    var result = await sync.SyncAllAsync(DateTimeOffset.UtcNow, linked.Token);
                    if (result.Applied + result.Issues > 0)
                    {
                        logger.LogInformation(
                            "Kanal rezervasyonları işlendi: {Applied} uygulandı, {Issues} listeye düştü.", result.Applied, result.Issues);
                    }
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Only host shutdown ends the worker; a maintenance cancellation falls through to
                // wait for the next tick.
                return;
            }
            catch (OperationCanceledException)
            {
                // An explicit maintenance shutdown was requested while this pass was mid-flight.
            }
            catch (Exception ex) // broad: a background worker must never die
            {
                var now = DateTimeOffset.UtcNow;
                // The first failure always logs, and later ones only once the hour has passed.
                if (lastWarning == null || now - lastWarning >= WarningInterval)
                {
                    logger.LogWarning("Kanal eşitlemesi bu turda olmadı: {Reason}", CentralApiException.Describe(ex));
                    lastWarning = now;
                }
            }

            // A pass longer than the interval does not stack passes: the timer waits for the next
            // tick after this one finishes.
            if (!await timer.WaitForNextTickAsync(stoppingToken))
            {
                break;
            }
        }
    }
}
