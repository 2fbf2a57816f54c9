/*
 * Immutable records carrying API data: a bill-request summary for a check, plus command payloads,
 * each with a CommandId, for setting guest count, opening a direct check and submitting order
 * items.
 */
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Contracts;

public sealed record BillRequestResponse(
    Guid CheckId,
    long CheckNumber,
    string ServicePointName,
    SalesChannel Channel,
    string? CustomerName,
    DateTimeOffset RequestedAt,
    string? RequestedBy,
    long BalanceKurus);

public sealed record GuestCountRequest(Guid CommandId, int? GuestCount);

public sealed record OpenDirectCheckRequest(Guid CommandId, SalesChannel Channel, string? CustomerName = null, string? CustomerPhone = null);

/// <summary>
/// Note and SelectedOptionIds default to null, so callers may omit them; Quantity is decimal, so
/// fractional amounts are allowed.
/// </summary>
public sealed record SubmitOrderItemRequest(Guid ProductId, decimal Quantity, string? Note = null, IReadOnlyList<Guid>? SelectedOptionIds = null);

public sealed record SubmitOrderRequest(Guid CommandId, int ExpectedCheckVersion, IReadOnlyList<SubmitOrderItemRequest> Items);
