/*
 * Request record pairing a command ID with the category IDs to reorder.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record ReorderCategoriesRequest(
    Guid CommandId,
    IReadOnlyList<Guid> CategoryIds);
