/*
 * Read-only response record holding an ordered list of category IDs.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record CategoryOrderResponse(
    IReadOnlyList<Guid> CategoryIds);
