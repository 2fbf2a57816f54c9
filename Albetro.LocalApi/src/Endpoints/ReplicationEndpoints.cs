/*
 * Maps two replication routes for each business: a POST exchange and a GET health check. Both
 * answer 404 unless the request arrived through the replication relay endpoint and the business
 * exists, and health also requires cloud deployment mode. Exchange hands the raw Npgsql connection
 * to ReplicationExchange, then publishes the affected change topics. Health builds a monitor
 * snapshot from replication store queries and the newest backup in the configured directory, and
 * it throttles warnings about an unreadable directory through a shared static timestamp.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static class ReplicationEndpoints
{
    public static void MapReplicationEndpoints(this IEndpointRouteBuilder endpoints)
    {
        endpoints.MapPost("/api/v1/businesses/{businessId:guid}/replication/exchange", ExchangeAsync);
        endpoints.MapGet("/api/v1/businesses/{businessId:guid}/replication/health", HealthAsync);
    }

    /// <summary>
    /// Tick count of the last backup warning, shared by all requests; zero means none has been
    /// logged yet.
    /// </summary>
    static long _backupWarningAt;

    static async Task<IResult> HealthAsync(
        Guid businessId, HttpContext context, AlbetroDbContext db, IConfiguration configuration, ILoggerFactory loggers, CancellationToken cancellationToken)
    {
        if (!DeploymentMode.IsCloud(configuration) || !RelayEndpoint.IsReplication(context))
            return Results.NotFound();
        if (!await db.Businesses.AnyAsync(x => x.Id == businessId, cancellationToken))
            return Results.NotFound();
        // Opening explicitly keeps one connection open across the several store queries that
        // receive the raw connection instead of the context.
        await db.Database.OpenConnectionAsync(cancellationToken);
        var directory = configuration["Cloud:BackupDirectory"];
        // The null-forgiving directory is only used when the callback runs, which needs a read
        // error and therefore a non-blank directory.
        var monitor = await ReadMonitorAsync((Npgsql.NpgsqlConnection)db.Database.GetDbConnection(), directory, cancellationToken,
            error => WarnBackupUnreadable(loggers, directory!, error));
        return Results.Ok(monitor);
    }

    static void WarnBackupUnreadable(ILoggerFactory loggers, string directory, string error)
    {
        var now = Environment.TickCount64;
        var previous = Interlocked.Read(ref _backupWarningAt);
        // Example: a previous warning at 1,000 ms and now at 3,000,000 ms give a gap under
        // 3,600,000 ms, so this one is skipped.
        if (previous != 0 && now - previous < TimeSpan.FromHours(1).TotalMilliseconds) return;
        Interlocked.Exchange(ref _backupWarningAt, now);
        loggers.CreateLogger("Albetro.LocalApi.CloudBackup")
            .LogWarning("Bulut yedek klasörü okunamıyor ({Directory}): {Error}. Merkez yedeği göremez; eşitleme ve Etkin olma etkilenmez.", directory, error);
    }

    public static async Task<ReplicationMonitorResponse> ReadMonitorAsync(Npgsql.NpgsqlConnection connection, string? backupDirectory, CancellationToken cancellationToken,
        Action<string>? backupUnreadable = null)
    {
        var state = await ReplicationStore.ReadStateAsync(connection, cancellationToken);
        // A blank or missing directory turns backup monitoring off, so monitored is false and both
        // backup fields are null.
        var monitored = !string.IsNullOrWhiteSpace(backupDirectory);
        string? readError = null;
        var backup = monitored ? CloudBackupInfo.Newest(backupDirectory!, out readError) : null;
        // A read failure only triggers the callback, and the response still reports state, pending
        // and conflict figures.
        if (readError is not null) backupUnreadable?.Invoke(readError);
        var pending = await ReplicationStore.PendingAsync(connection, cancellationToken);
        var oldestPendingAt = await ReplicationStore.OldestPendingAtAsync(connection, cancellationToken);
        var conflicts = await ReplicationStore.ConflictCountAsync(connection, cancellationToken);
        return new ReplicationMonitorResponse(state.Phase, state.LastExchangeAt, pending, oldestPendingAt, conflicts, monitored,
            backup?.LastAt, backup?.Bytes, state.Enabled);
    }

    static async Task<IResult> ExchangeAsync(
        Guid businessId, ReplicationExchangeRequest request, HttpContext context, AlbetroDbContext db, ReplicationApplier applier, IdentitySeal seal,
        ReplicationInstallSnapshot installSnapshot, ChangeSignals signals, CancellationToken cancellationToken)
    {
        if (!RelayEndpoint.IsReplication(context))
            return Results.NotFound();
        if (!await db.Businesses.AnyAsync(x => x.Id == businessId, cancellationToken))
            return Results.NotFound();
        await db.Database.OpenConnectionAsync(cancellationToken);
        var (response, change) = await ReplicationExchange.HandleAsync(
            (Npgsql.NpgsqlConnection)db.Database.GetDbConnection(), applier, request, seal, installSnapshot, cancellationToken);
        // OfType<string> drops scopes for which TopicFor yields null, and Distinct publishes each
        // topic once.
        signals.Publish(change.Select(ReplicationScope.TopicFor).OfType<string>().Distinct());
        return Results.Ok(response);
    }
}
