using System.Net;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

/// <summary>
/// After a successful write to a check that belongs to a room account, waits
/// briefly for the replication queue to send the change to Cloud before the
/// response goes back. Cloud nodes, a zero wait and an unreachable link skip
/// the wait and leave the queue to push the write in the background.
/// </summary>
public sealed class RoomAccountSyncFilter(
    ReplicationFlush flush,
    IConfiguration configuration,
    ILogger<RoomAccountSyncFilter> logger) : IEndpointFilter
{
    private readonly bool _cloud = DeploymentMode.IsCloud(configuration);
    /// <summary>
    /// The wait defaults to 4 seconds and is clamped to 0..15; 0 turns the wait off.
    /// </summary>
    private readonly TimeSpan _timeout = TimeSpan.FromSeconds(Math.Clamp(
        configuration.GetValue("Replication:RoomAccountWaitSeconds", 4d), 0, 15));

    public async ValueTask<object?> InvokeAsync(
        EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        // The handler runs first, so the wait only follows a committed write.
        var result = await next(context);
        var http = context.HttpContext;
        if (HttpMethods.IsGet(http.Request.Method) || HttpMethods.IsHead(http.Request.Method)
            || http.Request.RouteValues["checkId"] is not string route
            || !Guid.TryParse(route, out var checkId)
            || !Succeeded(result))
            return result;

        var roomAccount = http.Request.Path.Value?.EndsWith(
            "/move-to-room", StringComparison.Ordinal) == true;
        await SendAsync(http, checkId, roomAccount);
        return result;
    }

    internal async Task SendAsync(HttpContext http, Guid checkId, bool roomAccount = false)
    {
        if (_cloud || _timeout <= TimeSpan.Zero) return;

        try
        {
            var db = http.RequestServices.GetRequiredService<AlbetroDbContext>();
            // The connection is opened explicitly so both replication calls run on the same Npgsql
            // connection.
            await db.Database.OpenConnectionAsync(http.RequestAborted);
            var connection = (NpgsqlConnection)db.Database.GetDbConnection();
            // When Cloud is not the primary there is nothing to wait for, so the request returns
            // without checking the check.
            if (!await ReplicationFlush.CloudIsPrimaryAsync(connection, http.RequestAborted)) return;
            // The move-to-room path skips the lookup because the check may only become a room
            // check by this request.
            if (!roomAccount
                && !await db.Checks.AsNoTracking().AnyAsync(
                    x => x.Id == checkId && x.Channel == SalesChannel.Room,
                    http.RequestAborted)) return;

            // With the link down, a wait would always run out the full timeout, so it only nudges
            // the queue and returns at once.
            if (flush.CloudUnreachable)
            {
                flush.Request();
                return;
            }

            var arrived = await flush.AwaitSentAsync(connection, _timeout, http.RequestAborted);
            if (!arrived)
                logger.LogWarning(
                    "Oda hesabındaki değişiklik {Seconds} saniyede Bulut'a gidemedi; bağlantı gelince gidecek.",
                    _timeout.TotalSeconds);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // The mutation already committed and is queued; only this wait
            // broke, which must not be reported to the caller as an error.
            logger.LogWarning(
                e, "Oda hesabı Bulut'a gönderilirken bekleme yarıda kaldı.");
        }
    }

    private static bool Succeeded(object? result)
    {
        // A result that carries no status code, such as a plain value, counts as success; one that
        // has a status succeeds only for 2xx.
        return result is not IStatusCodeHttpResult { StatusCode: { } status }
            || status is >= (int)HttpStatusCode.OK and < (int)HttpStatusCode.MultipleChoices;
    }
}
