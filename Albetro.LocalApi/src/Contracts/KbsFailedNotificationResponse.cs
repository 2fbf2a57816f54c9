/*
 * Immutable record describing one failed Kbs notification, linking notification and reservation
 * ids to room, guest, message and reservation status.
 */
using System.Diagnostics.CodeAnalysis;

namespace Albetro.LocalApi.Contracts;

[ExcludeFromCodeCoverage]
public sealed record KbsFailedNotificationResponse(
    Guid NotificationId,
    Guid ReservationId,
    string RoomNumber,
    string GuestName,
    int SortOrder,
    string PersonName,
    string Kind,
    string Message,
    DateTimeOffset CreatedAt,
    string ReservationStatus);
