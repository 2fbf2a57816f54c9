/*
 * Subscribers join and leave under a lock that swaps in a new array, while Publish reads a single
 * snapshot of that array without locking. Disposing a subscription removes its channel and then
 * completes it, so the reader's loop ends.
 */
using System.Collections;
using System.Threading.Channels;

namespace Albetro.LocalApi.Services;

/// Süreç içi yayın/abone: her abone sınırlı bir kanal alır. Yavaş abone en eski
/// sinyalleri bırakır; hiçbir abone yayıncıyı bekletmez.
public sealed class ChangeSignals
{
    internal const int SubscriberCapacity = 64;

    private readonly Lock _gate = new();
    /// <summary>
    /// The array is replaced and never mutated, so a snapshot taken by Publish stays valid while
    /// subscribers come and go.
    /// </summary>
    private volatile Channel<string>[] _subscribers = [];

    public void Publish(IEnumerable<string> topics)
    {
        Channel<string>[] subscribers = _subscribers;
        if (subscribers.Length == 0) return;
        // With DropOldest, a write to a full channel discards its oldest queued topic: after 65
        // unread topics, only the newest 64 remain.
        foreach (string topic in topics)
            foreach (Channel<string> channel in subscribers) channel.Writer.TryWrite(topic);
    }

    public ChangeSubscription Subscribe()
    {
        Channel<string> channel = Channel.CreateBounded<string>(new BoundedChannelOptions(SubscriberCapacity)
            { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
        using (_gate.EnterScope())
            _subscribers = [.._subscribers, channel];
        return new ChangeSubscription(channel.Reader, () =>
        {
            using (_gate.EnterScope())
                _subscribers = _subscribers.Where(item => item != channel).ToArray();
            channel.Writer.TryComplete();
        });
    }
}

public sealed class ChangeSubscription(ChannelReader<string> reader, Action unsubscribe) : IDisposable
{
    private int _disposed;
    public ChannelReader<string> Reader { get; } = reader;
    public void Dispose()
    {
        // Exchange lets only the first Dispose call run unsubscribe, even when calls repeat or
        // race.
        if (Interlocked.Exchange(ref _disposed, 1) == 0) unsubscribe();
    }
}
