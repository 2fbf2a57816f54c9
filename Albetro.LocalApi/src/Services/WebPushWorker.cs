namespace Albetro.LocalApi.Services;

/// <summary>
/// Sends the queued ready notices one after another. A notice that cannot be sent is dropped, as
/// it is stale once the waiter sees the kitchen screen; failures are logged at most once an hour.
/// </summary>
public sealed class WebPushWorker(
    WebPushQueue queue,
    IServiceScopeFactory scopeFactory,
    ILogger<WebPushWorker> logger) : BackgroundService
{
    private static readonly TimeSpan WarningInterval = TimeSpan.FromHours(1);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        DateTimeOffset? lastWarning = null;
        try
        {
            await foreach (var job in queue.Reader.ReadAllAsync(stoppingToken))
            {
                try
                {
                    await using var scope = scopeFactory.CreateAsyncScope();
                    var result = await scope.ServiceProvider.GetRequiredService<WebPushDispatcher>()
                        .DispatchAsync(job, stoppingToken);
                    if (result is { FailedCount: > 0 } or { DisabledCount: > 0 })
                        logger.LogInformation(
                            "Kilit ekranı bildirimi: {Sent} gönderildi, {Failed} başarısız, {Disabled} kapalı abonelik.",
                            result.SentCount, result.FailedCount, result.DisabledCount);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
                {
                    var now = DateTimeOffset.UtcNow;
                    if (lastWarning == null || now - lastWarning >= WarningInterval)
                    {
                        logger.LogWarning("Kilit ekranı bildirimi gönderilemedi: {Reason}", CentralApiException.Describe(ex));
                        lastWarning = now;
                    }
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Shutdown.
        }
    }
}
