/*
 * Immutable response shapes for support requests: a request summary carrying ticket, business,
 * terminal, status, timing and last-message fields, a message summary, a detail pairing one
 * request with its messages, and a creation result that wraps that detail with a boolean flag.
 */
namespace Albetro.LocalApi.Contracts;

/// <summary>
/// As positional records, two summaries with equal field values compare equal and hash alike.
/// </summary>
public sealed record SupportRequestSummary(
    Guid RequestId,
    long TicketNumber,
    Guid BusinessId,
    string BusinessCode,
    string BusinessName,
    Guid? OpenedByTerminalId,
    string? TerminalCode,
    string Category,
    string Severity,
    string Status,
    string Subject,
    string? AssignedTo,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    DateTimeOffset LastActivityAt,
    DateTimeOffset? ResolvedAt,
    DateTimeOffset? ClosedAt,
    long MessageCount,
    string? LastSenderType,
    string? LastMessagePreview);

public sealed record SupportMessageSummary(
    Guid MessageId,
    Guid RequestId,
    string SenderType,
    string? SenderReference,
    string Body,
    DateTimeOffset CreatedAt);

public sealed record SupportRequestDetail(
    SupportRequestSummary Request,
    IReadOnlyList<SupportMessageSummary> Messages);

public sealed record CreateSupportRequestResponse(
    bool Created,
    SupportRequestDetail SupportRequest);
