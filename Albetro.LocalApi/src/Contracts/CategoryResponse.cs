/*
 * Immutable response record with a category's ID, name, sort position and active flag.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record CategoryResponse(
    Guid Id,
    string Name,
    int SortOrder,
    bool IsActive);
