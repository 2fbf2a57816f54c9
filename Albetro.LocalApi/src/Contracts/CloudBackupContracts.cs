/*
 * Immutable records describing one cloud backup transfer, plus optional upload backlog counts.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record CloudBackupTransferResponse(
    Guid BackupId,
    string State,
    string SourceBackupName,
    string EncryptedFileName,
    long SizeBytes,
    string Sha256,
    DateTimeOffset CapturedAt,
    DateTimeOffset? VerifiedAt,
    DateTimeOffset? ExpiresAt,
    string? Error)
{
    /// <summary>
    /// Kept out of the constructor, so it stays null unless set in an object initializer.
    /// </summary>
    public CloudBackupBacklogResponse? Backlog { get; init; }
}

public sealed record CloudBackupBacklogResponse(
    int Uploaded,
    int Remaining,
    int WindowDays,
    DateTimeOffset? OldestRemainingAt);
