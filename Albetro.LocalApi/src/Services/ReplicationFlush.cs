using System.Threading.Channels;
using Npgsql;

namespace Albetro.LocalApi.Services;

// Eşitleme turunu zamanlayıcıyı beklemeden başlatan ve ardından turun sonucunu okuyan kapı.
public sealed class ReplicationFlush
{
    // Kapasite bir, fazlası düşer: birikmiş istekler tek bir tura katlanır.
    private readonly Channel<bool> _urgent = Channel.CreateBounded<bool>(
        new BoundedChannelOptions(1)
        { FullMode = BoundedChannelFullMode.DropWrite });
    private readonly object _gate = new();
    /// <summary>
    /// Each round has its own completion source; waiters take the current one, and RoundCompleted
    /// swaps in a new one before completing the old one.
    /// </summary>
    private TaskCompletionSource<bool> _round = NewRound();
    private volatile bool _cloudUnreachable;
    private volatile bool _centralUnreachable;
    // Tur eşitlenmeden bittiğinde yeniden istemeden önceki kısa ara.
    internal static readonly TimeSpan RetryPause = TimeSpan.FromSeconds(1);

    // İşçinin beklediği kanal: istek gelince tur hemen başlar.
    public ChannelReader<bool> Urgent => _urgent.Reader;

    // Bir sonraki turu hemen başlatmayı iste.
    public void Request()
        => _urgent.Writer.TryWrite(true);

    // Son turda bulut ulaşılamıyordu.
    public bool CloudUnreachable => _cloudUnreachable;

    // Son turda merkez ulaşılamıyordu.
    public bool CentralUnreachable => _centralUnreachable;

    /// <summary>
    /// Asynchronous continuations keep awaiting callers from running on the worker thread inside
    /// RoundCompleted.
    /// </summary>
    private static TaskCompletionSource<bool> NewRound()
        => new(TaskCreationOptions.RunContinuationsAsynchronously);

    // Tur bitince işaretleri kaydeder, bekleyenlere sonucu bildirir ve sonraki tur için kapıyı yeniler.
    public void RoundCompleted(
        bool caughtUp, bool cloudUnreachable = false, bool centralUnreachable = false)
    {
        // The flags are overwritten on every round, so they reflect only the most recent round.
        _cloudUnreachable = cloudUnreachable;
        _centralUnreachable = centralUnreachable;
        TaskCompletionSource<bool> round;
        lock (_gate)
        {
            round = _round;
            _round = NewRound();
        }
        // The result is set outside the lock; TrySetResult cannot fail here because each source is
        // completed only once, after it is swapped out.
        round.TrySetResult(caughtUp);
    }

    // True: eşitleme etkin, hazır ve bulut modu etkin.
    public static async Task<bool> CloudIsPrimaryAsync(NpgsqlConnection connection, CancellationToken cancellationToken)
    {
        await using var command = new NpgsqlCommand("SELECT \"Enabled\" AND \"Phase\" = 'Ready' AND \"CloudMode\" = 'Active'\r\nFROM albetro.sync_state", connection);
        return await command.ExecuteScalarAsync(cancellationToken) is true;
    }

    // Bir tur eşitlenmiş olarak bitince true; zaman bütçesi dolunca false.
    public async Task<bool> CatchUpAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(timeout);
        try
        {
            while (true)
            {
                Task<bool> round;
                // The round is captured before Request so the awaited round is the one that the
                // request triggers, or a later one, never an earlier one.
                lock (_gate) round = _round.Task;
                Request();
                // A round that finished without catching up returns false and the loop asks again
                // after RetryPause.
                if (await round.WaitAsync(limit.Token))
                {
                    return true;
                }
                // Tur eşitlenmeden bittiyse kısa bekleyip yeniden iste.
                await Task.Delay(RetryPause, limit.Token);
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return false;
        }
    }

    // Çağrı anındaki son Seq'e kadar outbox boşalınca true; süre dolunca false.
    public async Task<bool> AwaitSentAsync(NpgsqlConnection connection, TimeSpan timeout, CancellationToken cancellationToken)
    {
        NpgsqlCommand command = new NpgsqlCommand("SELECT max(\"Seq\") FROM albetro.sync_outbox", connection);
        object? result;
        try
        {
            result = await command.ExecuteScalarAsync(cancellationToken);
        }
        finally
        {
            await command.DisposeAsync();
        }
        // An empty outbox gives a null max, so there is nothing to send and the method returns
        // true at once.
        if (result is not long target)
        {
            return true;
        }
        // Turu hemen başlat; bekleme süreyle sınırlı.
        Request();
        DateTimeOffset deadline = DateTimeOffset.UtcNow + timeout;
        while (true)
        {
            // Only rows up to the target are checked, so changes queued after the call do not
            // extend the wait.
            command = new NpgsqlCommand("SELECT EXISTS (SELECT 1 FROM albetro.sync_outbox WHERE \"Seq\" <= @target)", connection);
            try
            {
                command.Parameters.AddWithValue("target", target);
                if (await command.ExecuteScalarAsync(cancellationToken) is false)
                {
                    // Hedefe kadar gönderilmemiş kayıt kalmadı.
                    return true;
                }
            }
            finally
            {
                await command.DisposeAsync();
            }
            // The deadline is checked after each query, so the outbox is always checked at least
            // once, even with a zero timeout.
            if (DateTimeOffset.UtcNow >= deadline)
            {
                return false;
            }
            await Task.Delay(TimeSpan.FromMilliseconds(100), cancellationToken);
        }
    }
}
