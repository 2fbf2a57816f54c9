/*
 * Records for setting whether guest identity is required, tagged with a command id; the response
 * also returns a retention period in days.
 */
using System.ComponentModel.DataAnnotations;

namespace Albetro.LocalApi.Contracts;

public sealed record GuestIdentitySettingsRequest(
    [Required] Guid CommandId,
    bool Required);

public sealed record GuestIdentitySettingsResponse(
    bool Required,
    int RetentionDays);
