using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Contracts;

/// <summary>
/// SensitiveOverrides is optional and defaults to null, so callers can create a user without
/// sending any per-user overrides.
/// </summary>
public sealed record CreateUserRequest(string DisplayName, UserRole Role, string Pin, IReadOnlyList<SensitiveOverride>? SensitiveOverrides = null);

public sealed record UpdateUserRequest(string DisplayName, UserRole Role, bool IsActive, string? NewPin, IReadOnlyList<SensitiveOverride>? SensitiveOverrides = null);

public sealed record UserResponse(Guid Id, string DisplayName, UserRole Role, bool IsBusinessOwner, bool IsActive, int FailedPinAttempts, DateTimeOffset? LockedUntil, DateTimeOffset CreatedAt, IReadOnlyList<SensitiveOverride>? SensitiveOverrides = null);

public sealed record BackupFileResponse(string Name, long SizeBytes, string Sha256, DateTimeOffset CreatedAt);

/// <summary>
/// Confirmation travels separately from BackupName, so a restore cannot be requested by naming a
/// backup alone.
/// </summary>
public sealed record RestoreBackupRequest(string BackupName, string Confirmation);

/// <summary>
/// The error body of a refused request: a Turkish message for the user, an optional machine code,
/// and optionally the current state of the record when a conflict returns it.
/// </summary>
public sealed record ErrorResponse(string Error, string? Code = null, object? Current = null);

/// <summary>Builds the field-error dictionary that validation problems carry.</summary>
public static class Errors
{
    public static Dictionary<string, string[]> Of(string field, string message) =>
        new() { [field] = [message] };
}
