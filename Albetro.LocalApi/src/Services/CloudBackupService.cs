/*
 * Encrypts local PostgreSQL backups with the business's licence key, registers and uploads them to
 * the central, and brings them back for a restore. Every public operation first resolves the
 * terminal credential and, where encryption is involved, the licence key; either one missing
 * throws before any file work starts. Uploads work on a temporary encrypted copy that is always
 * deleted afterwards, and downloads land in the backup service's folder. The background worker
 * periodically calls the backlog upload for each enabled cloud connection, but only while holding
 * a maintenance operation and only on the box the cloud job gate picks.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Albetro.BackupCrypto;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Cloud copies of the local backups: the backup is sealed in the backup envelope with the
/// business's licence key (a .vrybak file), registered at the central and uploaded; listed,
/// downloaded and, during onboarding, decrypted back into the local backup folder for a restore.
/// </summary>
public sealed class CloudBackupService(
    ICentralApiClient central,
    ITerminalCredentialStore credentials,
    PostgresBackupService backups,
    IConfiguration configuration)
{
    public const string EncryptedExtension = ".vrybak";

    /// <summary>
    /// Reads the configured backlog window and clamps it to 1–90 days, defaulting to 7; for
    /// example, 0 becomes 1 and 365 becomes 90.
    /// </summary>
    private int WindowDays => Math.Clamp(configuration.GetValue("CloudBackup:BacklogWindowDays", 7), 1, 90);

    public async Task<IReadOnlyList<CentralBackupObjectResponse>> ListAsync(Guid businessId, CancellationToken cancellationToken) =>
        await central.ListBackupsAsync(await CredentialAsync(businessId, cancellationToken), cancellationToken);

    /// <summary>Uploads the newest local backup; with <paramref name="createNew"/> a fresh one is made first.</summary>
    public async Task<CloudBackupTransferResponse> UploadLatestAsync(Guid businessId, CancellationToken cancellationToken, bool createNew = false)
    {
        // The credential and licence key are resolved before any backup is created, so a missing
        // key fails without leaving a fresh local backup behind.
        var credential = await CredentialAsync(businessId, cancellationToken);
        var licenseKey = await LicenseKeyAsync(businessId, cancellationToken);
        // The ?? binds only to the listing branch: with createNew the created backup is used
        // directly, and without it the first listed backup is taken, with an empty list throwing.
        var latest = createNew
            ? await backups.CreateAsync(cancellationToken)
            : (await backups.ListAsync(cancellationToken)).FirstOrDefault()
              ?? throw new InvalidOperationException("Gönderilecek yerel yedek yok; önce bir yedek alın.");
        return await UploadAsync(credential, licenseKey, latest, cancellationToken);
    }

    /// <summary>
    /// Uploads the local backups of the last days that the central does not hold yet (matched by
    /// their original file name), oldest first.
    /// </summary>
    public async Task<CloudBackupBacklogResponse> UploadBacklogAsync(Guid businessId, CancellationToken cancellationToken)
    {
        var credential = await CredentialAsync(businessId, cancellationToken);
        var licenseKey = await LicenseKeyAsync(businessId, cancellationToken);
        // Central copies are matched by their original file name, compared ordinally, against the
        // local backup name.
        var held = (await central.ListBackupsAsync(credential, cancellationToken))
            .Select(backup => backup.OriginalFileName)
            .ToHashSet(StringComparer.Ordinal);
        var since = DateTimeOffset.UtcNow.AddDays(-WindowDays);
        var missing = (await backups.ListAsync(cancellationToken))
            .Where(backup => backup.CreatedAt >= since && !held.Contains(backup.Name))
            .OrderBy(backup => backup.CreatedAt)
            .ToList();
        // Uploads stop at the first transfer that reports an error. If five backups are missing
        // and the third fails, the result is 2 uploaded and 3 remaining, plus the creation time of
        // the oldest backup still unsent.
        var uploaded = 0;
        foreach (var backup in missing)
        {
            var transfer = await UploadAsync(credential, licenseKey, backup, cancellationToken);
            if (transfer.Error is not null)
                break;
            uploaded++;
        }
        var remaining = missing.Skip(uploaded).ToList();
        return new CloudBackupBacklogResponse(uploaded, remaining.Count, WindowDays, remaining.FirstOrDefault()?.CreatedAt);
    }

    public async Task<CloudBackupDownloadResponse> DownloadAsync(Guid businessId, Guid backupId, CancellationToken cancellationToken)
    {
        var credential = await CredentialAsync(businessId, cancellationToken);
        var backup = await FindAsync(credential, backupId, cancellationToken);
        Directory.CreateDirectory(backups.BackupDirectory);
        // The downloaded file keeps the original base name with the encrypted extension and stays
        // encrypted; only its size and lower-case SHA-256 are reported back.
        var fileName = Path.GetFileNameWithoutExtension(backup.OriginalFileName) + EncryptedExtension;
        var path = Path.Combine(backups.BackupDirectory, fileName);
        await central.DownloadBackupAsync(credential, backupId, path, cancellationToken);
        var file = new FileInfo(path);
        return new CloudBackupDownloadResponse(
            backupId,
            fileName,
            file.Length,
            await HashAsync(path, cancellationToken),
            DateTimeOffset.UtcNow,
            "Şifreli yedek indirildi. Geri yüklemek için kurulum sihirbazında yerel yedekten geri yüklemeyi seçin.",
            path,
            backup.OriginalFileName);
    }

    /// <summary>
    /// Downloads a verified cloud backup and decrypts it into the backup folder; returns the staged
    /// name for <see cref="PostgresBackupService.RestoreAsync"/>.
    /// </summary>
    public async Task<string> PrepareCloudRestoreAsync(Guid businessId, Guid backupId, CancellationToken cancellationToken)
    {
        var credential = await CredentialAsync(businessId, cancellationToken);
        var licenseKey = await LicenseKeyAsync(businessId, cancellationToken);
        var backup = await FindAsync(credential, backupId, cancellationToken);
        // Only a backup whose central state is "verified" (any casing) may be restored; others
        // throw before anything is downloaded.
        if (!string.Equals(backup.State, "verified", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Bu bulut yedeği henüz doğrulanmadı.");
        Directory.CreateDirectory(backups.BackupDirectory);
        // The encrypted download is named after the backup id, and the decrypted output gets a new
        // timestamped name, which is returned for the restore.
        var encrypted = Path.Combine(backups.BackupDirectory, backupId + EncryptedExtension);
        var stagedName = PostgresBackupService.BackupFileName("Albetro_CloudRestore", TimeProvider.System);
        try
        {
            await central.DownloadBackupAsync(credential, backupId, encrypted, cancellationToken);
            await BackupEnvelope.DecryptWithLicenseAsync(encrypted, Path.Combine(backups.BackupDirectory, stagedName), licenseKey, cancellationToken);
        }
        finally
        {
            // Deleting in finally removes the encrypted download whether the download or the
            // decryption failed; File.Delete does not throw when the file was never created.
            File.Delete(encrypted);
        }
        return stagedName;
    }

    private async Task<CloudBackupTransferResponse> UploadAsync(
        string credential, string licenseKey, BackupFileResponse backup, CancellationToken cancellationToken)
    {
        var source = Path.Combine(backups.BackupDirectory, backup.Name);
        // The encrypted copy goes to the temp folder with a random suffix, so two uploads of the
        // same backup never write to the same path.
        var encrypted = Path.Combine(Path.GetTempPath(), $"{Path.GetFileNameWithoutExtension(backup.Name)}-{Guid.NewGuid():N}{EncryptedExtension}");
        try
        {
            await BackupEnvelope.EncryptWithLicenseAsync(source, encrypted, licenseKey, cancellationToken);
            // The hash and size sent to the central describe the encrypted file, not the plain
            // backup.
            var sha256 = await HashAsync(encrypted, cancellationToken);
            var size = new FileInfo(encrypted).Length;
            // The id follows the backup's own digest, so the same backup is never stored twice.
            var backupId = new Guid(SHA256.HashData(Convert.FromHexString(backup.Sha256)).AsSpan(0, 16));
            // The id is derived from the stored hex digest: it is decoded to bytes, hashed again,
            // and the first 16 bytes form the Guid.
            var registration = await central.RegisterBackupAsync(
                credential,
                new CentralBackupRegistrationRequest(
                    backupId,
                    backup.Name,
                    size,
                    sha256,
                    typeof(CloudBackupService).Assembly.GetName().Version?.ToString() ?? "0",
                    BackupEnvelope.EncryptionAlgorithm,
                    backup.CreatedAt),
                cancellationToken);
            DateTimeOffset? verifiedAt = null;
            var state = registration.State;
            // For a backup the central reports as a duplicate, nothing is uploaded; the
            // registration's state is returned and the verification time stays null.
            if (!registration.Duplicate)
            {
                var upload = await central.UploadBackupAsync(credential, registration.BackupId, encrypted, cancellationToken);
                state = upload.State;
                verifiedAt = upload.VerifiedAt;
            }
            return new CloudBackupTransferResponse(
                registration.BackupId,
                state,
                backup.Name,
                Path.GetFileNameWithoutExtension(backup.Name) + EncryptedExtension,
                size,
                sha256,
                backup.CreatedAt,
                verifiedAt,
                registration.ExpiresAt,
                null);
        }
        finally
        {
            File.Delete(encrypted);
        }
    }

    /// <summary>
    /// Fetches the whole central list and picks the matching id; an unknown id throws
    /// FileNotFoundException.
    /// </summary>
    private async Task<CentralBackupObjectResponse> FindAsync(string credential, Guid backupId, CancellationToken cancellationToken) =>
        (await central.ListBackupsAsync(credential, cancellationToken)).FirstOrDefault(backup => backup.BackupId == backupId)
        ?? throw new FileNotFoundException("Merkezi yedek bulunamadı.", backupId.ToString());

    private async Task<string> CredentialAsync(Guid businessId, CancellationToken cancellationToken) =>
        await credentials.ReadAsync(businessId, cancellationToken)
        ?? throw new InvalidOperationException("Bu işletme Albetro buluta bağlı değil.");

    private async Task<string> LicenseKeyAsync(Guid businessId, CancellationToken cancellationToken) =>
        await credentials.ReadLicenseKeyAsync(businessId, cancellationToken)
        ?? throw new InvalidOperationException("Yedek şifresi için lisans anahtarı bulunamadı.");

    /// <summary>
    /// Streams the file through SHA-256 instead of loading it whole, and returns the digest as
    /// lower-case hex.
    /// </summary>
    private static async Task<string> HashAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken));
    }
}

/// <summary>
/// Sends the local backups to the cloud on a schedule (CloudBackup:IntervalHours, 24 by default),
/// for each business with a cloud link, on the box that holds the cloud jobs.
/// </summary>
public sealed class AutomaticCloudBackupWorker(
    IServiceScopeFactory scopeFactory,
    MaintenanceModeCoordinator maintenance,
    CloudJobGate gate,
    IConfiguration configuration,
    ILogger<AutomaticCloudBackupWorker> logger) : BackgroundService
{
    /// <summary>
    /// Each pass holds a maintenance operation and a token that is cancelled by either shutdown or
    /// maintenance, then uploads the backlog of every enabled connection if the gate places cloud
    /// jobs on this box.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The interval is at least one hour, and the initial delay is at least one second (600
        // seconds by default), even if the configuration asks for less.
        var interval = TimeSpan.FromHours(Math.Max(1, configuration.GetValue("CloudBackup:IntervalHours", 24)));
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, configuration.GetValue("CloudBackup:InitialDelaySeconds", 600))), stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await using var operation = await maintenance.EnterOperationAsync(stoppingToken);
                    using var linked = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, maintenance.WorkerCancellationToken);
                    await using var scope = scopeFactory.CreateAsyncScope();
                    var db = scope.ServiceProvider.GetRequiredService<AlbetroDbContext>();
                    if (await gate.RunsHereAsync(db, linked.Token))
                    {
                        var service = scope.ServiceProvider.GetRequiredService<CloudBackupService>();
                        var businessIds = await db.CloudConnections
                            .Where(connection => connection.IsEnabled)
                            .Select(connection => connection.BusinessId)
                            .ToListAsync(linked.Token);
                        // An exception for one business leaves the loop, so the businesses after
                        // it wait for the next pass.
                        foreach (var businessId in businessIds)
                        {
                            var backlog = await service.UploadBacklogAsync(businessId, linked.Token);
                            if (backlog.Uploaded > 0)
                                logger.LogInformation("Bulut yedeği gönderildi: {Count} dosya.", backlog.Uploaded);
                        }
                    }
                }
                catch (Exception failure) when (failure is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
                {
                    // Every failure is logged as a warning, including a cancellation caused by
                    // maintenance; only a cancellation during shutdown escapes to the outer
                    // handler, which ends the worker quietly.
                    logger.LogWarning("Bulut yedeği gönderilemedi: {Reason}", CentralApiException.Describe(failure));
                }
                // The wait follows every pass, whether it failed or not, and is cut short when the
                // service stops.
                await Task.Delay(interval, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }
}
