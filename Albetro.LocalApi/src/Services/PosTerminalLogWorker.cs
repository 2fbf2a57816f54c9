namespace Albetro.LocalApi.Services;

/// <summary>
/// Uploads the buffered log entries every minute, in batches until the buffer is empty. Upload
/// failures are not logged at warning level, so they do not feed the buffer they are draining.
/// </summary>
public sealed class PosTerminalLogWorker(
    IServiceScopeFactory scopeFactory,
    ILogger<PosTerminalLogWorker> logger) : BackgroundService
{
    private static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Task.Delay(InitialDelay, stoppingToken);
        using var timer = new PeriodicTimer(Interval);
        while (true)
        {
            try
            {
                await using var scope = scopeFactory.CreateAsyncScope();
                var reporter = scope.ServiceProvider.GetRequiredService<PosTerminalLogReporter>();
                while (await reporter.UploadAsync(stoppingToken) >= PosTerminalLogReporter.BatchSize)
                {
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex) // broad: a background worker must never die
            {
                logger.LogDebug("Günlük kayıtları gönderilemedi: {Reason}", CentralApiException.Describe(ex));
            }

            if (!await timer.WaitForNextTickAsync(stoppingToken))
                break;
        }
    }
}
