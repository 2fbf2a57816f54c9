/*
 * Immutable records for moving item quantities between checks, undoing such a move by its split
 * command id, and returning both checks' new versions with target totals.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record SplitCheckItemsRequest(Guid CommandId, int ExpectedSourceVersion, IReadOnlyList<SplitCheckItemRequest> Items, string Reason, Guid? TargetServicePointId = null, Guid? TargetCheckId = null, int? ExpectedTargetVersion = null,
    Guid? ApproverUserId = null, string? ApproverPin = null);

/// <summary>
/// CompedQuantity is zero when not given.
/// </summary>
public sealed record SplitCheckItemRequest(Guid OrderItemId, decimal Quantity, decimal CompedQuantity = 0m);

public sealed record UnsplitCheckItemsRequest(Guid CommandId, Guid SplitCommandId, int ExpectedSourceVersion, int ExpectedTargetVersion);

/// <summary>
/// Monetary totals are whole kurus in long values.
/// </summary>
public sealed record CheckManagementResponse(Guid SourceCheckId, int SourceCheckVersion, Guid TargetCheckId, int TargetCheckVersion, Guid TargetServicePointId, string TargetServicePointName, long TargetGrandTotalKurus, long TargetPaidTotalKurus, long TargetBalanceKurus);
