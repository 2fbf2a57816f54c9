/*
 * Records carried between client and API for room guest orders and cleaning requests; totals are
 * whole long amounts, and line quantities come back as decimals though items are requested as
 * integer counts.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record RoomGuestOrderResponse(
    Guid Id,
    int Number,
    DateTimeOffset SubmittedAt,
    long TotalKurus,
    string Status,
    IReadOnlyList<RoomGuestOrderLineResponse> Lines);

public sealed record RoomGuestOrderLineResponse(
    string Name,
    decimal Quantity,
    string? Options,
    string? Note,
    decimal CancelledQuantity,
    long LineTotalKurus);

public sealed record RoomGuestCleaningRequest(
    Guid CommandId,
    string? Note = null);

public sealed record RoomGuestCancelCleaningRequest(
    Guid CommandId);

public sealed record RoomGuestOrderRequest(
    Guid CommandId,
    IReadOnlyList<RoomGuestOrderItemRequest> Items,
    string? Note = null);

/// <summary>
/// SelectedOptionIds defaults to null when omitted, so callers need not send an empty list.
/// </summary>
public sealed record RoomGuestOrderItemRequest(
    Guid ProductId,
    int Quantity,
    IReadOnlyList<Guid>? SelectedOptionIds = null);

/// <summary>
/// Pairs the placed order with a guest state snapshot in one reply.
/// </summary>
public sealed record RoomGuestOrderPlacedResponse(
    RoomGuestOrderResponse Order,
    RoomGuestStateResponse State);
