using System.Security.Cryptography;
using System.Diagnostics.CodeAnalysis;

namespace Albetro.BackupCrypto;
/// <param name="FormatVersion">
/// Schema version of the backup envelope header.
/// </param>
/// <param name="KeyId">
/// Stable key identifier supplied at encryption time.
/// </param>
/// <param name="OriginalSizeBytes">Pre-encryption file length.</param>
/// <param name="OriginalSha256">SHA-256 of the full pre-encryption file.</param>
/// <param name="ChunkSizeBytes">
/// Suggested chunk size for streaming.
/// </param>
public sealed record BackupEnvelopeInfo(
    int    FormatVersion,
    string KeyId,
    long   OriginalSizeBytes,
    string OriginalSha256,
    int    ChunkSizeBytes
    );
