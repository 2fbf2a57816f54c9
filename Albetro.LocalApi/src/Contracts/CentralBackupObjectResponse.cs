/*
 * Immutable positional record holding one stored backup's identity, source terminal, file name,
 * size, SHA-256 hash, state and timestamps.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record CentralBackupObjectResponse(
    Guid BackupId,
    Guid TerminalId,
    string TerminalCode,
    string OriginalFileName,
    long SizeBytes,
    string Sha256,
    string State,
    DateTimeOffset CapturedAt,
    DateTimeOffset ReceivedAt,
    DateTimeOffset? VerifiedAt,
    DateTimeOffset ExpiresAt);
