using System.Net;
using System.Net.WebSockets;
using System.Reflection;
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.Relay;
using Albetro.LocalApi.Security;

namespace Albetro.LocalApi.Services;

// Local server for the LIVE cloud — client and listener swapped around. Instead of the cloud
// dialling in (which a market firewall blocks), this dials OUT to it, and that outbound
// connection is exactly what a firewall permits.
//
// A websocket rejects a second write while one is in flight, so replies share one lock.
public sealed class RelayConnectionWorker : BackgroundService
{
    public const string ServerVersionHeader = "X-Albetro-Server-Version";

    internal static readonly TimeSpan ChangeCoalesceWindow = TimeSpan.FromMilliseconds(50);
    internal static readonly TimeSpan KeepAlive = TimeSpan.FromSeconds(20);
    internal static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);
    internal static readonly TimeSpan NotFoundRetryInterval = TimeSpan.FromMinutes(5);
    internal static readonly TimeSpan RejectedRetryInterval = TimeSpan.FromMinutes(15);
    internal static readonly TimeSpan NoCredentialRetryInterval = TimeSpan.FromMinutes(1);
    internal static readonly TimeSpan MaxBackoff = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan BusinessRefreshInterval = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan DefaultCatchUpWait = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Falls back to "0.0.0" when the assembly has no informational version.
    /// </summary>
    private static readonly string ServerVersion =
        typeof(RelayConnectionWorker).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0";

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ITerminalCredentialStore _credentialStore;
    private readonly RelayForwarder _forwarder;
    private readonly MenuSnapshotState _menuState;
    private readonly RelayStatus _status;
    private readonly RepeatedFailureLog _failures;
    private readonly IConfiguration _configuration;
    private readonly ILogger<RelayConnectionWorker> _logger;
    // Local change notifications forwarded to the cloud. Optional so direct constructions (tests)
    // stay unchanged; without it nothing is forwarded.
    private readonly ChangeSignals? _changes;
    // Cloud Mode — switched by the cloud's notify frames. Optional so direct constructions (tests)
    // stay unchanged.
    private readonly CloudModeState? _cloudMode;
    // Drains the buffered cloud outbox before (re)connecting, so a local write made while the
    // internet was unavailable reaches the center first. Optional so direct constructions (tests)
    // stay unchanged.
    private readonly ReplicationFlush? _flush;

    // Bounds a peer's unanswered requests: one stale client loop must not occupy the whole local
    // server.
    internal const int MaxConcurrentRequests = 32;

    public RelayConnectionWorker(
        IServiceScopeFactory scopeFactory,
        ITerminalCredentialStore credentialStore,
        RelayForwarder forwarder,
        MenuSnapshotState menuState,
        RelayStatus status,
        RepeatedFailureLog failures,
        IConfiguration configuration,
        ILogger<RelayConnectionWorker> logger,
        ChangeSignals? changes = null,
        CloudModeState? cloudMode = null,
        ReplicationFlush? flush = null)
    {
        _scopeFactory = scopeFactory;
        _credentialStore = credentialStore;
        _forwarder = forwarder;
        _menuState = menuState;
        _status = status;
        _failures = failures;
        _configuration = configuration;
        _logger = logger;
        _changes = changes;
        _cloudMode = cloudMode;
        _flush = flush;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Off exactly when the relay listener is off.
        if (!RelayEndpoint.IsListening)
        {
            _logger.LogInformation("Merkez iletimi kapalı: iletim kapısı açılmadı.");
            return;
        }

        var connectUri = ConnectUri(_configuration);
        var sessions = new Dictionary<Guid, (CancellationTokenSource Cancellation, Task Task)>();

        try
        {
            // A negative configured delay is treated as zero.
            await Task.Delay(
                TimeSpan.FromSeconds(Math.Max(0, _configuration.GetValue("Relay:InitialDelaySeconds", 5))),
                stoppingToken);

            while (!stoppingToken.IsCancellationRequested)
            {
                var connectedBusinesses = await ConnectedBusinessesAsync(stoppingToken);
                // If the database is temporarily unavailable, keep the running sessions.
                var businessIds = connectedBusinesses ?? [.. sessions.Keys];
                foreach (var businessId in businessIds.Where(id => !sessions.ContainsKey(id)))
                {
                    var cancellation = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                    sessions[businessId] = (cancellation, RunBusinessAsync(businessId, connectUri, cancellation.Token));
                }

                foreach (var businessId in sessions.Keys
                    .Where(id => !businessIds.Contains(id)).ToList())
                {
                    var session = sessions[businessId];
                    sessions.Remove(businessId);
                    // Cancels, then waits for the session to finish before disposing its source
                    // and clearing its status. Disposing first could throw inside the
                    // still-running session.
                    await session.Cancellation.CancelAsync();
                    await IgnoreFailureAsync(session.Task);
                    session.Cancellation.Dispose();
                    // Cleared after the session has ended, so a late status write from the session
                    // cannot bring the entry back.
                    _status.Remove(businessId);
                }

                await Task.Delay(BusinessRefreshInterval, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Shutdown.
        }
        finally
        {
            // Cancels all sessions before awaiting any, so they shut down in parallel rather than
            // one after another.
            foreach (var session in sessions.Values) await session.Cancellation.CancelAsync();
            foreach (var session in sessions.Values)
            {
                await IgnoreFailureAsync(session.Task);
                session.Cancellation.Dispose();
            }
        }
    }

    internal static Uri ConnectUri(IConfiguration configuration)
    {
        var explicitUri = configuration["Relay:ConnectUrl"];
        // An explicit URL is used as given. Otherwise http maps to ws and anything else to wss,
        // and any query is dropped.
        if (!string.IsNullOrWhiteSpace(explicitUri)) return new Uri(explicitUri);
        // Official cloud listener.
        var cloud = new Uri(configuration["Cloud:BaseUrl"] ?? "https://api.albetro.example");
        var builder = new UriBuilder(cloud)
        {
            Scheme = cloud.Scheme == Uri.UriSchemeHttp ? "ws" : "wss",
            Path = "/api/v1/relay/connect",
            Query = string.Empty,
        };
        return builder.Uri;
    }

    private async Task<IReadOnlyList<Guid>?> ConnectedBusinessesAsync(CancellationToken cancellationToken)
    {
        try
        {
            await using var scope = _scopeFactory.CreateAsyncScope();
            var db = scope.ServiceProvider.GetRequiredService<AlbetroDbContext>();
            var businesses = await db.CloudConnections.AsNoTracking().Where(x => x.IsEnabled).Select(x => x.BusinessId)
                .ToListAsync(cancellationToken);
            if (DeploymentMode.IsCloud(_configuration)) return businesses;

            // On a local installation, only businesses this host still serves get a relay.
            var serving = new List<Guid>(businesses.Count);
            foreach (var business in businesses)
                if (await ReplicationClient.ServesBusinessAsync(db, business, cancellationToken))
                    serving.Add(business);
            return serving;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return null;
        }
    }

    private async Task<bool> CatchUpBeforeConnectAsync(Guid businessId, CancellationToken cancellationToken)
    {
        // A cloud installation has no local outbox to drain, so it connects at once.
        if (_flush is null || DeploymentMode.IsCloud(_configuration)) return true;
        var wait = TimeSpan.FromSeconds(
            Math.Clamp(_configuration.GetValue("Relay:CatchUpWaitSeconds", (int)DefaultCatchUpWait.TotalSeconds),
                0, 300));
        var started = DateTimeOffset.UtcNow;
        var caughtUp = await CatchUpAsync(_flush, CloudIsPrimaryAsync, wait, cancellationToken);

        var centralUnreachable = _flush.CentralUnreachable;
        var key = $"merkez-iletim-esitleme:{businessId}";
        if (caughtUp is true)
        {
            _failures.Clear(key);
            _logger.LogInformation(
                "Bulut'ta yazılanlar alındı ({Milliseconds} ms); merkeze bağlanılıyor. BusinessId: {BusinessId}",
                (int)(DateTimeOffset.UtcNow - started).TotalMilliseconds, businessId);
        }
        else if (caughtUp is false
            && _failures.Observe(key, centralUnreachable ? "catch_up_offline" : "catch_up_timeout") is not null)
        {
            _logger.LogInformation(
                centralUnreachable
                    ? "Bulut'ta yazılanlar {Seconds} sn'de alınamadı, merkezden yanıt yok; internet bekleniyor. BusinessId: {BusinessId}"
                    : "Bulut'ta yazılanlar {Seconds} sn'de alınamadı, Bulut yanıt vermiyor; merkeze yine bağlanılıyor. BusinessId: {BusinessId}",
                (int)wait.TotalSeconds, businessId);
        }

        // null = nothing was waited for: connect as before.
        // false = not caught up. True = the center already has every local write.
        return ShouldConnect(caughtUp, centralUnreachable);
    }

    // Connects only on a caught-up backlog, a non-replica, or a LIVE center: offline, the backlog
    // cannot shrink, so holding the connection closed cannot strand it.
    internal static bool ShouldConnect(bool? caughtUp, bool centralUnreachable)
        => caughtUp is not false || !centralUnreachable;

    // Waits for the outbox flush only when the cloud is the primary; a zero wait or a
    // non-primary cloud yields null without asking the flush.
    internal static async Task<bool?> CatchUpAsync(
        ReplicationFlush flush, Func<CancellationToken, Task<bool>> cloudIsPrimary,
        TimeSpan wait, CancellationToken cancellationToken)
    {
        // A zero wait skips both exchanges, so no database connection is opened.
        if (wait > TimeSpan.Zero && await cloudIsPrimary(cancellationToken))
            return await flush.CatchUpAsync(wait, cancellationToken);
        return null;
    }

    // Checked directly on a pooled, disposed connection.
    private async Task<bool> CloudIsPrimaryAsync(CancellationToken cancellationToken)
    {
        try
        {
            await using var scope = _scopeFactory.CreateAsyncScope();
            var db = scope.ServiceProvider.GetRequiredService<AlbetroDbContext>();
            // Open first so the connection handed over is live.
            await db.Database.OpenConnectionAsync(cancellationToken);
            return await ReplicationFlush.CloudIsPrimaryAsync(
                (Npgsql.NpgsqlConnection)db.Database.GetDbConnection(), cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Failing to check counts as a non-primary cloud. The catch-up wait is then skipped
            // and the connection goes ahead.
            return false;
        }
    }

    internal async Task RunBusinessAsync(Guid businessId, Uri connectUri, CancellationToken cancellationToken)
    {
        var logKey = $"merkez-iletim:{businessId}";
        var attempt = 0;
        var reconnected = false;
        while (!cancellationToken.IsCancellationRequested)
        {
        // A fresh socket for each attempt, because a ClientWebSocket cannot connect twice. It is
        // disposed at the end of every pass of the loop.
        using var socket = new ClientWebSocket();
        var connected = false;
        var connectedAt = DateTimeOffset.UtcNow;
        TimeSpan delay;
        try
        {
            // A credential is re-read on every connection attempt rather than once: it can change
            // without this process noticing — the terminal reinstalled, a registration run again —
            // and a relay that authenticated with a credential this installation no longer holds
            // would be refused for ever afterwards.
            var credential = await _credentialStore.ReadAsync(businessId, cancellationToken);
            if (string.IsNullOrWhiteSpace(credential))
            {
                _status.Set(businessId, false, "no_credential");
                await Task.Delay(Jitter(NoCredentialRetryInterval), cancellationToken);
                continue;
            }
            // Never open the cloud door while local writes are still stranded on this host:
            // request a flush, wait for a bounded catch-up, then connect.
            var caughtUp = await CatchUpBeforeConnectAsync(businessId, cancellationToken);
            // Only the offline case refuses to connect. A timed-out catch-up with the center
            // reachable still connects.
            if (!caughtUp)
            {
                _status.Set(businessId, false, "catch_up_offline");
                // The backoff counter keeps growing while catch-up fails offline, up to 60 s
                // between tries.
                delay = Backoff(++attempt);
                await Task.Delay(Jitter(delay), cancellationToken);
                continue;
            }

            socket.Options.SetRequestHeader("Authorization", $"Bearer {credential}");
            socket.Options.SetRequestHeader(ServerVersionHeader, ServerVersion);
            socket.Options.KeepAliveInterval = KeepAlive;
            // Combined with the keep-alive interval, a silent peer is detected within about 40 s
            // and surfaces as a receive failure.
            socket.Options.KeepAliveTimeout = KeepAlive;
            socket.Options.CollectHttpResponseDetails = true;

            using (var connectCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // Bounds only the handshake. The session itself runs on the outer token.
                connectCancellation.CancelAfter(ConnectTimeout);
                await socket.ConnectAsync(connectUri, connectCancellation.Token);
            }
            connected = true;
            connectedAt = DateTimeOffset.UtcNow;
            // The counter resets only on a successful connect, so a link that keeps dropping right
            // after connecting starts again from 1 s.
            attempt = 0;
            _status.Set(businessId, true);
            // A connection ends the outage's failure log.
            _failures.Clear(logKey);
            _logger.LogInformation(
                reconnected
                    ? "Merkez iletim bağlantısı yeniden kuruldu. BusinessId: {BusinessId}"
                    : "Merkez iletim bağlantısı kuruldu. BusinessId: {BusinessId}",
                businessId);
            // Set after the log, so only the first successful connection of this loop logs as the
            // initial one.
            reconnected = true;

            await RunSessionAsync(socket, businessId, cancellationToken);
            _status.Set(businessId, false, "closed");
            // A clean close still backs off, so a center that accepts and then closes immediately
            // is not hammered.
            delay = Backoff(++attempt);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            break;
        }
        catch (Exception exception)
        {
            // The type separates a dead link from a running one (`WebSocketException` for a
            // refused or dropped connection, `OperationCanceledException` for a timeout).
            (delay, var errorKind) = socket.HttpStatusCode switch
            {
                // 404 names a business the center does not know yet; retry after the setup-grace
                // window.
                HttpStatusCode.NotFound => (NotFoundRetryInterval, "not_found"),
                // Credential problems will not resolve by retrying quickly; back off much harder.
                HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden =>
                    (RejectedRetryInterval, "rejected"),
                _ => (Backoff(++attempt), exception.GetType().Name),
            };
            _status.Set(businessId, false, errorKind);
            // Logged once per outage, with the count carried forward.
            var incident = _failures.Observe(logKey, errorKind);
            if (incident is not null)
            {
                if (errorKind == "rejected")
                    _logger.LogWarning(
                        "Merkez iletim bağlantısını reddetti; {Minutes} dk sonra yeniden denenecek. BusinessId: {BusinessId}, Deneme: {Attempts}",
                        (int)delay.TotalMinutes, businessId, incident.Attempts);
                else if (errorKind == "not_found")
                    _logger.LogInformation(
                        "Merkez iletimi henüz tanımıyor; 5 dk sonra yeniden denenecek. BusinessId: {BusinessId}", businessId);
                else if (connected)
                    _logger.LogInformation(
                        "Merkez iletim bağlantısı {OpenMinutes} dk açık kaldıktan sonra koptu; yeniden denenecek. BusinessId: {BusinessId}, Hata: {ErrorType}, Neden: {Reason}",
                        OpenMinutes(connectedAt, DateTimeOffset.UtcNow), businessId, incident.ErrorKind,
                        DescribeFailure(exception));
                else
                    _logger.LogInformation(
                        "Merkez iletim bağlantısı kurulamadı; yeniden denenecek. BusinessId: {BusinessId}, Hata: {ErrorType}, Neden: {Reason}, Deneme: {Attempts}, Süre: {Minutes} dk",
                        businessId, incident.ErrorKind, DescribeFailure(exception), incident.Attempts, incident.Minutes);
            }
        }

        try
        {
            await Task.Delay(Jitter(delay), cancellationToken);
        }
        catch (OperationCanceledException)
        {
            break;
        }
        }
    }

    // WHY the connection was refused or dropped, as opposed to that it was: the status and cause
    // tell a firewall block from a stale credential from a load balancer timing out.
    internal static string DescribeFailure(Exception exception)
    {
        // Only the first line of each message is kept. The result is trimmed to 240 characters
        // plus an ellipsis so one log line stays readable.
        string FirstLine(Exception error) => error.Message.Split('\n', 2)[0].Trim();
        var reason = FirstLine(exception);
        // Success is not shown as an error code, so the prefix only appears when it says
        // something.
        if (exception is WebSocketException { WebSocketErrorCode: not WebSocketError.Success } wsError)
            reason = $"{wsError.WebSocketErrorCode}: {reason}";
        if (exception.InnerException is { } inner)
            reason = $"{reason} / {FirstLine(inner)}";
        return reason.Length <= 240 ? reason : string.Concat(reason.AsSpan(0, 240), "…");
    }

    // How long an established link held before it broke, in whole minutes.
    internal static string OpenMinutes(DateTimeOffset openedAt, DateTimeOffset closedAt)
        => Albetro.Relay.RelayPolicy.OpenMinutes(openedAt, closedAt);

    internal Task RunSessionAsync(WebSocket socket, CancellationToken cancellationToken)
        => RunSessionAsync(socket, businessId: null, cancellationToken);

    internal async Task RunSessionAsync(WebSocket socket, Guid? businessId, CancellationToken cancellationToken)
    {
        using var sendLock = new SemaphoreSlim(1, 1);
        using var slots = new SemaphoreSlim(MaxConcurrentRequests, MaxConcurrentRequests);
        using var sessionCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var inflight = new ConcurrentDictionary<string, CancellationTokenSource>(StringComparer.Ordinal);
        // Tracked per session so it is not abandoned when the relay connection drops.
        var running = new ConcurrentDictionary<string, Task>(StringComparer.Ordinal);
        using var changeSubscription = _changes?.Subscribe();
        var forwarding = Task.CompletedTask;
        try
        {
            var capabilities = new List<string>(15)
            {
                "relay.v1",
                "web-identity",
                "web-stock",
                "web-recipe",
                "web-stock-items",
                "web-product-images",
                "web-accommodation-module",
                "web-accommodation-setup",
                "web-accommodation-rates",
                "web-accommodation-guest-identity",
                "web-accommodation-kbs",
                "web-accommodation-channel",
                "web-staff",
                "web-service-areas",
                "room-guest",
            };
            // Local change events over the relay, only when changes are forwarded.
            if (changeSubscription is not null) capabilities.Add("change-events");
            if (DeploymentMode.IsCloud(_configuration))
            {
                // A cloud installation accepts replication beyond the LAN relay's size cap.
                capabilities.Add("large-replication");
                capabilities.Add("unbounded-replication");
            }
            // The hello goes out before forwarding starts, so it is always the first frame the
            // cloud sees.
            await RelaySocket.SendAsync(
                socket, sendLock,
                new RelayFrame(new RelayHeader
                {
                    Type = "hello",
                    ServerVersion = ServerVersion,
                    Capabilities = capabilities,
                    LocalBusinessId = businessId,
                }),
                sessionCancellation.Token);
            if (changeSubscription is not null)
                forwarding = ForwardChangesAsync(socket, sendLock, changeSubscription.Reader,
                    sessionCancellation.Token);

            // The LAN relay caps each message; only a cloud installation takes unbounded frames,
            // matching the replication capabilities it advertises.
            var maxMessageBytes = DeploymentMode.IsCloud(_configuration)
                ? RelayFrame.Unbounded : RelayFrame.MaxRequestMessageBytes;

            while (true)
            {
                var message = await RelaySocket.ReceiveMessageAsync(socket, maxMessageBytes, sessionCancellation.Token);
                if (message is null)
                {
                    // The peer started the close, so our side's close is sent too. It is bounded
                    // to 5 s so an unresponsive peer cannot hold the session open.
                    if (socket.State == WebSocketState.CloseReceived)
                    {
                        using var closeTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                        await socket.CloseOutputAsync(
                            WebSocketCloseStatus.NormalClosure, null, closeTimeout.Token);
                    }
                    break;
                }

                var frame = RelayFrame.Decode(message);
                if (frame.Header.Type == "request" && !string.IsNullOrEmpty(frame.Header.Id))
                {
                    var id = frame.Header.Id;
                    // A request id already in flight is dropped, so the same request is never run
                    // twice against the local API.
                    if (inflight.ContainsKey(id)) continue;
                    // Takes a slot without waiting. When all 32 are taken, the cloud gets an
                    // immediate 503 instead of the receive loop stalling, and the cancel frames
                    // behind it keep being read.
                    if (!slots.Wait(0))
                    {
                        await RelaySocket.SendAsync(
                            socket, sendLock,
                            RelayFrame.ErrorResponse(id, StatusCodes.Status503ServiceUnavailable, "relay_busy", "Server şu an çok yoğun; biraz sonra yeniden deneyin."),
                            sessionCancellation.Token);
                        continue;
                    }

                    // Linked to the session token, so a dropped session cancels every request it
                    // started. A cancel frame cancels only this one.
                    var requestCancellation = CancellationTokenSource.CreateLinkedTokenSource(sessionCancellation.Token);
                    inflight[id] = requestCancellation;
                    // Registered before the loop reads on, so a cancel frame arriving straight
                    // after its request can find the request.
                    running[id] = RunRequestAsync(id, frame, requestCancellation);
                    continue;
                }

                if (frame.Header.Type == "cancel" && !string.IsNullOrEmpty(frame.Header.Id))
                {
                    if (inflight.TryGetValue(frame.Header.Id, out var request))
                    {
                        // The request may finish and dispose its source between the lookup and
                        // this cancel.
                        try { await request.CancelAsync(); }
                        catch (ObjectDisposedException) { }
                    }
                    continue;
                }

                if (frame.Header.Type == "notify")
                {
                    // Cloud-relayed sync doorbell for the menu worker.
                    if (frame.Header.Topic == "menu-changes") _menuState.WakeWorker();
                    // The cloud switches Cloud Mode on and off with these topics.
                    else if (frame.Header.Topic == "cloud-active") _cloudMode?.Set(true);
                    else if (frame.Header.Topic == "cloud-standby") _cloudMode?.Set(false);
                }
            }
        }
        finally
        {
            // Stops the change forwarder and every running request first, then waits for them.
            // Otherwise they could keep writing to a socket that the caller is about to dispose.
            await sessionCancellation.CancelAsync();
            await IgnoreFailureAsync(Task.WhenAll(running.Values));
            await IgnoreFailureAsync(forwarding);
        }

        async Task RunRequestAsync(string requestId, RelayFrame requestFrame, CancellationTokenSource requestCancellation)
        {
            try
            {
                await HandleRequestAsync(socket, sendLock, requestFrame, businessId,
                    requestCancellation.Token, sessionCancellation.Token);
            }
            finally
            {
                // Order matters here. The id is removed before its source is disposed, so a later
                // cancel frame cannot find a disposed source. Even so, a cancel that looked it up
                // just before is still caught by the ObjectDisposedException handler. The slot is
                // freed only after cleanup.
                inflight.TryRemove(requestId, out _);
                requestCancellation.Dispose();
                slots.Release();
                running.TryRemove(requestId, out _);
            }
        }
    }

    // Translates the local situation board's typed changes into `notify` frames. Changes arriving
    // within one coalescing window collapse to one notify per topic, so a burst of writes is one
    // cloud roster refresh, not one per row.
    private static async Task ForwardChangesAsync(
        WebSocket socket, SemaphoreSlim sendLock, System.Threading.Channels.ChannelReader<string> reader,
        CancellationToken cancellationToken)
    {
        var topics = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            while (await reader.WaitToReadAsync(cancellationToken))
            {
                // Waits briefly once the first topic arrives, so the rest of a burst lands in the
                // set. A hundred row writes to one topic then become a single notify.
                await Task.Delay(ChangeCoalesceWindow, cancellationToken);
                while (reader.TryRead(out var topic)) topics.Add(topic);
                foreach (var topic in topics)
                    await RelaySocket.SendAsync(socket, sendLock,
                        new RelayFrame(new RelayHeader { Type = "notify", Topic = topic }),
                        cancellationToken);
                topics.Clear();
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException
            or WebSocketException or ObjectDisposedException or InvalidOperationException)
        {
            // The session ended; the connection loop reports and reconnects.
        }
    }

    // The local HTTP dispatch is async; each response completes independently.
    private async Task HandleRequestAsync(
        WebSocket socket, SemaphoreSlim sendLock, RelayFrame frame, Guid? businessId,
        CancellationToken requestToken, CancellationToken sessionToken)
    {
        // Returns control to the receive loop straight away, so a forwarder that runs
        // synchronously for a while cannot hold up reading the next frame.
        await Task.Yield();
        try
        {
            var response = await _forwarder.ForwardAsync(frame.Header, frame.Body, requestToken, businessId);
            // A cancelled request sends no response, even when the forwarder finished anyway. The
            // cloud has already given up on it.
            if (requestToken.IsCancellationRequested) return;
            // The send uses the session token, not the request token, so a late cancel cannot tear
            // a frame half written. The shared lock keeps responses from interleaving.
            await RelaySocket.SendAsync(socket, sendLock, response, sessionToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation means the cloud no longer needs this request's response.
        }
        catch (Exception exception) when (exception is WebSocketException or ObjectDisposedException
            or InvalidOperationException or RelayProtocolException)
        {
            // The session ended; the connection loop reports and reconnects.
            _logger.LogDebug("İletilen isteğin yanıtı gönderilemedi: {ErrorType}", exception.GetType().Name);
        }
    }

    internal static TimeSpan Backoff(int attempt)
    {
        // Doubling from 1 s, with the exponent clamped to 0..6: attempt 1 gives 1 s, 2 gives 2 s,
        // 4 gives 8 s and 7 or more gives 64 s, which is then capped to 60 s. Attempts of zero or
        // below also give 1 s.
        var seconds = Math.Pow(2, Math.Clamp(attempt - 1, 0, 6));
        return TimeSpan.FromSeconds(Math.Min(seconds, MaxBackoff.TotalSeconds));
    }

    private static TimeSpan Jitter(TimeSpan delay)
        => TimeSpan.FromMilliseconds(delay.TotalMilliseconds * (0.8d + (Random.Shared.NextDouble() * 0.4d)));

    private static async Task IgnoreFailureAsync(Task task)
    {
        try { await task; }
        catch
        {
            // The session loop records and reconnects on transport failures.
        }
    }
}
