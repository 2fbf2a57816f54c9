/*
 * Every 30 seconds, starting 20 seconds after start-up, sends the due KBS notices in a fresh scope
 * and database context, inside an operation held from the maintenance coordinator, and logs how
 * many were sent. Shutdown ends the loop, a coordinator cancellation skips only that pass, and
 * other failures are retried on the next tick with their warnings throttled.
 */
using Albetro.LocalApi.Data;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Sends the due KBS notices of every business with notification switched on and records each
/// result (<see cref="KbsNotifications.SendDueAsync"/>).
/// </summary>
public sealed class KbsNotificationWorker(
    IServiceScopeFactory scopeFactory,
    IKbsTransport transport,
    IKbsPasswordStore passwords,
    MaintenanceModeCoordinator maintenance,
    ILogger<KbsNotificationWorker> logger) : BackgroundService
{
    private static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    /// <summary>Repeated failures are logged at most once an hour.</summary>
    private static readonly TimeSpan WarningInterval = TimeSpan.FromHours(1);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Time of the last logged failure warning; it stays null until the first one and is not
        // reset by a successful pass.
        DateTimeOffset? lastWarning = null;
        await Task.Delay(InitialDelay, stoppingToken);
        using var timer = new PeriodicTimer(Interval);
        do
        {
            try
            {
                await using var operation = await maintenance.EnterOperationAsync(stoppingToken);
                // Linking lets either host shutdown or the coordinator abort a send in progress,
                // and the catch clauses below tell the two apart by stoppingToken.
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, maintenance.WorkerCancellationToken);
                await using var scope = scopeFactory.CreateAsyncScope();
                var db = scope.ServiceProvider.GetRequiredService<AlbetroDbContext>();
                var sent = await KbsNotifications.SendDueAsync(
                    db, transport, passwords, DateTimeOffset.UtcNow, logger, linked.Token);
                if (sent > 0)
                {
                    logger.LogInformation("Kolluğa {Count} kimlik bildirimi gönderildi.", sent);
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
                // With 30-second ticks, a lasting fault could warn about 120 times an hour; for
                // example, a warning at 10:00 silences failures until one at or after 11:00 logs
                // again.
                if (lastWarning == null || now - lastWarning >= WarningInterval)
                {
                    logger.LogWarning(ex, "Kimlik bildirimleri bu turda gönderilemedi; yeniden denenecek.");
                    lastWarning = now;
                }
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}
