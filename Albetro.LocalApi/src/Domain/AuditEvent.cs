/*
 * Three entity classes that hold properties and do no work: an audit record, a stock movement, and
 * a recipe line that ties a product to a stock item by a decimal quantity.
 */
namespace Albetro.LocalApi.Domain;

public sealed class AuditEvent : Entity
{
    public Guid? BusinessId { get; set; }
    public Guid? ActorUserId { get; set; }
    public string? ActorLabel { get; set; }
    public Guid? ApproverUserId { get; set; }
    public Guid CommandId { get; set; }
    public string EventType { get; set; } = string.Empty;
    public string EntityType { get; set; } = string.Empty;
    public Guid? EntityId { get; set; }
    /// <summary>
    /// Starts as an empty JSON object rather than an empty string, so a new record already holds
    /// parseable JSON before anything is assigned.
    /// </summary>
    public string DataJson { get; set; } = "{}";
    public string? Reason { get; set; }
    /// <summary>
    /// Read from the clock in UTC when the object is built, so it holds the creation time unless it
    /// is set afterwards.
    /// </summary>
    public DateTimeOffset OccurredAt { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class StockMovement : Entity
{
    public Guid BusinessId { get; set; }
    public Guid StockItemId { get; set; }
    public Guid CommandId { get; set; }
    public decimal QuantityDelta { get; set; }
    public decimal QuantityAfter { get; set; }
    public string MovementType { get; set; } = string.Empty;
    public string? Reason { get; set; }
    public Guid? OrderId { get; set; }
    public Guid? ActorUserId { get; set; }
    public string? ActorLabel { get; set; }
    public DateTimeOffset OccurredAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// The front-accounting purchase document (albetro.fin_documents) the movement was booked
    /// from; replication leaves it out.
    /// </summary>
    public Guid? DocumentId { get; set; }
}

public sealed class RecipeLine : Entity
{
    public Guid BusinessId { get; set; }
    public Guid ProductId { get; set; }
    public Guid StockItemId { get; set; }
    /// <summary>
    /// Decimal, so fractional stock amounts per product are kept without rounding to whole units.
    /// </summary>
    public decimal Quantity { get; set; }
}
