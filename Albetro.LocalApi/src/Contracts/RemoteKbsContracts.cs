/*
 * Records for the KBS settings calls: saving credentials and the enabled flag, reading them back
 * with queue counts, retrying, and testing credentials.
 */
using System.ComponentModel.DataAnnotations;

namespace Albetro.LocalApi.Contracts;

public sealed record UpdateKbsSettingsRequest(
    [Required] Guid CommandId,
    [Required, MinLength(1)] string System,
    [Required, MinLength(1)] string FacilityCode,
    [Required, MinLength(1)] string UserName,
    [Required, MinLength(1)] string Password,
    bool Enabled);

/// <summary>
/// The response has no password field, only a PasswordSet flag.
/// </summary>
public sealed record KbsSettingsResponse(
    string System,
    string FacilityCode,
    string UserName,
    bool PasswordSet,
    bool Enabled,
    IReadOnlyList<string> AvailableSystems,
    bool GuestIdentityRequired,
    int PendingCount,
    int FailedCount);

public sealed record KbsRetryRequest([Required] Guid CommandId);

/// <summary>
/// Unlike the update request, a test carries credentials only, with no CommandId and no Enabled
/// flag.
/// </summary>
public sealed record KbsTestRequest(
    [Required, MinLength(1)] string System,
    [Required, MinLength(1)] string FacilityCode,
    [Required, MinLength(1)] string UserName,
    [Required, MinLength(1)] string Password);

public sealed record KbsTestResponse(
    bool Ok,
    string? Message);
