/*
 * Pulls one business's records from the cloud through the central API into the local PostgreSQL
 * database, and runs that pull as a background job whose progress can be polled.
 * ReplicationInstaller resolves the single enabled cloud link and its stored credential. It then
 * either probes whether an install could start, or runs the full exchange: InstallBegin, paged
 * InstallRead calls into staging, an apply step checked against the expected counts, and
 * InstallEnd. CloudInstallJob runs the installer in its own DI scope and mirrors progress and
 * failures into a lock-guarded state record.
 */
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;

namespace Albetro.LocalApi.Services;

public sealed class ReplicationInstaller(
    AlbetroDbContext db,
    ICentralApiClient central,
    ITerminalCredentialStore credentials,
    ChangeSignals signals,
    SessionAuthService auth,
    IConfiguration configuration,
    ILogger<ReplicationInstaller> logger)
{
    /// <summary>
    /// Built only by ReadLinkAsync, so a Link always carries a credential that was actually found
    /// for that business.
    /// </summary>
    private sealed record Link(Guid BusinessId, string Credential);

    /// <summary>
    /// A null result means the InstallProbe reply carried no error.
    /// </summary>
    public async Task<string?> ProbeAsync(CancellationToken cancellationToken)
    {
        var probe = await ProbeInstallAsync(cancellationToken);
        return probe.Refused;
    }

    public async Task<CloudInstallProbe> ProbeInstallAsync(CancellationToken cancellationToken)
    {
        try
        {
            var link = await ReadLinkAsync(cancellationToken);
            if (link is null)
            {
                return new CloudInstallProbe("Bu bilgisayar merkeze bağlı değil.", false);
            }

            var status = await central.GetReplicationStatusAsync(link.Credential, cancellationToken);
            // Required is true only when status.Origin is "Central". Every refusal below carries
            // it, except the caught exceptions, which report false.
            var required = status.Origin == "Central";

            if (!status.Enabled)
            {
                return new CloudInstallProbe(required
                    ? "Bu işletmenin kayıtları Bulut'ta, Bulut henüz hazır değil. Birkaç dakika sonra yeniden deneyin."
                    : "Bu işletmenin Bulut Server'ı yok ya da şu an bağlı değil.", required);
            }

            // If central holds a different business than the local link, the probe refuses instead
            // of offering another business's data.
            if (status.LocalBusinessId != link.BusinessId)
            {
                return new CloudInstallProbe("Merkez güncel değil; Albetro teknik servisiyle görüşün.", required);
            }

            var reply = await SendAsync(link.Credential, "InstallProbe", null, null, cancellationToken);
            return new CloudInstallProbe(reply.Response.Error is null ? null : Describe(reply.Response.Error), required);
        }
        // The probe exchange reports an unreachable central or cloud server as a ReplicationInstallException.
        catch (Exception ex) when (ex is CentralApiException or ReplicationInstallException)
        {
            return new CloudInstallProbe(ex.Message, false);
        }
    }

    /// <summary>
    /// Throws ReplicationInstallException on any refusal. The progress callback gets (loaded,
    /// total) counted over the tables in the store's order only.
    /// </summary>
    public async Task RunAsync(Action<long, long> progress, CancellationToken cancellationToken)
    {
        var link = await ReadLinkAsync(cancellationToken)
            ?? throw new ReplicationInstallException("Bu bilgisayar merkeze bağlı değil.");

        // The connection is opened explicitly so every ReplicationStore call shares the context's
        // open connection. The cast assumes the Npgsql provider.
        await db.Database.OpenConnectionAsync(cancellationToken);
        var connection = (Npgsql.NpgsqlConnection)db.Database.GetDbConnection();
        logger.LogInformation("Bulut'tan kurulum başlıyor.");

        // InstallBegin must come before any read. Its Totals give the expected rows per table, and
        // a missing Totals is reported as SnapshotLost.
        var begin = await SendAsync(link.Credential, "InstallBegin", null, null, cancellationToken);
        if (begin.Response.Error is not null)
        {
            throw new ReplicationInstallException(Describe(begin.Response.Error));
        }

        var expected = begin.Response.Totals
            ?? throw new ReplicationInstallException(Describe(ReplicationExchange.SnapshotLost));

        // Staged rows from an earlier attempt are cleared first, so a retry starts from empty
        // staging.
        await ReplicationStore.ClearInstallRowsAsync(connection, cancellationToken);
        var order = await ReplicationStore.ReadTableOrderAsync(connection, cancellationToken);
        // Tables with no entry in Rows count as 0, and entries for tables not in order are
        // ignored. Example: order [A, B] and Rows {A: 10, B: 5, C: 3} gives a total of 15.
        var total = order.Sum(table => expected.Rows.GetValueOrDefault(table));
        long loaded = 0;
        progress(loaded, total);

        // The business table is read first. It is left out of both the progress counts and the
        // order handed to ApplyInstallAsync.
        foreach (var table in order.Prepend(ReplicationScope.BusinessTable))
        {
            // Keyset paging starts at Guid.Empty and moves to the last id of each page. Example: a
            // page ending at id X makes the next request ask for rows after X. An empty page with
            // More set repeats the same request.
            var after = Guid.Empty;
            bool more;
            do
            {
                var page = await SendAsync(link.Credential, "InstallRead", table, after, cancellationToken);
                if (page.Response.Error is not null)
                {
                    throw new ReplicationInstallException(Describe(page.Response.Error));
                }

                await ReplicationStore.StageInstallRowsAsync(connection, table, page.Response.Changes, cancellationToken);
                more = page.Response.More;
                if (page.Response.Changes.Count > 0)
                {
                    after = page.Response.Changes[^1].Id;
                    if (table != ReplicationScope.BusinessTable)
                    {
                        loaded += page.Response.Changes.Count;
                        progress(loaded, total);
                    }
                }
            } while (more);
        }

        // A non-null result describes the difference between the staged and expected counts. It is
        // logged, and the install fails before the steps below run.
        var mismatch = await ReplicationStore.ApplyInstallAsync(connection, order, expected, cancellationToken);
        if (mismatch is not null)
        {
            logger.LogWarning("Bulut'tan kurulum uygulanmadı: {Difference}", mismatch);
            throw new ReplicationInstallException(
                "Bulut'tan gelen kayıtların sayısı tutmadı; bilgisayarda bir şey değişmedi. Yeniden deneyin.");
        }

        // The check-number step and the support admin renewal run only after the apply reported no
        // mismatch.
        await ReplicationStore.AdvanceCheckNumberAsync(connection, false, cancellationToken);
        await RenewSupportAdminAsync(link.BusinessId, cancellationToken);

        try
        {
            // CancellationToken.None keeps shutdown from cancelling the close. SendAsync lets
            // CentralApiException through for this phase, and it is swallowed here so a failed
            // InstallEnd does not fail an install that was already applied.
            await SendAsync(link.Credential, "InstallEnd", null, null, CancellationToken.None);
        }
        catch (CentralApiException)
        {
        }

        // Publishes each distinct non-null topic of the replicated tables.
        signals.Publish(ReplicationScope.AllTables.Select(ReplicationScope.TopicFor).OfType<string>().Distinct());
        logger.LogInformation("Bulut'tan kurulum bitti: {Rows} satır.", loaded);
    }

    /// <summary>
    /// Rehashes the PIN of the first system admin user of the business, using the configured
    /// support password. Nothing happens if no such user exists or the password fails
    /// IsSystemAdminPasswordValid. A missing setting is checked as an empty string.
    /// </summary>
    private async Task RenewSupportAdminAsync(Guid businessId, CancellationToken cancellationToken)
    {
        var password = configuration["Security:SupportAdminPassword"] ?? string.Empty;
        if (!SessionAuthService.IsSystemAdminPasswordValid(password))
        {
            return;
        }

        var seeded = await db.Users.FirstOrDefaultAsync(x => x.BusinessId == businessId && x.IsSystemAdmin, cancellationToken);
        if (seeded is not null)
        {
            seeded.PinHash = auth.HashPin(seeded, password);
            await db.SaveChangesAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Exactly one enabled cloud connection is required. Zero or several, or no stored credential,
    /// all yield null.
    /// </summary>
    private async Task<Link?> ReadLinkAsync(CancellationToken cancellationToken)
    {
        var links = await db.CloudConnections
            .AsNoTracking()
            .Where(x => x.IsEnabled)
            .Select(x => x.BusinessId)
            .ToListAsync(cancellationToken);
        if (links.Count != 1)
        {
            return null;
        }

        var credential = await credentials.ReadAsync(links[0], cancellationToken);
        return credential is null ? null : new Link(links[0], credential);
    }

    /// <summary>
    /// Each code not listed gets the generic retry message.
    /// </summary>
    private static string Describe(string error) => error switch
    {
        ReplicationExchange.NotReady => "Bulut'ta bu işletmenin yüklü kaydı yok.",
        ReplicationExchange.ProtocolMismatch => "Bulut Server bu sürümü desteklemiyor; merkez güncellenmeli.",
        ReplicationExchange.SnapshotLost => "Bulut bağlantısı yarıda kaldı. Yeniden deneyin.",
        _ => "Bulut'tan kayıtlar alınamadı. Yeniden deneyin.",
    };

    /// <summary>
    /// Every request carries the protocol and empty change lists; only phase, table and after vary.
    /// Central failures become a ReplicationInstallException with a fixed message, except in
    /// InstallEnd, where the original exception propagates.
    /// </summary>
    private async Task<CentralReplicationExchangeResult> SendAsync(
        string credential,
        string phase,
        string? table,
        Guid? after,
        CancellationToken cancellationToken)
    {
        try
        {
            return await central.ExchangeReplicationAsync(credential, new ReplicationExchangeRequest(
                ReplicationExchange.Protocol,
                phase,
                Array.Empty<long>(),
                Array.Empty<ReplicationChange>(),
                null,
                table,
                after), cancellationToken);
        }
        catch (CentralApiException ex) when (phase != "InstallEnd")
        {
            logger.LogWarning("Bulut'tan kurulumda takas başarısız: {Phase} {Status}", phase, ex.StatusCode);
            throw new ReplicationInstallException(
                "Merkeze ya da Bulut Server'a ulaşılamadı; bilgisayarda bir şey değişmedi. İnterneti denetleyip yeniden deneyin.");
        }
    }
}

/// <summary>
/// Polled snapshot of the job. State holds one of the four constants below.
/// </summary>
public sealed record CloudInstallState(string State, long Rows, long Total, string? Message)
{
    public const string Idle = "Idle";
    public const string Running = "Running";
    public const string Failed = "Failed";
    public const string Done = "Done";
}

public sealed class CloudInstallJob(
    IServiceScopeFactory scopes,
    IHostApplicationLifetime lifetime,
    ILogger<CloudInstallJob> logger)
{
    /// <summary>
    /// _gate guards _state. Every write replaces the whole record, so readers never see a
    /// half-updated state.
    /// </summary>
    private readonly Lock _gate = new();
    private CloudInstallState _state = new(CloudInstallState.Idle, 0, 0, null);

    public CloudInstallState State
    {
        get
        {
            lock (_gate)
            {
                return _state;
            }
        }
    }

    public bool TryStart()
    {
        lock (_gate)
        {
            // Idle and Failed allow a start. Running and Done refuse, so a finished install cannot
            // be started again on this instance.
            if (_state.State is CloudInstallState.Running or CloudInstallState.Done)
            {
                return false;
            }

            _state = _state with { State = CloudInstallState.Running, Rows = 0, Total = 0, Message = null };
        }

        // Fire-and-forget. RunAsync catches every exception, so each outcome ends up in State.
        _ = Task.Run(RunAsync);
        return true;
    }

    private void Set(CloudInstallState state)
    {
        lock (_gate)
        {
            _state = state;
        }
    }

    private async Task RunAsync()
    {
        try
        {
            // A fresh scope per run gives the installer its own DbContext and dependencies.
            await using var scope = scopes.CreateAsyncScope();
            var installer = scope.ServiceProvider.GetRequiredService<ReplicationInstaller>();
            var rows = 0L;
            var total = 0L;
            // The callback keeps the last counts so that Done reports them. ApplicationStopping
            // cancels the run on shutdown, which ends in the general catch below.
            await installer.RunAsync((loaded, all) =>
            {
                rows = loaded;
                total = all;
                Set(new CloudInstallState(CloudInstallState.Running, loaded, all, null));
            }, lifetime.ApplicationStopping);
            Set(new CloudInstallState(CloudInstallState.Done, rows, total, null));
        }
        catch (ReplicationInstallException ex)
        {
            // Failures reset the counts to zero. Installer refusals keep their own message; any
            // other exception is logged and gets a fixed message.
            Set(new CloudInstallState(CloudInstallState.Failed, 0, 0, ex.Message));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Bulut'tan kurulum tamamlanamadı.");
            Set(new CloudInstallState(CloudInstallState.Failed, 0, 0,
                "Kurulum tamamlanamadı; bilgisayarda bir şey değişmedi. Yeniden deneyin."));
        }
    }
}
