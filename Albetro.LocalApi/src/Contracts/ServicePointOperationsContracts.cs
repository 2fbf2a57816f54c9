/*
 * Immutable records for reordering areas and service points, creating and updating service points,
 * and archiving, each request carrying a CommandId Guid with its payload.
 */
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Contracts;

public sealed record ReorderAreasRequest(
    Guid CommandId,
    IReadOnlyList<Guid> AreaIds);

public sealed record AreaOrderResponse(
    IReadOnlyList<Guid> AreaIds);

public sealed record ReorderServicePointsRequest(
    Guid CommandId,
    IReadOnlyList<Guid> ServicePointIds);

public sealed record ServicePointOrderResponse(
    Guid AreaId,
    IReadOnlyList<Guid> ServicePointIds);

/// <summary>
/// Callers that omit the last three arguments get a Table with capacity 1 and sort order 0.
/// </summary>
public sealed record CreateServicePointRequest(
    Guid CommandId,
    Guid AreaId,
    string Code,
    string Name,
    ServicePointType Type = ServicePointType.Table,
    int Capacity = 1,
    int SortOrder = 0);

/// <summary>
/// Unlike the create request, every field here must be supplied, including IsActive.
/// </summary>
public sealed record UpdateServicePointRequest(
    Guid CommandId,
    Guid AreaId,
    string Code,
    string Name,
    ServicePointType Type,
    int Capacity,
    int SortOrder,
    bool IsActive);

public sealed record ArchiveRequest(
    Guid CommandId);
