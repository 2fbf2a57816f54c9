using System.Collections.Frozen;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Albetro.LocalApi.Domain;

/// <summary>The role-to-permission matrix.</summary>
/// <remarks>
/// Admin is not part of the matrix: administrators are exempt from permission
/// checks entirely and always hold every permission.
/// </remarks>
public sealed class RolePermissionPolicy
{
    /// <summary>
    /// Admin is left out on purpose: FromGrants keeps rows only for these roles, and Allows grants
    /// Admin everything without a row.
    /// </summary>
    public static readonly IReadOnlyList<UserRole> ConfigurableRoles =
        [UserRole.Manager, UserRole.Cashier, UserRole.Waiter, UserRole.Kitchen, UserRole.Technician, UserRole.Housekeeper];

    public static readonly IReadOnlyList<Permission> AllPermissions = Enum.GetValues<Permission>();
    public static readonly IReadOnlyList<SensitiveOperation> SensitiveOperations = Enum.GetValues<SensitiveOperation>();

    /// <summary>
    /// The default Cashier and Waiter rows take these to request sensitive operations rather than
    /// perform them.
    /// </summary>
    private static readonly Permission[] ApprovalPermissions =
    [
        Permission.VoidItemsWithApproval, Permission.CompItemsWithApproval,
        Permission.DiscountsWithApproval, Permission.RefundsWithApproval,
        Permission.MergeChecksWithApproval,
    ];

    /// <summary>The JSON key that marks a stored policy as one that already carries
    /// the sensitive permissions, so backfilling runs only once.</summary>
    public const string SensitiveMarkerKey = "_hassas";

    /// <summary>The JSON key that marks a stored policy as one that already carries
    /// the approver permissions, so backfilling runs only once.</summary>
    public const string ApproverMarkerKey = "_onay";

    /// <summary>The JSON key that marks a stored policy as one that already carries
    /// the e-document permission, so backfilling runs only once.</summary>
    public const string EDocumentsMarkerKey = "_fatura";

    /// <summary>
    /// Always holds an entry for every configurable role, as FromGrants guarantees.
    /// </summary>
    private readonly IReadOnlyDictionary<UserRole, FrozenSet<Permission>> _grants;

    private RolePermissionPolicy(IReadOnlyDictionary<UserRole, FrozenSet<Permission>> grants) => _grants = grants;

    /// <summary>The starting policy, and the fallback when none is stored.</summary>
    public static RolePermissionPolicy Default { get; } = FromGrants(new Dictionary<UserRole, IEnumerable<Permission>>
    {
        [UserRole.Manager] = new[]
        {
            Permission.Orders, Permission.Payments, Permission.CashShift, Permission.KitchenDisplay,
            Permission.WaiterDisplay, Permission.Management, Permission.Technical, Permission.Reports,
            Permission.Reception, Permission.Housekeeping, Permission.EDocuments,
            Permission.VoidItems, Permission.CompItems, Permission.Discounts, Permission.Refunds, Permission.MergeChecks,
            Permission.VoidItemsApprover, Permission.CompItemsApprover, Permission.DiscountsApprover,
            Permission.RefundsApprover, Permission.MergeChecksApprover,
        },
        [UserRole.Cashier] = new[]
        {
            Permission.Orders, Permission.Payments, Permission.CashShift, Permission.WaiterDisplay,
            Permission.EDocuments,
        }.Concat(ApprovalPermissions),
        [UserRole.Waiter] = new[]
        {
            Permission.Orders, Permission.WaiterDisplay,
        }.Concat(ApprovalPermissions),
        [UserRole.Kitchen] = new[] { Permission.KitchenDisplay },
        [UserRole.Technician] = new[] { Permission.Technical },
        [UserRole.Housekeeper] = new[] { Permission.Housekeeping },
    });

    public static RolePermissionPolicy FromGrants(IReadOnlyDictionary<UserRole, IEnumerable<Permission>> grants)
    {
        // Only ConfigurableRoles are kept, so grants for Admin or any other role are dropped, and
        // every configurable role always has an entry, possibly empty, which lets the With...
        // methods index _grants directly.
        var normalized = new Dictionary<UserRole, FrozenSet<Permission>>();
        foreach (var role in ConfigurableRoles)
        {
            // ToFrozenSet removes duplicate permissions within a row.
            normalized[role] = grants.TryGetValue(role, out var permissions) ? permissions.ToFrozenSet() : FrozenSet<Permission>.Empty;
        }

        return new RolePermissionPolicy(normalized);
    }

    /// <summary>Returns whether a role grants a permission; the owner and admin are always granted.</summary>
    public bool Allows(UserRole role, Permission permission) =>
        role is UserRole.Owner or UserRole.Admin || _grants.TryGetValue(role, out var permissions) && permissions.Contains(permission);

    /// <summary>Maps a <see cref="SensitiveOperation"/> to the <see cref="Permission"/> that grants it outright.</summary>
    public static Permission SelfPermission(SensitiveOperation operation) => operation switch
    {
        SensitiveOperation.VoidItems => Permission.VoidItems,
        SensitiveOperation.CompItems => Permission.CompItems,
        SensitiveOperation.Discounts => Permission.Discounts,
        SensitiveOperation.Refunds => Permission.Refunds,
        SensitiveOperation.MergeChecks => Permission.MergeChecks,
        _ => throw new ArgumentOutOfRangeException(nameof(operation)),
    };

    /// <summary>Maps a <see cref="SensitiveOperation"/> to the <see cref="Permission"/> that only requests its approval.</summary>
    public static Permission ApprovalPermission(SensitiveOperation operation) => operation switch
    {
        SensitiveOperation.VoidItems => Permission.VoidItemsWithApproval,
        SensitiveOperation.CompItems => Permission.CompItemsWithApproval,
        SensitiveOperation.Discounts => Permission.DiscountsWithApproval,
        SensitiveOperation.Refunds => Permission.RefundsWithApproval,
        SensitiveOperation.MergeChecks => Permission.MergeChecksWithApproval,
        _ => throw new ArgumentOutOfRangeException(nameof(operation)),
    };

    /// <summary>Maps a <see cref="SensitiveOperation"/> to the <see cref="Permission"/> that lets a role confirm another user's request.</summary>
    public static Permission ApproverPermission(SensitiveOperation operation) => operation switch
    {
        SensitiveOperation.VoidItems => Permission.VoidItemsApprover,
        SensitiveOperation.CompItems => Permission.CompItemsApprover,
        SensitiveOperation.Discounts => Permission.DiscountsApprover,
        SensitiveOperation.Refunds => Permission.RefundsApprover,
        SensitiveOperation.MergeChecks => Permission.MergeChecksApprover,
        _ => throw new ArgumentOutOfRangeException(nameof(operation)),
    };

    /// <summary>
    /// Matrix only: per-user overrides are not consulted here, unlike the overload that takes them.
    /// </summary>
    public bool CanApprove(UserRole role, SensitiveOperation operation) => Allows(role, ApproverPermission(operation));

    /// <summary>Replaces the approver permissions with the ones granted by
    /// another policy, leaving every other permission untouched.</summary>
    public RolePermissionPolicy WithApproversFrom(RolePermissionPolicy source)
    {
        var approvers = SensitiveOperations.Select(ApproverPermission).ToFrozenSet();

        var grants = new Dictionary<UserRole, IEnumerable<Permission>>();
        foreach (var role in ConfigurableRoles)
            grants[role] = _grants[role].Where(permission => !approvers.Contains(permission))
                .Concat(approvers.Where(permission => source.Allows(role, permission)))
                .ToArray();

        return FromGrants(grants);
    }

    /// <summary>Replaces the e-document permission with the grant of another policy,
    /// leaving every other permission untouched.</summary>
    public RolePermissionPolicy WithEDocumentsFrom(RolePermissionPolicy source)
    {
        var grants = new Dictionary<UserRole, IEnumerable<Permission>>();

        foreach (var role in ConfigurableRoles)
        {
            // EDocuments is removed first and re-added only if the source grants it, so the result
            // mirrors the source for this permission whatever this policy held.
            var permissions = _grants[role].Where(permission => permission != Permission.EDocuments).ToList();

            if (source.Allows(role, Permission.EDocuments))
                permissions.Add(Permission.EDocuments);

            grants[role] = permissions;
        }

        return FromGrants(grants);
    }

    /// <summary>Takes the housekeeping grants from another policy: the Housekeeper
    /// row is copied whole, and every other role has only its
    /// <see cref="Permission.Housekeeping"/> grant replaced.</summary>
    public RolePermissionPolicy WithHousekeepingFrom(RolePermissionPolicy source)
    {
        var grants = new Dictionary<UserRole, IEnumerable<Permission>>();
        foreach (var role in ConfigurableRoles)
        {
            if (role == UserRole.Housekeeper)
            {
                // The Housekeeper row is rebuilt from the source alone, so permissions this policy
                // held for Housekeeper are discarded even if the source lacks them.
                grants[role] = AllPermissions.Where(permission => source.Allows(role, permission)).ToArray();
                continue;
            }

            var permissions = _grants[role].Where(permission => permission != Permission.Housekeeping).ToList();
            if (source.Allows(role, Permission.Housekeeping))
                permissions.Add(Permission.Housekeeping);

            grants[role] = permissions;
        }

        return FromGrants(grants);
    }

    /// <summary>The mode a role would get for an operation without any per-operation
    /// override — the matrix alone.</summary>
    public OperationMode ModeFor(UserRole role, SensitiveOperation operation) =>
        Allows(role, SelfPermission(operation)) ? OperationMode.Self
            : Allows(role, ApprovalPermission(operation)) ? OperationMode.WithApproval
            : OperationMode.Denied;

    /// <summary>The mode a role would get for an operation, a user's own per-operation
    /// override taking precedence over the matrix. Admin always gets <see cref="OperationMode.Self"/>.</summary>
    public OperationMode ModeFor(UserRole role, IReadOnlyList<SensitiveOverride> overrides, SensitiveOperation operation) =>
        role == UserRole.Admin ? OperationMode.Self : SensitiveOverrides.For(overrides, operation)?.Mode ?? ModeFor(role, operation);

    /// <summary>Whether a role can confirm another user's sensitive request, a user's
    /// own per-operation override taking precedence over the matrix.</summary>
    public bool CanApprove(UserRole role, IReadOnlyList<SensitiveOverride> overrides, SensitiveOperation operation) =>
        role == UserRole.Admin || (SensitiveOverrides.For(overrides, operation)?.CanApprove ?? CanApprove(role, operation));

    /// <summary>The permission matrix as a map from each configurable role to its permissions.</summary>
    public IReadOnlyDictionary<UserRole, IReadOnlyList<Permission>> ToMatrix() =>
        ConfigurableRoles.ToDictionary(role => role, role => _grants.TryGetValue(role, out var permissions)
            ? (IReadOnlyList<Permission>)permissions.OrderBy(p => p).ToArray()
            : Array.Empty<Permission>());

    /// <summary>Serializes the matrix for storage, using role and permission names so the
    /// stored value stays readable and survives reordering of the enum declarations.
    ///
    /// The markers prevent the corresponding backfill from running a second time.</summary>
    public string ToJson()
    {
        var document = ToMatrix().ToDictionary(kv => kv.Key.ToString(), kv => kv.Value.Select(p => p.ToString()).ToArray());
        // Each marker is written as a one-element array so the whole document keeps the
        // Dictionary<string, string[]> shape FromJson reads; FromJson tests only that the key
        // exists.
        document[SensitiveMarkerKey] = ["1"];
        document[ApproverMarkerKey] = ["1"];
        document[EDocumentsMarkerKey] = ["1"];
        return JsonSerializer.Serialize(document);
    }

    /// <summary>Parses a stored matrix, ignoring unknown role and permission names so
    /// that one removed from the enum cannot break startup; an unreadable value falls
    /// back to the default policy.</summary>
    public static RolePermissionPolicy FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return Default;

        Dictionary<string, string[]>? document;
        try
        {
            // A value of the wrong shape, such as an object in place of an array, throws
            // JsonException and so also falls back to Default.
            document = JsonSerializer.Deserialize<Dictionary<string, string[]>>(json);
        }
        catch (JsonException)
        {
            return Default;
        }

        if (document is null)
            return Default;

        var grants = new Dictionary<UserRole, IEnumerable<Permission>>();
        foreach (var (name, permissions) in document)
        {
            // An unknown role name, a marker key such as "_hassas", or a numeric string that does
            // not name a role is skipped; Enum.TryParse also accepts numbers, so "1" would parse
            // as whatever role has that value.
            if (!Enum.TryParse<UserRole>(name, ignoreCase: true, out var role))
                continue;

            var parsed = new List<Permission>();
            // A JSON null array for a role yields an empty row rather than a failure.
            foreach (var permission in permissions ?? Array.Empty<string>())
            {
                if (Enum.TryParse<Permission>(permission, ignoreCase: true, out var value))
                    parsed.Add(value);
            }

            grants[role] = parsed;
        }

        // A policy saved before the sensitive permissions existed has none of them.
        // Each role gains the self and approval permissions the default policy gives it,
        // on top of what it already holds.
        if (!document.ContainsKey(SensitiveMarkerKey))
        {
            foreach (var role in ConfigurableRoles)
            {
                var required = SensitiveOperations
                    .SelectMany(operation => new[] { SelfPermission(operation), ApprovalPermission(operation) })
                    .Where(permission => Default.Allows(role, permission));

                grants[role] = grants.TryGetValue(role, out var existing)
                    ? existing.Concat(required).ToArray()
                    : required.ToArray();
            }
        }

        // A policy without a Housekeeper row gets the default row for that role.
        if (!document.Keys.Any(key => string.Equals(key, UserRole.Housekeeper.ToString(), StringComparison.OrdinalIgnoreCase)))
            grants[UserRole.Housekeeper] = AllPermissions.Where(permission => Default.Allows(UserRole.Housekeeper, permission)).ToArray();

        // A policy saved before the approver permissions existed has none of them.
        // Each role gains the approver permission for every operation it may
        // already perform on its own.
        if (!document.ContainsKey(ApproverMarkerKey))
        {
            foreach (var role in ConfigurableRoles)
            {
                // A role missing from the stored document starts empty here, so it gains approver
                // permissions only for self permissions added by the sensitive backfill above;
                // this step must stay after that one, or roles upgraded in the same load would get
                // no approver grants.
                var granted = grants.TryGetValue(role, out var existing) ? existing.ToArray() : [];
                grants[role] = granted.Concat(
                    SensitiveOperations
                        .Where(operation => granted.Contains(SelfPermission(operation)))
                        .Select(ApproverPermission)).ToArray();
            }
        }

        // A policy saved before the e-document permission existed has none of it.
        // Every role that already holds Payments gains it.
        if (!document.ContainsKey(EDocumentsMarkerKey))
        {
            foreach (var role in ConfigurableRoles)
            {
                // Runs after the other backfills, so Payments can only come from the stored row
                // here; roles with no row at all never gain EDocuments.
                if (grants.TryGetValue(role, out var existing)
                    && existing.Contains(Permission.Payments))
                    grants[role] = existing.Append(Permission.EDocuments).Distinct().ToArray();
            }
        }

        return FromGrants(grants);
    }
}

/// <summary>A user's own constraints on one sensitive operation, on top of the
/// matrix: a different mode, a different approval power, or both.</summary>
public sealed record SensitiveOverride(
    SensitiveOperation Operation,
    OperationMode? Mode = null,
    bool? CanApprove = null);

/// <summary>Per-user constraints and their persisted form. Kept apart from
/// <see cref="RolePermissionPolicy"/>, whose serialization has its own JSON shape.</summary>
public static class SensitiveOverrides
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        // Written as words, not numbers, so the stored value stays readable and
        // survives a reordering of the enums, as the matrix's does.
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static IReadOnlyList<SensitiveOverride> Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return Array.Empty<SensitiveOverride>();

        try
        {
            // A JSON null deserializes to null and becomes an empty list rather than a failure.
            return Normalize(JsonSerializer.Deserialize<List<SensitiveOverride>>(json, Options) ?? new List<SensitiveOverride>());
        }
        catch (JsonException)
        {
            // Unreadable overrides are treated as none, so the user falls back to the matrix.
            return Array.Empty<SensitiveOverride>();
        }
    }

    /// <summary>Serializes overrides for storage, or null when there are none.</summary>
    public static string? ToJson(IEnumerable<SensitiveOverride> overrides)
    {
        var normalized = Normalize(overrides);
        // No overrides are stored as null, not as an empty array, so SameAs and storage treat
        // "none" one way.
        return normalized.Count == 0 ? null : JsonSerializer.Serialize(normalized, Options);
    }

    /// <summary>At most one entry per operation, ordered by operation — so equal
    /// constraints always serialize to equal bytes and <see cref="SameAs"/> can
    /// compare storage forms.</summary>
    public static IReadOnlyList<SensitiveOverride> Normalize(IEnumerable<SensitiveOverride> overrides) =>
        overrides
            .OfType<SensitiveOverride>()
            .Where(x => Enum.IsDefined(x.Operation) && (x.Mode is not null || x.CanApprove is not null))
            .DistinctBy(x => x.Operation)
            .OrderBy(x => x.Operation)
            .ToArray();

    /// <summary>
    /// Compared after normalizing both sides, so order, duplicates and empty entries do not count
    /// as differences; record equality compares by value.
    /// </summary>
    public static bool SameAs(IEnumerable<SensitiveOverride> left, IEnumerable<SensitiveOverride> right) =>
        Normalize(left).SequenceEqual(Normalize(right));

    /// <summary>
    /// Linear scan is fine since Normalize keeps at most one entry per operation.
    /// </summary>
    public static SensitiveOverride? For(IReadOnlyList<SensitiveOverride> overrides, SensitiveOperation operation)
    {
        foreach (var item in overrides)
            if (item.Operation == operation)
                return item;

        return null;
    }
}
