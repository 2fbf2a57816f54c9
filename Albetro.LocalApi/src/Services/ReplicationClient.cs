/*
 * Runs one replication cycle between the local PostgreSQL store and Cloud through the central API
 * client. RunOnceAsync finds the single enabled cloud connection and its credential and checks
 * Cloud's status. If the stored phase is not Ready, it then loads or merges a snapshot before
 * running the incremental exchange loop. Every exchange outcome is recorded through
 * ReplicationStore, and tables changed locally are announced as topics through ChangeSignals. The
 * returned TimeSpan tells the caller how long to wait before the next cycle, and the public flags
 * describe how the last cycle ended.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Services;

// The local terminal's side of replication with Cloud. Each cycle sends local
// changes, acknowledges and applies what Cloud returns. A terminal that is not
// yet Ready first sends its whole snapshot; if Cloud already holds one, the two
// are merged instead.
public sealed class ReplicationClient(
    AlbetroDbContext db,
    ICentralApiClient central,
    ITerminalCredentialStore credentials,
    ReplicationApplier applier,
    ChangeSignals signals,
    ILogger<ReplicationClient> logger)
{
    /// <summary>
    /// When every round is used without catching up, ExchangeAsync returns zero, so the next cycle
    /// starts at once.
    /// </summary>
    private const int MaxRounds = 200; // even at 500/pull this is 100 000 changes a cycle
    /// <summary>
    /// Reset at the start of each RunOnceAsync and set only where ExchangeAsync finds nothing
    /// pending on either side.
    /// </summary>
    public bool CaughtUp { get; private set; }
    public bool CloudUnreachable { get; private set; }
    /// <summary>
    /// Both unreachable flags are set only in RunOnceAsync's catch; CentralUnreachable also
    /// requires the exception to carry no status code.
    /// </summary>
    public bool CentralUnreachable { get; private set; }

    /// <summary>
    /// LoadSnapshotAsync records this exact text, and ServesBusinessAsync recognizes a refusal by
    /// string equality, so editing it stops earlier recorded refusals from matching.
    /// </summary>
    public const string FreshServerRefused =
        "Bu işletmenin kayıtları Bulut'ta. Boş kurulum eşitlenmez; bu bilgisayarı Bulut'taki kayıtlarla ya da yedekten kurun.";

    // True when this terminal holds operational users of the business and was
    // not refused as an empty installation.
    public static async Task<bool> ServesBusinessAsync(
        AlbetroDbContext db, Guid businessId, CancellationToken cancellationToken)
    {
        var operational = await db.Users.AnyAsync(
            x => x.BusinessId == businessId && !x.IsSystemAdmin, cancellationToken);
        // A terminal with no users, or only system admins, is not counted, and replication state
        // is not read.
        if (!operational) return false;
        // State is read over the raw Npgsql connection, so the EF connection is opened first; the
        // cast relies on the Npgsql provider.
        await db.Database.OpenConnectionAsync(cancellationToken);
        var state = await ReplicationStore.ReadStateAsync(
            (NpgsqlConnection)db.Database.GetDbConnection(), cancellationToken);
        // The terminal is excluded only when its phase is still None and its last error is exactly
        // the refusal text; any other phase or error counts as serving.
        return state.Phase != ReplicationStore.PhaseNone || state.LastError != FreshServerRefused;
    }

    public async Task<TimeSpan> RunOnceAsync(TimeSpan idle, CancellationToken cancellationToken)
    {
        // Resetting the flags first means an early idle return leaves them false rather than
        // stale.
        CaughtUp = false;
        CloudUnreachable = false;
        CentralUnreachable = false;
        var connections = await db.CloudConnections.AsNoTracking()
            .Where(x => x.IsEnabled).Select(x => new { x.BusinessId }).ToListAsync(cancellationToken);
        // Zero or several enabled connections both skip replication for this cycle.
        if (connections.Count != 1) return idle;
        var credential = await credentials.ReadAsync(connections[0].BusinessId, cancellationToken);
        if (credential is null) return idle;

        // This one open connection is shared by every store call in the cycle, including the
        // snapshot transaction.
        await db.Database.OpenConnectionAsync(cancellationToken);
        var connection = (NpgsqlConnection)db.Database.GetDbConnection();
        var state = await ReplicationStore.ReadStateAsync(connection, cancellationToken);

        try
        {
            var status = await central.GetReplicationStatusAsync(credential, cancellationToken);
            if (!status.Enabled) return idle;
            // If Cloud is bound to a different local business, the mismatch is recorded and
            // nothing is exchanged; the check repeats after five minutes.
            if (status.LocalBusinessId is { } remote && remote != connections[0].BusinessId)
            {
                await ReplicationStore.RecordExchangeAsync(
                    connection, null, "Bulut Server başka bir işletmenin kaydını taşıyor.", cancellationToken);
                return TimeSpan.FromMinutes(5);
            }

            // A refused empty installation waits five minutes and never reaches ExchangeAsync;
            // error responses during load or merge are rethrown and end in the catch below.
            if (state.Phase != ReplicationStore.PhaseReady && !await LoadSnapshotAsync(
                    connection, credential, state.Phase, cancellationToken)) return TimeSpan.FromMinutes(5);

            return await ExchangeAsync(connection, credential, idle, cancellationToken);
        }
        catch (CentralApiException ex)
        {
            // The catch covers the status call, the load, the merge and the exchange, so any of
            // them failing leads to a 30-second retry.
            CloudUnreachable = true;
            CentralUnreachable = ex.StatusCode is null;
            await ReplicationStore.RecordExchangeAsync(connection, null, ex.Message, cancellationToken);
            return TimeSpan.FromSeconds(30);
        }
    }

    // Returns false when Cloud already holds this business and this terminal
    // has never loaded: an empty installation is not merged into it.
    private async Task<bool> LoadSnapshotAsync(
        NpgsqlConnection connection, string credential, string phaseBefore, CancellationToken cancellationToken)
    {
        logger.LogInformation("Bulut Server'a ilk yükleme başlıyor.");
        // A SnapshotBegin with no rows asks Cloud to start a load; the AlreadyLoaded answer means
        // Cloud already holds this business.
        var start = await SendAsync(credential, "SnapshotBegin", [],
            Array.Empty<ReplicationChange>(), null, cancellationToken);
        if (start.Response.Error == ReplicationExchange.AlreadyLoaded)
        {
            // phaseBefore is the phase read before this cycle, so a terminal that had already
            // reached Loading or Merging is merged rather than refused.
            if (phaseBefore == ReplicationStore.PhaseNone)
            {
                // Cloud already holds this business; an empty installation is
                // not merged into it.
                logger.LogWarning(
                    "Boş kurulum Bulut Server'la birleştirilmedi; Bulut'taki kayıtlarla ya da yedekten kurulması gerekiyor.");
                await ReplicationStore.RecordExchangeAsync(
                    connection, null, FreshServerRefused, cancellationToken);
                return false;
            }
            await MergeAsync(connection, credential, cancellationToken);
            return true;
        }
        if (start.Response.Error is { } loadError)
        {
            await ReplicationStore.RecordExchangeAsync(connection, null, loadError, cancellationToken);
            throw new CentralApiException(loadError);
        }

        // If this load is interrupted, the next cycle sees Loading rather than None, so an
        // AlreadyLoaded answer then leads to a merge instead of a refusal.
        await ReplicationStore.SetStateAsync(connection, true, ReplicationStore.PhaseLoading, cancellationToken);
        await ReplicationStore.WaitForOlderTransactionsAsync(connection, cancellationToken);
        var order = await ReplicationStore.ReadTableOrderAsync(connection, cancellationToken);
        // All tables are read under one repeatable-read snapshot and sent in
        // bounded batches.
        ReplicationTotals totals;
        await using (var snapshot = await connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, cancellationToken))
        {
            var batch = new List<ReplicationChange>();
            var bytes = 0;
            foreach (var table in order)
                await foreach (var row in ReplicationStore.ReadTableAsync(connection, table, cancellationToken))
                {
                    // The size estimate is the JSON text length doubled plus 200; for example, a 1
                    // 000-character row counts as 2 200 bytes.
                    var size = row.Data!.Value.GetRawText().Length * 2 + 200;
                    // The batch is flushed before adding a row that would pass either limit; the
                    // Count > 0 guard lets one oversized row still go out alone.
                    if (batch.Count >= ReplicationStore.MaxBatchRows
                        || (batch.Count > 0 && bytes + size > ReplicationStore.MaxBatchBytes))
                    {
                        await SendAsync(credential, "SnapshotRows", [], batch, null, cancellationToken);
                        // A new list is created rather than cleared, because the previous one was
                        // passed to SendAsync.
                        batch = new();
                        bytes = 0;
                    }
                    batch.Add(row);
                    bytes += size;
                }
            if (batch.Count > 0)
                await SendAsync(credential, "SnapshotRows", [], batch, null, cancellationToken);
            // Totals are read inside the same snapshot, so they describe exactly the rows that
            // were sent, and they go to Cloud with SnapshotEnd.
            totals = await ReplicationStore.ReadTotalsAsync(connection, cancellationToken);
            // The transaction only reads, so it is rolled back.
            await snapshot.RollbackAsync(cancellationToken);
        }
        var done = await SendAsync(credential, "SnapshotEnd", [],
            Array.Empty<ReplicationChange>(), totals, cancellationToken);
        if (done.Response.Error is { } finishError)
        {
            await ReplicationStore.RecordExchangeAsync(connection, null, finishError, cancellationToken);
            throw new CentralApiException(finishError);
        }
        // Ready is set only after Cloud accepts SnapshotEnd; an error leaves the phase at Loading.
        await ReplicationStore.SetStateAsync(connection, true, ReplicationStore.PhaseReady, cancellationToken);
        logger.LogInformation("Bulut Server'a ilk yükleme bitti.");
        return true;
    }

    // Cloud already holds a loaded snapshot while this terminal is not Ready.
    // Cloud's rows are merged here table by table, then local rows are sent
    // back for Cloud to merge.
    private async Task MergeAsync(
        NpgsqlConnection connection, string credential, CancellationToken cancellationToken)
    {
        logger.LogInformation("Bulut Server'la birleştirme başlıyor.");
        // Recording Merging first means an interrupted merge keeps a phase other than None, so the
        // next cycle merges again instead of being refused.
        await ReplicationStore.SetStateAsync(connection, true, ReplicationStore.PhaseMerging, cancellationToken);
        var order = await ReplicationStore.ReadTableOrderAsync(connection, cancellationToken);
        // Only tables in the both-ways scope are merged, kept in the store's table order.
        var tables = order.Where(x => ReplicationScope.BothWays.Contains(x, StringComparer.Ordinal)).ToArray();
        var applied = new HashSet<string>(StringComparer.Ordinal);
        foreach (var table in tables)
        {
            // Pages are keyed by Id: each read asks for rows after the last Id received, starting
            // from Guid.Empty.
            var after = Guid.Empty;
            bool more;
            do
            {
                var read = await central.ExchangeReplicationAsync(credential, new(
                    ReplicationExchange.Protocol, "MergeRead", [], [], null, table, after),
                    cancellationToken);
                if (read.Response.Error is { } readError) throw new CentralApiException(readError);
                var result = await applier.ApplyMergeAsync(connection, read.Response.Changes, cancellationToken);
                // Changed tables are gathered across every page and published once, after the
                // merge completes.
                applied.UnionWith(result.Tables);
                more = read.Response.More;
                // An empty page leaves the cursor unchanged, so the loop ends only when Cloud
                // reports More as false.
                if (read.Response.Changes.Count > 0) after = read.Response.Changes[^1].Id;
            } while (more);
        }
        foreach (var table in tables)
        {
            var after = Guid.Empty;
            bool more;
            do
            {
                // Local rows are sent back with the same keyset paging: after each page the cursor
                // moves to its last Id.
                var (rows, hasMore) = await ReplicationStore.ReadPageAsync(
                    connection, table, after, cancellationToken);
                if (rows.Count > 0)
                {
                    var sent = await SendAsync(credential, "MergeRows", [], rows,
                        null, cancellationToken);
                    if (sent.Response.Error is { } sendError) throw new CentralApiException(sendError);
                    after = rows[^1].Id;
                }
                more = hasMore;
            } while (more);
        }
        await ReplicationStore.AdvanceCheckNumberAsync(connection, false, cancellationToken);
        await ReplicationStore.SetStateAsync(connection, true, ReplicationStore.PhaseReady, cancellationToken);
        // Recorded with no mode and no error once the phase is Ready.
        await ReplicationStore.RecordExchangeAsync(connection, null, null, cancellationToken);
        Publish(applied);
        logger.LogInformation("Bulut Server'la birleştirme bitti.");
    }

    // One incremental round-trip loop. Returns how long the caller may idle.
    private async Task<TimeSpan> ExchangeAsync(
        NpgsqlConnection connection, string credential, TimeSpan idle, CancellationToken cancellationToken)
    {
        // The first round acknowledges nothing; each later round acknowledges the remote changes
        // applied in the round before.
        IReadOnlyList<long> ack = [];
        for (var round = 0; round < MaxRounds; round++)
        {
            var (outgoing, more) = await ReplicationStore.ReadBatchAsync(
                connection, cancellationToken, ReplicationStore.MaxBatchBytes);
            var result = await SendAsync(credential, "Incremental", ack, outgoing, null, cancellationToken);
            // NotReady resets the phase to None, so after five seconds the next cycle goes back
            // through LoadSnapshotAsync.
            if (result.Response.Error == ReplicationExchange.NotReady)
            {
                await ReplicationStore.SetStateAsync(connection, true, ReplicationStore.PhaseNone, cancellationToken);
                return TimeSpan.FromSeconds(5);
            }
            if (result.Response.Error is { } retryableError)
            {
                await ReplicationStore.RecordExchangeAsync(connection, null, retryableError, cancellationToken);
                return TimeSpan.FromSeconds(30);
            }
            // Local changes are acknowledged only after Cloud answers without error; on an error
            // they stay unacknowledged.
            await ReplicationStore.AckAsync(connection, outgoing.Select(x => x.Seq).ToArray(), cancellationToken);
            var applied = await applier.ApplyAsync(connection, result.Response.Changes, cancellationToken);
            Publish(applied.Tables);
            await ReplicationStore.RecordExchangeAsync(connection, result.Mode, null, cancellationToken);
            ack = result.Response.Changes.Select(x => x.Seq).ToArray();
            // Catching up needs three things: nothing more locally, nothing more on Cloud, and no
            // changes received this round that still need acknowledging.
            if (!more && !result.Response.More && ack.Count == 0)
            {
                // Everything local is with Cloud and nothing remote is pending,
                // which is when downloaded orders are sent to the kitchen.
                var dispatched = await ReplicationKitchen.DispatchAsync(db, cancellationToken);
                if (dispatched > 0)
                    logger.LogInformation("Bulut'ta girilen siparişler mutfağa gönderildi: {Jobs} fiş.", dispatched);
                CaughtUp = true;
                return idle;
            }
        }
        // The round limit was reached while changes were still flowing.
        return TimeSpan.Zero;
    }

    /// <summary>
    /// Table names are mapped to topics; tables without a topic are dropped and duplicates removed.
    /// </summary>
    private void Publish(IReadOnlySet<string> tables)
        => signals.Publish(tables.Select(ReplicationScope.TopicFor).OfType<string>().Distinct());

    /// <summary>
    /// Snapshot, merge-send and incremental calls share this request shape; MergeRead calls the
    /// client directly because it also passes a table and a cursor.
    /// </summary>
    private Task<CentralReplicationExchangeResult> SendAsync(
        string credential, string phase, IReadOnlyList<long> ack, IReadOnlyList<ReplicationChange> changes,
        ReplicationTotals? totals, CancellationToken cancellationToken)
        => central.ExchangeReplicationAsync(credential, new(
            ReplicationExchange.Protocol, phase, ack, changes, totals), cancellationToken);
}
