/*
 * Maps the HTTP endpoints that bind a fresh server installation to a business, from either a typed
 * license key or one already kept in the machine's credential store. Both entry points normalize
 * the key and then share one path that calls the central API, seeds the local database and stores
 * credentials. The database is checked first, so activation only proceeds while no Business row
 * exists. Credentials are written before the database commit and deleted if that commit throws. A
 * license lease refresh is then attempted, but its failure still returns a successful response.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static class ActivationEndpoints
{
    /// <summary>
    /// Used as the event type on both the audit row and the outbox row, so the two records of one
    /// activation match.
    /// </summary>
    private const string ActivatedEvent = "business.activated";

    public static IEndpointRouteBuilder MapActivationEndpoints(this IEndpointRouteBuilder routes)
    {
        // The two POST routes differ only in where the license key comes from; both end in
        // ActivateWithNormalizedKeyAsync.
        routes.MapPost("/api/v1/activation", ActivateAsync);
        routes.MapGet("/api/v1/activation/resume-available", ResumeAvailableAsync);
        routes.MapPost("/api/v1/activation/resume", ResumeFromPreservedLicenseAsync);
        return routes;
    }

    private static async Task<IResult> ActivateAsync(
        ActivateInstallationRequest request,
        AlbetroDbContext db,
        SessionAuthService auth,
        IConfiguration configuration,
        ICentralApiClient centralApi,
        ITerminalCredentialStore credentialStore,
        IInstallationIdentityService installationIdentity,
        LicenseService licenses,
        CancellationToken cancellationToken)
    {
        var normalized = NormalizeLicenseKey(request.LicenseKey);
        // After normalization a valid key is exactly 20 letters or digits, the part after the
        // optional "VRY" prefix.
        if (normalized.Length != 20)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["LicenseKey"] = ["VRY ile başlayan 20 karakterli lisans anahtarını girin."]
            });
        }

        return await ActivateWithNormalizedKeyAsync(
            normalized, db, auth, configuration, centralApi, credentialStore, installationIdentity, licenses, cancellationToken);
    }

    private static async Task<IResult> ResumeAvailableAsync(
        AlbetroDbContext db,
        ITerminalCredentialStore credentialStore,
        CancellationToken cancellationToken)
    {
        // Resume is reported as available only when the database has no business yet and the store
        // holds a preserved key.
        var hasBusinessData = await db.Businesses.AnyAsync(cancellationToken);
        if (hasBusinessData)
            return Results.Ok(new { available = false });
        var preservedLicenseKey = await credentialStore.ReadAnyPreservedLicenseKeyAsync(cancellationToken);
        return Results.Ok(new { available = !string.IsNullOrWhiteSpace(preservedLicenseKey) });
    }

    private static async Task<IResult> ResumeFromPreservedLicenseAsync(
        AlbetroDbContext db,
        SessionAuthService auth,
        IConfiguration configuration,
        ICentralApiClient centralApi,
        ITerminalCredentialStore credentialStore,
        IInstallationIdentityService installationIdentity,
        LicenseService licenses,
        CancellationToken cancellationToken)
    {
        var preservedLicenseKey = await credentialStore.ReadAnyPreservedLicenseKeyAsync(cancellationToken);
        // Missing and malformed stored keys both return 409 Conflict rather than a validation
        // error, since the caller supplied no input.
        if (string.IsNullOrWhiteSpace(preservedLicenseKey))
            return Results.Conflict(new ErrorResponse("Bu makinede kayıtlı bir lisans bulunamadı."));

        var normalized = NormalizeLicenseKey(preservedLicenseKey);
        if (normalized.Length != 20)
            return Results.Conflict(new ErrorResponse("Kayıtlı lisans geçersiz; lütfen lisans anahtarını elle girin."));

        return await ActivateWithNormalizedKeyAsync(
            normalized, db, auth, configuration, centralApi, credentialStore, installationIdentity, licenses,
            cancellationToken);
    }

    private static async Task<IResult> ActivateWithNormalizedKeyAsync(
        string key,
        AlbetroDbContext db,
        SessionAuthService auth,
        IConfiguration configuration,
        ICentralApiClient centralApi,
        ITerminalCredentialStore credentialStore,
        IInstallationIdentityService installationIdentity,
        LicenseService licenses,
        CancellationToken cancellationToken)
    {
        // Checked here as well as in ResumeAvailableAsync, so both POST routes refuse to bind an
        // installation that already has a business.
        var hasBusinessData = await db.Businesses.AnyAsync(cancellationToken);
        if (hasBusinessData)
            return Results.Conflict(new ErrorResponse("Bu Albetro Server kurulumu zaten bir işletmeye bağlı."));

        // A missing setting becomes the empty string and goes through the same validity check. The
        // same password is sent to the central API and used below to hash the admin's PIN.
        var supportAdminPassword = configuration["Security:SupportAdminPassword"] ?? string.Empty;
        if (!SessionAuthService.IsSystemAdminPasswordValid(supportAdminPassword))
            return Results.Json(
                new ErrorResponse("Albetro yönetici şifresi yapılandırılmamış. Server kurulumunu yeniden çalıştırın."),
                statusCode: StatusCodes.Status503ServiceUnavailable);

        var installationId = await installationIdentity.GetOrCreateAsync(cancellationToken);
        // The N format gives 32 hex digits with no dashes, and the cut to 15 characters keeps
        // "SERVER-" plus 8 of them. For example, an id starting abcdef12 becomes
        // "SERVER-ABCDEF12".
        var machineName = $"SERVER-{installationId:N}"[..15].ToUpperInvariant();
        // Rebuilds the canonical form from the 20-character key in five groups of 4. For example,
        // ABCDEFGHIJKLMNOPQRST becomes VRY-ABCD-EFGH-IJKL-MNOP-QRST.
        var formattedKey = "VRY-" + string.Join('-', Enumerable.Range(0, 5).Select(index => key.Substring(index * 4, 4)));
        CentralActivateBusinessResponse activated;
        try
        {
            activated = await centralApi.ActivateBusinessAsync(new CentralActivateBusinessRequest(
                formattedKey, installationId, machineName, "Albetro Server", supportAdminPassword), cancellationToken);
        }
        catch (CentralApiException ex)
        {
            // An upstream 401 gets a fixed message about the key. Any other status passes the
            // exception message through, with the status code mapped by CentralGatewayStatus.From.
            return Results.Json(
                new ErrorResponse(ex.StatusCode == System.Net.HttpStatusCode.Unauthorized
                    ? "Lisans anahtarı kabul edilmedi. Anahtarı kontrol edin veya panelden yeni anahtar üretin."
                    : ex.Message),
                statusCode: CentralGatewayStatus.From(ex.StatusCode));
        }

        var centralProfile = activated.BusinessProfile;
        // The pattern match is case-sensitive, so only exactly "Cafe" or "Restaurant" pass. The
        // case-insensitive parse below still fails if the enum has no matching name.
        if (centralProfile is not ("Cafe" or "Restaurant"))
            return Results.Json(
                new ErrorResponse("Bu sürüm yalnız Restaurant & Cafe işletmeleri için kurulabilir."),
                statusCode: StatusCodes.Status409Conflict);

        if (!Enum.TryParse<BusinessProfile>(centralProfile, ignoreCase: true, out var profile))
            return Results.Json(
                new ErrorResponse("Lisans sunucusundaki işletme türü bu sürümle uyumlu değil."),
                statusCode: StatusCodes.Status409Conflict);

        var business = new Business
        {
            Id = activated.LocalBusinessId ?? activated.BusinessId,
            Name = activated.DisplayName,
            Profile = profile,
            TimeZone = activated.TimeZone
        };
        db.Businesses.Add(business);

        // Nothing is saved yet. These rows, the connection, audit and outbox rows are all
        // committed together by the single SaveChangesAsync below.
        BusinessStarterRows.Add(db, business.Id, admin => auth.HashPin(admin, supportAdminPassword));

        db.CloudConnections.Add(new CloudConnection
        {
            BusinessId = business.Id,
            BusinessCode = activated.BusinessCode,
            CentralBusinessId = activated.BusinessId,
            CentralTerminalId = activated.TerminalId,
            TerminalCode = activated.TerminalCode,
            DisplayName = "Albetro Server",
            PairedAt = activated.ActivatedAt,
            LastSyncSucceededAt = activated.ActivatedAt,
            IsEnabled = true
        });

        // The installation id is the audit CommandId, which ties the activation event to this
        // machine.
        db.AuditEvents.Add(new AuditEvent
        {
            BusinessId = business.Id,
            CommandId = installationId,
            EventType = ActivatedEvent,
            EntityType = "Business",
            EntityId = business.Id,
            DataJson = System.Text.Json.JsonSerializer.Serialize(new
            {
                businessName = business.Name,
                profile = business.Profile.ToString(),
                business.TimeZone,
                businessCode = activated.BusinessCode
            })
        });
        // The outbox payload carries only id, name and profile. The audit data adds the time zone
        // and business code.
        db.OutboxEvents.Add(new OutboxEvent
        {
            BusinessId = business.Id,
            AggregateType = "Business",
            AggregateId = business.Id,
            EventType = ActivatedEvent,
            PayloadJson = JsonSerializer.Serialize(new
            {
                businessId = business.Id,
                businessName = business.Name,
                profile = business.Profile.ToString()
            })
        });
        // Persist the Cloud credential BEFORE the business row commits; if the
        // commit fails, the stored credential is deleted again.
        await credentialStore.SaveAsync(business.Id, activated.Credential, cancellationToken);
        // The key is saved in its dashed VRY form, which NormalizeLicenseKey turns back into the
        // 20-character key when resuming.
        await credentialStore.SaveLicenseKeyAsync(business.Id, formattedKey, cancellationToken);
        // The recovery code is optional in the central response and is stored only when non-blank.
        if (!string.IsNullOrWhiteSpace(activated.BackupRecoveryCode))
            await credentialStore.SaveRecoveryCodeAsync(business.Id, activated.BackupRecoveryCode, cancellationToken);
        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch
        {
            // CancellationToken.None lets the cleanup run even when the request token caused the
            // failure. The original exception is then rethrown.
            await credentialStore.DeleteAsync(business.Id, CancellationToken.None);
            throw;
        }

        // License lease is best-effort here.
        var leaseAcquired = false;
        // Only central API and InvalidOperationException failures are swallowed. Any other
        // exception propagates even though the business is already committed.
        try
        {
            await licenses.RefreshAsync(business.Id, cancellationToken);
            leaseAcquired = true;
        }
        catch (Exception ex) when (ex is CentralApiException or InvalidOperationException)
        {
            // Activation itself is committed.
        }
        // A missing lease changes only the flag and the message, and the HTTP status stays 200.
        return Results.Ok(new ActivateInstallationResponse(BusinessResponse.From(business), activated.BusinessCode,
            activated.LicenseStatus, activated.PaidThrough, activated.MaxTerminals,
            leaseAcquired,
            leaseAcquired ? "Albetro lisansı etkinleştirildi." : "Etkinleştirme tamamlandı; imzalı lisans yeniden alınacak."));
    }

    private static string NormalizeLicenseKey(string value)
    {
        // Keeps only letters and digits, upper-cased, and treats null as empty. For example,
        // "vry-abcd efgh-ijkl-mnop-qrst" becomes "VRYABCDEFGHIJKLMNOPQRST".
        var upper = new string((value ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        // The leading "VRY" is dropped, leaving 20 characters in the example above. A key typed
        // without the prefix is returned unchanged.
        return upper.StartsWith("VRY", StringComparison.Ordinal) ? upper[3..] : upper;
    }
}
