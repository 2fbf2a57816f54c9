/*
 * Keeps a PostgreSQL outbox of captured row changes and also moves whole tables in bulk for a
 * first load. EnsureAsync installs the bookkeeping tables and a row trigger on every scoped table,
 * so committed inserts, updates and deletes land in sync_outbox. ReadBatchAsync pages those rows
 * out in Seq order, and AckAsync deletes them once they are handled. For a full load, tables are
 * read in foreign-key order through ReadTableOrderAsync and ReadPageAsync, and pages are staged
 * with StageInstallRowsAsync. ApplyInstallAsync then replaces all scoped data in one transaction
 * and commits only if the row counts and sums match. The single sync_state row holds the Enabled
 * flag that the trigger reads and the Phase values below.
 */
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Npgsql;
using NpgsqlTypes;
using Albetro.LocalApi.Contracts;

namespace Albetro.LocalApi.Services;

// Captures committed writes as logical JSON rows for one cloud VPS. The setting
// marks rows written while applying cloud changes so the capture trigger cannot
// create an echo loop.
public static class ReplicationStore
{
	/// <summary>
	/// Upper bound on a batch's estimated size, not its real size: ReadBatchAsync and ReadPageAsync
	/// count each row as 200 plus twice its JSON text length, and a single row larger than this
	/// still goes out alone.
	/// </summary>
	public const int MaxBatchBytes = 700_000;
	public const int MaxBatchRows = 500;

	/// <summary>
	/// Session setting that the capture trigger checks; the literal inside sync_capture must stay
	/// the same text, and ApplyInstallAsync sets it with SET LOCAL so only its own transaction
	/// skips capture.
	/// </summary>
	public const string ApplySetting = "albetro.sync_apply";
	/// <summary>
	/// Values stored in sync_state."Phase"; AfterRestoreAsync and ApplyInstallAsync write
	/// 'Restored' and 'Ready' as SQL literals, so renaming a constant does not change those.
	/// </summary>
	public const string PhaseNone = "None";
	public const string PhaseRestored = "Restored";
	public const string PhaseLoading = "Loading";
	public const string PhaseMerging = "Merging";
	public const string PhaseReady = "Ready";

	/// <summary>
	/// Every statement uses IF NOT EXISTS, ON CONFLICT DO NOTHING or CREATE OR REPLACE, so the
	/// script can run repeatedly. The CHECK on "Id" keeps sync_state to one row, which the
	/// unfiltered UPDATEs in this class rely on. Each tracked table must have a uuid "Id" column
	/// because the trigger reads OLD."Id" and NEW."Id"; a delete writes a tombstone plus a 'D'
	/// entry without data, and an insert or update writes a 'U' entry holding the whole new row.
	/// </summary>
	const string Schema = """
CREATE TABLE IF NOT EXISTS albetro.sync_state (
    "Id" integer PRIMARY KEY DEFAULT 1 CHECK ("Id" = 1),
    "Enabled" boolean NOT NULL DEFAULT false,
    "Phase" text NOT NULL DEFAULT 'None',
    "CloudMode" text NULL,
    "LastExchangeAt" timestamptz NULL,
    "LastError" text NULL
);
INSERT INTO albetro.sync_state ("Id") VALUES (1) ON CONFLICT DO NOTHING;

CREATE TABLE IF NOT EXISTS albetro.sync_outbox (
    "Seq" bigint GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
    "TableName" text NOT NULL,
    "RowId" uuid NOT NULL,
    "Op" text NOT NULL,
    "Data" jsonb NULL,
    "TxId" xid8 NOT NULL,
    "CreatedAt" timestamptz NOT NULL DEFAULT clock_timestamp()
);

CREATE TABLE IF NOT EXISTS albetro.sync_conflicts (
    "Seq" bigint GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
    "TableName" text NOT NULL,
    "RowId" uuid NOT NULL,
    "Op" text NOT NULL,
    "Data" jsonb NULL,
    "Error" text NOT NULL,
    "Attempts" integer NOT NULL DEFAULT 1,
    "CreatedAt" timestamptz NOT NULL DEFAULT clock_timestamp(),
    "LastAttemptAt" timestamptz NOT NULL DEFAULT clock_timestamp()
);

CREATE TABLE IF NOT EXISTS albetro.sync_kitchen_queue (
    "OrderId" uuid PRIMARY KEY,
    "CreatedAt" timestamptz NOT NULL DEFAULT clock_timestamp()
);

CREATE TABLE IF NOT EXISTS albetro.sync_tombstones (
    "TableName" text NOT NULL,
    "RowId" uuid NOT NULL,
    "DeletedAt" timestamptz NOT NULL DEFAULT clock_timestamp(),
    PRIMARY KEY ("TableName", "RowId")
);

CREATE TABLE IF NOT EXISTS albetro.sync_install_rows (
    "Seq" bigint GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
    "TableName" text NOT NULL,
    "Data" jsonb NOT NULL
);
CREATE INDEX IF NOT EXISTS "IX_sync_install_rows_TableName" ON albetro.sync_install_rows ("TableName");

CREATE OR REPLACE FUNCTION albetro.sync_capture() RETURNS trigger
LANGUAGE plpgsql AS $sync$
BEGIN
    IF current_setting('albetro.sync_apply', true) = 'on' THEN
        RETURN NULL;
    END IF;
    IF NOT EXISTS (SELECT 1 FROM albetro.sync_state WHERE "Enabled") THEN
        RETURN NULL;
    END IF;
    IF TG_OP = 'DELETE' THEN
        INSERT INTO albetro.sync_tombstones ("TableName", "RowId")
        VALUES (TG_TABLE_NAME, OLD."Id")
        ON CONFLICT DO NOTHING;
        INSERT INTO albetro.sync_outbox ("TableName", "RowId", "Op", "TxId")
        VALUES (TG_TABLE_NAME, OLD."Id", 'D', pg_current_xact_id());
    ELSE
        INSERT INTO albetro.sync_outbox ("TableName", "RowId", "Op", "Data", "TxId")
        VALUES (TG_TABLE_NAME, NEW."Id", 'U', to_jsonb(NEW), pg_current_xact_id());
    END IF;
    RETURN NULL;
END
$sync$;
""";

	/// <summary>
	/// Appends one AFTER row trigger per scoped table to the schema script and runs it all as one
	/// command, so a table added to ReplicationScope gets capture the next time this runs.
	/// </summary>
	public static async Task EnsureAsync(NpgsqlConnection connection, CancellationToken cancellationToken)
	{
		var script = new StringBuilder(Schema);
		foreach (var table in ReplicationScope.AllTables)
		{
			script.Append($"""

CREATE OR REPLACE TRIGGER sync_capture
AFTER INSERT OR UPDATE OR DELETE ON albetro."{table}"
FOR EACH ROW EXECUTE FUNCTION albetro.sync_capture();
""");
		}
		await using var command = new NpgsqlCommand(script.ToString(), connection);
		await command.ExecuteNonQueryAsync(cancellationToken);
	}

	/// <summary>
	/// Values of the single sync_state row, as ReadStateAsync reads them.
	/// </summary>
	public sealed record State(
		bool Enabled,
		string Phase,
		string? CloudMode,
		DateTimeOffset? LastExchangeAt,
		string? LastError);

	public static async Task<State> ReadStateAsync(
		NpgsqlConnection connection,
		CancellationToken cancellationToken)
	{
		await using var command = new NpgsqlCommand(
			"SELECT \"Enabled\", \"Phase\", \"CloudMode\", \"LastExchangeAt\", \"LastError\" " +
			"FROM albetro.sync_state",
			connection);
		await using var reader = await command.ExecuteReaderAsync(cancellationToken);
		// Reads one row without checking that it exists, relying on the row that EnsureAsync
		// inserts into sync_state.
		await reader.ReadAsync(cancellationToken);
		return new State(
			reader.GetBoolean(0),
			reader.GetString(1),
			reader.IsDBNull(2) ? null : reader.GetString(2),
			reader.IsDBNull(3) ? null : reader.GetFieldValue<DateTimeOffset>(3),
			reader.IsDBNull(4) ? null : reader.GetString(4));
	}

	public static async Task SetStateAsync(
		NpgsqlConnection connection,
		bool enabled,
		string phase,
		CancellationToken cancellationToken)
	{
		// No WHERE clause is needed because the CHECK constraint holds the table to exactly one
		// row.
		await using var command = new NpgsqlCommand(
			"UPDATE albetro.sync_state SET \"Enabled\" = @enabled, \"Phase\" = @phase",
			connection);
		command.Parameters.AddWithValue("enabled", enabled);
		command.Parameters.AddWithValue("phase", phase);
		await command.ExecuteNonQueryAsync(cancellationToken);
	}

	public static async Task RecordExchangeAsync(
		NpgsqlConnection connection,
		string? cloudMode,
		string? error,
		CancellationToken cancellationToken)
	{
		// A success (null error) stamps LastExchangeAt and clears LastError; a failure keeps the
		// last success time and stores the message. A null mode keeps the stored CloudMode.
		await using var command = new NpgsqlCommand("""
UPDATE albetro.sync_state
SET "CloudMode" = COALESCE(@mode, "CloudMode"),
    "LastExchangeAt" = CASE WHEN @error IS NULL THEN clock_timestamp() ELSE "LastExchangeAt" END,
    "LastError" = @error
""", connection);
		// Both parameters are typed as text so that a null value still has a type for the IS NULL
		// test and for COALESCE.
		command.Parameters.Add(new NpgsqlParameter("mode", NpgsqlDbType.Text) { Value = (object?)cloudMode ?? DBNull.Value });
		command.Parameters.Add(new NpgsqlParameter("error", NpgsqlDbType.Text) { Value = (object?)error ?? DBNull.Value });
		await command.ExecuteNonQueryAsync(cancellationToken);
	}

	/// <summary>
	/// Returns outbox rows in Seq order, at most MaxBatchRows and roughly maxBytes per call, with
	/// More set when rows are left for the next call. Nothing is removed here; rows stay until
	/// AckAsync deletes their Seq values.
	/// </summary>
	public static async Task<(IReadOnlyList<ReplicationChange> Changes, bool More)>
		ReadBatchAsync(
			NpgsqlConnection connection,
			CancellationToken cancellationToken,
			int maxBytes = MaxBatchBytes)
	{
		// The TxId filter holds back rows from any transaction at or above the oldest one still
		// running, so a transaction that commits late cannot leave a lower Seq behind rows already
		// read.
		await using var command = new NpgsqlCommand("""
SELECT "Seq", "TableName", "RowId", "Op", "Data"::text
FROM albetro.sync_outbox
WHERE "TxId" < pg_snapshot_xmin(pg_current_snapshot())
ORDER BY "Seq"
LIMIT @limit
""", connection);
		// One row past the limit is fetched only to learn whether more rows remain.
		command.Parameters.AddWithValue("limit", MaxBatchRows + 1);
		var changes = new List<ReplicationChange>();
		var bytes = 0;
		var more = false;
		await using var reader = await command.ExecuteReaderAsync(cancellationToken);
		while (await reader.ReadAsync(cancellationToken))
		{
			var data = reader.IsDBNull(4) ? null : reader.GetString(4);
			// With the default budget, a first row of 300,000 characters counts 600,200 and is
			// kept; a second row of the same size brings the total to 1,200,400, so the loop stops
			// with More true and that row waits for the next call. The first row is always kept,
			// however large.
			bytes += 200 + (data?.Length ?? 0) * 2;
			if (changes.Count >= MaxBatchRows || (changes.Count > 0 && bytes > maxBytes))
			{
				more = true;
				break;
			}
			// Clone copies the root element out of the parsed JsonDocument so the value can be
			// used on its own.
			changes.Add(new ReplicationChange(
				reader.GetInt64(0),
				reader.GetString(1),
				reader.GetGuid(2),
				reader.GetString(3),
				data is null ? null : JsonDocument.Parse(data).RootElement.Clone()));
		}
		return (changes, more);
	}

	public static async Task AckAsync(
		NpgsqlConnection connection,
		IReadOnlyCollection<long> sequences,
		CancellationToken cancellationToken)
	{
		// An empty set sends no DELETE at all; Seq values that are already gone simply match
		// nothing.
		if (sequences.Count == 0) return;
		await using var command = new NpgsqlCommand(
			"DELETE FROM albetro.sync_outbox WHERE \"Seq\" = ANY(@sequences)",
			connection);
		command.Parameters.AddWithValue("sequences", sequences.ToArray());
		await command.ExecuteNonQueryAsync(cancellationToken);
	}

	public static async Task<long> PendingAsync(
		NpgsqlConnection connection,
		CancellationToken cancellationToken)
	{
		await using var command = new NpgsqlCommand(
			"SELECT count(*) FROM albetro.sync_outbox", connection);
		// count(*) is bigint, so the scalar unboxes to long.
		return (long)(await command.ExecuteScalarAsync(cancellationToken))!;
	}

	public static async Task<DateTimeOffset?> OldestPendingAtAsync(
		NpgsqlConnection connection,
		CancellationToken cancellationToken)
	{
		await using var command = new NpgsqlCommand(
			"SELECT min(\"CreatedAt\") FROM albetro.sync_outbox", connection);
		// min over an empty outbox is NULL, which fails the DateTime pattern and yields null;
		// otherwise the value read as DateTime is marked UTC.
		return await command.ExecuteScalarAsync(cancellationToken) is DateTime value
			? new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Utc))
			: null;
	}

	public static async Task<long> ConflictCountAsync(
		NpgsqlConnection connection,
		CancellationToken cancellationToken)
	{
		await using var command = new NpgsqlCommand(
			"SELECT count(*) FROM albetro.sync_conflicts", connection);
		return (long)(await command.ExecuteScalarAsync(cancellationToken))!;
	}

	// Yedek geri dönüşü veritabanı içeriğini her şeyden daha güçlü biçimde değiştirir.
	// Motor buluta veya eski bir VPS'e bağlanmadan önce bu durum bilinmelidir.
	public static async Task AfterRestoreAsync(
		NpgsqlConnection connection,
		CancellationToken cancellationToken)
	{
		// Runs EnsureAsync first so that the bookkeeping tables and triggers exist even in a
		// restored database. The outbox, conflicts and kitchen queue are then emptied, tombstones
		// are kept, and sync is switched off in phase Restored.
		await EnsureAsync(connection, cancellationToken);
		await using var command = new NpgsqlCommand("""
TRUNCATE albetro.sync_outbox, albetro.sync_conflicts, albetro.sync_kitchen_queue;
UPDATE albetro.sync_state
SET "Enabled" = false, "Phase" = 'Restored', "LastError" = 'Yedekten dönüldü; eşitleme yeniden kurulmalı.';
""", connection);
		await command.ExecuteNonQueryAsync(cancellationToken);
	}

	public static async Task ResetForSnapshotAsync(
		NpgsqlConnection connection,
		CancellationToken cancellationToken)
	{
		// The state is written first, as its own command, before anything is truncated. CASCADE
		// also empties any table that holds a foreign key to a scoped table, whether or not it is
		// in scope. The kitchen queue and the staged install rows are left untouched.
		await SetStateAsync(connection, false, PhaseLoading, cancellationToken);
		var tables = string.Join(", ", ReplicationScope.AllTables.Select(table => "albetro.\"" + table + "\""));
		await using var command = new NpgsqlCommand($"""
TRUNCATE {tables} CASCADE;
TRUNCATE albetro.sync_outbox, albetro.sync_conflicts, albetro.sync_tombstones;
""", connection);
		await command.ExecuteNonQueryAsync(cancellationToken);
	}

	// İlk snapshot okunmadan önce başlamış açık işlemlerin bitmesini bekler.
	public static async Task WaitForOlderTransactionsAsync(
		NpgsqlConnection connection,
		CancellationToken cancellationToken)
	{
		// pg_snapshot_xmax is the first transaction id not yet assigned; once a later snapshot's
		// xmin reaches it, every transaction that was running at this mark has ended.
		await using var mark = new NpgsqlCommand(
			"SELECT pg_snapshot_xmax(pg_current_snapshot())::text", connection);
		var boundary = (string)(await mark.ExecuteScalarAsync(cancellationToken))!;
		// Polls every 200 ms for up to 300 attempts, roughly a minute plus query time, and then
		// throws. The boundary is passed as text and cast back to xid8.
		for (var attempt = 0; attempt < 300; attempt++)
		{
			await using var check = new NpgsqlCommand(
				"SELECT pg_snapshot_xmin(pg_current_snapshot()) >= @boundary::xid8", connection);
			check.Parameters.AddWithValue("boundary", boundary);
			if ((bool)(await check.ExecuteScalarAsync(cancellationToken))!) return;
			await Task.Delay(200, cancellationToken);
		}
		throw new TimeoutException("Açık veritabanı işlemleri bitmedi; ilk yükleme sonra denenecek.");
	}

	public static async Task<IReadOnlyList<string>> ReadTableOrderAsync(
		NpgsqlConnection connection,
		CancellationToken cancellationToken)
	{
		// Each scoped table maps to the scoped tables it references by foreign key. Links to
		// tables outside the scope and self-references are dropped.
		var parents = ReplicationScope.AllTables.ToDictionary(
			table => table, _ => new HashSet<string>(StringComparer.Ordinal), StringComparer.Ordinal);
		await using (var command = new NpgsqlCommand("""
SELECT child.relname, parent.relname
FROM pg_constraint link
JOIN pg_class child ON child.oid = link.conrelid
JOIN pg_class parent ON parent.oid = link.confrelid
WHERE link.contype = 'f' AND link.connamespace = 'albetro'::regnamespace
""", connection))
		await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
		{
			while (await reader.ReadAsync(cancellationToken))
			{
				var child = reader.GetString(0);
				var parent = reader.GetString(1);
				if (child != parent
					&& parents.TryGetValue(child, out var dependencies)
					&& parents.ContainsKey(parent))
					dependencies.Add(parent);
			}
		}

		var result = new List<string>(parents.Count);
		var left = new HashSet<string>(parents.Keys, StringComparer.Ordinal);
		// Each round takes every table whose parents are all already placed, sorted ordinally so
		// the order is stable between runs. For example, if orders references businesses and
		// order_items references orders, the rounds yield businesses, then orders, then
		// order_items.
		while (left.Count > 0)
		{
			var ready = left
				.Where(table => !parents[table].Overlaps(left))
				.OrderBy(table => table, StringComparer.Ordinal)
				.ToArray();
			// FK döngüsü olmadığı için bu yol normalde çalışmaz; veri kaybı yerine güvenli sıra kullanılır.
			if (ready.Length == 0) ready = left.OrderBy(table => table, StringComparer.Ordinal).ToArray();
			result.AddRange(ready);
			left.ExceptWith(ready);
		}
		return result;
	}

	/// <summary>
	/// Pages by "Id": the caller passes the last Id it received. Rows come back as full-row upserts
	/// with Seq 0 and op "U", since they are read from the table itself and not from the outbox. A
	/// row that breaks a limit is not returned and is read again on the next page, because it sorts
	/// after the last Id returned.
	/// </summary>
	public static async Task<(IReadOnlyList<ReplicationChange> Changes, bool More)> ReadPageAsync(
		NpgsqlConnection connection,
		string table,
		Guid afterId,
		CancellationToken cancellationToken)
	{
		// The table name is placed into the SQL text as a quoted identifier, not as a parameter.
		await using var command = new NpgsqlCommand(
			"SELECT x.\"Id\", to_jsonb(x)::text FROM albetro.\"" + table +
			"\" x WHERE x.\"Id\" > @after ORDER BY x.\"Id\" LIMIT @limit ",
			connection);
		command.Parameters.AddWithValue("after", afterId);
		command.Parameters.AddWithValue("limit", MaxBatchRows + 1);
		var changes = new List<ReplicationChange>();
		var bytes = 0;
		await using var reader = await command.ExecuteReaderAsync(cancellationToken);
		while (await reader.ReadAsync(cancellationToken))
		{
			var data = reader.GetString(1);
			bytes += 200 + data.Length * 2;
			if (changes.Count >= MaxBatchRows || (changes.Count > 0 && bytes > MaxBatchBytes))
				return (changes, true);
			changes.Add(new ReplicationChange(
				0, table, reader.GetGuid(0), "U", JsonDocument.Parse(data).RootElement.Clone()));
		}
		return (changes, false);
	}

	/// <summary>
	/// Streams an entire table ordered by "CreatedAt" and then "Id", so the table needs a
	/// "CreatedAt" column. The reader stays open while the caller enumerates, which keeps this
	/// connection busy until enumeration ends or is disposed.
	/// </summary>
	public static async IAsyncEnumerable<ReplicationChange> ReadTableAsync(
		NpgsqlConnection connection,
		string table,
		[EnumeratorCancellation] CancellationToken cancellationToken)
	{
		await using var command = new NpgsqlCommand(
			"SELECT x.\"Id\", to_jsonb(x)::text FROM albetro.\"" + table +
			"\" x ORDER BY x.\"CreatedAt\", x.\"Id\" ",
			connection);
		await using var reader = await command.ExecuteReaderAsync(cancellationToken);
		while (await reader.ReadAsync(cancellationToken))
		{
			var data = reader.GetString(1);
			yield return new ReplicationChange(
				0, table, reader.GetGuid(0), "U", JsonDocument.Parse(data).RootElement.Clone());
		}
	}

	/// <summary>
	/// Moves check_number_sequence up to the highest existing check number in this side's range:
	/// 5,000,000 and above for the cloud, below that otherwise. setval runs only when that maximum
	/// is above last_value, so the sequence never moves down; with no checks in the range, MAX is
	/// NULL and nothing happens. For example, a local maximum of 1,200 with last_value 1,100 sets
	/// the sequence to 1,200, and nextval continues after it.
	/// </summary>
	public static async Task AdvanceCheckNumberAsync(
		NpgsqlConnection connection,
		bool cloud,
		CancellationToken cancellationToken)
	{
		await using var command = new NpgsqlCommand("""
SELECT setval('albetro.check_number_sequence', top."Number")
FROM (
    SELECT MAX("Number") AS "Number"
    FROM albetro.sales_checks
    WHERE "Number" >= @low AND "Number" < @high
) AS top, albetro.check_number_sequence AS counter
WHERE top."Number" > counter.last_value
""", connection);
		command.Parameters.AddWithValue("low", cloud ? 5_000_000L : 0L);
		command.Parameters.AddWithValue("high", cloud ? long.MaxValue : 5_000_000L);
		await command.ExecuteNonQueryAsync(cancellationToken);
	}

	/// <summary>
	/// Empties the staging table that StageInstallRowsAsync fills and ApplyInstallAsync reads.
	/// </summary>
	public static async Task ClearInstallRowsAsync(
		NpgsqlConnection connection,
		CancellationToken cancellationToken)
	{
		await using var command = new NpgsqlCommand(
			"TRUNCATE albetro.sync_install_rows",
			connection);
		await command.ExecuteNonQueryAsync(cancellationToken);
	}

	public static async Task StageInstallRowsAsync(
		NpgsqlConnection connection,
		string table,
		IReadOnlyList<ReplicationChange> rows,
		CancellationToken cancellationToken)
	{
		// An empty page sends nothing. Every other row must carry Data, as ReadPageAsync rows do;
		// the page goes as one jsonb array parameter and is expanded with unnest.
		if (rows.Count == 0) return;
		await using var command = new NpgsqlCommand("""
INSERT INTO albetro.sync_install_rows ("TableName", "Data")
SELECT @table, row FROM unnest(@rows) AS row
""", connection);
		command.Parameters.AddWithValue("table", table);
		command.Parameters.Add(new NpgsqlParameter("rows", NpgsqlDbType.Jsonb | NpgsqlDbType.Array)
		{
			Value = rows.Select(row => row.Data!.Value.GetRawText()).ToArray()
		});
		await command.ExecuteNonQueryAsync(cancellationToken);
	}

	/// <summary>
	/// Returns null on success or a message for the first mismatch. SET LOCAL turns capture off for
	/// this transaction only, so the bulk rewrite writes nothing to the outbox. The UPDATE touches
	/// only businesses rows still present after the TRUNCATE, copying Name, Profile and TimeZone
	/// from the staged row with the same Id.
	/// </summary>
	public static async Task<string?> ApplyInstallAsync(
		NpgsqlConnection connection,
		IReadOnlyList<string> order,
		ReplicationTotals expected,
		CancellationToken cancellationToken)
	{
		await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
		var tables = string.Join(", ", ReplicationScope.AllTables.Select(table => "albetro.\"" + table + "\""));
		await using (var reset = new NpgsqlCommand($"""
SET LOCAL {ApplySetting} = 'on';
TRUNCATE {tables} CASCADE;
TRUNCATE albetro.sync_outbox, albetro.sync_conflicts, albetro.sync_tombstones, albetro.sync_kitchen_queue;
UPDATE albetro.businesses AS business
SET "Name" = source."Name", "Profile" = source."Profile", "TimeZone" = source."TimeZone"
FROM albetro.sync_install_rows AS staged
CROSS JOIN LATERAL jsonb_populate_record(NULL::albetro.businesses, staged."Data") AS source
WHERE staged."TableName" = 'businesses' AND source."Id" = business."Id";
""", connection, transaction))
			await reset.ExecuteNonQueryAsync(cancellationToken);

		// order must list parents before children so that foreign keys hold as rows go in. A table
		// with no staged rows gets no columns and is skipped. jsonb_populate_record turns each
		// staged document into a row of the target type, so any key missing from a document
		// becomes NULL. CommandTimeout 0 removes the time limit for large tables.
		foreach (var table in order)
		{
			var columns = await ReadInstallColumnsAsync(connection, transaction, table, cancellationToken);
			if (columns.Count == 0) continue;
			var columnList = string.Join(", ", columns.Select(column => "\"" + column + "\""));
			var sourceList = string.Join(", ", columns.Select(column => "source.\"" + column + "\""));
			await using var command = new NpgsqlCommand($"""
INSERT INTO albetro."{table}" ({columnList})
SELECT {sourceList}
FROM albetro.sync_install_rows AS staged
CROSS JOIN LATERAL jsonb_populate_record(NULL::albetro."{table}", staged."Data") AS source
WHERE staged."TableName" = @table
""", connection, transaction);
			command.Parameters.AddWithValue("table", table);
			command.CommandTimeout = 0;
			await command.ExecuteNonQueryAsync(cancellationToken);
		}
		// Entries in expected for tables or sums outside ReplicationScope are dropped before
		// comparing. ReadTotalsAsync runs on this same connection while the transaction is open,
		// so it sees the uncommitted inserts. A rollback also undoes the TRUNCATEs, which leaves
		// the previous data and the staged rows in place.
		var scopedExpected = new ReplicationTotals(
			expected.Rows.Where(x => ReplicationScope.AllTables.Contains(x.Key, StringComparer.Ordinal))
				.ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal),
			expected.Sums.Where(x => ReplicationScope.ComparedSums.Any(y => y.Table + "." + y.Column == x.Key))
				.ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal));
		var actual = await ReadTotalsAsync(connection, cancellationToken);
		var difference = FirstDifference(scopedExpected, actual);
		if (difference is not null)
		{
			await transaction.RollbackAsync(cancellationToken);
			return difference;
		}
		// On a match the staged rows are dropped and sync is enabled in phase Ready with exchange
		// history cleared, all committed together with the data.
		await using (var reset = new NpgsqlCommand("""
TRUNCATE albetro.sync_install_rows;
UPDATE albetro.sync_state
SET "Enabled" = true, "Phase" = 'Ready', "LastExchangeAt" = NULL, "LastError" = NULL;
""", connection, transaction))
			await reset.ExecuteNonQueryAsync(cancellationToken);
			await transaction.CommitAsync(cancellationToken);
			return null;
	}

	/// <summary>
	/// Lists the table's columns, in table order, whose names are keys in the first staged document
	/// for that table, minus the columns ReplicationScope ignores. Only that one document is
	/// checked; if none is staged, jsonb_exists gets NULL and no column is returned.
	/// </summary>
	static async Task<IReadOnlyList<string>> ReadInstallColumnsAsync(
		NpgsqlConnection connection,
		NpgsqlTransaction transaction,
		string table,
		CancellationToken cancellationToken)
	{
		await using var command = new NpgsqlCommand("""
SELECT column_name
FROM information_schema.columns
WHERE table_schema = 'albetro'
  AND table_name = @table
  AND jsonb_exists(
        (SELECT "Data" FROM albetro.sync_install_rows WHERE "TableName" = @table LIMIT 1),
        column_name::text)
ORDER BY ordinal_position
""", connection, transaction);
		command.Parameters.AddWithValue("table", table);
		var columns = new List<string>();
		await using var reader = await command.ExecuteReaderAsync(cancellationToken);
		while (await reader.ReadAsync(cancellationToken))
		{
			var column = reader.GetString(0);
			if (!ReplicationScope.IsIgnored(table, column)) columns.Add(column);
		}
		return columns;
	}

	/// <summary>
	/// Counts rows in every scoped table and sums each compared column under the key
	/// "table.column"; COALESCE makes an empty table sum to 0 rather than NULL.
	/// </summary>
	public static async Task<ReplicationTotals> ReadTotalsAsync(
		NpgsqlConnection connection,
		CancellationToken cancellationToken)
	{
		var rows = new Dictionary<string, long>(StringComparer.Ordinal);
		foreach (var table in ReplicationScope.AllTables)
		{
			await using var command = new NpgsqlCommand(
				"SELECT count(*) FROM albetro.\"" + table + "\" ",
				connection);
			rows[table] = (long)(await command.ExecuteScalarAsync(cancellationToken))!;
		}

		var sums = new Dictionary<string, decimal>(StringComparer.Ordinal);
		foreach (var (table, column) in ReplicationScope.ComparedSums)
		{
			await using var command = new NpgsqlCommand(
				$"SELECT COALESCE(SUM(\"{column}\"), 0)::numeric FROM albetro.\"{table}\" ",
				connection);
			sums[table + "." + column] = (decimal)(await command.ExecuteScalarAsync(cancellationToken))!;
		}
		return new ReplicationTotals(rows, sums);
	}

	/// <summary>
	/// Checks row counts first and then sums, returning the first mismatch as a message, or null
	/// when everything matches. Only keys in expected are compared; a key missing from actual reads
	/// as 0, and extra keys in actual are ignored. For example, expected 12 rows and actual 11
	/// gives a message naming both counts.
	/// </summary>
	public static string? FirstDifference(ReplicationTotals expected, ReplicationTotals actual)
	{
		foreach (var (table, count) in expected.Rows)
			if (actual.Rows.GetValueOrDefault(table) != count)
				return $"{table}: {count} satır bekleniyordu, {actual.Rows.GetValueOrDefault(table)} geldi.";
		foreach (var (name, sum) in expected.Sums)
			if (actual.Sums.GetValueOrDefault(name) != sum)
				return $"{name}: {sum} bekleniyordu, {actual.Sums.GetValueOrDefault(name)} geldi.";
		return null;
	}
}
