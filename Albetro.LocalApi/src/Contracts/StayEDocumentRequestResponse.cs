/*
 * Immutable record that joins an e-document request to its stay (reservation, room, guest, dates,
 * total) and adds request status, retry attempts, timestamps and buyer details.
 */
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Contracts;

/// <summary>
/// BuyerName and BuyerMaskedTaxId are declared non-nullable, while the Buyer input object may be
/// null.
/// </summary>
public sealed record StayEDocumentRequestResponse(
    Guid Id,
    Guid ReservationId,
    string RoomNumber,
    string GuestName,
    ReservationStatus ReservationStatus,
    DateOnly ArrivalDate,
    DateOnly DepartureDate,
    DateTimeOffset? CheckedOutAt,
    long TotalKurus,
    EDocumentRequestStatus Status,
    string BuyerName,
    string BuyerMaskedTaxId,
    bool BuyerIsCompany,
    bool? BuyerIsEInvoiceUser,
    string? Kind,
    string? Number,
    string? Message,
    int Attempts,
    DateTimeOffset? NextAttemptAt,
    string? RequestedBy,
    DateTimeOffset CreatedAt,
    DateTimeOffset? IssuedAt,
    EDocumentBuyerInput? Buyer);
