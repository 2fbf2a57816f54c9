using System.Data;
using Npgsql;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Держатель снимка установки реплики. Отдельное соединение держит транзакцию
/// REPEATABLE READ, в которой экспортирован снимок (<c>pg_export_snapshot()</c>).
/// Чтения через <see cref="ReadAsync{T}"/> импортируют этот снимок в свои
/// транзакции и поэтому видят одни и те же данные. Держатель закрывается явно
/// или после паузы бездействия.
/// </summary>
public sealed class ReplicationInstallSnapshot : IAsyncDisposable
{
    /// <summary>Сколько бездействия снимка допускается до его закрытия.</summary>
    private static readonly TimeSpan IdleLimit = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Guards the holder state. Reads hold it only long enough to copy the id, so many reads can
    /// run at once against one snapshot.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private NpgsqlConnection? _holder;
    private NpgsqlTransaction? _transaction;
    private Timer? _timer;
    private string? _id;
    private DateTimeOffset _lastUsed;

    /// <summary>
    /// Открывает держатель снимка на клоне соединения <paramref name="source"/>.
    /// Прежний держатель перед этим закрывается.
    /// </summary>
    /// <param name="source">соединение, параметры которого клонируются для держателя снимка</param>
    public async Task BeginAsync(NpgsqlConnection source, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Only one exported snapshot is held at a time. Starting again drops the previous one,
            // and reads still using its id then get null.
            await CloseAsync();
            var holder = (NpgsqlConnection)((ICloneable)source).Clone();

            try
            {
                await holder.OpenAsync(cancellationToken);
                // Снимок экспортируется внутри транзакции REPEATABLE READ,
                // которую держатель держит открытой до закрытия.
                var transaction = await holder.BeginTransactionAsync(
                    IsolationLevel.RepeatableRead, cancellationToken);

                // The exported id stays valid only while this transaction stays open, so the
                // transaction is kept until CloseAsync.
                await using var command = new NpgsqlCommand(
                    "SELECT pg_export_snapshot()", holder, transaction);
                var exported = await command.ExecuteScalarAsync(cancellationToken);

                _id = (string)exported!;
                _holder = holder;
                _transaction = transaction;
                _lastUsed = DateTimeOffset.UtcNow;
                // Idle time is counted from the last read, not from the tick. Example: a read one
                // minute in leaves 14 idle minutes at the first tick, so the close comes at the
                // second tick, thirty minutes in.
                _timer = new Timer(_ => _ = ReleaseIfIdleAsync(), null,
                    IdleLimit, IdleLimit);
            }
            catch
            {
                // Fields are assigned only after export succeeds, so a failure leaves the holder
                // fully closed.
                await holder.DisposeAsync();
                throw;
            }
        }
        finally 
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Выполняет <paramref name="read"/> на соединении <paramref name="connection"/>
    /// в транзакции REPEATABLE READ, в которую импортирован снимок держателя.
    /// Если снимка нет или он уже недействителен (<c>22023</c>), возвращает <see langword="null"/>.
    /// После чтения транзакция откатывается.
    /// </summary>
    public async Task<T?> ReadAsync<T>(NpgsqlConnection connection, Func<Task<T>> read,
        CancellationToken cancellationToken) where T : class
    {
        string? id;
        await _gate.WaitAsync(cancellationToken);
        try
        {
            id = _id;
            _lastUsed = DateTimeOffset.UtcNow;
        }
        finally
        {
            _gate.Release();
        }

        if (id == null)
        {
            return null;
        }

        // Importing a snapshot needs REPEATABLE READ or stricter and must run before any other
        // query in the transaction.
        await using var transaction = await connection.BeginTransactionAsync(
            IsolationLevel.RepeatableRead, cancellationToken);

        // The id goes in as a literal, so quotes are doubled.
        await using (var command = new NpgsqlCommand(
            "SET TRANSACTION SNAPSHOT '" + id.Replace("'", "''") + "'", connection, transaction))
        {
            try
            {
                await command.ExecuteNonQueryAsync(cancellationToken);
            }
            catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.InvalidParameterValue)
            {
                return null;
            }
        }

        var result = await read();
        // The transaction is only for reading. If read throws, disposal rolls it back instead.
        await transaction.RollbackAsync(cancellationToken);
        return result;
    }

    /// <summary>Закрывает держатель снимка.</summary>
    public async Task EndAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await CloseAsync();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _gate.WaitAsync();
        try
        {
            await CloseAsync();
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task ReleaseIfIdleAsync()
    {
        await _gate.WaitAsync();
        try
        {
            // Checking _holder avoids a second close after EndAsync or DisposeAsync.
            if (_holder != null && DateTimeOffset.UtcNow - _lastUsed >= IdleLimit)
            {
                await CloseAsync();
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Callers must hold _gate. The transaction is disposed before its connection.
    /// </summary>
    private async Task CloseAsync()
    {
        if (_timer != null)
        {
            await _timer.DisposeAsync();
            _timer = null;
        }

        if (_transaction != null)
        {
            await _transaction.DisposeAsync();
            _transaction = null;
        }

        if (_holder != null)
        {
            await _holder.DisposeAsync();
            _holder = null;
        }

        _id = null;
    }
}

public sealed record CloudInstallProbe(string? Refused, bool Required);
