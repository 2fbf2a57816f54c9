using System;

namespace Albetro.LocalApi.Contracts;

/// <summary>
/// Reply from the cloud backup download endpoint. Includes the size plus the
/// integrity SHA256 so the caller can sanity-check the transfer.
///
/// <para><see cref="FilePath"/> exposes the path of the downloaded file on
/// the local disk.
/// </para>
/// </summary>
public sealed record CloudBackupDownloadResponse(
    Guid BackupId,
    string EncryptedFileName,
    long SizeBytes,
    string Sha256,
    DateTimeOffset DownloadedAt,
    string RestoreInstruction,
    string? FilePath = null,
    string? OriginalFileName = null);
