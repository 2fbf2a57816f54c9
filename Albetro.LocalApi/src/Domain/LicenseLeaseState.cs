/*
 * Entity holding the licence lease fields as issued (state, plan, terminal counts, validity times
 * and the signed payload), together with the outcome of the last refresh attempt.
 */
namespace Albetro.LocalApi.Domain;

/// <summary>
/// Local persistence of the licence last issued by Central.
/// </summary>
public sealed class LicenseLeaseState : Entity
{
    public Guid BusinessId { get; set; }
    public Guid LeaseId { get; set; }
    public Guid SubscriptionId { get; set; }

    /// <summary>active | past_due | canceled | suspended</summary>
    public string State { get; set; } = string.Empty;

    public string PlanCode { get; set; } = string.Empty;
    public string PlanName { get; set; } = string.Empty;
    public int MaxTerminals { get; set; }
    public int ActiveTerminalCount { get; set; }
    /// <summary>
    /// Defaults to an empty JSON object, so a lease saved before entitlements are known still holds
    /// parseable JSON.
    /// </summary>
    public string EntitlementsJson { get; set; } = "{}";
    public DateTimeOffset IssuedAt { get; set; }
    public DateTimeOffset ServerUtc { get; set; }
    /// <summary>
    /// RefreshAfter, ExpiresAt and GraceUntil are separate stored instants, and this class does not
    /// enforce any order among them.
    /// </summary>
    public DateTimeOffset RefreshAfter { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public DateTimeOffset GraceUntil { get; set; }
    public string Algorithm { get; set; } = string.Empty;
    public string KeyId { get; set; } = string.Empty;
    /// <summary>
    /// Payload and Signature are stored as strings beside Algorithm and KeyId, and the entity
    /// itself checks none of them.
    /// </summary>
    public string Payload { get; set; } = string.Empty;
    public string Signature { get; set; } = string.Empty;
    public DateTimeOffset? LastObservedUtc { get; set; }
    public DateTimeOffset? LastRefreshAttemptAt { get; set; }
    public DateTimeOffset? LastRefreshSucceededAt { get; set; }
    public string? LastRefreshError { get; set; }
}
