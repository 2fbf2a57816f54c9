using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Services;

/// <summary>
/// The licence of a business: the signed lease Albetro Central issues, stored in
/// <see cref="LicenseLeaseState"/> and checked again against its signature on every read.
/// </summary>
/// <remarks>
/// A business is licensed for new sales only while it holds a lease whose signature verifies, whose
/// state is active or past_due and whose grace period has not ended by the trusted clock. A business
/// with no lease (or a lease that does not verify) may not start new sales, shifts or stays and has
/// no entitlements; open checks and accounts can still be completed, and reports, backups and every
/// other function outside these checks keep working.
/// </remarks>
public sealed class LicenseService(
    AlbetroDbContext db,
    ICentralApiClient centralApi,
    ITerminalCredentialStore credentials,
    ILicenseSignatureVerifier verifier)
{
    private static readonly JsonSerializerOptions PayloadJson = new(JsonSerializerDefaults.Web);

    /// <summary>A local clock this far behind the last time seen counts as turned back.</summary>
    private static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(5);

    private const string OpenAccountsText = "açık hesapları tamamlayabilir, rapor ve yedeklerinizi kullanabilirsiniz.";

    public async Task<LicenseStatusResponse> GetStatusAsync(Guid businessId, CancellationToken cancellationToken) =>
        (await EvaluateAsync(businessId, cancellationToken)).Status;

    public async Task<bool> CanStartNewSaleAsync(Guid businessId, CancellationToken cancellationToken) =>
        (await EvaluateAsync(businessId, cancellationToken)).Status.CanStartNewSales;

    /// <summary>
    /// Whether this installation holds a licence in force (verified, active or past_due), expired
    /// or not: open checks can still be settled after the offline grace period ends.
    /// </summary>
    public async Task<bool> CanUseAsync(CancellationToken cancellationToken)
    {
        var businessIds = await db.LicenseLeases.AsNoTracking().Select(x => x.BusinessId).ToListAsync(cancellationToken);
        foreach (var businessId in businessIds)
        {
            if ((await EvaluateAsync(businessId, cancellationToken)).InForce) return true;
        }
        return false;
    }

    public async Task<bool> HasEntitlementAsync(Guid businessId, string entitlement, CancellationToken cancellationToken)
    {
        var status = (await EvaluateAsync(businessId, cancellationToken)).Status;
        return status.CanStartNewSales && status.Entitlements.TryGetValue(entitlement, out var granted) && granted;
    }

    /// <summary>Throws <see cref="InvalidOperationException"/> when the licence allows no new sale.</summary>
    public async Task EnsureCloudFlowAccessAsync(Guid businessId, CancellationToken cancellationToken)
    {
        var status = (await EvaluateAsync(businessId, cancellationToken)).Status;
        if (!status.CanStartNewSales) throw new InvalidOperationException(status.Message);
    }

    /// <summary>
    /// Throws <see cref="InvalidOperationException"/> when the licence allows no new sale or more
    /// screens are in use than it allows.
    /// </summary>
    public async Task EnsureScreenCapacityAsync(Guid businessId, int seatsUsed, CancellationToken cancellationToken)
    {
        var status = (await EvaluateAsync(businessId, cancellationToken)).Status;
        if (!status.CanStartNewSales) throw new InvalidOperationException(status.Message);
        if (status.MaxTerminals is { } maxTerminals && seatsUsed > maxTerminals)
            throw new InvalidOperationException($"Lisansınızdaki {maxTerminals} kasa hakkı dolu.");
    }

    public async Task<HotelStayOrderReadiness> GetHotelStayOrderReadinessAsync(Guid businessId, CancellationToken cancellationToken)
    {
        var status = (await EvaluateAsync(businessId, cancellationToken)).Status;
        return status.CanStartNewSales
            ? new HotelStayOrderReadiness(true, [])
            : new HotelStayOrderReadiness(false, [status.Message]);
    }

    /// <summary>The entitlements the business's licence in force grants.</summary>
    public IReadOnlyCollection<string> GetBusinessPurchasedProductIds(Guid businessId)
    {
        var lease = db.LicenseLeases.AsNoTracking().SingleOrDefault(x => x.BusinessId == businessId);
        var centralBusinessId = db.CloudConnections.AsNoTracking()
            .Where(x => x.BusinessId == businessId).Select(x => (Guid?)x.CentralBusinessId).SingleOrDefault();
        var status = Evaluate(lease, centralBusinessId, DateTimeOffset.UtcNow).Status;
        return status.CanStartNewSales
            ? status.Entitlements.Where(x => x.Value).Select(x => x.Key).ToArray()
            : [];
    }

    /// <summary>
    /// Fetches a new signed lease from Albetro Central and stores it once its signature verifies.
    /// Central failures surface as <see cref="CentralApiException"/>, a missing link or a lease
    /// that does not verify as <see cref="InvalidOperationException"/>.
    /// </summary>
    public async Task<LicenseStatusResponse> RefreshAsync(Guid businessId, CancellationToken cancellationToken)
    {
        var connection = await db.CloudConnections.AsNoTracking()
            .SingleOrDefaultAsync(x => x.BusinessId == businessId && x.IsEnabled, cancellationToken)
            ?? throw new InvalidOperationException("Server henüz Albetro lisans sunucusuyla eşleştirilmemiş.");
        var credential = await credentials.ReadAsync(businessId, cancellationToken);
        if (string.IsNullOrWhiteSpace(credential))
            throw new InvalidOperationException("Albetro bulut anahtarı bulunamadı; Server'ı yeniden eşleştirin.");

        var lease = await db.LicenseLeases.SingleOrDefaultAsync(x => x.BusinessId == businessId, cancellationToken);
        var now = DateTimeOffset.UtcNow;
        if (lease is not null) lease.LastRefreshAttemptAt = now;

        CentralSignedLicenseLeaseResponse signed;
        try
        {
            signed = await centralApi.AcquireLicenseAsync(credential, cancellationToken);
        }
        catch (CentralApiException failure)
        {
            await RecordFailureAsync(lease, failure.Message, cancellationToken);
            throw;
        }

        var payload = ReadVerified(signed.Algorithm, signed.KeyId, signed.Payload, signed.Signature, connection.CentralBusinessId);
        if (payload is null)
        {
            const string refused = "Albetro lisansının imzası doğrulanamadı; lisans kaydedilmedi.";
            await RecordFailureAsync(lease, refused, cancellationToken);
            throw new InvalidOperationException(refused);
        }

        if (lease is null)
        {
            lease = new LicenseLeaseState { BusinessId = businessId, LastRefreshAttemptAt = now };
            db.LicenseLeases.Add(lease);
        }
        lease.LeaseId = payload.LeaseId;
        lease.SubscriptionId = payload.SubscriptionId;
        lease.State = payload.State;
        lease.PlanCode = payload.PlanCode;
        lease.PlanName = payload.PlanName;
        lease.MaxTerminals = payload.MaxTerminals;
        lease.ActiveTerminalCount = payload.ActiveTerminalCount;
        lease.EntitlementsJson = JsonSerializer.Serialize(payload.Entitlements ?? []);
        lease.IssuedAt = payload.IssuedAt;
        lease.ServerUtc = payload.ServerUtc;
        lease.RefreshAfter = payload.RefreshAfter;
        lease.ExpiresAt = payload.ExpiresAt;
        lease.GraceUntil = payload.GraceUntil;
        lease.Algorithm = signed.Algorithm;
        lease.KeyId = signed.KeyId;
        lease.Payload = signed.Payload;
        lease.Signature = signed.Signature;
        lease.LastObservedUtc = Latest(lease.LastObservedUtc, now);
        lease.LastRefreshSucceededAt = now;
        lease.LastRefreshError = null;
        await db.SaveChangesAsync(cancellationToken);
        return Evaluate(lease, connection.CentralBusinessId, now).Status;
    }

    /// <summary>
    /// Records the latest local time on every lease, so a clock turned back later cannot bring an
    /// expired lease back.
    /// </summary>
    public async Task ObserveClockAsync(CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow;
        var leases = await db.LicenseLeases
            .Where(x => x.LastObservedUtc == null || x.LastObservedUtc < now)
            .ToListAsync(cancellationToken);
        foreach (var lease in leases) lease.LastObservedUtc = now;
        if (leases.Count > 0) await db.SaveChangesAsync(cancellationToken);
    }

    private async Task RecordFailureAsync(LicenseLeaseState? lease, string error, CancellationToken cancellationToken)
    {
        if (lease is null) return;
        lease.LastRefreshError = error.Length > 500 ? error[..500] : error;
        await db.SaveChangesAsync(cancellationToken);
    }

    private async Task<Evaluation> EvaluateAsync(Guid businessId, CancellationToken cancellationToken)
    {
        var lease = await db.LicenseLeases.AsNoTracking().SingleOrDefaultAsync(x => x.BusinessId == businessId, cancellationToken);
        var centralBusinessId = await db.CloudConnections.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .Select(x => (Guid?)x.CentralBusinessId)
            .SingleOrDefaultAsync(cancellationToken);
        return Evaluate(lease, centralBusinessId, DateTimeOffset.UtcNow);
    }

    private Evaluation Evaluate(LicenseLeaseState? lease, Guid? centralBusinessId, DateTimeOffset now)
    {
        if (lease is null)
        {
            return new Evaluation(new LicenseStatusResponse(
                false, "none", null, null, new Dictionary<string, bool>(), null, null, null, null, null, null,
                null, null, null, 0, false,
                "Bu işletmenin imzalı Albetro lisansı yok. Yeni satış açılamaz; " + OpenAccountsText,
                now, false), false);
        }

        var rollback = lease.LastObservedUtc is { } observed && now < observed - ClockTolerance;
        var payload = centralBusinessId is { } central
            ? ReadVerified(lease.Algorithm, lease.KeyId, lease.Payload, lease.Signature, central)
            : null;
        if (payload is null)
        {
            return new Evaluation(new LicenseStatusResponse(
                true, "invalid", lease.PlanCode, lease.PlanName, new Dictionary<string, bool>(), null, null,
                null, null, null, null, lease.LastRefreshSucceededAt, lease.LastRefreshAttemptAt, lease.LastRefreshError,
                0, false,
                "Kayıtlı lisans doğrulanamadı. Lisansı yenileyin; o zamana kadar yeni satış açılamaz, " + OpenAccountsText,
                Latest(lease.LastObservedUtc, now), rollback), false);
        }

        rollback |= now < payload.ServerUtc - ClockTolerance;
        var trusted = Latest(Latest(lease.LastObservedUtc, now), payload.ServerUtc);
        var inForce = payload.State is "active" or "past_due";
        var canStart = inForce && trusted <= payload.GraceUntil;
        var offlineDays = trusted >= payload.GraceUntil ? 0 : (int)Math.Ceiling((payload.GraceUntil - trusted).TotalDays);
        var message = !inForce
            ? "Lisans etkin değil. Yeni satış açılamaz; " + OpenAccountsText
            : !canStart
                ? "Lisans süresi doldu ve Albetro bulutuyla yenilenemedi. Yeni satış açılamaz; " + OpenAccountsText
                : trusted > payload.ExpiresAt
                    ? $"Lisans Albetro bulutuyla yenilenemedi. {offlineDays} gün içinde yenilenmezse yeni satış açılamaz."
                    : payload.State == "past_due"
                        ? "Lisans ödemesi gecikmiş; ödemeyi Albetro panelinden tamamlayın."
                        : "Albetro lisansı etkin.";
        if (rollback) message += " Bilgisayarın saati geri alınmış görünüyor; saati düzeltin.";

        return new Evaluation(new LicenseStatusResponse(
            true, payload.State, payload.PlanCode, payload.PlanName,
            payload.Entitlements ?? new Dictionary<string, bool>(),
            payload.MaxTerminals, payload.ActiveTerminalCount, payload.IssuedAt, payload.RefreshAfter,
            payload.ExpiresAt, payload.GraceUntil, lease.LastRefreshSucceededAt, lease.LastRefreshAttemptAt,
            lease.LastRefreshError, offlineDays, canStart, message, trusted, rollback), inForce);
    }

    /// <summary>The payload, when its signature verifies and it was issued for this business.</summary>
    private LeasePayload? ReadVerified(string algorithm, string keyId, string payload, string signature, Guid centralBusinessId)
    {
        if (!verifier.Verify(algorithm, keyId, payload, signature)) return null;
        try
        {
            var lease = JsonSerializer.Deserialize<LeasePayload>(payload, PayloadJson);
            return lease is not null && lease.BusinessId == centralBusinessId ? lease : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static DateTimeOffset Latest(DateTimeOffset? first, DateTimeOffset second) =>
        first is { } value && value > second ? value : second;

    private sealed record Evaluation(LicenseStatusResponse Status, bool InForce);

    /// <summary>The signed lease content (JSON, camelCase). BusinessId is Central's id of the business.</summary>
    private sealed record LeasePayload(
        Guid LeaseId,
        Guid SubscriptionId,
        Guid BusinessId,
        string State,
        string PlanCode,
        string PlanName,
        int MaxTerminals,
        int ActiveTerminalCount,
        Dictionary<string, bool>? Entitlements,
        DateTimeOffset IssuedAt,
        DateTimeOffset ServerUtc,
        DateTimeOffset RefreshAfter,
        DateTimeOffset ExpiresAt,
        DateTimeOffset GraceUntil);
}

/// <summary>Whether orders for checked-in stays may be taken, with the reasons when not.</summary>
public sealed record HotelStayOrderReadiness(bool CanAcceptCheckedInStayOrders, IReadOnlyList<string> BlockingMessages);
