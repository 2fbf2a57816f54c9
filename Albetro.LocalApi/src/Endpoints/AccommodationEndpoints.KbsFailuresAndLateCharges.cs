/*
 * Handles reception's follow-up work on police guest notifications and on room accounts still
 * owing money after check-out. Each handler first passes the business guard with Reception
 * permission. It then loads rows scoped to the business, changes status or adds a payment, queues
 * an audit event and saves once. It answers with a freshly read view rather than the changed row.
 * ValidateKbs and the settings builder check and present the connection to either police system.
 * LateChargesAsync computes each unpaid amount, and both the list handler and the payment handler
 * use it.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static partial class AccommodationEndpoints
{
    // ---------------------------------------------------------------- KBS

    /// <summary>
    /// Kolluğa gönderilmeyi bekleyen bildirimi yeniden sıraya alır; kabul edilmemiş olanın
    /// yeniden denendiği denetime yazılır. Yanıt rezervasyonun misafir listesidir.
    /// </summary>
    private static async Task<IResult> RetryKbsAsync(
        Guid businessId,
        Guid notificationId,
        KbsRetryRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken
    )
    {
        // A non-null guard is already the full response, for example a denial, and is returned
        // unchanged.
        var (guard, principal) = await GuardAsync(businessId, context, db, auth, cancellationToken, Permission.Reception);
        if (guard is not null)
            return guard;
        // The command id goes into the audit event, so an empty one is rejected before anything is
        // looked up.
        if (request.CommandId == Guid.Empty)
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["commandId"] = ["commandId zorunludur."],
            });

        // Matching on BusinessId as well as Id means another business's notification reads as 404,
        // not as a permission error.
        var notification = await db.KbsNotifications.SingleOrDefaultAsync(
            x => x.Id == notificationId && x.BusinessId == businessId,
            cancellationToken
        );
        if (notification is null)
            return Results.NotFound();

        // Read before Requeue changes the status, so the audit reflects the state the request
        // found. Requeuing a Pending notice writes no audit; only a Failed one counts as reopened.
        var reopened = notification.Status == KbsNotificationStatus.Failed;
        // A notification that KbsNotifications.Done reports as finished is left alone and nothing
        // is saved, yet the guest list is still returned, so repeating the call changes nothing.
        if (!KbsNotifications.Done(notification.Status))
        {
            if (reopened)
                CafeEndpoints.AddAudit(db, businessId, request.CommandId, "kbs.notification_retried", nameof(KbsNotification), notification.Id,
                    new { notification.ReservationId, Kind = notification.Kind.ToString() });
            // The audit entry and the requeued notification go out in the one SaveChangesAsync
            // call below, so they are stored together or not at all.
            KbsNotifications.Requeue(notification, DateTimeOffset.UtcNow);
            await db.SaveChangesAsync(cancellationToken);
        }

        // SingleAsync throws instead of returning null when no reservation has the notification's
        // ReservationId.
        var reservation = await db.Reservations
            .AsNoTracking()
            .SingleAsync(x => x.Id == notification.ReservationId, cancellationToken);
        return Results.Ok(await GuestsResponseAsync(reservation, db, cancellationToken));
    }

    /// <summary>
    /// Elle düzeltilen bildirimi listeden indirir. Bekleyen bildirim kapatılamaz; kabul edilmemiş
    /// olan kapatılır ve olay denetime yazılır. Neyin düzeltildiği kayıtta kalsın diye
    /// `LastError` sıfırlanmaz.
    /// </summary>
    private static async Task<IResult> ResolveKbsAsync(
        Guid businessId,
        Guid notificationId,
        KbsRetryRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken
    )
    {
        var (guard, principal) = await GuardAsync(businessId, context, db, auth, cancellationToken, Permission.Reception);
        if (guard is not null)
            return guard;
        if (request.CommandId == Guid.Empty)
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["commandId"] = ["commandId zorunludur."],
            });

        var notification = await db.KbsNotifications.SingleOrDefaultAsync(
            x => x.Id == notificationId && x.BusinessId == businessId,
            cancellationToken
        );
        if (notification is null)
            return Results.NotFound();
        // Answered with 409 and code kbs_notification_pending, leaving the notice untouched.
        if (notification.Status == KbsNotificationStatus.Pending)
            return Results.Conflict(new { error = "Bildirim kolluğa gönderilmeyi bekliyor; yalnız kabul edilmeyen bildirim elle düzeltildi diye kapatılır.", code = "kbs_notification_pending" });
        // Any other status, such as one already Resolved, falls through unchanged, so resolving
        // twice just returns the list again.
        if (notification.Status == KbsNotificationStatus.Failed)
        {
            notification.Status = KbsNotificationStatus.Resolved;
            notification.UpdatedAt = DateTimeOffset.UtcNow;
            // The audit payload copies LastError, so the rejection that was fixed by hand stays on
            // record next to the resolution.
            CafeEndpoints.AddAudit(db, businessId, request.CommandId, "kbs.notification_resolved", nameof(KbsNotification), notification.Id,
                new { notification.ReservationId, Kind = notification.Kind.ToString(), notification.LastError });
            await db.SaveChangesAsync(cancellationToken);
        }
        // The refreshed failed list is returned instead of the single notification, and a resolved
        // item no longer appears in it.
        return Results.Ok(await FailedNotificationsAsync(businessId, db, cancellationToken));
    }

    /// <summary>Kolluğa kabul edilmemiş bildirimler.</summary>
    private static async Task<IResult> GetFailedKbsAsync(
        Guid businessId,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken
    )
    {
        var (guard, principal) = await GuardAsync(businessId, context, db, auth, cancellationToken, Permission.Reception);
        if (guard is not null)
            return guard;
        return Results.Ok(await FailedNotificationsAsync(businessId, db, cancellationToken));
    }

    /// <summary>
    /// The joins are inner joins, so a notification whose reservation, room or guest row is missing
    /// is left out. Take runs after ordering by CreatedAt, so at most KbsFailedListLimit of the
    /// oldest matching notices are returned.
    /// </summary>
    private static async Task<KbsFailedNotificationsResponse> FailedNotificationsAsync(Guid businessId, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        // Rejected notices, and pending ones that have already failed to go out at least once.
        var rows = await (
                from notification in db.KbsNotifications.AsNoTracking()
                join reservation in db.Reservations.AsNoTracking() on notification.ReservationId equals reservation.Id
                join room in db.Rooms.AsNoTracking() on reservation.RoomId equals room.Id
                join guest in db.ReservationGuests.AsNoTracking() on notification.ReservationGuestId equals guest.Id
                where notification.BusinessId == businessId
                    && (notification.Status == KbsNotificationStatus.Failed
                        || notification.Status == KbsNotificationStatus.Pending && notification.Attempts > 0)
                orderby notification.CreatedAt
                select new
                {
                    notification.Id,
                    notification.ReservationId,
                    RoomNumber = room.Number,
                    reservation.GuestName,
                    guest.SortOrder,
                    guest.FirstName,
                    guest.LastName,
                    notification.Kind,
                    notification.LastError,
                    notification.CreatedAt,
                    ReservationStatus = reservation.Status,
                })
            .Take(KbsFailedListLimit)
            .ToListAsync(cancellationToken);
        // Null name parts format as empty text and Trim drops the spare space: first name null and
        // last name "Demir" gives "Demir". A null LastError becomes an empty string.
        return new KbsFailedNotificationsResponse(
            rows.Select(x => new KbsFailedNotificationResponse(
                x.Id,
                x.ReservationId,
                x.RoomNumber,
                x.GuestName,
                x.SortOrder,
                $"{x.FirstName} {x.LastName}".Trim(),
                x.Kind.ToString(),
                x.LastError ?? string.Empty,
                x.CreatedAt,
                x.ReservationStatus.ToString()
            )).ToArray()
        );
    }

    /// <summary>
    /// Records every field error in the caller's dictionary instead of stopping at the first. It
    /// returns null when the dictionary holds any entry, including ones added before the call. On
    /// success it yields the facility code with all whitespace removed, the trimmed user name and
    /// the password exactly as typed.
    /// </summary>
    private static (
        KbsSystem system,
        string facilityCode,
        string? userName,
        string? password
    )? ValidateKbs(string systemName, string? facilityCodeText, string? userNameText, string? passwordText, Dictionary<string, string[]> errors)
    {
        // Sadece iki gerçek sistem seçilebilir. Enum.TryParse sayısal kodu da "tanınan" saydığı
        // için rakam içeren ad reddedilir.
        var system = Enum.TryParse<KbsSystem>(systemName, ignoreCase: false, out var parsed)
            && Enum.IsDefined(parsed)
            && !systemName.Any(char.IsDigit)
            ? parsed
            : (KbsSystem?)null;
        // With no valid system, jandarma stays false below, so the facility code and user name are
        // still checked under the Emniyet rules and their errors are reported too.
        if (system is null)
            errors["system"] = ["Sistem Emniyet ya da Jandarma olmalıdır."];
        // Jandarma'nın karakol kodu rakamdan oluşuyor; Emniyet'in TesisKodu alfanümerik.
        var jandarma = system == KbsSystem.Jandarma;
        // All whitespace is removed, not just the ends: "AB 12 3" becomes "AB123".
        var facilityCode = new string((facilityCodeText ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (facilityCode.Length == 0)
            errors["facilityCode"] = ["Tesis kodunu yazın."];
        else if (jandarma)
        {
            // A Jandarma code must be ASCII digits only and no longer than
            // KbsJandarmaFacilityCodeLength.
            if (facilityCode.Length > KbsJandarmaFacilityCodeLength ||
                !facilityCode.All(char.IsAsciiDigit))
                errors["facilityCode"] = ["Jandarma tesis kodu yalnız rakamdan oluşur (karakolun verdiği kod)."];
        }
        else if (facilityCode.Length > KbsFacilityCodeLength ||
                 !facilityCode.All(char.IsAsciiLetterOrDigit))
            errors["facilityCode"] = [$"Tesis kodu en fazla {KbsFacilityCodeLength} harf ya da rakam olabilir."];
        // A blank or whitespace-only user name becomes null, which the Emniyet branch accepts and
        // the Jandarma branch rejects.
        var userName = string.IsNullOrWhiteSpace(userNameText) ? null : userNameText.Trim();
        if (jandarma)
        {
            // Inner spaces are removed too, so "123 456 789 01" is checked as an 11-digit identity
            // number.
            userName = userName is null ? null : new string(userName.Where(c => !char.IsWhiteSpace(c)).ToArray());
            if (userName is null)
                errors["userName"] = ["Web servis yetkilisinin T.C. kimlik numarasını yazın."];
            else if (!GuestIdentity.IsValidTurkishId(userName))
                errors["userName"] = ["Kullanıcı adı web servis yetkilisinin T.C. kimlik numarasıdır; 11 haneyi denetleyin."];
        }
        else if (userName?.Length > KbsUserNameLength)
            errors["userName"] = [$"Kullanıcı adı en fazla {KbsUserNameLength} karakter olabilir."];
        // The password is not trimmed; only an all-whitespace value is treated as absent (null).
        var password = string.IsNullOrWhiteSpace(passwordText) ? null : passwordText;
        // Jandarma and Emniyet passwords have separate length limits.
        var passwordLimit = jandarma ? KbsJandarmaPasswordLength : KbsPasswordLength;
        if (password?.Length > passwordLimit)
            errors["password"] = [$"Şifre en fazla {passwordLimit} karakter olabilir."];
        // Checking system for null here is what makes the cast on the next line sound.
        if (errors.Count > 0 || system is null)
            return null;
        return ((KbsSystem)system, facilityCode, userName, password);
    }

    /// <summary>
    /// Only a Sent outcome gets the fixed success text naming the system. Any other outcome shows
    /// the transport's own message, or a default refusal when that is null.
    /// </summary>
    private static string TestMessage(KbsSystem system, KbsSendResult test) => test.Outcome switch
    {
        KbsSendOutcome.Sent => $"Bağlantı kuruldu: {SystemName(system)} tesis kodunu, kullanıcıyı ve şifreyi kabul etti.",
        _ => test.Message ?? "Kolluk bağlantıyı kabul etmedi.",
    };

    private static IResult KbsPasswordRequired(string message) =>
        Results.ValidationProblem(new Dictionary<string, string[]> { ["password"] = [message] });

    /// <summary>Ayarın kendisi — her istekte sağlayıcı durumuyla birlikte üretilir.</summary>
    private static async Task<KbsSettingsResponse> KbsSettingsResponseAsync(Guid businessId, AlbetroDbContext db, IKbsTransport transport, CancellationToken cancellationToken)
    {
        // With no stored connection the response falls back to Jandarma, empty code and user name,
        // no password and disabled. The password itself is never returned, only whether
        // PasswordSetAt is set.
        var connection = await db.KbsConnections.AsNoTracking().SingleOrDefaultAsync(x => x.BusinessId == businessId, cancellationToken);
        // Counting is grouped by status in the database. Summing a filtered group gives 0 when
        // that status has no rows.
        var counts = await db.KbsNotifications.AsNoTracking()
            .Where(x => x.BusinessId == businessId
                && (x.Status == KbsNotificationStatus.Pending || x.Status == KbsNotificationStatus.Failed))
            .GroupBy(x => x.Status)
            .Select(x => new { Status = x.Key, Count = x.Count() })
            .ToListAsync(cancellationToken);
        // Only the systems this Server can send to are offered.
        return new KbsSettingsResponse(
            (connection?.System ?? KbsSystem.Jandarma).ToString(),
            connection?.FacilityCode ?? string.Empty,
            connection?.UserName ?? string.Empty,
            connection?.PasswordSetAt is not null,
            connection?.Enabled ?? false,
            Enum.GetValues<KbsSystem>().Where(transport.Supports).Select(x => x.ToString()).ToList(),
            await GuestIdentityRequiredAsync(businessId, db, cancellationToken),
            counts.Where(x => x.Status == KbsNotificationStatus.Pending).Sum(x => x.Count),
            counts.Where(x => x.Status == KbsNotificationStatus.Failed).Sum(x => x.Count));
    }

    /// <summary>
    /// Any value other than Jandarma is named Emniyet.
    /// </summary>
    private static string SystemName(KbsSystem system) => system == KbsSystem.Jandarma ? "Jandarma" : "Emniyet";
    private static string SystemDative(KbsSystem system) => system == KbsSystem.Jandarma ? "Jandarma'ya" : "Emniyet'e";

    /// <summary>
    /// Routes are relative to the group. The guid constraint keeps paths with a non-guid checkId
    /// from matching.
    /// </summary>
    private static void MapLateChargeEndpoints(RouteGroupBuilder group)
    {
        group.MapGet("/late-charges", GetLateChargesAsync);
        group.MapPost("/late-charges/{checkId:guid}/payments", PayLateChargeAsync);
        group.MapPost("/late-charges/{checkId:guid}/acknowledge", AcknowledgeLateChargeAsync);
    }

    // ---------------------------------------------------------------- Çıkış sonrası ödemediler

    /// <summary>
    /// Denetim kaydının verisindeki `unpaidKurus` alanını okur; alan yoksa ya da veri
    /// okunamazsa sıfır sayılır.
    /// </summary>
    private static long AcknowledgedUnpaid(string dataJson)
    {
        // Parse failures are caught below; any other exception is not.
        try
        {
            using var data = JsonDocument.Parse(dataJson);
            // The value must be a JSON number that fits in Int64; a string such as "500" or a
            // fractional number reads as 0.
            return data.RootElement.TryGetProperty("unpaidKurus", out var value) && value.TryGetInt64(out var amount)
                ? amount
                : 0;
        }
        catch (JsonException)
        {
            // Unreadable audit data counts as an acknowledgment of 0, so it hides nothing.
            return 0;
        }
    }

    /// <summary>
    /// Room accounts of stays checked out within the last LateChargeWindowDays days that still carry
    /// an unpaid amount, oldest check-out first. An acknowledged account is listed again only once
    /// its unpaid amount grows past the acknowledged one.
    /// </summary>
    private static async Task<List<LateCharge>> LateChargesAsync(
        AlbetroDbContext db,
        Guid businessId,
        CancellationToken cancellationToken
    )
    {
        // A rolling window from the current UTC time, not from the start of a day.
        var since = DateTimeOffset.UtcNow.AddDays(-LateChargeWindowDays);
        // Only room-channel checks in an active status are read, joined to reservations checked
        // out within the window. Check.ReservationId is nullable, so reservation.Id is cast to
        // Guid? for the join.
        var checks = await (
                from check in db.Checks.AsNoTracking()
                join reservation in db.Reservations.AsNoTracking() on check.ReservationId equals (Guid?)reservation.Id
                join room in db.Rooms.AsNoTracking() on reservation.RoomId equals room.Id
                where check.BusinessId == businessId && check.Channel == SalesChannel.Room
                    && CafeEndpoints.ActiveCheckStatuses.Contains(check.Status)
                    && reservation.Status == ReservationStatus.CheckedOut && reservation.CheckedOutAt >= since
                orderby reservation.CheckedOutAt
                select new
                {
                    check.Id,
                    check.Number,
                    check.GrandTotalKurus,
                    ReservationId = reservation.Id,
                    reservation.GuestName,
                    reservation.CheckedOutAt,
                    RoomNumber = room.Number,
                })
            .ToListAsync(cancellationToken);
        // All payments for these checks are fetched in one query and summed per check in memory
        // below.
        var checkIds = checks.Select(x => x.Id).ToList();
        var payments = await db.Payments.AsNoTracking()
            .Where(x => checkIds.Contains(x.CheckId))
            .ToListAsync(cancellationToken);
        // When a check was acknowledged more than once, the largest acknowledged amount wins.
        var acknowledged = (await db.AuditEvents.AsNoTracking()
                .Where(x => x.BusinessId == businessId && x.EventType == LateChargeAcknowledgedEvent
                    && x.EntityId != null && checkIds.Contains(x.EntityId.Value))
                .Select(x => new { x.EntityId, x.DataJson })
                .ToListAsync(cancellationToken))
            .GroupBy(x => x.EntityId!.Value)
            .ToDictionary(x => x.Key, x => x.Max(y => AcknowledgedUnpaid(y.DataJson)));
        // Unpaid is GrandTotalKurus minus EffectivePaid. For example, a total of 50,000 with
        // 30,000 paid leaves 20,000. If acknowledged at 20,000 it is hidden, and a later 5,000
        // charge makes it 25,000 and lists it again. Without an acknowledgment the default of 0
        // applies, so only positive amounts appear.
        return checks
            .Select(x => new LateCharge(x.Id, x.Number, x.ReservationId, x.GuestName, x.CheckedOutAt, x.RoomNumber,
                x.GrandTotalKurus - CheckPaymentTotals.EffectivePaid(payments.Where(y => y.CheckId == x.Id))))
            .Where(x => x.UnpaidKurus > acknowledged.GetValueOrDefault(x.CheckId) && x.UnpaidKurus > 0)
            .ToList();
    }

    private static async Task<IResult> GetLateChargesAsync(
        Guid businessId,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken
    )
    {
        var (guard, _) = await GuardAsync(businessId, context, db, auth, cancellationToken, Permission.Reception);
        if (guard is not null)
            return guard;
        return Results.Ok(await LateChargesAsync(db, businessId, cancellationToken));
    }

    /// <summary>
    /// Çıkıştan sonra düşen ödenmemiş tutarı resepsiyonda tahsil eder. Ödeme kasa vardiyasına
    /// bağlanmaz ve en fazla ödenmemiş tutar kadar olabilir; aynı komut yeniden gelirse ilk
    /// ödemenin sonucu döner.
    /// </summary>
    private static async Task<IResult> PayLateChargeAsync(
        Guid businessId,
        Guid checkId,
        RoomPaymentRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken
    )
    {
        var (guard, principal) = await GuardAsync(businessId, context, db, auth, cancellationToken, Permission.Reception);
        if (guard is not null)
            return guard;

        // Field errors are collected together so the client sees all of them in one response.
        var errors = new Dictionary<string, string[]>();
        if (request.CommandId == Guid.Empty)
            errors["commandId"] = ["commandId zorunludur."];
        // The upper bound is MaxDepositKurus; zero and negative amounts are rejected.
        if (request.AmountKurus <= 0 || request.AmountKurus > MaxDepositKurus)
            errors["amountKurus"] = [$"Ödeme tutarı sıfırdan büyük ve en çok 10.000.000 ₺ olmalıdır."];
        if (!RoomPaymentMethods.Contains(request.Method))
            errors["method"] = ["Ödeme nakit, kart ya da havaleyle alınır."];
        if (errors.Count > 0)
            return Results.ValidationProblem(errors);
        // Web istemcisi bu uç noktadan ödeme alamaz; ödeme resepsiyon ekranından alınır.
        if (principal.IsWebUser)
            return Forbidden("Ödemeyi resepsiyon ekranından alın.");

        // Idempotency check by CommandId within the business, before the late charge is looked up. A repeated
        // command returns the first payment's result even if the charge has since been paid off or
        // the amount now exceeds what is unpaid.
        var existing = await db.Payments.AsNoTracking().SingleOrDefaultAsync(x => x.CommandId == request.CommandId && x.BusinessId == businessId, cancellationToken);
        // A replay returns 200 with the stored payment's response, built from its own CheckId, not
        // 201 with the route's check.
        if (existing is not null)
            return Results.Ok(await RoomPaymentResponseAsync(existing.Id, existing.CheckId, db, cancellationToken));

        // The whole list is recomputed and this check picked from it. A check outside the window,
        // fully paid, or acknowledged at its current amount is not found here.
        var lateCharge = (await LateChargesAsync(db, businessId, cancellationToken))
            .SingleOrDefault(x => x.CheckId == checkId);
        if (lateCharge is null)
            return Results.Conflict(new { error = "Bu hesapta çıkıştan sonra düşen ödenmemiş tutar yok.", code = "late_charge_not_found" });
        // For example, with 20,000 unpaid a request for 25,000 gets a 409 that carries unpaidKurus
        // so the client can offer the exact figure.
        if (request.AmountKurus > lateCharge.UnpaidKurus)
            return Results.Conflict(new
            {
                error = $"Hesapta {Money(lateCharge.UnpaidKurus)} ödenmemiş; ödeme bundan büyük olamaz.",
                code = "room_payment_too_large",
                unpaidKurus = lateCharge.UnpaidKurus,
            });

        var now = DateTimeOffset.UtcNow;
        // Recorded as an exact payment: tendered equals amount, with no change and no tip.
        var payment = new Payment
        {
            BusinessId = businessId,
            CheckId = checkId,
            CommandId = request.CommandId,
            CashShiftId = null,
            Method = request.Method,
            Status = PaymentStatus.Succeeded,
            AmountKurus = request.AmountKurus,
            TenderedAmountKurus = request.AmountKurus,
            ChangeAmountKurus = 0,
            TipKurus = 0,
            ExternalReference = ReceptionPaymentReference,
            StartedAt = now,
            CompletedAt = now,
        };
        db.Payments.Add(payment);
        // remainingKurus is worked out before saving, e.g. 20,000 unpaid minus 5,000 paid gives
        // 15,000.
        CafeEndpoints.AddAudit(db, businessId, request.CommandId, LateChargePaidEvent, nameof(Payment), payment.Id,
            new {
                lateCharge.GuestName,
                lateCharge.ReservationId,
                checkId,
                lateCharge.RoomNumber,
                method = payment.Method.ToString(),
                payment.AmountKurus,
                remainingKurus = lateCharge.UnpaidKurus - request.AmountKurus,
            });
        // The outbox event is saved in the same SaveChangesAsync call as the payment, so the event
        // exists only if the payment does.
        db.OutboxEvents.Add(new OutboxEvent
        {
            BusinessId = businessId,
            AggregateType = nameof(Payment),
            AggregateId = payment.Id,
            EventType = "payment.succeeded",
            PayloadJson = JsonSerializer.Serialize(new
            {
                paymentId = payment.Id,
                checkId,
                method = payment.Method.ToString(),
                amountKurus = payment.AmountKurus,
            }),
        });

        // A unique violation is how a concurrent request with the same CommandId shows up when it
        // saved first.
        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException exception) when (exception.InnerException is PostgresException { SqlState: PostgresErrorCodes.UniqueViolation })
        {
            // Clearing the tracker discards the unsaved payment, audit and outbox entries so the
            // lookup below starts clean.
            db.ChangeTracker.Clear();
            var racing = await db.Payments
                .AsNoTracking()
                .SingleOrDefaultAsync(x => x.CommandId == request.CommandId && x.BusinessId == businessId, cancellationToken);
            // If the other request's payment is found, its result is returned as a replay.
            // Otherwise another unique constraint failed and the client is told to retry.
            return racing is not null
                ? Results.Ok(await RoomPaymentResponseAsync(racing.Id, racing.CheckId, db, cancellationToken))
                : Results.Conflict(new { error = "Hesap bu arada değişti; yeniden deneyin.", code = "room_account_changed" });
        }

        // The Location header points to the check, not to the payment.
        var location = $"/api/v1/businesses/{businessId}/checks/{checkId}";
        var response = await RoomPaymentResponseAsync(payment.Id, checkId, db, cancellationToken);
        return Results.Created(location, response);
    }
}
