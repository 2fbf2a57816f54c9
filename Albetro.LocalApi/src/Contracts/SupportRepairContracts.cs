/*
 * Positional records carrying a repair suggestion, a request to run one with approver credentials
 * and a reason, an approval check, and the outcome; being records, they compare by value.
 */
namespace Albetro.LocalApi.Contracts;

/// <summary>
/// Arguments is optional and is null when a caller omits it.
/// </summary>
public sealed record SupportRepairSuggestion(
    Guid ProposalId,
    string ActionCode,
    string Title,
    string Description,
    DateTimeOffset ExpiresAt,
    bool RequiresApproval,
    bool RollbackSupported,
    string? Arguments = null);

public sealed record ExecuteSupportRepairRequest(
    Guid ProposalId,
    Guid? ApproverUserId,
    string ApproverPin,
    string Reason);

public sealed record SupportRepairApprovalCheckRequest(
    Guid? ApproverUserId,
    string ApproverPin);

/// <summary>
/// ProposalId is the field shared by the suggestion, the execute request and this result record.
/// </summary>
public sealed record SupportRepairResult(
    Guid ProposalId,
    string ActionCode,
    string State,
    string Message,
    bool Verified,
    bool RolledBack,
    IReadOnlyList<Guid> AffectedPrintJobIds,
    DateTimeOffset CompletedAt);
