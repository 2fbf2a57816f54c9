/*
 * Positional request and response records exchanged as JSON for cancelling a check, closing a zero
 * check and activating an installation or business.
 */
using System.Text.Json.Serialization;

namespace Albetro.LocalApi.Contracts;

public sealed record CancelCheckResponse(
    Guid CheckId,
    int CheckVersion,
    string Status);

public sealed record CloseZeroCheckRequest(
    Guid CommandId,
    string? Reason = null);

public sealed record CloseZeroCheckResponse(
    Guid CheckId,
    int CheckVersion,
    string Status);

/// <summary>
/// System.Text.Json rejects a payload that lacks LicenseKey, instead of leaving it null.
/// </summary>
public sealed record ActivateInstallationRequest(
    [property: JsonRequired] string LicenseKey);

public sealed record ActivateInstallationResponse(
    BusinessResponse Business,
    string BusinessCode,
    string LicenseStatus,
    DateTimeOffset PaidThrough,
    int MaxTerminals,
    bool LicenseLeaseAcquired,
    string? Message);

/// <summary>
/// Deserialization fails unless ActivationKey, TerminalCode and DisplayName are all present;
/// InstallationId and SupportAdminSecret are not enforced, and an omitted secret stays null.
/// </summary>
public sealed record CentralActivateBusinessRequest(
    [property: JsonRequired] string ActivationKey,
    Guid InstallationId,
    [property: JsonRequired] string TerminalCode,
    [property: JsonRequired] string DisplayName,
    string? SupportAdminSecret = null);
