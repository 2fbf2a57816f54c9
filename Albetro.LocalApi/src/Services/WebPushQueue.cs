using System.Threading.Channels;

namespace Albetro.LocalApi.Services;

/// <summary>
/// A preparation ticket of a business that just became ready.
/// </summary>
public sealed record WebPushJob(Guid BusinessId, Guid TicketId);

/// <summary>
/// In-memory queue between the kitchen screen and the push worker, so a status change never waits
/// for the cloud. Bounded: when the worker cannot keep up, the oldest notices are dropped.
/// </summary>
public sealed class WebPushQueue
{
    internal const int Capacity = 1000;

    private readonly Channel<WebPushJob> _jobs = Channel.CreateBounded<WebPushJob>(
        new BoundedChannelOptions(Capacity) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });

    public void Enqueue(WebPushJob job) => _jobs.Writer.TryWrite(job);

    internal ChannelReader<WebPushJob> Reader => _jobs.Reader;
}
