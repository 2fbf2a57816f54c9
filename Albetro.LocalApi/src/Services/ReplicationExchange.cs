/*
 * Handles one replication exchange with the peer by dispatching on the request's Phase string to
 * one of three flows: a from-scratch snapshot load, per-table merge reads and writes, and
 * incremental change exchange, plus a new-install flow that serves rows from an install snapshot.
 * The protocol number is checked first, then incoming changes go through seal.SealRows once, and
 * every row sent back goes through seal.UnsealRows. Several phases read the stored state and
 * refuse with NotReady unless it is PhaseReady. Failures come back as an error code inside the
 * response rather than as exceptions, paired with the set of tables the apply step wrote.
 */
using Npgsql;
using Albetro.LocalApi.Contracts;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Karşı uçla tek adımlık eşzamanlama alışverişi (bkz. <see cref="Contracts.ReplicationExchangeRequest"/>).
/// Bir çağrı kendi içinde tamamlanır: istekteki değişiklikleri uygular (uygun aşamada),
/// karşı tarafa göndereceği sayfayı okur ve hâlâ bir sayfa daha olup olmadığını söyler.
/// </summary>
public static class ReplicationExchange
{
    /// <summary>
    /// Protocol version both sides must share; any other request.Protocol value is answered with
    /// ProtocolMismatch.
    /// </summary>
    public const int Protocol = 1;

    /// <summary>
    /// Error codes carried in the response; TotalsMismatch is sent with a ": detail" suffix naming
    /// the first difference.
    /// </summary>
    public const string ProtocolMismatch = "protocol_mismatch";
    public const string NotReady = "not_ready";
    public const string TotalsMismatch = "totals_mismatch";
    public const string AlreadyLoaded = "already_loaded";
    public const string SnapshotLost = "snapshot_lost";

    /// <summary>
    /// Shared empty change list used by every response that sends no rows back.
    /// </summary>
    private static readonly IReadOnlyList<ReplicationChange> None = [];
    /// <summary>
    /// Empty table set returned by phases that write nothing locally.
    /// </summary>
    private static readonly IReadOnlySet<string> NoTables = new HashSet<string>();

    /// <summary>
    /// Sonuç, uygulama sırasında yazılan tabloları da taşır.
    /// </summary>
    public static async Task<(ReplicationExchangeResponse Response, IReadOnlySet<string> Tables)> HandleAsync(
        NpgsqlConnection connection,
        ReplicationApplier applier,
        ReplicationExchangeRequest request,
        IdentitySeal seal,
        ReplicationInstallSnapshot installSnapshot,
        CancellationToken cancellationToken)
    {
        // Checked before SealRows, so a request from a different protocol has none of its changes
        // processed.
        if (request.Protocol != Protocol)
            return (new ReplicationExchangeResponse(0, 0, None, false, ProtocolMismatch, null), NoTables);

        // Computed once for all phases, though only SnapshotRows, MergeRows and Incremental use
        // the result.
        var incoming = seal.SealRows(request.Changes);

        switch (request.Phase)
        {
            // ------------------------------------------------------------------
            // Sıfırdan yükleme.
            // ------------------------------------------------------------------
            case "SnapshotBegin":
            {
                var state = await ReplicationStore.ReadStateAsync(connection, cancellationToken);
                // Yeniden deneme: önceki yanıt kayboldu ama her şey tamamlanmış; ikinci sıfırlama
                // yapmadan tamam deriz.
                if (state.Phase == ReplicationStore.PhaseReady)
                    return (new ReplicationExchangeResponse(0, 0, None, false, AlreadyLoaded), NoTables);

                // Only reached when the state is not yet ready; after the reset the reply carries
                // no error, so the peer can start sending SnapshotRows.
                await ReplicationStore.ResetForSnapshotAsync(connection, cancellationToken);
                return (new ReplicationExchangeResponse(0, 0, None, false), NoTables);
            }

            case "SnapshotRows":
            {
                // Each page of snapshot rows is applied as it arrives; the applied and conflict
                // counts and the written tables go back to the caller.
                var result = await applier.ApplySnapshotAsync(connection, incoming, cancellationToken);
                return (new ReplicationExchangeResponse(result.Applied, result.Conflicts, None, false), result.Tables);
            }

            case "SnapshotEnd":
            {
                // ApplySnapshotAsync is called with no rows, and only after it completes are the
                // local totals read for comparison.
                await applier.ApplySnapshotAsync(connection, [], cancellationToken);

                var totals = await ReplicationStore.ReadTotalsAsync(connection, cancellationToken);
                // A missing Totals counts as a mismatch with a fixed message; otherwise
                // FirstDifference yields null when the totals agree.
                var mismatch = request.Totals is null
                    ? "Karşılaştırma toplamı gelmedi."
                    : ReplicationStore.FirstDifference(request.Totals, totals);
                if (mismatch is not null)
                    return (new ReplicationExchangeResponse(0, 0, None, false, $"{TotalsMismatch}: {mismatch}"), NoTables);

                // Reached only when the totals match; the check number is advanced and the state
                // set to enabled and ready, and until then Incremental keeps answering NotReady.
                await ReplicationStore.AdvanceCheckNumberAsync(connection, true, cancellationToken);
                await ReplicationStore.SetStateAsync(connection, true, ReplicationStore.PhaseReady, cancellationToken);
                return (new ReplicationExchangeResponse(0, 0, None, false), NoTables);
            }

            case "MergeRead":
            {
                var table = request.Table;
                // Only tables in BothWays are readable here, compared ordinally so case must match
                // exactly; a null or other name gets ProtocolMismatch.
                if (table is null || !ReplicationScope.BothWays.Contains(table, StringComparer.Ordinal))
                    return (new ReplicationExchangeResponse(0, 0, None, false, ProtocolMismatch), NoTables);

                // Paging is keyed by id: a missing AfterId starts from Guid.Empty, the caller
                // passes the last id it received to get the next page, and more says whether one
                // exists.
                var (rows, more) = await ReplicationStore.ReadPageAsync(
                    connection, table, request.AfterId ?? Guid.Empty, cancellationToken);
                return (new ReplicationExchangeResponse(0, 0, seal.UnsealRows(rows), more), NoTables);
            }

            case "MergeRows":
            {
                // Merge rows are applied without a state check, and the check number is advanced
                // after each call even if nothing was applied.
                var merged = await applier.ApplyMergeAsync(connection, incoming, cancellationToken);
                await ReplicationStore.AdvanceCheckNumberAsync(connection, true, cancellationToken);
                return (new ReplicationExchangeResponse(merged.Applied, merged.Conflicts, None, false), merged.Tables);
            }

            // ------------------------------------------------------------------
            // Devam eden fark eşzamanlaması.
            // ------------------------------------------------------------------
            case "Incremental":
            {
                var state = await ReplicationStore.ReadStateAsync(connection, cancellationToken);
                if (state.Phase != ReplicationStore.PhaseReady)
                    return (new ReplicationExchangeResponse(0, 0, None, false, NotReady), NoTables);

                // İsteğin ilettiği ack, kendi giden kayıtlarımın onayıdır; aldıklarımı uygulamadan
                // önce işlenir.
                await ReplicationStore.AckAsync(connection, request.Ack, cancellationToken);

                var merged = await applier.ApplyAsync(connection, incoming, cancellationToken);

                // The outgoing batch is capped at MaxBatchBytes; when more is true the peer needs
                // another Incremental exchange to receive the rest.
                var (changes, more) = await ReplicationStore.ReadBatchAsync(connection, cancellationToken, ReplicationStore.MaxBatchBytes);

                // The exchange is recorded only after the ack, the apply and the outgoing read
                // have all completed.
                await ReplicationStore.RecordExchangeAsync(connection, null, null, cancellationToken);

                return (new ReplicationExchangeResponse(merged.Applied, merged.Conflicts, seal.UnsealRows(changes), more), merged.Tables);
            }

            // ------------------------------------------------------------------
            // Yeni kurulum eşzamanlaması.
            // ------------------------------------------------------------------
            case "InstallProbe":
            {
                // Only reports readiness: the error is null when the state is ready and NotReady
                // otherwise.
                var state = await ReplicationStore.ReadStateAsync(connection, cancellationToken);
                return (new ReplicationExchangeResponse(0, 0, None, false, state.Phase == ReplicationStore.PhaseReady ? null : NotReady), NoTables);
            }

            case "InstallBegin":
            {
                var state = await ReplicationStore.ReadStateAsync(connection, cancellationToken);
                if (state.Phase != ReplicationStore.PhaseReady)
                    return (new ReplicationExchangeResponse(0, 0, None, false, NotReady), NoTables);

                // Eşzamanlama kapalıysa açılır ve daha eski işlemlerin bitmesi beklenir.
                if (!state.Enabled)
                {
                    await ReplicationStore.SetStateAsync(connection, true, ReplicationStore.PhaseReady, cancellationToken);
                    await ReplicationStore.WaitForOlderTransactionsAsync(connection, cancellationToken);
                }

                // The snapshot is begun before anything is read; totals are then read through
                // installSnapshot.ReadAsync, and a null result is reported as SnapshotLost.
                await installSnapshot.BeginAsync(connection, cancellationToken);
                var totals = await installSnapshot.ReadAsync(connection, () => ReplicationStore.ReadTotalsAsync(connection, cancellationToken), cancellationToken);

                return (new ReplicationExchangeResponse(0, 0, None, false, totals is null ? SnapshotLost : null, totals), NoTables);
            }

            case "InstallRead":
            {
                var table = request.Table;
                // InstallRead accepts BusinessTable or any name in AllTables, a wider set than
                // MergeRead's BothWays.
                if (table is null || (table != ReplicationScope.BusinessTable && !ReplicationScope.AllTables.Contains(table, StringComparer.Ordinal)))
                    return (new ReplicationExchangeResponse(0, 0, None, false, ProtocolMismatch), NoTables);

                // The page read runs inside installSnapshot.ReadAsync; when that returns null the
                // reply is SnapshotLost instead of rows.
                var page = await installSnapshot.ReadAsync(connection, async () =>
                {
                    var (rows, more) = await ReplicationStore.ReadPageAsync(
                        connection, table, request.AfterId ?? Guid.Empty, cancellationToken);
                    return new ReplicationPage(rows, more);
                }, cancellationToken);
                return page is null
                    ? (new ReplicationExchangeResponse(0, 0, None, false, SnapshotLost), NoTables)
                    : (new ReplicationExchangeResponse(0, 0, seal.UnsealRows(page.Changes), page.More), NoTables);
            }

            case "InstallEnd":
            {
                // Ends the install snapshot without checking state, and the reply always carries
                // no error.
                await installSnapshot.EndAsync(cancellationToken);
                return (new ReplicationExchangeResponse(0, 0, None, false), NoTables);
            }

            default:
                // Any phase name not matched exactly, including a different letter case, is
                // answered with ProtocolMismatch.
                return (new ReplicationExchangeResponse(0, 0, None, false, ProtocolMismatch), NoTables);
        }
    }
}
