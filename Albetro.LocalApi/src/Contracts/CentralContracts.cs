/*
 * Defines the request and response records exchanged with the central service when a business is
 * activated, a terminal is paired, or a known terminal's credential is rotated. The activation and
 * pairing responses follow one pattern. Each has a success flag, nullable business, branch and
 * terminal ids, a nullable revocation credential, and a nullable error code and message, so one
 * record shape can carry either outcome.
 */
using System.ComponentModel.DataAnnotations;

namespace Albetro.LocalApi.Contracts;

public sealed record CentralPairTerminalRequest(
    Guid BusinessId,
    Guid BranchId,
    string TerminalName,
    string ActivationCode);

/// <summary>
/// Identifies an existing terminal by its TerminalId and RevocationCredential. These are the same
/// kinds of values that CentralPairTerminalResponse and CentralActivateBusinessResponse return.
/// </summary>
public sealed record CentralRotateTerminalRequest(
    Guid BusinessId,
    Guid BranchId,
    Guid TerminalId,
    string RevocationCredential);

public sealed record CentralPairTerminalResponse(
    bool Paired,
    Guid? BusinessId,
    Guid? BranchId,
    Guid? TerminalId,
    string? RevocationCredential,
    string? ErrorCode,
    string? ErrorMessage);

public sealed record CentralTerminalHeartbeatResponse(
    DateTime AcceptedAt,
    string LicenseStatus,
    DateTime? LicenseExpiresAt,
    string PolicyVersion,
    string? MinimumSupportedAgentVersion,
    string? LatestAgentVersion);

public sealed record CentralActivateBusinessRequest(
    string BusinessName,
    string? BusinessRegistrationNumber,
    string? Country,
    string? TimeZone,
    string? TaxpayerId,
    string SelectedPlan,
    IReadOnlyList<string>? SelectedFeatures,
    string FirstBranchName,
    string FirstBranchCode,
    string TerminalName,
    string AuthorizedContactName,
    string AuthorizedContactEmail,
    string? AuthorizedContactPhone,
    string PreferredLanguage,
    string ActivationCode);

public sealed record CentralActivateBusinessResponse(
    bool Activated,
    bool OfflineActivationFilePromised,
    DateTime? LicenseExpiresAt,
    Guid? BusinessId,
    Guid? BranchId,
    Guid? TerminalId,
    string? RevocationCredential,
    string? ErrorCode,
    string? ErrorMessage);
