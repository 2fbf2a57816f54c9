namespace Albetro.LocalApi.Domain;

/// <summary>
/// A change waiting to be sent to Central; PublishedAt stays null until Central has taken it.
/// </summary>
public sealed class OutboxEvent : Entity
{
    public Guid BusinessId { get; set; }
    public string AggregateType { get; set; } = string.Empty;
    public Guid AggregateId { get; set; }
    public string EventType { get; set; } = string.Empty;
    public string PayloadJson { get; set; } = "{}";
    public DateTimeOffset OccurredAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? PublishedAt { get; set; }
    public int AttemptCount { get; set; }
    /// <summary>The terminal's own ordinal for the event, when it has one.</summary>
    public long? TerminalSequence { get; set; }
}

/// <summary>One browser's push address for a terminal; each terminal manages only its own.</summary>
public sealed class WebPushSubscription : Entity
{
    public Guid BusinessId { get; set; }
    public Guid UserId { get; set; }
    public string TerminalId { get; set; } = string.Empty;
    public string Endpoint { get; set; } = string.Empty;
    /// <summary>The browser's P-256 public key and auth secret, Base64Url as the browser gives them.</summary>
    public string P256dh { get; set; } = string.Empty;
    public string Auth { get; set; } = string.Empty;
    public int Version { get; set; } = 1;
}

/// <summary>A saved invoice buyer, keyed by business and tax id.</summary>
public sealed class EDocumentBuyer : Entity
{
    public Guid BusinessId { get; set; }
    public string TaxId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? FamilyName { get; set; }
    public string? TaxOffice { get; set; }
    public string? AddressLine { get; set; }
    public string? District { get; set; }
    public string? City { get; set; }
    public string? Email { get; set; }
    /// <summary>Null until the buyer is used on an invoice; the buyer list is sorted by it.</summary>
    public DateTimeOffset? LastUsedAt { get; set; }
}
