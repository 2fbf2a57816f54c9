/*
 * Immutable records hold the request and response data for electronic documents, including a
 * snapshot of a stay with its checks.
 */
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Contracts;

/// <summary>
/// Check and Stay are kept as raw JSON, so this type does not fix their shape; Stay defaults to
/// null.
/// </summary>
public sealed record CentralEDocumentIssueRequest(Guid RequestId, System.Text.Json.JsonElement? Check, CentralEDocumentBuyer? Buyer, string CreatedBy, System.Text.Json.JsonElement? Stay = null);

public sealed record CentralEDocumentStay(Guid Id, ReservationStatus Status, string? RoomNumber, string? GuestName, DateOnly ArrivalDate, DateOnly DepartureDate, DateTimeOffset? CheckedOutAt, IReadOnlyList<CheckResponse> Checks);

/// <summary>
/// Replacement defaults to null when no follow-up document is given.
/// </summary>
public sealed record CentralCancelledEDocumentResponse(Guid Id, Guid? RequestId, string SourceKind, Guid? SourceId, string Number, DateTimeOffset CancelledAt, CentralEDocumentReplacementResponse? Replacement = null);

/// <summary>
/// Only a masked form of the buyer's tax id is carried.
/// </summary>
public sealed record CentralEDocumentReplacementResponse(Guid Id, string Kind, string Number, DateTimeOffset IssuedAt, string? BuyerName, string? BuyerFamilyName, string? BuyerMaskedTaxId);
