/*
 * Defines the records for central platform calls: terminal registration, event sync batches,
 * backup registration, upload and listing, and signed license leases. It also covers local pairing
 * codes, log and owner summary uploads, menu snapshots and changes, and channel bookings and
 * availability. They are plain positional records, and only RedeemLocalPairingRequest carries
 * validation attributes.
 */
using System.ComponentModel.DataAnnotations;

namespace Albetro.LocalApi.Contracts;

public sealed record CentralRegisterTerminalRequest(
    string TerminalName,
    string? BuildVersion,
    string? MacAddressHash,
    DateTime SentAt);

/// <summary>
/// CentralSyncBatchResponse pairs this BatchId with accepted and duplicate counts and the EventIds
/// reported as synced.
/// </summary>
public sealed record CentralSyncBatchRequest(Guid BatchId, DateTime SentAt, IReadOnlyList<CentralSyncEvent> Events);

/// <summary>
/// Kind and PayloadJson are plain strings, so these records do not check event types or bodies.
/// </summary>
public sealed record CentralSyncEvent(
    Guid EventId,
    string Kind,
    string PayloadJson,
    DateTime OccurredAt,
    string? ManifestHash);

public sealed record CentralSyncBatchResponse(
    Guid BatchId,
    int AcceptedCount,
    int DuplicateCount,
    IReadOnlyList<Guid> SyncedEventIds);

/// <summary>
/// The encrypted hash is not sent at registration; it first appears as EncryptedSha256 in the
/// upload and object responses.
/// </summary>
public sealed record CentralBackupRegistrationRequest(
    string FileName,
    long OriginalSizeBytes,
    long EncryptedSizeBytes,
    string OriginalSha256,
    string? ManifestHash);

public sealed record CentralBackupRegistrationResponse(
    Guid BackupId,
    string Credential,
    DateTime AcceptedAt);

public sealed record CentralBackupUploadResponse(Guid StorageId, DateTime StoredAt, string EncryptedSha256);

public sealed record CentralBackupObjectResponse(
    Guid BackupId,
    Guid StorageId,
    string Status,
    string FileName,
    long OriginalSizeBytes,
    long EncryptedSizeBytes,
    string OriginalSha256,
    string EncryptedSha256,
    string? ManifestHash,
    DateTime CreatedAt,
    DateTime UploadedAt,
    DateTime VerifiedAt);

/// <summary>
/// PayloadJson arrives as a JSON string beside SignatureBase64, so the text must be kept exactly as
/// received if the signature is checked over it.
/// </summary>
public sealed record CentralSignedLicenseLeaseResponse(
    string Status,
    DateTime? LicenseExpiresAt,
    string LicensePolicyVersion,
    DateTime LeaseExpiresAt,
    string Nonce,
    string PayloadJson,
    string SignatureBase64);

/// <summary>
/// Under ASP.NET Core model validation, Code must be present and 6 to 64 characters long, so a
/// 5-character code is rejected.
/// </summary>
public sealed record RedeemLocalPairingRequest([property: Required, MinLength(6), MaxLength(64)] string Code);

public sealed record CentralTerminalLogUploadResponse(int AcceptedCount);

public sealed record CentralOwnerSummaryResponse(DateTime StoredAt, bool Updated);

public sealed record CentralMenuSnapshotResponse(
    DateTime StoredAt,
    bool Updated,
    int MissingImageCount,
    IReadOnlyList<string> MissingImageHashes);

public sealed record CentralMenuChangesResponse(IReadOnlyList<CentralMenuChange> Changes);

public sealed record CentralMenuChange(
    Guid ChangeId,
    string ChangeType,
    DateTime CreatedAt,
    string? RequestedByHint,
    string PayloadJson);

public sealed record CentralChannelBookingsResponse(IReadOnlyList<CentralChannelBooking> Bookings);

public sealed record CentralChannelBooking(
    Guid BookingId,
    string Channel,
    DateTime PickupAt,
    int PartySize,
    DateTime BookingDate,
    string BookingTime,
    string? CustomerPhone,
    string? CustomerName,
    string? TableNumber,
    string Status,
    DateTime ReceivedAt,
    DateTime? PaidAt);

public sealed record CentralChannelAvailabilityRequest(
    string ConnectDeepLink,
    IReadOnlyList<CentralChannelAvailabilityEntry> Availability);

public sealed record CentralChannelAvailabilityEntry(
    DateTime AvailableFrom,
    DateTime AvailableUntil,
    IReadOnlyList<CentralChannelAvailabilityLine> OpenCategories);

public sealed record CentralChannelAvailabilityLine(string CategoryId, string CategoryName);
