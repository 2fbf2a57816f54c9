/*
 * Immutable records that carry the results of submitting an order, dispatching print jobs and
 * printing a check, plus how a payment is split across items; amounts are whole long values, while
 * quantities are decimal.
 */
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Contracts;

/// <summary>
/// The last three parameters default to null, so existing positional calls can leave them out.
/// </summary>
public sealed record SubmitOrderResponse(
    Guid OrderId,
    int SequenceNumber,
    Guid CheckId,
    int CheckVersion,
    long CheckGrandTotalKurus,
    Guid? KitchenPrintJobId,
    PrintJobStatus? KitchenPrintStatus,
    string? Warning,
    IReadOnlyList<PrintDispatchResponse>? PrintDispatches = null,
    bool? ReachedPreparation = null,
    string? Notice = null);

/// <summary>
/// Each instance describes one print job and the preparation groups it covers.
/// </summary>
public sealed record PrintDispatchResponse(
    Guid PrintJobId,
    Guid PrinterId,
    string PrinterName,
    PrintJobStatus Status,
    IReadOnlyList<string> PreparationGroups);

public sealed record PrintCheckRequest(Guid CommandId);

public sealed record PrintCommandResponse(
    Guid PrintJobId,
    PrintJobStatus Status,
    string? Warning);

/// <summary>
/// Quantity is decimal, so an item can be split by a fractional amount.
/// </summary>
public sealed record PaymentItemAllocationResponse(
    Guid OrderItemId,
    decimal Quantity,
    long AmountKurus);
