using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Endpoints;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Kanal yöneticisinden gelen rezervasyon mesajını işletmeye uygular; asıl mantık
/// <see cref="AccommodationEndpoints"/> içindedir.
/// </summary>
public sealed class ChannelBookingService(AlbetroDbContext db)
{
    /// <summary>
    /// The current UTC time is taken here so the shared logic receives the clock as a parameter.
    /// </summary>
    public Task<ChannelBookingResult> ApplyAsync(Guid businessId,
        ChannelBookingMessage message, CancellationToken cancellationToken)
        => AccommodationEndpoints.ApplyChannelBookingAsync(businessId, message, db,
            DateTimeOffset.UtcNow, cancellationToken);
}
