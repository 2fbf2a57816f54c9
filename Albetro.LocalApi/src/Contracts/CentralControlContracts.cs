/*
 * Immutable positional records with no logic of their own, carrying log upload, assist case
 * outcome, license lease, backup and web push requests and responses; the Central prefix marks
 * records separate from the phone-facing subscription record at the end.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record CentralTerminalLogUploadResponse(
    int AcceptedCount,
    DateTimeOffset ReceivedAt);

public sealed record CentralAssistCaseOutcomeRequest(
    Guid ProposalId,
    string Outcome);

public sealed record CentralAssistCaseOutcomeResponse(
    bool Updated);

/// <summary>
/// The lease payload and its signature are kept as separate strings, with the algorithm and key
/// identifier named alongside them.
/// </summary>
public sealed record CentralSignedLicenseLeaseResponse(
    string Algorithm,
    string KeyId,
    string Payload,
    string Signature);

public sealed record CentralBackupRegistrationRequest(
    Guid BackupId,
    string OriginalFileName,
    long SizeBytes,
    string Sha256,
    string DatabaseSchemaVersion,
    string EncryptionAlgorithm,
    DateTimeOffset CapturedAt);

/// <summary>
/// Duplicate is reported as a flag rather than an error.
/// </summary>
public sealed record CentralBackupRegistrationResponse(
    Guid BackupId,
    string StorageKey,
    string State,
    DateTimeOffset ExpiresAt,
    bool Duplicate);

public sealed record CentralBackupUploadResponse(
    Guid BackupId,
    string State,
    DateTimeOffset VerifiedAt,
    bool Duplicate);

/// <summary>
/// Carries the same three fields as WebPushSubscriptionRequest below.
/// </summary>
public sealed record CentralWebPushSubscription(string Endpoint, string P256dh, string Auth);

public sealed record CentralWebPushRequest(
    IReadOnlyList<CentralWebPushSubscription> Subscriptions,
    string Title,
    string Body,
    string Target,
    string? Tag,
    bool Critical);

/// <summary>
/// Sent, failed and disabled subscriptions are counted separately.
/// </summary>
public sealed record CentralWebPushResponse(int SentCount, int FailedCount, int DisabledCount);

/// <summary>
/// A browser's PushSubscription as the waiter phone sends it: the push service address and the
/// subscription's P-256 key and auth secret, both Base64Url.
/// </summary>
public sealed record WebPushSubscriptionRequest(string Endpoint, string P256dh, string Auth);
