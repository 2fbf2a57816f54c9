/*
 * Serves the setup-wizard endpoints that restore this box's database from a cloud or local backup,
 * or start and report a backup-less cloud install. These are allowed only while the earliest
 * active business has no completed setup, and ResolveFreshBoxAsync enforces that by returning
 * either the business id or a ready 409 result. Both restore handlers snapshot the device's
 * CloudConnection and LicenseLeaseState untracked, then stage a backup file by name in the backup
 * directory. RestoreAndRepairAsync then restores that file, writes the snapshots back and
 * refreshes the license. Repair steps that fail after a successful restore are logged as warnings
 * and never change the 200 result.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Albetro.BackupCrypto;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

// ONBOARDING (kurulum sihirbazı) — YALNIZ KURULUM AKIŞI. İşletme henüz
// yapılandırılmamışken (kurulum tamamlanmadan) geri yükleme:
//     - GET  /cloud-backups : Cloud'daki doğrulanmış ve süresi dolmamış yedekler.
//     - POST /cloud-restore : Cloud'dan geri yükle + cihaz bağlantısı/kira onarımı
//              (RestoreAndRepairAsync).
//     - POST /local-restore : yerel .albetro/.vrybak ⇒ (gerekirse) çöz ⇒ RESTORE ⇒
//              onarım.
//     - GET/POST /cloud-install : yedeksiz kurulumun durumu / başlatılması.
public static class OnboardingRestoreEndpoints
{
    /// <summary>
    /// Registers the five handlers under /api/v1/onboarding and returns the builder it was given,
    /// not the group, so callers can keep chaining.
    /// </summary>
    public static IEndpointRouteBuilder MapOnboardingRestoreEndpoints(this IEndpointRouteBuilder routes)
    {
        var group = routes.MapGroup("/api/v1/onboarding");
        group.MapGet("/cloud-backups", ListCloudBackupsAsync);
        group.MapPost("/cloud-restore", CloudRestoreAsync);
        group.MapPost("/local-restore", LocalRestoreAsync);
        group.MapGet("/cloud-install", CloudInstallStatusAsync);
        group.MapPost("/cloud-install", StartCloudInstallAsync);
        return routes;
    }

    // YEDEKSİZ GİRİŞ: ilk kurulumdaki kasayı Cloud'dan kurma işinin durumu.
    private static async Task<IResult> CloudInstallStatusAsync(
        AlbetroDbContext db,
        ReplicationInstaller installer,
        CloudInstallJob job,
        CancellationToken cancellationToken)
    {
        // A Running or Done job is reported as it stands, without the fresh-box check or the
        // installer probe, and the trailing flag is left false.
        var state = job.State;
        if (state.State is "Running" or "Done")
        {
            return Results.Ok(new OnboardingCloudInstallStatus(
                false, null, state.State, state.Rows, state.Total, state.Message, false));
        }
        // The business id is unused here. The error only decides whether the installer is probed:
        // a non-fresh box gets a fixed refusal text and still answers 200.
        var (businessId, error) = await ResolveFreshBoxAsync(db, cancellationToken);
        var probe = error is null
            ? await installer.ProbeInstallAsync(cancellationToken)
            : new CloudInstallProbe("Bu bilgisayar ilk kurulumda değil.", false);
        // Starting is offered exactly when the probe has no refusal text; the probe's Required
        // flag is passed through as the last field.
        return Results.Ok(new OnboardingCloudInstallStatus(
            probe.Refused is null, probe.Refused, state.State, state.Rows,
            state.Total, state.Message, probe.Required));
    }

    private static async Task<IResult> StartCloudInstallAsync(
        AlbetroDbContext db,
        ReplicationInstaller installer,
        CloudInstallJob job,
        CancellationToken cancellationToken)
    {
        var (businessId, error) = await ResolveFreshBoxAsync(db, cancellationToken);
        if (error is not null)
        {
            return error;
        }
        // This uses ProbeAsync, not ProbeInstallAsync as the status call does; any non-null text
        // it returns becomes the 409 error body.
        var refused = await installer.ProbeAsync(cancellationToken);
        if (refused is not null)
        {
            return Results.Conflict(new { error = refused });
        }
        // TryStart returning false is treated as an install already in progress.
        if (!job.TryStart())
        {
            return Results.Conflict(new { error = "Kurulum zaten sürüyor." });
        }
        var state = job.State;
        // Answers 202 with the status endpoint as the location to poll, carrying the job state
        // read right after the start.
        return Results.Accepted("/api/v1/onboarding/cloud-install",
            new OnboardingCloudInstallStatus(
                false, null, state.State, state.Rows, state.Total, state.Message, false));
    }

    private static async Task<IResult> ListCloudBackupsAsync(
        AlbetroDbContext db,
        CloudBackupService cloud,
        CancellationToken cancellationToken)
    {
        var (businessId, error) = await ResolveFreshBoxAsync(db, cancellationToken);
        if (error is not null)
        {
            return error;
        }

        // Any exception from listing or filtering, including cancellation, is turned into a 502
        // with the exception message appended.
        try
        {
            var all = await cloud.ListAsync(businessId, cancellationToken);
            // Only backups whose state is "verified" in any letter case, and whose ExpiresAt lies
            // strictly after now, are kept, newest capture first. A backup expiring exactly now is
            // dropped, and an empty result is a 200 with an empty list.
            var items = all
                .Where(x => string.Equals(x.State, "verified", StringComparison.OrdinalIgnoreCase)
                         && x.ExpiresAt > DateTimeOffset.UtcNow)
                .OrderByDescending(x => x.CapturedAt)
                .Select(x => new OnboardingCloudBackupItem(
                    x.BackupId, x.TerminalCode, x.SizeBytes, x.CapturedAt, x.VerifiedAt))
                .ToList();
            return Results.Ok(items);
        }
        catch (Exception ex)
        {
            // Cloud'a ulaşılamadı — burada net bir 502 dön.
            return Results.Json(new { error = "Bulut yedekleri listelenemedi: " + ex.Message }, statusCode: StatusCodes.Status502BadGateway);
        }
    }

    private static async Task<IResult> CloudRestoreAsync(
        CloudRestoreRequest request,
        AlbetroDbContext db,
        CloudBackupService cloud,
        PostgresBackupService backups,
        LicenseService licenses,
        ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        var (businessId, error) = await ResolveFreshBoxAsync(db, cancellationToken);
        if (error is not null)
        {
            return error;
        }
        // An empty id is rejected before anything is captured or downloaded.
        if (request.BackupId == Guid.Empty)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["BackupId"] = ["Yedek kimliği gerekli."]
            });
        }

        // Geri yüklemenin bu cihaza özel mevcut bağlantı kayıtlarını (şube/terminal
        // bağlantısı ve kira/süre) yok etmesini önlemek için restore'dan ÖNCE.
        var current = await CaptureConnectionAsync(db, businessId, cancellationToken);
        // Both snapshots are read with AsNoTracking, so they stay detached plain objects that
        // RestoreAndRepairAsync can re-add after the restore.
        var currentLease = await CaptureLeaseAsync(db, businessId, cancellationToken);

        string stagedName;
        try
        {
            // The service returns the staged file's name inside the backup directory, which
            // RestoreAsync later takes. Its three known failure types map to 422, and any other
            // exception propagates.
            stagedName = await cloud.PrepareCloudRestoreAsync(businessId, request.BackupId, cancellationToken);
        }
        catch (CryptographicException ex)
        {
            return Results.UnprocessableEntity(new { error = "Bulut yedeği bu cihazda çözülemedi (yanlış lisans veya eski biçim). Eski yedekler çevrimdışı kurtarma aracı gerektirir. " + ex.Message });
        }
        catch (FileNotFoundException ex)
        {
            return Results.UnprocessableEntity(new { error = "Geri yüklenecek doğrulanmış bulut yedeği bulunamadı. Listeyi yenileyip tekrar deneyin. " + ex.Message });
        }
        catch (InvalidOperationException ex)
        {
            return Results.UnprocessableEntity(new { error = ex.Message });
        }

        return await RestoreAndRepairAsync(
            db, backups, licenses, businessId, stagedName, current, currentLease, "Buluttan geri yükleme tamamlandı.", loggerFactory, cancellationToken);
    }

    private static async Task<IResult> LocalRestoreAsync(
        LocalRestoreRequest request,
        AlbetroDbContext db,
        PostgresBackupService backups,
        ITerminalCredentialStore credentials,
        LicenseService licenses,
        ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        var (businessId, error) = await ResolveFreshBoxAsync(db, cancellationToken);
        if (error is not null)
        {
            return error;
        }
        // The path is checked on the file system of the machine running this API.
        if (string.IsNullOrWhiteSpace(request.FilePath) || !System.IO.File.Exists(request.FilePath))
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["FilePath"] = ["Geçerli bir yedek dosyası seçin."]
            });
        }

        // The staged name comes from a fixed prefix and the current time. Any file already at that
        // path, or its .partial or .sha256 siblings, is removed before the new file is written.
        var stagedName = PostgresBackupService.BackupFileName("Albetro_LocalRestore", TimeProvider.System);
        var stagedPath = Path.Combine(backups.BackupDirectory, stagedName);
        DeleteIfExists(stagedPath);
        DeleteIfExists(stagedPath + ".partial");
        DeleteIfExists(stagedPath + ".sha256");

        // Lower-casing the extension lets ".VRYBAK" or ".Albetro" through as well.
        var extension = Path.GetExtension(request.FilePath).ToLowerInvariant();
        try
        {
            if (extension == ".vrybak")
            {
                // Şifreli .vrybak ⇒ aynı lisansla çöz → ham .albetro.
                var licenseKey = await credentials.ReadLicenseKeyAsync(businessId, cancellationToken);
                // The license key is read for the resolved business; without it the encrypted file
                // cannot be opened, so the request answers 422.
                if (licenseKey is null)
                {
                    return Results.UnprocessableEntity(new { error = "Şifreli yedek için lisans anahtarı bulunamadı." });
                }
                // Decryption writes its output straight to the staged path.
                await BackupEnvelope.DecryptWithLicenseAsync(request.FilePath, stagedPath, licenseKey, cancellationToken);
            }
            else if (extension == ".albetro")
            {
                System.IO.File.Copy(request.FilePath, stagedPath, overwrite: true);
            }
            else
            {
                // Any other extension is refused. The stale staged files have already been
                // deleted, but nothing new has been written.
                return Results.ValidationProblem(new Dictionary<string, string[]>
                {
                    ["FilePath"] = [".albetro veya .vrybak dosyası seçin."]
                });
            }
        }
        catch (CryptographicException ex)
        {
            return Results.UnprocessableEntity(new { error = "Yedek çözülemedi: " + ex.Message });
        }

        // Geri yüklemenin bu cihaza özel mevcut bağlantı kayıtlarını yok etmesini
        // önlemek için restore'dan ÖNCE yakala.
        var current = await CaptureConnectionAsync(db, businessId, cancellationToken);
        var currentLease = await CaptureLeaseAsync(db, businessId, cancellationToken);
        return await RestoreAndRepairAsync(
            db, backups, licenses, businessId, stagedName, current, currentLease, "Yerel yedekten geri yükleme tamamlandı.", loggerFactory, cancellationToken);
    }

    private static async Task<IResult> RestoreAndRepairAsync(
        AlbetroDbContext db,
        PostgresBackupService backups,
        LicenseService licenses,
        Guid businessId,
        string stagedName,
        CloudConnection? current,
        LicenseLeaseState? currentLease,
        string message,
        ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        RestoreBackupResponse result;
        try
        {
            // Restore failures of any kind become a 500, and none of the repair steps below run.
            result = await backups.RestoreAsync(stagedName, cancellationToken);
        }
        catch (Exception ex)
        {
            return Results.Json(new { error = "Geri yükleme başarısız: " + ex.Message }, statusCode: StatusCodes.Status500InternalServerError);
        }

        // Geri yüklemenin bu cihaza özel bağlantı kayıtlarını yok etmesini
        // önlemek için mevcut şube/terminal bağlantısını geri ekle. Geri yükleme
        // bu cihaza ait olmayan bir terminal yedeği getirse ne olursa olsun bu
        // cihaz kendi bağlantı kaydıyla kalır. En iyi çaba: bağlantı geri
        // konamazsa geri yükleme zaten başarılıdır, hata yutulur.
        if (current is not null)
        {
            // Repair is best effort: a duplicate-row error from SingleOrDefaultAsync, or a failed
            // save, lands in the catch and is only logged.
            try
            {
                // Eski context yüklemelerini temizleyip gerçek DB'den oku —
                // sahte eşleşme üretmesin.
                db.ChangeTracker.Clear();
                var existing = await db.CloudConnections
                    .SingleOrDefaultAsync(c => c.BusinessId == businessId, cancellationToken);
                // When the restored data has no connection row, the captured one is copied in
                // whole. When a row exists, every field but PairedAt is overwritten, so the
                // restored PairedAt stays. IsEnabled is forced true in both cases.
                if (existing is null)
                {
                    db.CloudConnections.Add(new CloudConnection
                    {
                        BusinessId = businessId,
                        BusinessCode = current.BusinessCode,
                        CentralBusinessId = current.CentralBusinessId,
                        CentralTerminalId = current.CentralTerminalId,
                        TerminalCode = current.TerminalCode,
                        DisplayName = current.DisplayName,
                        PairedAt = current.PairedAt,
                        IsEnabled = true
                    });
                }
                else
                {
                    existing.BusinessCode = current.BusinessCode;
                    existing.CentralBusinessId = current.CentralBusinessId;
                    existing.CentralTerminalId = current.CentralTerminalId;
                    existing.TerminalCode = current.TerminalCode;
                    existing.DisplayName = current.DisplayName;
                    existing.IsEnabled = true;
                }
                await db.SaveChangesAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                loggerFactory.CreateLogger("Albetro.LocalApi.OnboardingRestore")
                    .LogWarning(
                        ex,
                        "Geri yükleme başarılı; ancak bulut bağlantısı yeniden eşlemesi yapılamadı (en iyi çaba). İşletme: {BusinessId}",
                        businessId);
            }
        }

        // Lease repair and the license refresh run only when a connection was captured. A box that
        // had a lease but no connection skips both.
        if (current is not null)
        {
            var restoreLogger = loggerFactory.CreateLogger("Albetro.LocalApi.OnboardingRestore");

            // Geri yüklemenin bu cihaza özel kira kaydını yok etmesini önlemek için
            // restore'dan önce yakalanan LicenseLeaseState'i restore'dan SONRA
            // yeniden yaz.
            if (currentLease is not null)
            {
                try
                {
                    db.ChangeTracker.Clear();
                    // Every lease row for the business is deleted and saved, then the captured
                    // snapshot is added and saved separately. If the insert fails, the deletion is
                    // already saved and the box is left with no lease row; only a warning is
                    // logged.
                    var existingLeases = await db.LicenseLeases
                        .Where(x => x.BusinessId == businessId)
                        .ToListAsync(cancellationToken);
                    db.LicenseLeases.RemoveRange(existingLeases);
                    await db.SaveChangesAsync(cancellationToken);
                    // The detached snapshot from CaptureLeaseAsync starts being tracked here as a
                    // new row.
                    db.LicenseLeases.Add(currentLease);
                    await db.SaveChangesAsync(cancellationToken);
                }
                catch (Exception ex)
                {
                    restoreLogger
                        .LogWarning(
                            ex,
                            "Geri yükleme başarılı; ancak cihazın lisans kirası geri konamadı (en iyi çaba). İşletme: {BusinessId}",
                            businessId);
                }
            }

            // Lisansı hemen yenile. En iyi çaba: yenileme başarısız olursa geri
            // yükleme zaten başarılıdır, arka plan yenilemesi yeniden dener.
            try
            {
                // Clearing drops the entities tracked by the repair steps before the refresh. A
                // failed refresh logs only the exception type name, not the exception itself.
                db.ChangeTracker.Clear();
                await licenses.RefreshAsync(businessId, cancellationToken);
            }
            catch (Exception ex)
            {
                restoreLogger
                    .LogWarning(
                        "Geri yükleme başarılı; lisans hemen yenilenemedi, arka plan yenilemesi deneyecek. İşletme: {BusinessId}, Hata: {ErrorType}",
                        businessId, ex.GetType().Name);
            }
        }
        // The response repeats the restore's own result and message, even if one or more repair
        // steps failed.
        return Results.Ok(new OnboardingRestoreResult(
            result.RestoredBackupName,
            result.SafetyBackupName,
            result.RestoredAt,
            message));
    }

    private static async Task<CloudConnection?> CaptureConnectionAsync(
        AlbetroDbContext db, Guid businessId, CancellationToken cancellationToken)
    {
        // SingleOrDefaultAsync returns null when no row exists and throws when there is more than
        // one. This runs before any restore, so such a throw fails the whole request.
        return await db.CloudConnections
            .AsNoTracking()
            .SingleOrDefaultAsync(c => c.BusinessId == businessId, cancellationToken);
    }

    private static async Task<LicenseLeaseState?> CaptureLeaseAsync(
        AlbetroDbContext db, Guid businessId, CancellationToken cancellationToken)
    {
        return await db.LicenseLeases
            .AsNoTracking()
            .SingleOrDefaultAsync(x => x.BusinessId == businessId, cancellationToken);
    }

    // Lisans ile girilmiş, etkin ve en önce oluşturulmuş Business; kurulumu
    // tamamlanmışsa reddedilir.
    private static async Task<(Guid BusinessId, IResult? Error)> ResolveFreshBoxAsync(
        AlbetroDbContext db, CancellationToken cancellationToken)
    {
        // The earliest-created active business is taken. For example, with an inactive business
        // created first and an active one later, the active one is chosen.
        var business = await db.Businesses
            .AsNoTracking()
            .Where(b => b.IsActive)
            .OrderBy(b => b.CreatedAt)
            .FirstOrDefaultAsync(cancellationToken);
        if (business is null)
        {
            // Önce lisans gir + cihazı etkinleştir.
            return (Guid.Empty, Results.Conflict(new { error = "Önce lisans girip cihazı etkinleştirin." }));
        }
        var settings = await db.BusinessSettings
            .AsNoTracking()
            .SingleOrDefaultAsync(s => s.BusinessId == business.Id, cancellationToken);
        // A missing settings row counts as a fresh box, the same as a null SetupCompletedAt; only
        // a set completion time is refused.
        if (settings?.SetupCompletedAt is not null)
        {
            return (Guid.Empty, Results.Conflict(new { error = "Bu kurulum zaten yapılandırılmış; yedekten yükleme yalnız ilk kurulumda (kurulum tamamlanmadan) yapılabilir." }));
        }
        return (business.Id, null);
    }

    /// <summary>
    /// Removing a file only when it exists keeps a missing file from being treated as an error; a
    /// file that exists but cannot be deleted still throws.
    /// </summary>
    private static void DeleteIfExists(string path)
    {
        if (System.IO.File.Exists(path))
        {
            System.IO.File.Delete(path);
        }
    }
}
