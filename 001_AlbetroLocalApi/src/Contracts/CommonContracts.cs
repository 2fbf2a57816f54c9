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
