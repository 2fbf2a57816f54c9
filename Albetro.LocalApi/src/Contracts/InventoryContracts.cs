/*
 * Response shapes for the floor layout: each area lists its service points, and each point may
 * carry a summary of its open check.
 */
namespace Albetro.LocalApi.Contracts;

using Albetro.LocalApi.Domain;

public sealed record ServicePointResponse(
    Guid Id,
    Guid AreaId,
    string Code,
    string Name,
    ServicePointType Type,
    int Capacity,
    int SortOrder,
    bool IsActive,
    OpenCheckSummary? OpenCheck);

public sealed record AreaResponse(
    Guid Id,
    string Name,
    int SortOrder,
    bool IsActive,
    IReadOnlyList<ServicePointResponse> ServicePoints);

/// <summary>
/// Money amounts are whole kurus in long integers; the trailing fields default to null so callers
/// may omit them.
/// </summary>
public sealed record OpenCheckSummary(
    Guid Id,
    long Number,
    int Version,
    CheckStatus Status,
    long GrandTotalKurus,
    long? BalanceKurus = null,
    DateTimeOffset? OpenedAt = null,
    decimal? ItemQuantity = null,
    string? OpenedByName = null,
    DateTimeOffset? BillRequestedAt = null);
