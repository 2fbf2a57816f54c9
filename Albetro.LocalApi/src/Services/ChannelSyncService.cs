/*
 * Runs the channel sync for every business with an enabled cloud connection. For each business it
 * first applies the bookings central holds, reporting each outcome back, and then pushes
 * availability, which is computed after those bookings are applied. Per-business state is carried
 * from pass to pass in ChannelSyncState: the pause time and reason, booking ids already warned
 * about, the last cells pushed, and push timestamps. The change tracker is cleared before each
 * booking is applied and before availability is read, so no tracked entities carry over between
 * steps.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Endpoints;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Pushes per-channel-room-type-code availability to central and applies inbound channel bookings.
/// </summary>
public sealed partial class ChannelSyncService(
    AlbetroDbContext db,
    ICentralApiClient centralApi,
    ITerminalCredentialStore credentialStore,
    ChannelBookingService bookings,
    ChannelSyncState state,
    ILogger<ChannelSyncService> logger)
{
    /// <summary>How far ahead availability is published.</summary>
    internal const int HorizonNights = 365;

    /// <summary>Rows per availability PUT.</summary>
    internal const int PushBatchRows = 5000;

    /// <summary>
    /// Even unchanged, every row is re-pushed this often so a central that missed an update
    /// corrects itself.
    /// </summary>
    internal static readonly TimeSpan FullPushInterval = TimeSpan.FromHours(24);

    /// <summary>
    /// How long a business is paused when central reports that no channel manager is set up for it.
    /// </summary>
    internal static readonly TimeSpan NotConfiguredRetry = TimeSpan.FromMinutes(10);

    /// <summary>
    /// How long a business is paused when central answers 404 to the pending-bookings request.
    /// </summary>
    internal static readonly TimeSpan UnknownEndpointRetry = TimeSpan.FromHours(1);

    /// <summary>Every cloud-enabled business (each is an independent central registration); 0 when none.</summary>
    public async Task<ChannelSyncResult> SyncAllAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        var businessIds = await db.CloudConnections.AsNoTracking()
            .Where(x => x.IsEnabled)
            .Select(x => x.BusinessId)
            .ToListAsync(cancellationToken);
        // Totals are summed field by field: results (2,1,100) and (0,0,30) give (2,1,130).
        var total = ChannelSyncResult.None;
        // Businesses run one after another. An exception from one business propagates out of this
        // method and skips the remaining businesses in this pass.
        foreach (var businessId in businessIds)
        {
            var result = await SyncAsync(businessId, now, cancellationToken);
            total = new ChannelSyncResult(
                total.Applied + result.Applied, total.Issues + result.Issues, total.PushedRows + result.PushedRows);
        }

        return total;
    }

    /// <summary>
    /// One business's pass: nothing while it is paused or has no stored credential; otherwise the
    /// bookings central holds are applied and availability is pushed. Central reporting no channel
    /// setup, or not knowing the endpoint, pauses the business for a while.
    /// </summary>
    private async Task<ChannelSyncResult> SyncAsync(Guid businessId, DateTimeOffset now, CancellationToken cancellationToken)
    {
        var business = state.For(businessId);
        // The pause holds only while PausedUntil is strictly later than now; once now reaches it,
        // the pass runs again.
        if (business.PausedUntil is { } pausedUntil && pausedUntil > now)
        {
            return ChannelSyncResult.None;
        }

        var credential = await credentialStore.ReadAsync(businessId, cancellationToken);
        // With no credential the pass is skipped and the pause state is left as it is.
        if (string.IsNullOrEmpty(credential))
        {
            return ChannelSyncResult.None;
        }

        CentralChannelBookingsResponse pending;
        try
        {
            pending = await centralApi.GetPendingChannelBookingsAsync(credential, cancellationToken);
        }
        catch (CentralApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            business.PausedUntil = now + UnknownEndpointRetry;
            business.PauseReason = "Merkez kanal yöneticisi uç noktasını tanımıyor.";
            return ChannelSyncResult.None;
        }

        if (pending.Configured == false)
        {
            business.PausedUntil = now + NotConfiguredRetry;
            business.PauseReason = "Kanal yöneticisi merkezde kurulu değil.";
            return ChannelSyncResult.None;
        }

        // A successful fetch with channels configured clears any earlier pause.
        business.PausedUntil = null;
        business.PauseReason = null;
        var (applied, issues) = await ApplyPendingAsync(businessId, credential, business, pending, cancellationToken);
        // AlreadyApplied outcomes count as neither applied nor issues, so a pass that only sees
        // repeats leaves LastApplyAt unchanged.
        if (applied + issues > 0)
        {
            business.LastApplyAt = now;
        }

        var pushed = await PushAvailabilityAsync(businessId, credential, business, now, cancellationToken);
        return new ChannelSyncResult(applied, issues, pushed);
    }

    private async Task<(int Applied, int Issues)> ApplyPendingAsync(
        Guid businessId,
        string credential,
        ChannelSyncState.Business business,
        CentralChannelBookingsResponse pending,
        CancellationToken cancellationToken)
    {
        int applied = 0, issues = 0;
        foreach (var booking in pending.Bookings)
        {
            ChannelBookingMessage? message;
            try
            {
                // Malformed JSON throws, while a JSON null literal yields null. Both cases end up
                // in the unreadable branch below.
                message = JsonSerializer.Deserialize<ChannelBookingMessage>(booking.Message, ChannelJson.Options);
            }
            catch (JsonException)
            {
                message = null;
            }

            if (message == null)
            {
                // Not something this terminal speaks; leave it in the central queue
                // and move on so it never blocks other messages.
                if (business.Warned.Add(booking.Id))
                {
                    // Warned is kept across passes, so each unreadable booking id is logged once
                    // rather than on every poll.
                    logger.LogWarning("Kanal iletisi okunamadı; merkezin kuyruğunda bırakıldı ({BookingId}).", booking.Id);
                }

                continue;
            }

            // This clears any entities tracked while applying the previous booking, so a failed or
            // partial apply does not leak into this one.
            db.ChangeTracker.Clear();
            ChannelBookingResult result;
            try
            {
                result = await bookings.ApplyAsync(businessId, message, cancellationToken);
            }
            catch (ArgumentException ex)
            {
                // Validation failures become an Issue result, which is still reported to central
                // and counted as an issue.
                result = new ChannelBookingResult(ChannelBookingOutcome.Issue, null, null, ex.Message);
            }
            catch (Exception ex) when (
                ex is not OperationCanceledException && ex is not CentralApiException)
            {
                // The message is not reported and stays in central's queue to be retried on the
                // next pass. Cancellation and CentralApiException are excluded from this catch, so
                // they end the whole pass.
                db.ChangeTracker.Clear();
                if (business.Warned.Add(booking.Id))
                {
                    logger.LogWarning(
                        "Kanal iletisi uygulanamadı ({BookingId}): {ErrorType}", booking.Id, ex.GetType().Name);
                }

                continue;
            }

            // Central no longer holds the message; there is nothing to report back.
            try
            {
                // The message is capped at 500 characters; for example, a 620-character message is
                // sent as its first 500 characters.
                await centralApi.PostChannelBookingResultAsync(
                    credential,
                    booking.Id,
                    result.Outcome.ToString(),
                    result.Message.Length <= 500
                        ? result.Message
                        : result.Message[..500],
                    cancellationToken);
            }
            catch (CentralApiException ex) when (ex.ErrorCode == "channel_booking_not_found")
            {
            }

            switch (result.Outcome)
            {
                case ChannelBookingOutcome.Issue:
                    issues++;
                    break;
                case ChannelBookingOutcome.AlreadyApplied:
                    break;
                default:
                    applied++;
                    break;
            }
        }

        return (applied, issues);
    }

    private async Task<int> PushAvailabilityAsync(
        Guid businessId,
        string credential,
        ChannelSyncState.Business business,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        // The year published starts at the business's local night.
        db.ChangeTracker.Clear();
        // Only the business's local date is used as the start of the published range.
        var (today, _) = await NightCharges.LocalNowAsync(db, businessId, now, cancellationToken);

        var availability = await AccommodationEndpoints.ChannelAvailabilityAsync(
            db, businessId, today, today.AddDays(HorizonNights), cancellationToken);
        var desired = availability
            .Where(x => x.ChannelRoomTypeCode != null)
            .ToDictionary(x => (x.ChannelRoomTypeCode!, x.Date), x => (x.Available, x.PriceKurus));

        // Withdraw previously published (code, night) cells from today on whose code is no
        // longer mapped to any room type (removed or remapped): otherwise an OTA keeps booking
        // a room type this terminal will no longer accept.
        var mappedCodes = desired.Keys.Select(k => k.Item1).ToHashSet(StringComparer.Ordinal);
        // Only nights from today onward are withdrawn. For example, if code DBL was pushed for
        // tonight and tomorrow but is now unmapped, both cells are sent with zero availability and
        // no price.
        foreach (var stale in business.Pushed.Keys.Where(k => k.Item2 >= today && !mappedCodes.Contains(k.Item1)))
        {
            desired[stale] = (0, null);
        }

        // A full push happens when none has happened yet, or when at least 24 hours have passed:
        // last 10:00, now 10:00 the next day gives full.
        bool full = business.LastFullPush is not { } last || now - last >= FullPushInterval;
        // Outside a full push, only cells whose availability or price differs from the last pushed
        // value are sent. Sorting by code, then by date, keeps the batch contents deterministic.
        var send = desired
            .Where(x => full || !business.Pushed.TryGetValue(x.Key, out var previous) ||
                        previous.Item1 != x.Value.Item1 || previous.Item2 != x.Value.Item2)
            .OrderBy(x => x.Key.Item1, StringComparer.Ordinal)
            .ThenBy(x => x.Key.Item2)
            .Select(x => new CentralChannelAvailabilityRow(x.Key.Item1, x.Key.Item2, x.Value.Item1, x.Value.Item2))
            .ToList();

        // If a PUT throws, Pushed is not updated below, so the same differences are computed and
        // sent again on the next pass.
        foreach (var batch in send.Chunk(PushBatchRows))
        {
            await centralApi.PutChannelAvailabilityAsync(
                credential, new CentralChannelAvailabilityRequest(batch), cancellationToken);
        }

        // Withdrawn codes are left out, so their zero cells are sent once and not repeated on
        // later full pushes. Nights before today also drop out because the map is rebuilt from
        // desired.
        business.Pushed = desired
            .Where(x => mappedCodes.Contains(x.Key.Item1))
            .ToDictionary(x => x.Key, x => x.Value);
        if (full)
        {
            business.LastFullPush = now;
        }

        // LastPushAt and LastPushRows change only when rows were actually sent.
        if (send.Count > 0)
        {
            business.LastPushAt = now;
            business.LastPushRows = send.Count;
        }

        return send.Count;
    }
}
