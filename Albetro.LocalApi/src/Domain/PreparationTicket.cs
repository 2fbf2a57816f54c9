/*
 * Entities for the path from order to payment: preparation tickets and their items, each order
 * item's print destination, payments and their per-line allocations, equal splits, support request
 * owners, and cash shifts with their movements. Rows refer to each other by Guid ids such as
 * OrderId, CheckId, PaymentId and CashShiftId, and every class here carries a BusinessId. Money
 * fields are long integers named in kurus, while quantities are decimal.
 */
namespace Albetro.LocalApi.Domain;

public sealed class PreparationTicket : Entity
{
    public Guid BusinessId { get; set; }
    public Guid OrderId { get; set; }
    public Guid PreparationGroupId { get; set; }
    public PreparationTicketStatus Status { get; set; }
    /// <summary>
    /// Defaults to the UTC time of construction, while the later stage times stay null until they
    /// are assigned.
    /// </summary>
    public DateTimeOffset SubmittedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? ReadyAt { get; set; }
    public DateTimeOffset? ServedAt { get; set; }
    public DateTimeOffset? CancelledAt { get; set; }
    /// <summary>
    /// A new ticket starts at version 1, and nothing in this class changes it.
    /// </summary>
    public int Version { get; set; } = 1;
}

public sealed class PreparationTicketItem : Entity
{
    public Guid BusinessId { get; set; }
    public Guid PreparationTicketId { get; set; }
    public Guid OrderItemId { get; set; }
}

public sealed class OrderItemPrintDestination : Entity
{
    public Guid BusinessId { get; set; }
    public Guid OrderItemId { get; set; }
    public Guid PreparationGroupId { get; set; }
    public Guid PrinterId { get; set; }
}

/// <summary>
/// One payment line against a check. A check may have several: cash, card and
/// a non-posting room charge together.
/// </summary>
public sealed class Payment : Entity
{
    public Guid BusinessId { get; set; }
    public Guid CheckId { get; set; }
    public Guid CommandId { get; set; }
    public Guid? TerminalId { get; set; }
    public Guid? CashShiftId { get; set; }
    /// <summary>
    /// When set, this points at another Payment row that this one reverses; the entity does not
    /// check that the row exists.
    /// </summary>
    public Guid? ReversalOfPaymentId { get; set; }
    public PaymentMethod Method { get; set; }
    public PaymentStatus Status { get; set; }
    /// <summary>
    /// Amount, tendered, change and tip are independent long fields, and no relation among them is
    /// enforced here.
    /// </summary>
    public long AmountKurus { get; set; }
    public long TenderedAmountKurus { get; set; }
    public long ChangeAmountKurus { get; set; }
    public long TipKurus { get; set; }
    public string? ExternalReference { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
    public string? ErrorCode { get; set; }
}

public sealed class SupportRequestOwner : Entity
{
    public Guid BusinessId { get; set; }
    public Guid RequestId { get; set; }
    public Guid UserId { get; set; }
}

/// <summary>
/// One performed equal split of a check. The resulting payments are ordinary
/// <see cref="Payment"/> rows; this records only that the split happened, how
/// many people, and the values it was based on.
/// </summary>
public sealed class CheckEqualSplit : Entity
{
    public Guid BusinessId { get; set; }
    public Guid CheckId { get; set; }
    public int People { get; set; }

    /// <summary>
    /// These keep the balance and total that the split worked from, because the per-person amounts
    /// exist only in the resulting Payment rows.
    /// </summary>
    public long StartBalanceKurus { get; set; }

    public long GrandTotalKurus { get; set; }
}

/// <summary>
/// Which quantity of which order line a payment settled.
/// </summary>
public sealed class PaymentItemAllocation : Entity
{
    public Guid BusinessId { get; set; }
    public Guid PaymentId { get; set; }
    public Guid OrderItemId { get; set; }
    /// <summary>
    /// Decimal like OrderItem.Quantity, so a payment can settle part of a single line.
    /// </summary>
    public decimal Quantity { get; set; }
    public long AmountKurus { get; set; }
}

public sealed class CashShift : Entity
{
    public Guid BusinessId { get; set; }
    public Guid OpenedByUserId { get; set; }
    public Guid? ClosedByUserId { get; set; }
    public Guid OpenCommandId { get; set; }
    public Guid? CloseCommandId { get; set; }
    public CashShiftStatus Status { get; set; }
    public long OpeningCashKurus { get; set; }
    public long CashSalesKurus { get; set; }
    public long CashRefundsKurus { get; set; }
    public long CashTipsKurus { get; set; }
    public long CashInKurus { get; set; }
    public long CashOutKurus { get; set; }
    /// <summary>
    /// Expected cash is a stored figure that is not computed here, and the counted and difference
    /// fields stay null until they are assigned.
    /// </summary>
    public long ExpectedCashKurus { get; set; }
    public long? CountedCashKurus { get; set; }
    public long? DifferenceKurus { get; set; }
    public DateTimeOffset OpenedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? ClosedAt { get; set; }
    /// <summary>
    /// These defaults name a single server register, so a shift built without register details
    /// carries these values.
    /// </summary>
    public string RegisterId { get; set; } = "legacy-server";
    public string RegisterName { get; set; } = "Albetro Server";
    public string DeviceMode { get; set; } = "Server";
    public string? ClosingNote { get; set; }
}

public sealed class CashMovement : Entity
{
    public Guid BusinessId { get; set; }
    public Guid CashShiftId { get; set; }
    public Guid CreatedByUserId { get; set; }
    public Guid CommandId { get; set; }
    public CashMovementType Type { get; set; }
    public long AmountKurus { get; set; }
    public string Reason { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the UTC time at which the movement object is built.
    /// </summary>
    public DateTimeOffset OccurredAt { get; set; } = DateTimeOffset.UtcNow;
}
