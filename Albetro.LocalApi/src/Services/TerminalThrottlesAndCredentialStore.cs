/*
 * Keeps per-process state for terminal login and validation, and stores terminal secrets encrypted
 * on disk. TerminalPinThrottle counts failed PIN attempts per business in a time window, and
 * TerminalValidationThrottle spaces out central re-checks per terminal. Both keep their state in
 * memory behind a lock, so it is lost on restart. WindowsDpapiTerminalCredentialStore writes each
 * secret kind to its own file, named by kind and ids, in one directory. Every write encrypts the
 * value, writes it to a temporary file and moves that file over the target. Reads decrypt the file
 * again, and both paths zero their byte buffers.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;

namespace Albetro.LocalApi.Services;

/// <summary>Temel UI PIN denemelerini işletme başına sınırlar; deneme penceresi geçince sayaç tembel olarak sıfırlanır.</summary>
public sealed class TerminalPinThrottle
{
    /// <summary>
    /// An attempt is refused once this many are already counted within Window.
    /// </summary>
    public const int MaximumFailures = 4;
    public static readonly TimeSpan Window = Albetro.LocalApi.Security.SessionAuthService.FailedAttemptWindow;

    /// <summary>
    /// Maps each business id to its attempt count and the time of its latest counted attempt.
    /// </summary>
    private readonly Dictionary<Guid, (int Count, DateTimeOffset WindowStart)> _failures = [];
    private readonly object _gate = new();

    /// <summary>
    /// Counts the attempt before its outcome is known, so the caller calls Reset to clear the
    /// count. With a limit of 4, calls one to four pass with 3, 2, 1 and 0 attempts left. A fifth
    /// call within Window returns false. Each passing call moves WindowStart to now, so the window
    /// runs from the latest attempt.
    /// </summary>
    public bool TryReserve(Guid businessId, DateTimeOffset now, out int attemptsLeft, out TimeSpan retryAfter)
    {
        lock (_gate)
        {
            // An entry older than Window counts as 0, so a stale entry is replaced on the next
            // call rather than removed. When there is no entry, count is 0 and the refusal branch
            // cannot use the default value.
            var count = _failures.TryGetValue(businessId, out var value) && now - value.WindowStart <= Window ? value.Count : 0;
            // retryAfter is the time left until the last counted attempt leaves the window. For
            // example, a 60-second window with the last attempt 45 seconds ago gives 15 seconds.
            if (count >= MaximumFailures) { attemptsLeft = 0; retryAfter = value.WindowStart + Window - now; return false; }
            _failures[businessId] = (count + 1, now); attemptsLeft = MaximumFailures - count - 1; retryAfter = TimeSpan.Zero; return true;
        }
    }
    /// <summary>
    /// Removes the whole entry, so the next attempt starts from a count of zero.
    /// </summary>
    public void Reset(Guid businessId) { lock (_gate) _failures.Remove(businessId); }
}

/// <summary>
/// Spaces out the central re-checks of each terminal: one attempt per terminal per interval,
/// whatever its outcome, so a failing check does not call the central service on every request.
/// </summary>
public sealed class TerminalValidationThrottle
{
    /// <summary>
    /// Holds the time of each terminal's last permitted attempt, whether that attempt later
    /// succeeded or failed.
    /// </summary>
    private readonly Dictionary<Guid, DateTimeOffset> _lastAttempts = [];
    private readonly object _gate = new();

    /// <summary>True, and the attempt recorded, when the terminal's last attempt is at least interval old.</summary>
    public bool ShouldAttempt(Guid terminalId, DateTimeOffset now, TimeSpan interval)
    {
        lock (_gate)
        {
            // An attempt exactly interval after the last one is allowed, because the test is
            // strictly less than.
            if (_lastAttempts.TryGetValue(terminalId, out var last) && now - last < interval) return false;
            // The time is recorded before the caller makes the check, so concurrent callers in the
            // same interval get false.
            _lastAttempts[terminalId] = now;
            return true;
        }
    }
}

/// <summary>Renderer'a sızdırmadan terminal işlemlerinin sınıflandırılmış hataları.</summary>
public sealed class TerminalActivationException(string message, int statusCode, string? errorCode = null, TerminalConflictInfo? conflict = null, CentralTerminalLimit? limit = null) : Exception(message)
{
    /// <summary>
    /// These hold the values given at construction. Conflict and Limit stay null unless a caller
    /// supplies them.
    /// </summary>
    public int StatusCode { get; } = statusCode;
    public string? ErrorCode { get; } = errorCode;
    public TerminalConflictInfo? Conflict { get; } = conflict;
    public CentralTerminalLimit? Limit { get; } = limit;
}

/// <summary>
/// Every field is nullable, so any detail of the other terminal may be absent.
/// </summary>
public sealed record TerminalConflictInfo(string? TerminalName, string? TerminalCode, DateTimeOffset? LastSeenAt);

public interface ITerminalCredentialStore
{
    Task SaveAsync(Guid businessId, string credential, CancellationToken cancellationToken);
    Task<string?> ReadAsync(Guid businessId, CancellationToken cancellationToken);
    Task DeleteAsync(Guid businessId, CancellationToken cancellationToken);
    Task SaveRemoteAsync(Guid businessId, Guid terminalId, string credential, CancellationToken cancellationToken);
    Task<string?> ReadRemoteAsync(Guid businessId, Guid terminalId, CancellationToken cancellationToken);
    Task DeleteRemoteAsync(Guid businessId, Guid terminalId, CancellationToken cancellationToken);
    Task SaveLicenseKeyAsync(Guid businessId, string licenseKey, CancellationToken cancellationToken);
    Task<string?> ReadLicenseKeyAsync(Guid businessId, CancellationToken cancellationToken);
    Task<string?> ReadAnyPreservedLicenseKeyAsync(CancellationToken cancellationToken);
    Task SaveRecoveryCodeAsync(Guid businessId, string recoveryCode, CancellationToken cancellationToken);
    Task<string?> ReadRecoveryCodeAsync(Guid businessId, CancellationToken cancellationToken);
    /// <summary>
    /// A default member, so stores that do not override it report false.
    /// </summary>
    bool IsFallbackSnapshot => false;
}

/// <summary>
/// Also implements IKbsPasswordStore explicitly, keeping those passwords in their own kbs- files in
/// the same directory.
/// </summary>
public sealed class WindowsDpapiTerminalCredentialStore(IConfiguration configuration) : ITerminalCredentialStore, IKbsPasswordStore
{
    /// <summary>
    /// Protect and Unprotect both pass this fixed value, so files must be read with the same label
    /// they were written with.
    /// </summary>
    private static readonly byte[] OptionalEntropy = SHA256.HashData(Encoding.UTF8.GetBytes("Albetro.TerminalCredential.v1"));

    /// <summary>
    /// Uses the configured directory, or else the Albetro\Secrets folder under the common
    /// application data folder.
    /// </summary>
    private readonly string _directory = configuration["Cloud:CredentialDirectory"]
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Albetro", "Secrets");
    /// <summary>
    /// Lets EnsureWindows allow use on other platforms when a directory was configured.
    /// </summary>
    private readonly bool _directoryConfigured = !string.IsNullOrWhiteSpace(configuration["Cloud:CredentialDirectory"]);
    /// <summary>Bu depo, açık çevrimdışı fallback sunucusu tarafından da kullanılır ve yalnız o yolla etiketlenir.</summary>
    public bool IsFallbackSnapshot { get; } = configuration.GetValue("Server:FallbackMode", false);

    public async Task SaveAsync(Guid businessId, string credential, CancellationToken cancellationToken)
        => await SaveProtectedAsync(CredentialPath(businessId), credential, cancellationToken);

    public async Task SaveRemoteAsync(Guid businessId, Guid terminalId, string credential, CancellationToken cancellationToken)
        => await SaveProtectedAsync(RemoteCredentialPath(businessId, terminalId), credential, cancellationToken);

    private async Task SaveProtectedAsync(string path, string credential, CancellationToken cancellationToken)
    {
        // The platform check runs before the directory is created, so an unsupported platform
        // leaves no trace on disk.
        EnsureWindows();
        Directory.CreateDirectory(_directory);
        var plain = Encoding.UTF8.GetBytes(credential);
        byte[] protectedBytes;
        // The plaintext bytes are cleared even if encryption throws.
        try { protectedBytes = Protect(plain); }
        finally { CryptographicOperations.ZeroMemory(plain); }

        // Önce geçici dosyaya yazılır, sonra hedefin yerine taşınır; geçici dosya hiçbir durumda diskte kalmaz.
        var temporaryPath = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            await File.WriteAllBytesAsync(temporaryPath, protectedBytes, cancellationToken);
            // The move overwrites the old file in one step, so if it fails the old file stays at
            // the path.
            if (File.Exists(path))
            {
                // Salt okunur eski dosyalar da silinebilsin diye öznitelikler sıfırlanır.
                try { File.SetAttributes(path, FileAttributes.Normal); } catch (Exception) { }
            }
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            // The encrypted bytes are also cleared after they are written, whether or not the
            // write succeeded.
            CryptographicOperations.ZeroMemory(protectedBytes);
            // This removes the temporary file when the write or move failed. After a
            // successful move the temporary path no longer exists.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    public async Task<string?> ReadAsync(Guid businessId, CancellationToken cancellationToken)
        => await ReadProtectedAsync(CredentialPath(businessId), cancellationToken);

    public async Task<string?> ReadRemoteAsync(Guid businessId, Guid terminalId, CancellationToken cancellationToken)
        => await ReadProtectedAsync(RemoteCredentialPath(businessId, terminalId), cancellationToken);

    /// <summary>
    /// Returns null only when the file is missing. A decryption or I/O failure propagates to the
    /// caller.
    /// </summary>
    private async Task<string?> ReadProtectedAsync(string path, CancellationToken cancellationToken)
    {
        EnsureWindows();
        if (!File.Exists(path)) return null;
        var protectedBytes = await File.ReadAllBytesAsync(path, cancellationToken);
        byte[] plain;
        try { plain = Unprotect(protectedBytes); }
        finally { CryptographicOperations.ZeroMemory(protectedBytes); }
        // Only the byte buffer is cleared. The returned string keeps the secret.
        try { return Encoding.UTF8.GetString(plain); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    public async Task SaveLicenseKeyAsync(Guid businessId, string licenseKey, CancellationToken cancellationToken)
        => await SaveProtectedAsync(LicenseKeyPath(businessId), licenseKey, cancellationToken);

    public async Task SaveRecoveryCodeAsync(Guid businessId, string recoveryCode, CancellationToken cancellationToken)
        => await SaveProtectedAsync(RecoveryCodePath(businessId), recoveryCode, cancellationToken);

    public async Task<string?> ReadRecoveryCodeAsync(Guid businessId, CancellationToken cancellationToken)
        => await ReadProtectedAsync(RecoveryCodePath(businessId), cancellationToken);

    public async Task<string?> ReadLicenseKeyAsync(Guid businessId, CancellationToken cancellationToken)
        => await ReadProtectedAsync(LicenseKeyPath(businessId), cancellationToken);

    /// <summary>
    /// Returns the first readable, non-blank license key, searching across all businesses. For
    /// example, with three license files, a newest file that fails to decrypt is skipped and the
    /// next newest is tried.
    /// </summary>
    public async Task<string?> ReadAnyPreservedLicenseKeyAsync(CancellationToken cancellationToken)
    {
        EnsureWindows();
        if (!Directory.Exists(_directory)) return null;
        var files = Directory.EnumerateFiles(_directory, "license-*.bin")
            .Select(path => new FileInfo(path))
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .ToList();
        // En yeni anahtar okunamazsa sıradaki adaylar denenir; tek bozuk dosya yüzünden korunmuş anahtar kaybedilmemeli.
        foreach (var file in files)
        {
            // Cancellation raises OperationCanceledException. The exception filter does not catch
            // it, so it ends the search.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var preserved = await ReadProtectedAsync(file.FullName, cancellationToken);
                if (!string.IsNullOrWhiteSpace(preserved))
                    return preserved;
            }
            catch (Exception exception) when (exception is CryptographicException or System.ComponentModel.Win32Exception or IOException) { }
        }
        return null;
    }

    public Task DeleteAsync(Guid businessId, CancellationToken cancellationToken) => DeleteProtectedAsync(CredentialPath(businessId), cancellationToken);
    public Task DeleteRemoteAsync(Guid businessId, Guid terminalId, CancellationToken cancellationToken) => DeleteProtectedAsync(RemoteCredentialPath(businessId, terminalId), cancellationToken);
    /// <summary>
    /// Unlike reads and writes, deletion skips the platform check. A missing file is not an error.
    /// </summary>
    private static Task DeleteProtectedAsync(string path, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (File.Exists(path)) File.Delete(path);
        return Task.CompletedTask;
    }
    /// <summary>
    /// Reachable only through an IKbsPasswordStore reference, because the public SaveAsync and
    /// ReadAsync serve terminal credentials.
    /// </summary>
    Task IKbsPasswordStore.SaveAsync(Guid businessId, string password, CancellationToken cancellationToken)
        => SaveProtectedAsync(KbsPasswordPath(businessId), password, cancellationToken);
    Task<string?> IKbsPasswordStore.ReadAsync(Guid businessId, CancellationToken cancellationToken)
        => ReadProtectedAsync(KbsPasswordPath(businessId), cancellationToken);
    /// <summary>
    /// The N format writes the GUID as 32 hex digits with no hyphens, so each kind prefix plus id
    /// gives a distinct file name.
    /// </summary>
    private string CredentialPath(Guid businessId) => Path.Combine(_directory, $"terminal-{businessId:N}.bin");
    private string KbsPasswordPath(Guid businessId) => Path.Combine(_directory, $"kbs-{businessId:N}.bin");
    /// <summary>
    /// The license- prefix is what ReadAnyPreservedLicenseKeyAsync searches for with license-*.bin.
    /// </summary>
    private string LicenseKeyPath(Guid businessId) => Path.Combine(_directory, $"license-{businessId:N}.bin");
    private string RecoveryCodePath(Guid businessId) => Path.Combine(_directory, $"recovery-{businessId:N}.bin");
    private string RemoteCredentialPath(Guid businessId, Guid terminalId) => Path.Combine(_directory, $"remote-terminal-{businessId:N}-{terminalId:N}.bin");
    private void EnsureWindows()
    {
        // This check runs before any file access, so on other platforms nothing is read or
        // written unless a credential directory is configured for a DPAPI provider there.
        if (!OperatingSystem.IsWindows() && !_directoryConfigured) throw new PlatformNotSupportedException("Terminal anahtarı yalnızca Windows DPAPI ile saklanabilir.");
    }
    /// <summary>
    /// Every save and read passes through these two methods with the same entropy.
    /// </summary>
    private static byte[] Protect(byte[] plain) => MachineDpapi.Protect(plain, OptionalEntropy);
    private static byte[] Unprotect(byte[] protectedBytes) => MachineDpapi.Unprotect(protectedBytes, OptionalEntropy);
}
