using Microsoft.AspNetCore.Http;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Maintenance mode (a database restore): while it is active the API answers 503 and background
/// passes neither start nor keep running. Background work holds an operation for each pass, so
/// maintenance starts only once the passes in flight have stopped.
/// </summary>
public sealed class MaintenanceModeCoordinator
{
    private readonly object _gate = new();
    private CancellationTokenSource _workerCancellation = new();
    private int _operations;
    private TaskCompletionSource? _drained;
    private volatile bool _active;

    public bool IsActive => _active;

    /// <summary>Cancelled when maintenance starts, so running passes stop early.</summary>
    public CancellationToken WorkerCancellationToken
    {
        get { lock (_gate) return _workerCancellation.Token; }
    }

    /// <summary>
    /// Holds off maintenance until the returned operation is disposed. During maintenance no
    /// operation starts: the call throws <see cref="OperationCanceledException"/>.
    /// </summary>
    public Task<IAsyncDisposable> EnterOperationAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            if (_active) throw new OperationCanceledException("Bakım sürüyor.", _workerCancellation.Token);
            _operations++;
        }
        return Task.FromResult<IAsyncDisposable>(new Lease(LeaveOperation));
    }

    /// <summary>
    /// Starts maintenance: new requests get 503, running passes are cancelled and awaited. Disposing
    /// the returned lease ends maintenance.
    /// </summary>
    public async Task<IAsyncDisposable> EnterMaintenanceAsync(CancellationToken cancellationToken)
    {
        Task drained;
        lock (_gate)
        {
            if (_active) throw new InvalidOperationException("Server zaten bakımda; önceki işlem bitince yeniden deneyin.");
            _active = true;
            _workerCancellation.Cancel();
            _drained = _operations == 0 ? null : new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            drained = _drained?.Task ?? Task.CompletedTask;
        }
        try
        {
            await drained.WaitAsync(cancellationToken);
        }
        catch
        {
            LeaveMaintenance();
            throw;
        }
        return new Lease(LeaveMaintenance);
    }

    private void LeaveOperation()
    {
        lock (_gate)
        {
            _operations--;
            if (_operations == 0) _drained?.TrySetResult();
        }
    }

    private void LeaveMaintenance()
    {
        lock (_gate)
        {
            _drained = null;
            _workerCancellation.Dispose();
            _workerCancellation = new CancellationTokenSource();
            _active = false;
        }
    }

    private sealed class Lease(Action release) : IAsyncDisposable
    {
        private int _released;

        public ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0) release();
            return ValueTask.CompletedTask;
        }
    }
}

/// <summary>
/// Answers API calls with 503 while maintenance runs. Paths outside /api (the health probes among
/// them) pass, so /health/ready can report the maintenance itself.
/// </summary>
public sealed class MaintenanceModeMiddleware(RequestDelegate next, MaintenanceModeCoordinator maintenance)
{
    public async Task InvokeAsync(HttpContext context)
    {
        if (maintenance.IsActive && context.Request.Path.StartsWithSegments("/api", StringComparison.OrdinalIgnoreCase))
        {
            context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            context.Response.Headers.RetryAfter = "30";
            await context.Response.WriteAsJsonAsync(new
            {
                error = "maintenance",
                message = "Server bakımda (yedek geri yükleniyor). Biraz sonra yeniden deneyin."
            }, context.RequestAborted);
            return;
        }

        await next(context);
    }
}
