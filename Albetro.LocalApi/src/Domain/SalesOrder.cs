/*
 * An order placed on a check, together with its line items. Each item copies the product name,
 * unit price and tax rates into its own fields, and its ProductId may be null.
 */
namespace Albetro.LocalApi.Domain;

public sealed class SalesOrder : Entity
{
    public Guid BusinessId { get; set; }
    public Guid CheckId { get; set; }
    public Guid CommandId { get; set; }
    public int SequenceNumber { get; set; }
    public OrderStatus Status { get; set; }
    public DateTimeOffset? SubmittedAt { get; set; }
    /// <summary>Set when the order is served; the waiter alerts look back from this time.</summary>
    public DateTimeOffset? ServedAt { get; set; }
}

public sealed class OrderItem : Entity
{
    public Guid BusinessId { get; set; }
    public Guid OrderId { get; set; }
    public Guid? ProductId { get; set; }
    public string ProductNameSnapshot { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to an empty JSON array, so a line with no options still holds parseable JSON.
    /// </summary>
    public string SelectedOptionsJson { get; set; } = "[]";
    public long UnitPriceKurus { get; set; }
    /// <summary>
    /// Quantity, voided and comped amounts are separate decimals, and LineTotalKurus is stored
    /// rather than computed from them here.
    /// </summary>
    public decimal Quantity { get; set; }
    public decimal VoidedQuantity { get; set; }
    public decimal CompedQuantity { get; set; }
    public int TaxRateBasisPoints { get; set; }
    public bool IsAccommodation { get; set; }
    public int AccommodationTaxRateBasisPoints { get; set; }
    public long LineTotalKurus { get; set; }
    public string? Note { get; set; }
}
