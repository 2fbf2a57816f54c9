using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Contracts;

// The on-demand one-day restaurant audit. The client fetches a single day's summary, then drills in
// day by day.

// One logged action on the selected day, from the restaurant projection's event stream.
public sealed record AuditEventResponse(
    Guid Id,
    DateTimeOffset OccurredAt,
    string EventType,
    string EntityType,
    Guid? EntityId,
    string? Reason,
    Guid? ActorUserId,
    string? ActorName,
    // Approval in the action's own domain: present on break-glass events, null otherwise.
    Guid? ApproverUserId,
    string? ApproverName,
    // The event's own details as stored, verbatim; the client reads the fields it knows and shows
    // the entity id plus this blob for anything it does not.
    string DataJson,
    // Resolved server-side from the check the event references. Null whenever the event has no
    // check reference, or the one it references no longer resolves.
    long? CheckNumber = default,
    // The payment service point this event is about, server-resolved exactly like `CheckNumber`.
    string? ServicePointName = null,
    // The catalog's own item name, resolved server-side from the item the event references.
    string? ItemName = null,
    // The item's price, resolved server-side exactly like `ItemName`. Null whenever `ItemName`
    // itself is null or the referenced item resolved to no price at all.
    long? ItemUnitPriceKurus = default);

/// <summary>One page of audit events, newest first.</summary>
public sealed record AuditEventsResponse(IReadOnlyList<AuditEventResponse> Items);

/// <summary>
/// The per-kind totals for the selected day, one row per summary group; the client fetches this
/// first and then drills into that day's events.
/// </summary>
public sealed record AuditSummaryResponse(DateTimeOffset From, DateTimeOffset To, IReadOnlyList<AuditSummaryItem> Items);

/// <summary>
/// AmountKurus is nullable so a group can report a count without claiming a money total; EventTypes
/// lists every raw type folded into the group, so one row may cover several types.
/// </summary>
public sealed record AuditSummaryItem(
    // The summary group this row belongs to; the client renders it without string-matching any of it.
    string Kind,
    // Raw event types, for drilldown/debug only.
    IReadOnlyList<string> EventTypes,
    int Count,
    long? AmountKurus);

// Whether the restaurant has any user at all — the login page reads just this. Deliberately
// carries no user data whatsoever.
public sealed record AuthStatusResponse(bool RequiresOwnerSetup, int ActiveUserCount);

// One entry of the restaurant login dropdown. Never carries any of the user's hashes.
public sealed record LoginUserResponse(
    Guid Id,
    string DisplayName,
    UserRole Role,
    bool IsLocked,
    IReadOnlyList<SensitiveOverride>? SensitiveOverrides = null);
