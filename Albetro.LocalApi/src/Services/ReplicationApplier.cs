/*
 * Applies batches of replicated row changes to the local PostgreSQL schema inside one transaction.
 * Each change gets its own savepoint, so a failing row is rolled back and stored in the conflict
 * table without aborting the batch. Rows are written by generated upsert or delete statements.
 * Their SQL text is cached per table, mode and column set, and the column names come from a
 * one-time read of information_schema. After the batch, parked conflicts are retried; outside
 * snapshot mode, check totals are then rebuilt from order lines and room checks of checked-out
 * reservations are closed. The three public entry points differ only in snapshot mode and in
 * whether new orders are queued for the kitchen.
 */
using Npgsql;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Albetro.LocalApi.Contracts;

namespace Albetro.LocalApi.Services;

public sealed class ReplicationApplier
{
    /// <summary>
    /// Column names per table of the albetro schema, filled once by EnsureColumnsAsync. Incoming
    /// JSON properties that are not in a table's set are dropped before a statement is built. A
    /// table with no entry here makes ApplyOneAsync throw an UndefinedTable error, which parks the
    /// change.
    /// </summary>
    private readonly ConcurrentDictionary<string, IReadOnlySet<string>> _columns = new(StringComparer.Ordinal);
    /// <summary>
    /// Generated SQL keyed by table, mode and sorted column list, for example
    /// "sales_orders|i|CheckId,Id,SequenceNumber". Sorting makes the key independent of JSON
    /// property order, so two changes with the same properties in different orders share one
    /// statement.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _statements = new(StringComparer.Ordinal);

    /// Skips rows that were deleted on this device.
    private const string TombstonedRows = "WHERE NOT EXISTS (SELECT 1 FROM albetro.sync_tombstones WHERE \"TableName\" = @table AND \"RowId\" = @id)";

    /// Gives an incoming order the next free sequence number of its check when another
    /// order of that check already holds its number.
    private const string FreeOrderSequence = """
@data || COALESCE((
    SELECT jsonb_build_object('SequenceNumber', MAX(other."SequenceNumber") + 1)
    FROM albetro.sales_orders AS other
    WHERE other."CheckId" = (@data->>'CheckId')::uuid
    HAVING bool_or(other."SequenceNumber" = (@data->>'SequenceNumber')::int AND other."Id" <> (@data->>'Id')::uuid)
), '{}'::jsonb)
""";

    /// <summary>
    /// Instance-wide switch for kitchen queuing. An order insert is queued only when this property
    /// and the per-call queueKitchen flag are both true and the call is not a snapshot.
    /// </summary>
    public bool QueuesKitchen { get; init; }

    public async Task<ReplicationApplyResult> ApplyAsync(
        NpgsqlConnection connection,
        IReadOnlyList<ReplicationChange> changes,
        CancellationToken cancellationToken)
    {
        // Incremental mode: upserts skip tombstoned ids and only overwrite rows whose UpdatedAt is
        // not newer than the incoming one.
        return await ApplyCoreAsync(connection, changes, snapshot: false, cancellationToken);
    }

    /// Applies changes like ApplyAsync, but never queues new orders for the kitchen.
    public async Task<ReplicationApplyResult> ApplyMergeAsync(
        NpgsqlConnection connection,
        IReadOnlyList<ReplicationChange> changes,
        CancellationToken cancellationToken)
    {
        // Same as ApplyAsync except that queueKitchen is false, so even with QueuesKitchen set no
        // order reaches the kitchen queue.
        return await ApplyCoreAsync(connection, changes, snapshot: false, cancellationToken, queueKitchen: false);
    }

    public async Task<ReplicationApplyResult> ApplySnapshotAsync(
        NpgsqlConnection connection,
        IReadOnlyList<ReplicationChange> changes,
        CancellationToken cancellationToken)
    {
        // Snapshot mode: upserts overwrite every supplied column, with no tombstone filter and no
        // UpdatedAt comparison, and the check recalculation and room closing steps are skipped.
        return await ApplyCoreAsync(connection, changes, snapshot: true, cancellationToken);
    }

    private async Task<ReplicationApplyResult> ApplyCoreAsync(
        NpgsqlConnection connection,
        IReadOnlyList<ReplicationChange> changes,
        bool snapshot,
        CancellationToken cancellationToken,
        bool queueKitchen = true)
    {
        // The column cache is loaded before the transaction begins and is reused by every later
        // call.
        await EnsureColumnsAsync(connection, cancellationToken);
        var transaction = await connection.BeginTransactionAsync(cancellationToken);
        try
        {
            // SET LOCAL keeps the setting only until this transaction commits or rolls back, so it
            // never leaks into later work on the connection.
            await ExecuteAsync(connection, transaction, "SET LOCAL albetro.sync_apply = 'on'", cancellationToken);
            var applied = 0;
            var conflicts = 0;
            var tables = new HashSet<string>(StringComparer.Ordinal);
            foreach (var change in changes)
            {
                // Unknown tables are parked without a savepoint because nothing has been written
                // for them; their name is never put into SQL.
                if (!IsKnownTable(change.Table))
                {
                    conflicts++;
                    await ParkAsync(connection, transaction, change, "Eşitleme kapsamında olmayan tablo.", cancellationToken);
                    continue;
                }
                // A PostgreSQL error aborts the whole transaction. Rolling back to this savepoint
                // undoes only this row's writes and lets the loop go on. Only PostgresException is
                // caught here; any other exception, such as a change without data, leaves through
                // finally without a commit, and the whole batch is discarded.
                await transaction.SaveAsync("sync_row", cancellationToken);
                try
                {
                    await ApplyResolvingAsync(connection, transaction, change, snapshot, queueKitchen, cancellationToken);
                    // The count and table set grow only after the release, so they cover only
                    // changes whose writes survived.
                    await transaction.ReleaseAsync("sync_row", cancellationToken);
                    applied++;
                    tables.Add(change.Table);
                }
                catch (PostgresException exception)
                {
                    await transaction.RollbackAsync("sync_row", cancellationToken);
                    conflicts++;
                    await ParkAsync(connection, transaction, change, Describe(exception), cancellationToken);
                }
            }
            // The retry runs after the whole batch, so a parked row that needed a row arriving
            // later in this batch can succeed now. Rows parked just above are read back and tried
            // once more as well.
            var recovered = await RetryParkedAsync(connection, transaction, tables, snapshot, cancellationToken);
            applied += recovered.Count;
            if (!snapshot)
            {
                // Recovered changes join the incoming ones, so totals and room closing also cover
                // rows applied from the backlog. The original list is reused when nothing was
                // recovered.
                var arrived = recovered.Count == 0
                    ? changes
                    : changes.Concat(recovered).ToArray();
                await RecalculateChecksAsync(connection, transaction, arrived, cancellationToken);
                // Çıkış yapılmış konaklamanın oda hesabı kapalı kalmalı; gelen açık satır onu
                // yeniden açmasın.
                await KeepCheckedOutRoomAccountsClosedAsync(connection, transaction, arrived, cancellationToken);
            }
            // If anything above throws, the finally block disposes the uncommitted transaction,
            // which rolls it back.
            await transaction.CommitAsync(cancellationToken);
            return new ReplicationApplyResult(applied, conflicts, tables);
        }
        finally
        {
            await transaction.DisposeAsync();
        }
    }

    /// <summary>
    /// Limits the update to checks touched by this batch: directly, through their reservation, or
    /// through a changed order or order line. A room check qualifies when its reservation is
    /// CheckedOut and it is still Open, PartiallyPaid or Paid, or is Cancelled with a positive
    /// grand total. The update bumps Version and clears the bill request.
    /// </summary>
    private static async Task KeepCheckedOutRoomAccountsClosedAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        IReadOnlyList<ReplicationChange> changes,
        CancellationToken cancellationToken)
    {
        var checks = changes.Where(x => x.Table == "sales_checks").Select(x => x.Id).Distinct().ToArray();
        var reservations = changes.Where(x => x.Table == "reservations").Select(x => x.Id).Distinct().ToArray();
        var orders = ChangedOrders(changes);
        // Returns before the setting is switched, so a batch with nothing relevant leaves
        // albetro.sync_apply untouched.
        if (checks.Length == 0 && reservations.Length == 0 && orders.Length == 0) return;
        // The room-account update runs with albetro.sync_apply off, and the flag is restored to on
        // afterwards for the rest of the transaction.
        await ExecuteAsync(connection, transaction, "SET LOCAL albetro.sync_apply = 'off'", cancellationToken);
        await using var command = new NpgsqlCommand(@"UPDATE albetro.sales_checks AS c
SET ""Status"" = 'Closed',
    ""ClosedAt"" = COALESCE(c.""ClosedAt"", clock_timestamp()),
    ""Version"" = c.""Version"" + 1,
    -- Hep ileri: öbür tarafın saati ilerideyse kapatma ""son yazan kazanır""da açık satıra yenilmesin.
    ""UpdatedAt"" = GREATEST(clock_timestamp(), c.""UpdatedAt"" + interval '1 millisecond'),
    ""BillRequestedAt"" = NULL,
    ""BillRequestedBy"" = NULL
FROM albetro.reservations AS r
WHERE r.""Id"" = c.""ReservationId""
  AND c.""Channel"" = 'Room'
  AND r.""Status"" = 'CheckedOut'
  AND (c.""Status"" IN ('Open', 'PartiallyPaid', 'Paid')
       OR (c.""Status"" = 'Cancelled' AND c.""GrandTotalKurus"" > 0))
  AND (c.""Id"" = ANY(@checks)
       OR r.""Id"" = ANY(@reservations)
       OR c.""Id"" IN (SELECT o.""CheckId"" FROM albetro.sales_orders AS o WHERE o.""Id"" = ANY(@orders)))",
            connection,
            transaction);
        // Empty arrays are still passed; ANY over an empty array matches nothing, so only the
        // non-empty filters select rows.
        command.Parameters.AddWithValue("checks", checks);
        command.Parameters.AddWithValue("reservations", reservations);
        command.Parameters.AddWithValue("orders", orders);
        await command.ExecuteNonQueryAsync(cancellationToken);
        await ExecuteAsync(connection, transaction, "SET LOCAL albetro.sync_apply = 'on'", cancellationToken);
    }

    /// <summary>
    /// Ordinal, case-sensitive match; table names reaching the interpolated SQL below have passed
    /// this check.
    /// </summary>
    private static bool IsKnownTable(string table) => ReplicationScope.AllTables.Contains(table, StringComparer.Ordinal);

    /// <summary>
    /// Builds the stored error text. It is the SQLSTATE plus the constraint name when one is
    /// present, for example "23505 IX_sales_checks_BusinessId_ServicePointId"; otherwise it is the
    /// SQLSTATE plus the server message.
    /// </summary>
    private static string Describe(PostgresException exception)
    {
        var constraint = exception.ConstraintName;
        return constraint is { Length: > 0 }
            ? $"{exception.SqlState} {constraint}"
            : $"{exception.SqlState} {exception.MessageText}";
    }

    /// Applies one change. A table check that collides with another open check on the same
    /// service point is detached from the table and applied as a quick sale instead.
    private async Task ApplyResolvingAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        ReplicationChange change,
        bool snapshot,
        bool queueKitchen,
        CancellationToken cancellationToken)
    {
        // This nested savepoint lets a failed attempt be undone and retried as a quick sale inside
        // the caller's row savepoint. Only a sales_checks change that hits OneCheckPerTable is
        // retried. Any other error, or a second failure of the detached row, propagates to the
        // caller, which parks the original change.
        await transaction.SaveAsync("sync_table", cancellationToken);
        try
        {
            await ApplyOneAsync(connection, transaction, change, snapshot, queueKitchen, cancellationToken);
            await transaction.ReleaseAsync("sync_table", cancellationToken);
        }
        catch (PostgresException exception) when (change.Table == "sales_checks" && exception.ConstraintName == OneCheckPerTable)
        {
            await transaction.RollbackAsync("sync_table", cancellationToken);
            // The moved change keeps its table, id and op, so it upserts the same check row.
            var moved = await DetachFromTableAsync(connection, transaction, change, cancellationToken);
            await ApplyOneAsync(connection, transaction, moved, snapshot, queueKitchen, cancellationToken);
        }
    }

    /// The unique index that allows one check per service point.
    private const string OneCheckPerTable = "IX_sales_checks_BusinessId_ServicePointId";

    /// Turns an incoming table check into a quick sale under the same id. When the check has
    /// no customer name, the name records the table it came from.
    private static async Task<ReplicationChange> DetachFromTableAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        ReplicationChange change,
        CancellationToken cancellationToken)
    {
        // The check's JSON is edited as a mutable node tree and then serialized back into a new
        // element.
        var row = JsonNode.Parse(change.Data!.Value.GetRawText())!.AsObject();
        var pointValue = row["ServicePointId"]?.GetValue<string>();
        await using var name = new NpgsqlCommand("SELECT \"Name\" FROM albetro.service_points WHERE \"Id\" = @point", connection, transaction);
        name.Parameters.AddWithValue("point", Guid.Parse(pointValue!));
        // "Masa" is used when the service point row is missing or its name is null.
        var tableName = await name.ExecuteScalarAsync(cancellationToken) as string ?? "Masa";
        // Clearing the service point takes the row out of the one-check-per-service-point index.
        // For example, a check on table "T5" with an empty customer name becomes a QuickSale named
        // "T5 (ikinci adisyon)".
        row["ServicePointId"] = null;
        row["Channel"] = "QuickSale";
        if (string.IsNullOrWhiteSpace(row["CustomerName"]?.GetValue<string>()))
            row["CustomerName"] = tableName + " (ikinci adisyon)";
        return change with
        {
            Data = JsonSerializer.SerializeToElement(row)
        };
    }

    private async Task ApplyOneAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        ReplicationChange change,
        bool snapshot,
        bool queueKitchen,
        CancellationToken cancellationToken)
    {
        // Backlog rows reach this method without the loop's table check, so this guard keeps
        // unknown table names out of the SQL. It throws a PostgresException so that callers park
        // the row.
        if (!IsKnownTable(change.Table))
        {
            throw new PostgresException("Eşitleme kapsamında olmayan tablo.", "ERROR", "ERROR", PostgresErrorCodes.UndefinedTable);
        }
        // Deletes remove the row and record a tombstone in one command, in every mode. The
        // tombstone stops later incremental upserts from re-creating that id, and ON CONFLICT DO
        // NOTHING makes a repeated delete harmless.
        if (change.Op == "D")
        {
            await using var delete = new NpgsqlCommand(
                $"DELETE FROM albetro.\"{change.Table}\" WHERE \"Id\" = @id;" +
                "INSERT INTO albetro.sync_tombstones (\"TableName\", \"RowId\") VALUES (@table, @id) ON CONFLICT DO NOTHING;",
                connection,
                transaction);
            delete.Parameters.AddWithValue("id", change.Id);
            delete.Parameters.AddWithValue("table", change.Table);
            await delete.ExecuteNonQueryAsync(cancellationToken);
            return;
        }
        // Non-delete changes need a JSON object; this exception is not a PostgresException, so
        // callers do not park it.
        if (change.Data is not { ValueKind: JsonValueKind.Object } data)
        {
            throw new InvalidOperationException("Yazılacak satırın verisi yok.");
        }
        if (!_columns.TryGetValue(change.Table, out var known))
        {
            throw new PostgresException("Tablo bu sürümde yok.", "ERROR", "ERROR", PostgresErrorCodes.UndefinedTable);
        }
        // Keeps only properties that are real columns and not ignored by ReplicationScope, sorted
        // ordinally so that the cache key and the column list are stable.
        var columns = data.EnumerateObject()
            .Select(property => property.Name)
            .Where(name => known.Contains(name) && !ReplicationScope.IsIgnored(change.Table, name))
            .OrderBy(name => name, StringComparer.Ordinal)
            .ToArray();
        var key = $"{change.Table}|{(snapshot ? "s" : "i")}|{string.Join(',', columns)}";
        var statement = _statements.GetOrAdd(
            key,
            _ => BuildUpsert(change.Table, columns, snapshot));
        var announces = QueuesKitchen && queueKitchen && !snapshot && change.Table == "sales_orders";
        await using var command = new NpgsqlCommand(
            announces ? statement + "\nRETURNING (xmax = 0)" : statement,
            connection,
            transaction);
        // The whole row is sent once as jsonb, and jsonb_populate_record converts each field to
        // its column type.
        command.Parameters.Add(new NpgsqlParameter("data", NpgsqlTypes.NpgsqlDbType.Jsonb)
        {
            Value = data.GetRawText()
        });
        // Snapshot statements reference neither @table nor @id, so those parameters are added only
        // for incremental statements.
        if (!snapshot)
        {
            command.Parameters.AddWithValue("table", change.Table);
            command.Parameters.AddWithValue("id", change.Id);
        }
        if (!announces)
        {
            await command.ExecuteNonQueryAsync(cancellationToken);
            return;
        }
        // A newly inserted order is queued for the kitchen rather than announced here: its
        // lines travel as separate changes and may arrive in another page than the order.
        if (await command.ExecuteScalarAsync(cancellationToken) is true)
        {
            // ON CONFLICT DO NOTHING keeps at most one queue entry per order, however often it is
            // inserted.
            await using var enqueue = new NpgsqlCommand(
                "INSERT INTO albetro.sync_kitchen_queue (\"OrderId\") VALUES (@order) ON CONFLICT DO NOTHING",
                connection,
                transaction);
            enqueue.Parameters.AddWithValue("order", change.Id);
            await enqueue.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Collects order ids from the OrderId of order_items data and from the ids of sales_orders
    /// changes, dropping Guid.Empty and duplicates. Deleted order lines carry no data and add
    /// nothing, while a deleted order still adds its own id.
    /// </summary>
    private static Guid[] ChangedOrders(IReadOnlyList<ReplicationChange> changes) => changes
        .Where(x => x.Table == "order_items" && x.Data is { ValueKind: JsonValueKind.Object })
        .Select(x => x.Data!.Value.TryGetProperty("OrderId", out var order) ? order.GetGuid() : Guid.Empty)
        .Concat(changes.Where(x => x.Table == "sales_orders").Select(x => x.Id))
        .Where(x => x != Guid.Empty)
        .Distinct()
        .ToArray();

    /// Keeps a check's subtotal and grand total equal to the lines of its live orders.
    ///
    /// Checks and their items travel as separate changes, so the receiving device rebuilds
    /// the totals from the lines it actually holds.
    private static async Task RecalculateChecksAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        IReadOnlyList<ReplicationChange> changes,
        CancellationToken cancellationToken)
    {
        var orders = ChangedOrders(changes);
        // A check can arrive without any of its orders in the same batch, so changed checks
        // are recalculated as well.
        var checks = changes
            .Where(x => x.Table == "sales_checks" && x.Data is { ValueKind: JsonValueKind.Object })
            .Select(x => x.Id)
            .Distinct()
            .ToArray();
        if (orders.Length == 0 && checks.Length == 0) return;
        // Subtotal sums the lines of non-cancelled orders, and grand total subtracts the discount
        // with a floor of zero. For example, lines of 1200 and 800 with a discount of 2500 give a
        // subtotal of 2000 and a grand total of 0. Only checks whose subtotal differs are written.
        // A check with no live order yields no group row, so its totals are left unchanged.
        await using var command = new NpgsqlCommand(@"UPDATE albetro.sales_checks AS sale
SET ""SubtotalKurus"" = totals.subtotal,
    ""GrandTotalKurus"" = GREATEST(totals.subtotal - sale.""DiscountKurus"", 0)
FROM (
    SELECT live.""CheckId"", COALESCE(SUM(item.""LineTotalKurus""), 0)::bigint AS subtotal
    FROM albetro.sales_orders AS live
    LEFT JOIN albetro.order_items AS item ON item.""OrderId"" = live.""Id""
    WHERE live.""Status"" <> 'Cancelled'
      AND (live.""CheckId"" IN (SELECT ""CheckId"" FROM albetro.sales_orders WHERE ""Id"" = ANY(@orders))
           OR live.""CheckId"" = ANY(@checks))
    GROUP BY live.""CheckId""
) AS totals
WHERE sale.""Id"" = totals.""CheckId"" AND sale.""SubtotalKurus"" <> totals.subtotal", connection, transaction);
        command.Parameters.AddWithValue("orders", orders);
        command.Parameters.AddWithValue("checks", checks);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    // The first page a device ever takes arrives in snapshot mode, and no local value
    // exists to keep then.
    internal static string BuildUpsert(string table, IReadOnlyList<string> columns, bool snapshot)
    {
        // Column names arrive already filtered against the schema, and the same list feeds both
        // the INSERT target and the SELECT.
        var columnList = string.Join(", ", columns.Select(Quote));
        // In jsonb concatenation the right operand wins, so an incoming stock item gets Quantity
        // 0. For orders, the FreeOrderSequence subquery returns a row only when another order of
        // the same check holds the incoming number; otherwise COALESCE yields an empty object and
        // @data is unchanged. For example, a check holding orders 1 and 2 turns an incoming
        // different order numbered 2 into 3.
        var record = snapshot
            ? "@data"
            : table == "stock_items"
                // Outside a snapshot, stock quantities come from the stock movements alone,
                // so an incoming stock item carries a zero quantity.
                ? "@data || '{\"Quantity\":0}'::jsonb"
                : table == "sales_orders"
                    // An incoming order whose sequence number another order of the same check
                    // already holds takes the next free number instead.
                    ? FreeOrderSequence
                    : "@data";
        // jsonb_populate_record over NULL of the table's row type maps JSON keys to typed columns.
        // Only the listed columns are inserted, so columns absent from the change take their
        // defaults on insert.
        var source = $"SELECT {columnList} FROM jsonb_populate_record(NULL::albetro.\"{table}\", {record})";
        if (snapshot)
        {
            // Snapshot rows overwrite every supplied column except Id; there is no tombstone or
            // timestamp check.
            var assignments = string.Join(", ", columns.Where(column => column != "Id").Select(Assign));
            return $"""
INSERT INTO albetro."{table}" AS target ({columnList})
{source}
ON CONFLICT ("Id") DO UPDATE SET {assignments}
""";
        }
        // The movement insert skips tombstoned ids and never updates an existing movement.
        if (table == "stock_movements")
        {
            // Adding a movement's quantity to its stock item is right exactly once: a movement
            // that arrives again conflicts on its id, inserts nothing and adds nothing.
            return $"""
WITH added AS (
    INSERT INTO albetro."{table}" ({columnList})
    {source}
    {TombstonedRows}
    ON CONFLICT ("Id") DO NOTHING
    RETURNING "StockItemId", "QuantityDelta"
)
UPDATE albetro.stock_items AS item
SET "Quantity" = item."Quantity" + added."QuantityDelta"
FROM added
WHERE item."Id" = added."StockItemId"
""";
        }
        // Columns that ReplicationScope marks as keeping a local value are written when a row is
        // inserted but are never overwritten on conflict.
        var writable = columns.Where(column => column != "Id" && !ReplicationScope.KeepsLocalValue(table, column));
        var updates = writable.Select(Assign).ToList();
        // An order keeps its local sequence number unless it moved to another check.
        if (table == "sales_orders" && columns.Contains("CheckId") && columns.Contains("SequenceNumber"))
        {
            updates.Add("""
"SequenceNumber" = CASE WHEN target."CheckId" IS DISTINCT FROM EXCLUDED."CheckId"
    THEN EXCLUDED."SequenceNumber" ELSE target."SequenceNumber" END
""");
        }
        // An incoming row replaces the local one only when its UpdatedAt is the same or later, so
        // equal timestamps let the incoming row win. If either UpdatedAt is NULL, the comparison
        // is not true and the local row stays.
        return $"""
INSERT INTO albetro."{table}" AS target ({columnList})
{source}
{TombstonedRows}
ON CONFLICT ("Id") DO UPDATE SET {string.Join(", ", updates)}
WHERE EXCLUDED."UpdatedAt" >= target."UpdatedAt"
""";

        // Assign copies the proposed value from EXCLUDED, the row that the INSERT tried to add.
        static string Assign(string column) => Quote(column) + " = EXCLUDED." + Quote(column);
    }

    /// <summary>
    /// Double quotes preserve mixed-case names, which PostgreSQL would otherwise fold to lower
    /// case.
    /// </summary>
    private static string Quote(string column) => "\"" + column + "\"";

    /// Stores a change that could not be applied, so that a later pass can retry it.
    private static async Task ParkAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        ReplicationChange change,
        string error,
        CancellationToken cancellationToken)
    {
        // Runs in the main transaction after the row savepoint was rolled back, so the conflict
        // entry commits together with the batch. A change parked again is stored as a new entry.
        await using var command = new NpgsqlCommand(
            "INSERT INTO albetro.sync_conflicts (\"TableName\", \"RowId\", \"Op\", \"Data\", \"Error\")\n" +
            "VALUES (@table, @id, @op, @data, @error)",
            connection, transaction);
        command.Parameters.AddWithValue("table", change.Table);
        command.Parameters.AddWithValue("id", change.Id);
        command.Parameters.AddWithValue("op", change.Op);
        command.Parameters.Add(new NpgsqlParameter("data", NpgsqlTypes.NpgsqlDbType.Jsonb)
        {
            Value = (object?)change.Data?.GetRawText() ?? DBNull.Value
        });
        command.Parameters.AddWithValue("error", error);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// Replays the backlog in the order it was banked. A row that applies now leaves the
    /// backlog; a row that still cannot be applied is counted rather than deleted, so a
    /// stuck conflict stays visible.
    private async Task<List<ReplicationChange>> RetryParkedAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        HashSet<string> tables,
        bool snapshot,
        CancellationToken cancellationToken)
    {
        // Reads at most 200 oldest entries per call, so a larger backlog drains over several
        // batches. Entries are rebuilt as changes with 0 as their first argument and run in the
        // current call's mode.
        var parked = new List<(long Seq, ReplicationChange Change)>();
        await using (var select = new NpgsqlCommand(
            "SELECT \"Seq\", \"TableName\", \"RowId\", \"Op\", \"Data\"::text\n" +
            "FROM albetro.sync_conflicts\n" +
            "ORDER BY \"Seq\"\n" +
            "LIMIT 200",
            connection, transaction))
        await using (var reader = await select.ExecuteReaderAsync(cancellationToken))
        {
            while (await reader.ReadAsync(cancellationToken))
            {
                // The jsonb column is read as text, and the parsed root element is cloned so it
                // stays usable after its document goes out of scope.
                string? raw = reader.IsDBNull(4) ? null : reader.GetString(4);
                parked.Add((reader.GetInt64(0), new ReplicationChange(
                    0,
                    reader.GetString(1),
                    reader.GetGuid(2),
                    reader.GetString(3),
                    raw is null ? null : JsonDocument.Parse(raw).RootElement.Clone())));
            }
        }
        var applied = new List<ReplicationChange>();
        foreach (var (seq, change) in parked)
        {

            // Retries run under their own savepoint and never queue orders for the kitchen.
            await transaction.SaveAsync("sync_retry", cancellationToken);
            try
            {
                await ApplyResolvingAsync(connection, transaction, change, snapshot, queueKitchen: false, cancellationToken);
                await transaction.ReleaseAsync("sync_retry", cancellationToken);
                // The backlog entry is deleted only after the savepoint is released, so a failed
                // retry never loses its entry.
                await using var remove = new NpgsqlCommand(
                    "DELETE FROM albetro.sync_conflicts WHERE \"Seq\" = @seq", connection, transaction);
                remove.Parameters.AddWithValue("seq", seq);
                await remove.ExecuteNonQueryAsync(cancellationToken);
                applied.Add(change);
                tables.Add(change.Table);
            }
            catch (PostgresException exception)
            {
                // The entry keeps its Seq and position, and its attempt count, time and latest
                // error are updated.
                await transaction.RollbackAsync("sync_retry", cancellationToken);
                await using var count = new NpgsqlCommand(
                    "UPDATE albetro.sync_conflicts\n" +
                    "SET \"Attempts\" = \"Attempts\" + 1, \"LastAttemptAt\" = clock_timestamp(), \"Error\" = @error\n" +
                    "WHERE \"Seq\" = @seq",
                    connection, transaction);
                count.Parameters.AddWithValue("error", Describe(exception));
                count.Parameters.AddWithValue("seq", seq);
                await count.ExecuteNonQueryAsync(cancellationToken);
            }
        }
        return applied;
    }

    private async Task EnsureColumnsAsync(NpgsqlConnection connection, CancellationToken cancellationToken)
    {
        // Once any table is cached, later calls return at once, so schema changes after the first
        // load are not picked up by this instance.
        if (!_columns.IsEmpty)
        {
            return;
        }
        var found = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        // The schema read runs outside any transaction, before the batch transaction begins.
        await using (var command = new NpgsqlCommand(
            "SELECT table_name, column_name\nFROM information_schema.columns\nWHERE table_schema = 'albetro'",
            connection))
        await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
        {
            while (await reader.ReadAsync(cancellationToken))
            {
                var table = reader.GetString(0);
                if (!found.TryGetValue(table, out var set))
                {
                    found[table] = set = new HashSet<string>(StringComparer.Ordinal);
                }
                set.Add(reader.GetString(1));
            }
        }
        // The shared cache is filled only after the whole read has finished.
        foreach (var (table, set) in found)
        {
            _columns[table] = set;
        }
    }

    private static async Task ExecuteAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string sql,
        CancellationToken cancellationToken)
    {
        // Helper for statements that take no parameters and return nothing, run in the given
        // transaction.
        await using var command = new NpgsqlCommand(sql, connection, transaction);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
