/*
 * Read and update shapes for role permissions; both carry grants as lists of strings keyed by
 * string.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record RolePermissionsResponse(
    IReadOnlyList<string> Permissions,
    IReadOnlyDictionary<string, IReadOnlyList<string>> Grants);

public sealed record UpdateRolePermissionsRequest(
    Dictionary<string, string[]> Grants,
    bool SeparateApprovals = false,
    bool Housekeeping = false,
    bool EDocuments = false);
