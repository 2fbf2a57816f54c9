/*
 * Builds daily owner summaries for each business with an enabled cloud connection and pushes them
 * to the central API, skipping days whose content has not changed. SendAllAsync walks those
 * businesses and calls SendAsync for each one. SendAsync runs under a shared gate and keeps
 * per-(business, day) fingerprints and send times in OwnerSummaryState. Today, in the business's
 * local time, is always checked. The seven prior days are added when a send is requested or when
 * an hour has passed since the last sweep. Static helpers turn check responses into owner check
 * summaries and derive place labels.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using static Albetro.LocalApi.Endpoints.CashManagementEndpoints;

namespace Albetro.LocalApi.Services;

public sealed partial class OwnerSummaryService(
    AlbetroDbContext db,
    ICentralApiClient centralApi,
    ITerminalCredentialStore credentialStore,
    OwnerSummaryState state)
{
    internal const int SchemaVersion = 1;
    /// <summary>
    /// Number of earlier days added in a sweep: with 7, a sweep covers today plus 7 previous days,
    /// 8 summaries in total.
    /// </summary>
    internal const int RecentDayCount = 7;
    internal static readonly TimeSpan RecentDaysSweepInterval = TimeSpan.FromHours(1);
    internal static readonly TimeSpan TodayHeartbeatInterval = TimeSpan.FromMinutes(5);
    private const int CheckCacheLimit = 20_000;

    /// <summary>
    /// Fingerprints depend on these serializer settings, so changing them changes every fingerprint
    /// and makes each day due once.
    /// </summary>
    private static readonly JsonSerializerOptions FingerprintOptions = new(JsonSerializerDefaults.Web);

    private static readonly CheckStatus[] OpenStatuses =
    [
        CheckStatus.Open,
        CheckStatus.PaymentPending,
        CheckStatus.PartiallyPaid,
        CheckStatus.Paid,
    ];

    public async Task SendAllAsync(CancellationToken cancellationToken)
    {
        // Each business is sent with requestedNow false, so scheduled passes follow the sweep
        // interval and the today heartbeat.
        var businessIds = await db.CloudConnections.AsNoTracking()
            .Where(x => x.IsEnabled)
            .Select(x => x.BusinessId)
            .ToListAsync(cancellationToken);

        foreach (var businessId in businessIds)
        {
            await SendAsync(businessId, false, cancellationToken);
        }
    }

    public async Task<OwnerSummarySendResponse> SendAsync(Guid businessId, bool requestedNow, CancellationToken cancellationToken)
    {
        // The gate makes the read-compare-record sequence on the shared state dictionaries run one
        // call at a time; the finally block releases it even when a step throws.
        await state.Gate.WaitAsync(cancellationToken);
        try
        {
            var connected = await db.CloudConnections.AsNoTracking()
                .AnyAsync(x => x.BusinessId == businessId && x.IsEnabled, cancellationToken);
            if (!connected)
            {
                throw new InvalidOperationException("Albetro bulut bağlantısı henüz yapılandırılmadı.");
            }

            var credential = await credentialStore.ReadAsync(businessId, cancellationToken);
            if (string.IsNullOrWhiteSpace(credential))
            {
                throw new InvalidOperationException("Korunan terminal anahtarı bulunamadı. Terminali yeniden eşleştirin.");
            }

            var business = await db.Businesses.AsNoTracking().SingleOrDefaultAsync(x => x.Id == businessId, cancellationToken)
                ?? throw new InvalidOperationException("İşletme bulunamadı.");
            var zone = FindTimeZone(business.TimeZone);
            var now = DateTimeOffset.UtcNow;
            // Today is the local calendar date: 23:30 UTC in a UTC+3 zone is 02:30, so the next
            // day counts as today.
            var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, zone).DateTime);
            // A sweep is due when explicitly requested, when this business has never swept, or
            // when at least an hour has passed since its last sweep.
            var sweep = requestedNow
                || !state.LastRecentDaysSweep.TryGetValue(businessId, out var lastSweep)
                || now - lastSweep >= RecentDaysSweepInterval;
            var days = new List<DateOnly> { today };
            if (sweep)
            {
                for (var offset = 1; offset <= RecentDayCount; offset++)
                {
                    days.Add(today.AddDays(-offset));
                }
            }
            var sent = new List<DateOnly>();
            var unchanged = 0;
            foreach (var day in days)
            {
                var summary = await BuildAsync(business, zone, day, now, cancellationToken);
                var fingerprint = Fingerprint(summary);
                // A missing entry leaves sentFingerprint null, so a day that has never been sent
                // always differs and is due.
                state.SentFingerprints.TryGetValue((businessId, day), out var sentFingerprint);
                DateTimeOffset? sentAt = state.SentAt.TryGetValue((businessId, day), out var sentValue) ? sentValue : null;
                // Today is also resent when a send is requested or the heartbeat has elapsed; past
                // days are resent only when their content changed, even when requested.
                var due = day == today
                    ? TodayDue(requestedNow, sentFingerprint, sentAt, fingerprint, now)
                    : sentFingerprint != fingerprint;
                if (!due)
                {
                    unchanged++;
                    continue;
                }

                // State is recorded only after the PUT returns, so a throw leaves this day and any
                // later days unrecorded and due on the next call.
                await centralApi.PutOwnerSummaryAsync(credential, summary, cancellationToken);
                state.SentFingerprints[(businessId, day)] = fingerprint;
                state.SentAt[(businessId, day)] = now;
                sent.Add(day);
            }

            // The sweep time is set only after every day has been processed, so a failed sweep is
            // retried on the next call.
            if (sweep)
            {
                state.LastRecentDaysSweep[businessId] = now;
            }

            return new OwnerSummarySendResponse(sent, unchanged);
        }
        finally
        {
            state.Gate.Release();
        }
    }

    /// <summary>
    /// Interprets midnight of the day as local time in the zone and returns it in UTC; for a UTC+3
    /// zone, midnight becomes 21:00 UTC on the previous day.
    /// </summary>
    private static DateTimeOffset LocalMidnightUtc(DateOnly day, TimeZoneInfo zone) =>
        new(TimeZoneInfo.ConvertTimeToUtc(day.ToDateTime(TimeOnly.MinValue), zone), TimeSpan.Zero);

    /// <summary>
    /// Cancelled-order void lines are appended after the check's own items; when adjustments or
    /// voids are null, empty collections are used instead.
    /// </summary>
    internal static OwnerCheckSummary ToOwnerCheck(
        CheckResponse check,
        IReadOnlyList<OwnerAdjustmentSummary>? adjustments = null,
        IEnumerable<OwnerCheckItemSummary>? cancelledOrderVoids = null) =>
        new(
            Id: check.Id,
            Number: check.Number,
            PlaceName: PlaceName(check),
            Channel: check.Channel,
            Status: check.Status,
            ClosedAt: check.ClosedAt,
            FirstClosedAt: check.FirstClosedAt,
            SubtotalKurus: check.SubtotalKurus,
            DiscountKurus: check.DiscountKurus,
            GrandTotalKurus: check.GrandTotalKurus,
            PaidKurus: check.SucceededPaymentTotalKurus,
            RefundedKurus: check.RefundedTotalKurus,
            Items: check.Items.Select(item => new OwnerCheckItemSummary(
                Name: item.Name,
                OptionSummary: item.OptionSummary,
                Quantity: item.Quantity,
                VoidedQuantity: item.VoidedQuantity,
                CompedQuantity: item.CompedQuantity,
                UnitPriceKurus: item.UnitPriceKurus,
                LineTotalKurus: item.LineTotalKurus))
                .Concat(cancelledOrderVoids ?? [])
                .ToArray(),
            Payments: check.Payments.Select(payment => new OwnerPaymentSummary(
                Method: payment.Method,
                Kind: payment.Kind,
                Status: payment.Status,
                AmountKurus: payment.AmountKurus,
                TipKurus: payment.TipKurus,
                IsReversed: payment.IsReversed,
                CompletedAt: payment.CompletedAt)).ToArray(),
            Adjustments: adjustments ?? [],
            GuestCount: check.GuestCount);

    /// <summary>
    /// A set service point always wins, even if its name is null; otherwise the label comes from
    /// the channel, for example "Oda 12" for a room check with number 12.
    /// </summary>
    private static string? PlaceName(CheckResponse check)
    {
        if (check.ServicePointId is not null)
        {
            return check.ServicePointName;
        }

        return check.Channel switch
        {
            SalesChannel.Takeaway => "Paket",
            SalesChannel.Room when check.RoomNumber is not null => $"Oda {check.RoomNumber}",
            SalesChannel.Room => "Oda hesabı",
            _ when !string.IsNullOrWhiteSpace(check.CustomerName) => "İsimli hesap",
            _ => "Hızlı satış",
        };
    }

    /// <summary>
    /// With the same fingerprint sent at 10:00, a call at 10:04 is not due and a call at 10:05 is
    /// due.
    /// </summary>
    internal static bool TodayDue(bool requestedNow, string? sentFingerprint, DateTimeOffset? sentAt, string fingerprint, DateTimeOffset now) =>
        requestedNow || sentFingerprint != fingerprint || sentAt is null || now - sentAt.Value >= TodayHeartbeatInterval;

    internal static string Fingerprint(OwnerDailySummary summary)
    {
        // GeneratedAt is cleared so that rebuilding identical data at a new time produces the same
        // hash.
        var stable = summary with { GeneratedAt = default };
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(stable, FingerprintOptions)));
    }
}
