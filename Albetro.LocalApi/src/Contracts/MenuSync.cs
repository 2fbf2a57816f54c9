/*
 * Immutable records carrying a whole menu snapshot, tagged with a schema version and revision,
 * holding categories, products, preparation groups and capability strings.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record MenuSnapshot(
    int SchemaVersion,
    DateTimeOffset GeneratedAt,
    string Revision,
    string BusinessName,
    IReadOnlyList<MenuSnapshotCategory> Categories,
    IReadOnlyList<MenuSnapshotProduct> Products,
    IReadOnlyList<MenuSnapshotPreparationGroup> PreparationGroups,
    IReadOnlyList<string> Capabilities);

public sealed record MenuSnapshotPreparationGroup(
    Guid Id,
    string Name,
    int SortOrder,
    bool IsActive);

/// <summary>
/// Unlike preparation groups, categories also carry their own Version number.
/// </summary>
public sealed record MenuSnapshotCategory(
    Guid Id,
    string Name,
    int SortOrder,
    bool IsActive,
    int Version);
