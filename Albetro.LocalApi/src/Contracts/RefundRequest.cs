/*
 * Immutable refund request records; the check version, approver fields and item list are optional
 * and default to null.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record RefundRequest(Guid CommandId, long AmountKurus, string Reason, Guid? ApproverUserId = null, string? ApproverPin = null, int? ExpectedCheckVersion = null, IReadOnlyList<RefundItemRequest>? Items = null);

/// <summary>
/// A decimal quantity allows fractional amounts per order item.
/// </summary>
public sealed record RefundItemRequest(Guid OrderItemId, decimal Quantity);

public sealed record PrintRefundReceiptRequest(Guid CommandId);
