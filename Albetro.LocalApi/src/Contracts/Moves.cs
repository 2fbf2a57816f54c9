namespace Albetro.LocalApi.Contracts;

/// <summary>
/// Request to move a check to a target service point, guarded by the
/// expected check version. Approver fields are optional.
/// </summary>
public sealed record MoveCheckRequest(
    Guid CommandId,
    int ExpectedCheckVersion,
    Guid TargetServicePointId,
    string Reason,
    Guid? ApproverUserId = null,
    string? ApproverPin = null);

/// <summary>
/// Request to merge a source check into a target check, guarded by the
/// expected versions of both checks. Approver fields are optional.
/// </summary>
public sealed record MergeCheckRequest(
    Guid CommandId,
    int ExpectedSourceVersion,
    Guid TargetCheckId,
    int ExpectedTargetVersion,
    string Reason,
    Guid? ApproverUserId = null,
    string? ApproverPin = null);

/// <summary>
/// Request to reverse a merge, guarded by the expected target version.
/// </summary>
public sealed record UnmergeCheckRequest(Guid CommandId, int ExpectedTargetVersion);
