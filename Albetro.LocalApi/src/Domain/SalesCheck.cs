namespace Albetro.LocalApi.Domain;

/// <summary>
/// One operational check: an unpaid tab, a room account, a delivery, a table
/// or a takeaway order.
/// </summary>
public sealed class SalesCheck : Entity
{
    public Guid BusinessId { get; set; }
    public Guid? ServicePointId { get; set; }
    public Guid CommandId { get; set; }
    public long Number { get; set; }
    public CheckStatus Status { get; set; }
    public SalesChannel Channel { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerPhone { get; set; }
    /// <summary>
    /// Totals are whole kuruş. For example, a subtotal of 10000 with a discount of 1500 gives a
    /// grand total of 8500.
    /// </summary>
    public long SubtotalKurus { get; set; }
    public long DiscountKurus { get; set; }
    public long GrandTotalKurus { get; set; }
    public Guid? OpenedByUserId { get; set; }
    /// <summary>
    /// Set when this check has been merged into another one.
    /// </summary>
    public Guid? MergedIntoCheckId { get; set; }
    public DateTimeOffset? ClosedAt { get; set; }
    public Guid? RoomId { get; set; }
    public Guid? ReservationId { get; set; }
    public DateTimeOffset? BillRequestedAt { get; set; }
    public string? BillRequestedBy { get; set; }

    /// <summary>
    /// How many guests the check was opened for. Optional, so checks without
    /// a guest count stay valid.
    /// </summary>
    public int? GuestCount { get; set; }

    /// <summary>
    /// The first time the bill was closed. Unlike <see cref="ClosedAt"/> this
    /// is meant to keep its first value when the bill is closed again.
    /// </summary>
    public DateTimeOffset? FirstClosedAt { get; set; }

    /// <summary>
    /// Version starts at 1, as it does on the other versioned records.
    /// </summary>
    public int Version { get; set; } = 1;
}
