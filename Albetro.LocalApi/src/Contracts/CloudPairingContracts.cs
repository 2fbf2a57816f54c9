/*
 * Declares immutable positional records that carry data for activating a business, pairing or
 * rotating a cloud terminal, and reporting cloud connection and sync status.
 */
namespace Albetro.LocalApi.Contracts;

/// <summary>
/// The last two parameters default to null, so any caller that constructs this record can leave out
/// the backup recovery code and local business id.
/// </summary>
public sealed record CentralActivateBusinessResponse(Guid BusinessId, string BusinessCode,
    string DisplayName, string BusinessProfile, string TimeZone, Guid TerminalId,
    string TerminalCode, string Credential, string LicenseStatus, DateTimeOffset PaidThrough,
    int MaxTerminals, DateTimeOffset ActivatedAt, string? BackupRecoveryCode = null,
    Guid? LocalBusinessId = null);

public sealed record PairCloudTerminalRequest(string BusinessCode, string PairingCode, string TerminalCode, string DisplayName);

public sealed record RotateCloudTerminalRequest(string PairingCode);

public sealed record CloudConnectionResponse(bool IsConfigured, bool IsReachable, string State, string? BusinessCode, string? TerminalCode, string? DisplayName,
    long PendingEventCount, long LastAssignedSequence, DateTimeOffset? PairedAt, DateTimeOffset? LastSyncAttemptAt, DateTimeOffset? LastSyncSucceededAt, string? LastSyncError);
