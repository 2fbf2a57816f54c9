using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Contracts;

/// <summary>
/// Channel manager ⇒ yerel → merkez: tek rezervasyon mesajı. Kanalın kendi oda kodu buraya
/// ÇEVRİLMEMİŞ yollanır; eşleştirme merkezde yapılır.
/// </summary>
public sealed record ChannelBookingMessage(
    string ChannelName,
    string BookingId,
    int Revision,
    ChannelBookingKind Kind,
    string ChannelRoomTypeCode,
    DateOnly? ArrivalDate,
    DateOnly? DepartureDate,
    string GuestName,
    string? GuestPhone = null,
    string? GuestEmail = null,
    int Adults = 1,
    int Children = 0,
    string? Note = null,
    bool Prepaid = false,
    IReadOnlyList<ChannelNightPrice>? Nights = null);

/// <summary>Gecelik fiyat detayının tek parçası.</summary>
public sealed record ChannelNightPrice(DateOnly Date, long PriceKurus);
