/*
 * Serves the HTTP endpoints for a business's cash register shifts and its sales report. The shift
 * endpoints authorise the session and the cash-shift permission, resolve the device's register
 * scope through CashShiftService, and use client command ids so that a retried open, movement or
 * close returns the first result instead of acting twice. Each change is saved together with an
 * audit event. Shift responses use live totals while the shift is open and the stored close
 * snapshot afterwards, then are masked when blind counting applies. The sales report reads the
 * payment ledger, closed checks, order items, tickets, audit adjustments and deposits for a
 * half-open window and compares it with a previous window.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static partial class CashManagementEndpoints
{
    /// <summary>
    /// Registers every route under one business-scoped group. The guid constraint makes a non-guid
    /// businessId fail route matching before any handler runs. The same builder is returned so that
    /// further mappings can chain.
    /// </summary>
    public static IEndpointRouteBuilder MapCashManagementEndpoints(this IEndpointRouteBuilder routes)
    {
        var group = routes.MapGroup("/api/v1/businesses/{businessId:guid}");
        group.MapGet("/cash-shifts/current", GetCurrentShiftAsync);
        group.MapGet("/cash-shifts/current/status", GetCurrentShiftStatusAsync);
        group.MapGet("/cash-shifts/history", GetShiftHistoryAsync);
        group.MapPost("/cash-shifts/open", OpenShiftAsync);
        group.MapPost("/cash-shifts/{shiftId:guid}/movements", CreateMovementAsync);
        group.MapPost("/cash-shifts/{shiftId:guid}/close", CloseShiftAsync);
        group.MapGet("/reports/sales", GetSalesReportAsync);
        return routes;
    }

    /// <summary>
    /// Returns 204 when the device has no current shift. Otherwise it returns the shift with live
    /// totals, masked by HideForBlindCountAsync for callers without management rights when blind
    /// counting is on.
    /// </summary>
    private static async Task<IResult> GetCurrentShiftAsync(
        Guid businessId, HttpContext context, AlbetroDbContext db, SessionAuthService sessionAuth,
        CashShiftService cashShifts, CancellationToken cancellationToken)
    {
        var (principal, failure) = await AuthorizeFinancialAsync(
            context, businessId, db, sessionAuth, cancellationToken);
        if (failure is not null) return failure;

        var shift = await cashShifts.GetCurrentForDeviceAsync(context, businessId, principal!, db, cancellationToken);
        if (shift is null) return Results.NoContent();

        var response = await BuildShiftResponseAsync(shift, db, cancellationToken);
        return Results.Ok(await HideForBlindCountAsync(response, businessId, principal!, db, cancellationToken));
    }

    /// <summary>
    /// Reports only whether a current shift exists, so it needs a session but not the cash-shift
    /// permission that the other shift endpoints require. No amounts are returned.
    /// </summary>
    private static async Task<IResult> GetCurrentShiftStatusAsync(
        Guid businessId, HttpContext context, AlbetroDbContext db, SessionAuthService sessionAuth,
        CashShiftService cashShifts, CancellationToken cancellationToken)
    {
        var principal = await sessionAuth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        if (principal is null) return Results.Unauthorized();

        var shift = await cashShifts.GetCurrentForDeviceAsync(context, businessId, principal, db, cancellationToken);
        return Results.Ok(new CashShiftStatusResponse(shift is not null));
    }

    /// <summary>
    /// Lists up to take shifts, open ones first, optionally bounded by a date range and optionally
    /// across all registers of the business.
    /// </summary>
    private static async Task<IResult> GetShiftHistoryAsync(
        Guid businessId,
        int? take,
        DateTimeOffset? from,
        DateTimeOffset? to,
        bool? allRegisters,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService sessionAuth,
        CashShiftService cashShifts,
        CancellationToken cancellationToken)
    {
        var (principal, failure) = await AuthorizeFinancialAsync(
            context, businessId, db, sessionAuth, cancellationToken);
        if (failure is not null) return failure;

        // Sorgu zamanları UTC'ye çevrilir.
        from = QueryTime.Utc(from);
        to = QueryTime.Utc(to);
        // A range needs both ends; a request with a single bound is rejected rather than treated
        // as open-ended.
        if (from.HasValue != to.HasValue)
            return Validation("range", "Başlangıç ve bitiş tarihi birlikte gönderilmelidir.");
        // Start must be strictly before end, so equal bounds are rejected. A range from the 1st of
        // a month to the 5th of the next month spans about 35 days and is also rejected.
        if (from is DateTimeOffset start && to is DateTimeOffset end
            && (start >= end || end - start > TimeSpan.FromDays(31)))
            return Validation("range", "Tarih aralığı geçerli olmalı ve 31 günü aşmamalıdır.");

        // A missing take gives 30. Values are clamped to 1..100, so 0 becomes 1 and 500 becomes
        // 100.
        var count = Math.Clamp(take ?? 30, 1, 100);
        IQueryable<CashShift> query;
        // Only an explicit true widens the query. Null or false keep the device-scoped history
        // that CashShiftService returns.
        if (allRegisters == true)
        {
            // Bütün kasaların vardiyaları rapor yetkisi gerektirir.
            var reportAllowed = await PermissionGate.AllowsAsync(
                db, businessId, principal!, Permission.Reports, cancellationToken);
            if (!reportAllowed)
                return Results.Json(
                    new ErrorResponse("Bütün kasaların vardiyaları için rapor yetkisi gerekir."),
                    statusCode: StatusCodes.Status403Forbidden);

            query = db.CashShifts.AsNoTracking().Where(x => x.BusinessId == businessId);
        }
        else
        {
            // The service decides which shifts this device may see. The date filter and ordering
            // below are applied on top of whatever query it returns.
            query = await cashShifts.HistoryForDeviceAsync(
                context, businessId, principal!, db, cancellationToken);
        }

        // Example: with a range of 10:00–18:00, a shift opened at 08:00 and closed at 11:00
        // overlaps and is kept, while a shift closed at 09:59 is dropped.
        if (from is DateTimeOffset rangeStart && to is DateTimeOffset rangeEnd)
        {
            // Çakışma: vardiya aralığı ile seçili aralık kesişiyor (açık vardiyanın
            // kapanışı henüz yok — çalışan kasa da listede görünmelidir).
            query = query.Where(x =>
                x.OpenedAt < rangeEnd && (x.ClosedAt == null || x.ClosedAt >= rangeStart));
        }

        // Open shifts sort first (key 0), then the rest newest first by close time, falling back
        // to open time. Take is applied after sorting, so the cap keeps the most recent rows.
        var shifts = await query
            .OrderBy(x => x.ClosedAt == null ? 0 : 1)
            .ThenByDescending(x => x.ClosedAt ?? x.OpenedAt)
            .Take(count)
            .ToListAsync(cancellationToken);

        var responses = new List<CashShiftResponse>(shifts.Count);
        // Each shift is built and masked one at a time, so every row runs its own totals, user and
        // movement queries.
        foreach (var shift in shifts)
            responses.Add(await HideForBlindCountAsync(
                await BuildShiftResponseAsync(shift, db, cancellationToken),
                businessId, principal!, db, cancellationToken));
        return Results.Ok(responses);
    }

    /// <summary>
    /// Opens a shift for the resolved register scope. The client's CommandId makes the call
    /// idempotent.
    /// </summary>
    private static async Task<IResult> OpenShiftAsync(
        Guid businessId,
        OpenCashShiftRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService sessionAuth,
        CashShiftService cashShifts,
        LicenseService licenses,
        CancellationToken cancellationToken)
    {
        // Validation runs before authorisation, so a malformed request gets 400 even without a
        // session.
        if (request.CommandId == Guid.Empty)
            return Validation(nameof(request.CommandId), "commandId zorunludur.");
        // Zero opening cash is allowed; only negative amounts are rejected.
        if (request.OpeningCashKurus < 0)
            return Validation(nameof(request.OpeningCashKurus), "Açılış nakdi negatif olamaz.");

        var (principal, failure) = await AuthorizeFinancialAsync(
            context, businessId, db, sessionAuth, cancellationToken);
        if (failure is not null) return failure;

        var scope = await cashShifts.ResolveScopeAsync(
            context, businessId, principal!, db, cancellationToken);
        var existing = await cashShifts.GetCurrentForDeviceAsync(
            context, businessId, principal!, db, cancellationToken);
        // The command-id lookup is handled before the existing-shift conflict. That way, a retry
        // of an open that already succeeded returns that shift with 200 instead of reporting a
        // conflict with itself.
        var byCommand = await db.CashShifts.AsNoTracking()
            .SingleOrDefaultAsync(x => x.OpenCommandId == request.CommandId, cancellationToken);
        if (byCommand is not null)
        {
            // A matching command counts as a replay only when business, register and device mode
            // all equal the current scope. The same id reused from another register yields 409.
            return byCommand.BusinessId == businessId
                       && byCommand.RegisterId == scope.RegisterId
                       && byCommand.DeviceMode == scope.DeviceMode
                ? Results.Ok(await HideForBlindCountAsync(
                    await BuildShiftResponseAsync(byCommand, db, cancellationToken),
                    businessId, principal!, db, cancellationToken))
                : Results.Conflict(new ErrorResponse("commandId farklı kasa veya işletmede kullanılmış."));
        }
        if (existing is not null)
        {
            // Açık vardiya varsa çakışma, var olan vardiyanın kimliğiyle döner.
            return Results.Conflict(new CashShiftOpenConflictResponse(
                scope.IsShared
                    ? "İşletmenin ortak kasası zaten açık."
                    : "Bu cihazda zaten açık bir kasa vardiyası var.",
                existing.Id));
        }

        // The licence check comes after the replay and conflict branches, so retries and conflict
        // answers are still given while new shifts are blocked.
        var canStart = await licenses.CanStartNewSaleAsync(businessId, cancellationToken);
        if (!canStart)
        {
            return Results.Json(new ErrorResponse(
                "Lisans yeni kasa vardiyası açmaya izin vermiyor. Mevcut vardiya ve açık hesaplar tamamlanabilir.",
                "license_new_shift_blocked"), statusCode: StatusCodes.Status403Forbidden);
        }
        var openedAt = DateTimeOffset.UtcNow;
        // Expected cash starts equal to the opening float; closing the shift later overwrites it
        // with computed totals.
        var shift = new CashShift
        {
            BusinessId = businessId,
            RegisterId = scope.RegisterId,
            RegisterName = scope.RegisterName,
            DeviceMode = scope.DeviceMode,
            OpenedByUserId = principal!.UserId,
            OpenCommandId = request.CommandId,
            Status = CashShiftStatus.Open,
            OpeningCashKurus = request.OpeningCashKurus,
            ExpectedCashKurus = request.OpeningCashKurus,
            OpenedAt = openedAt
        };
        db.CashShifts.Add(shift);
        // The audit event is only added to the context here. It is written by the same
        // SaveChangesAsync as the shift, so neither is stored without the other.
        AddAudit(db, businessId, principal.UserId, request.CommandId, "cash_shift.opened",
            nameof(CashShift), shift.Id, null, new
            {
                shift.RegisterId, shift.RegisterName, shift.DeviceMode, shift.OpeningCashKurus, openedAt
            });
        // A unique violation on save means a concurrent request stored a conflicting shift first,
        // and it is answered with 409. Other update errors propagate.
        try { await db.SaveChangesAsync(cancellationToken); }
        catch (DbUpdateException exception)
            when (exception.InnerException is PostgresException { SqlState: PostgresErrorCodes.UniqueViolation })
        {
            return Results.Conflict(new ErrorResponse("Kasa vardiyası başka bir işlem tarafından açıldı."));
        }

        // Location points at the new shift id, and the body is masked the same way as the other
        // shift reads.
        var location = $"/api/v1/businesses/{businessId}/cash-shifts/{shift.Id}";
        return Results.Created(location, await HideForBlindCountAsync(
            await BuildShiftResponseAsync(shift, db, cancellationToken),
            businessId, principal, db, cancellationToken));
    }

    /// <summary>
    /// Records a cash-in or cash-out against the device's current open shift, using the same
    /// command-id replay scheme as opening.
    /// </summary>
    private static async Task<IResult> CreateMovementAsync(
        Guid businessId,
        Guid shiftId,
        CreateCashMovementRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService sessionAuth,
        CashShiftService cashShifts,
        CancellationToken cancellationToken)
    {
        // Errors are collected in one dictionary so that a single 400 reports every invalid field.
        var errors = new Dictionary<string, string[]>();
        if (request.CommandId == Guid.Empty) errors[nameof(request.CommandId)] = ["commandId zorunludur."];
        if (request.AmountKurus <= 0) errors[nameof(request.AmountKurus)] = ["Tutar sıfırdan büyük olmalıdır."];
        // The reason is measured after trimming. Whitespace-only text is rejected, as is text
        // longer than 500 characters after the trim; surrounding spaces do not count toward the
        // limit.
        if (string.IsNullOrWhiteSpace(request.Reason) || request.Reason.Trim().Length > 500)
            errors[nameof(request.Reason)] = ["Neden 1-500 karakter olmalıdır."];
        if (errors.Count > 0) return TypedResults.ValidationProblem(errors);

        var (principal, failure) = await AuthorizeFinancialAsync(
            context, businessId, db, sessionAuth, cancellationToken);
        if (failure is not null) return failure;

        var scope = await cashShifts.ResolveScopeAsync(
            context, businessId, principal!, db, cancellationToken);
        // Replay is checked before the shift is loaded, so a retried movement still gets its
        // original answer after the shift has closed.
        var replay = await db.CashMovements.AsNoTracking()
            .SingleOrDefaultAsync(x => x.CommandId == request.CommandId, cancellationToken);
        if (replay is not null)
        {
            // sameShift confirms that the replayed movement's shift belongs to the caller's
            // register and device mode. If it does, and the business and route shift id also
            // match, the stored movement is returned with 200; otherwise the answer is 409.
            var sameShift = await db.CashShifts.AsNoTracking().AnyAsync(
                x => x.Id == replay.CashShiftId && x.DeviceMode == scope.DeviceMode
                     && x.RegisterId == scope.RegisterId, cancellationToken);
            // Tekrar gönderim yalnız aynı vardiyada ve aynı kasada aynı sonucu döner.
            return replay.BusinessId == businessId && replay.CashShiftId == shiftId && sameShift
                ? Results.Ok(await BuildMovementResponseAsync(replay, db, cancellationToken))
                : Results.Conflict(new ErrorResponse("commandId farklı bir hareket için kullanılmış."));
        }

        // Only the device's current shift can receive movements. An id for any other shift, or no
        // current shift at all, gives 404.
        var shift = await cashShifts.GetCurrentForDeviceAsync(
            context, businessId, principal!, db, cancellationToken, forUpdate: true);
        if (shift is null || shift.Id != shiftId) return Results.NotFound();
        if (shift.Status != CashShiftStatus.Open)
            return Results.Conflict(new ErrorResponse("Kapalı vardiyaya kasa hareketi eklenemez."));

        var totals = await CashShiftService.CalculateTotalsAsync(shift, db, cancellationToken);
        // Example: with 10,000 kuruş expected in the drawer, a cash-out of 12,000 is rejected
        // while exactly 10,000 is allowed. Cash-ins have no upper bound here.
        if (request.Type == CashMovementType.CashOut && request.AmountKurus > totals.ExpectedCashKurus)
            return Validation(nameof(request.AmountKurus), "Kasa çıkışı beklenen kasa tutarını aşamaz.");

        // The stored reason is the trimmed text that passed validation.
        var movement = new CashMovement
        {
            BusinessId = businessId,
            CashShiftId = shift.Id,
            CreatedByUserId = principal!.UserId,
            CommandId = request.CommandId,
            Type = request.Type,
            AmountKurus = request.AmountKurus,
            Reason = request.Reason.Trim(),
            OccurredAt = DateTimeOffset.UtcNow
        };
        db.CashMovements.Add(movement);
        // The event type follows the movement type; any type other than CashIn is logged as
        // cash_movement.out.
        AddAudit(db, businessId, principal.UserId, request.CommandId,
            request.Type == CashMovementType.CashIn ? "cash_movement.in" : "cash_movement.out",
            nameof(CashMovement), movement.Id, movement.Reason,
            new { shiftId, movement.AmountKurus, shift.RegisterName });
        // The movement and its audit event are saved together in one call.
        await db.SaveChangesAsync(cancellationToken);
        var uri = $"/api/v1/businesses/{businessId}/cash-shifts/{shiftId}/movements/{movement.Id}";
        return Results.Created(uri, await BuildMovementResponseAsync(movement, db, cancellationToken));
    }

    /// <summary>
    /// Closes the device's current shift, freezing its computed totals and the counted cash into
    /// the shift row.
    /// </summary>
    private static async Task<IResult> CloseShiftAsync(
        Guid businessId,
        Guid shiftId,
        CloseCashShiftRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService sessionAuth,
        CashShiftService cashShifts,
        CancellationToken cancellationToken)
    {
        var errors = new Dictionary<string, string[]>();
        if (request.CommandId == Guid.Empty) errors[nameof(request.CommandId)] = ["commandId zorunludur."];
        if (request.CountedCashKurus < 0) errors[nameof(request.CountedCashKurus)] = ["Sayılan kasa negatif olamaz."];
        // A null note passes this check; any other note is length-checked after trimming.
        if (request.Note?.Trim().Length > 500) errors[nameof(request.Note)] = ["Not en fazla 500 karakter olabilir."];
        if (errors.Count > 0) return TypedResults.ValidationProblem(errors);

        var (principal, failure) = await AuthorizeFinancialAsync(
            context, businessId, db, sessionAuth, cancellationToken);
        if (failure is not null) return failure;

        var scope = await cashShifts.ResolveScopeAsync(
            context, businessId, principal!, db, cancellationToken);
        // A shift already carrying this close command id is a replay. It is answered with 200 only
        // when business, shift id, register and device mode all match; otherwise the answer is
        // 409.
        var replay = await db.CashShifts.AsNoTracking()
            .SingleOrDefaultAsync(x => x.CloseCommandId == request.CommandId, cancellationToken);
        if (replay is not null)
        {
            return replay.BusinessId == businessId && replay.Id == shiftId
                       && replay.DeviceMode == scope.DeviceMode && replay.RegisterId == scope.RegisterId
                ? Results.Ok(await BuildShiftResponseAsync(replay, db, cancellationToken))
                : Results.Conflict(new ErrorResponse("commandId farklı vardiyada kullanılmış."));
        }

        // As with movements, only the device's current shift can be closed; any other id gives
        // 404.
        var shift = await cashShifts.GetCurrentForDeviceAsync(
            context, businessId, principal!, db, cancellationToken, forUpdate: true);
        if (shift is null || shift.Id != shiftId) return Results.NotFound();
        if (shift.Status != CashShiftStatus.Open)
            return Results.Conflict(new ErrorResponse("Kasa vardiyası zaten kapalı."));
        // Closing is refused with 409 while any cash payment on this shift is pending, has an
        // unknown outcome or is awaiting reversal.
        var pendingCashPayment = await db.Payments.AsNoTracking().AnyAsync(
            x => x.CashShiftId == shift.Id && x.Method == PaymentMethod.Cash
                 && (x.Status == PaymentStatus.Pending || x.Status == PaymentStatus.OutcomeUnknown
                     || x.Status == PaymentStatus.ReversalPending), cancellationToken);
        if (pendingCashPayment)
            return Results.Conflict(new ErrorResponse("Sonucu bekleyen nakit ödeme varken kasa kapatılamaz."));
        var totals = await CashShiftService.CalculateTotalsAsync(shift, db, cancellationToken);
        // A negative expected total refuses the close with 409 instead of storing it.
        if (totals.ExpectedCashKurus < 0)
            return Results.Conflict(new ErrorResponse("Beklenen kasa tutarı negatif olamaz."));
        var closedAt = DateTimeOffset.UtcNow;
        shift.CloseCommandId = request.CommandId;
        shift.Status = CashShiftStatus.Closed;
        shift.ClosedByUserId = principal!.UserId;
        shift.CashSalesKurus = totals.CashSalesKurus;
        // The stored refund figure folds reversals into refunds. BuildShiftResponseAsync later
        // separates them again using a freshly computed reversal total.
        shift.CashRefundsKurus = totals.CashRefundsKurus + totals.CashReversalsKurus;
        shift.CashTipsKurus = totals.CashTipsKurus;
        shift.CashInKurus = totals.CashInKurus;
        shift.CashOutKurus = totals.CashOutKurus;
        shift.ExpectedCashKurus = totals.ExpectedCashKurus;
        shift.CountedCashKurus = request.CountedCashKurus;
        // The difference is counted minus expected. Counting 9,500 against 10,000 expected stores
        // -500; counting 10,200 stores +200.
        shift.DifferenceKurus = request.CountedCashKurus - totals.ExpectedCashKurus;
        shift.ClosedAt = closedAt;
        // Whitespace-only notes become null; other notes are stored trimmed.
        shift.ClosingNote = string.IsNullOrWhiteSpace(request.Note) ? null : request.Note.Trim();
        AddAudit(db, businessId, principal.UserId, request.CommandId, "cash_shift.closed",
            nameof(CashShift), shift.Id, shift.ClosingNote, new
            {
                shift.RegisterName, shift.ExpectedCashKurus, shift.CountedCashKurus,
                shift.DifferenceKurus, closedAt
            });
        await db.SaveChangesAsync(cancellationToken);
        // The close response is not passed through HideForBlindCountAsync, which leaves non-open
        // shifts unmasked in any case.
        return Results.Ok(await BuildShiftResponseAsync(shift, db, cancellationToken));
    }

    /// <summary>
    /// Requires a session and the Reports permission. The Management permission separately decides
    /// whether cost and margin figures are filled.
    /// </summary>
    private static async Task<IResult> GetSalesReportAsync(
        Guid businessId,
        DateTimeOffset? from,
        DateTimeOffset? to,
        DateTimeOffset? previousFrom,
        DateTimeOffset? previousTo,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService sessionAuth,
        CancellationToken cancellationToken)
    {
        var principal = await sessionAuth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        if (principal is null) return Results.Unauthorized();
        var reportsAllowed = await PermissionGate.AllowsAsync(
            db, businessId, principal, Permission.Reports, cancellationToken);
        if (!reportsAllowed)
            return Results.Json(new ErrorResponse("Raporları görme yetkiniz yok."),
                statusCode: StatusCodes.Status403Forbidden);

        // Maliyet (marj) bilgisi yalnız yönetim yetkisiyle gösterilir.
        var showCost = await PermissionGate.AllowsAsync(
            db, businessId, principal, Permission.Management, cancellationToken);

        // Sorgu zamanları UTC'ye çevrilir.
        from = QueryTime.Utc(from);
        to = QueryTime.Utc(to);
        // A missing end means now, and a missing start means midnight UTC on end's UTC date.
        // Example: to at 14:30 UTC with no from gives a window from 00:00 UTC that day to 14:30.
        // If end lies exactly on UTC midnight and from is absent, start equals end and the range
        // is rejected.
        var end = to ?? DateTimeOffset.UtcNow;
        var start = from ?? new DateTimeOffset(end.UtcDateTime.Date, TimeSpan.Zero);
        // The previous bounds are only converted to UTC here; BuildSalesReportAsync supplies
        // either one that is absent.
        previousFrom = QueryTime.Utc(previousFrom);
        previousTo = QueryTime.Utc(previousTo);
        // Example: 1 January to 1 January of the next year spans 365 days in a non-leap year and
        // passes; any window over 366 days fails.
        if (start >= end || end - start > TimeSpan.FromDays(366))
            return TypedResults.ValidationProblem(new Dictionary<string, string[]>
                { ["range"] = ["Rapor aralığı geçerli olmalı ve 366 günü aşmamalıdır."] });

        var response = await BuildSalesReportAsync(
            db, businessId, start, end, previousFrom, previousTo, showCost, cancellationToken);
        // A null report means the business row was not found, which is answered with 404.
        return response is null ? Results.NotFound() : Results.Ok(response);
    }

    /// <summary>
    /// Emanet (depozito) dökümü; dönem [start, end) aralığıdır.
    /// </summary>
    private static async Task<(List<DepositMethodReportResponse> ByMethod, long KeptKurus, long OpenKurus)>
        DepositReportAsync(AlbetroDbContext db, Guid businessId, DateTimeOffset start, DateTimeOffset end, CancellationToken cancellationToken)
    {
        // Only deposit entries that occurred inside the window are read; grouping then happens in
        // memory.
        var entries = await db.ReservationDeposits.AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.OccurredAt >= start && x.OccurredAt < end)
            .Select(x => new { x.Type, x.Method, x.AmountKurus })
            .ToListAsync(cancellationToken);
        // Rows are built for cash, card and bank transfer only, in that order. A method with
        // nothing received and nothing refunded is dropped, and entries with any other method do
        // not appear in these rows.
        var byMethod = new[] { PaymentMethod.Cash, PaymentMethod.Card, PaymentMethod.BankTransfer }
            .Select(method => new DepositMethodReportResponse(
                method,
                entries.Where(x => x.Type == DepositEntryType.Received && x.Method == method).Sum(x => x.AmountKurus),
                entries.Where(x => x.Type == DepositEntryType.Refunded && x.Method == method).Sum(x => x.AmountKurus)))
            .Where(x => x.ReceivedKurus > 0 || x.RefundedKurus > 0)
            .ToList();
        // Kept amounts are summed across all methods.
        var keptKurus = entries.Where(x => x.Type == DepositEntryType.Kept).Sum(x => x.AmountKurus);

        // O anki açık emanet bakiyesi.
        var depositOpenKurus = (await AccommodationEndpoints.OpenDepositsAsync(businessId, db, cancellationToken))
            .Sum(x => x.RemainingKurus);
        // The open balance does not depend on start and end; it sums RemainingKurus over every
        // deposit that AccommodationEndpoints returns as open.
        return (byMethod, keptKurus, depositOpenKurus);
    }

    /// <summary>
    /// Sales report over [start, end) in the business's time zone. Money comes from the payment
    /// ledger by completion time: sales, refunds and post-close reversals; counts, discounts, comps,
    /// voids, products, hours, staff and guests come from the checks closed in the window. Net is
    /// sales less refunds; profit also takes the reversals out. Without explicit bounds the previous
    /// period is the equal-length window just before start. Null when the business is unknown.
    /// </summary>
    internal static async Task<SalesReportResponse?> BuildSalesReportAsync(
        AlbetroDbContext db,
        Guid businessId,
        DateTimeOffset start,
        DateTimeOffset end,
        DateTimeOffset? previousFrom,
        DateTimeOffset? previousTo,
        bool showCost,
        CancellationToken cancellationToken)
    {
        // The business time zone decides how the daily and hourly buckets fall. An unknown
        // business returns null before any other query runs.
        var timeZone = await db.Businesses.AsNoTracking()
            .Where(x => x.Id == businessId).Select(x => x.TimeZone)
            .SingleOrDefaultAsync(cancellationToken);
        if (timeZone is null) return null;
        // An unrecognised zone id falls back to UTC inside FindTimeZone.
        var zone = FindTimeZone(timeZone);

        var payments = await LedgerAsync(db, businessId, start, end, cancellationToken);
        var checks = await ClosedChecksAsync(db, businessId, start, end, cancellationToken);
        // The ledger holds only Succeeded, ReversalPending and Reversed payments, so sales are the
        // Succeeded and ReversalPending ones. Reversed rows are split by error code into refunds
        // and payment reversals.
        var sales = payments.Where(x => x.Status != PaymentStatus.Reversed).ToList();
        var refunds = payments.Where(x => IsOtherReversal(x.Status, x.ErrorCode)).ToList();
        var reversals = payments.Where(x => IsPaymentReversal(x.Status, x.ErrorCode)).ToList();
        // Gross and refunds use amounts without tips, while reversals include tips. Example: sales
        // of 1,000 and 500, a refund of 200 and a reversal of 300 with a 20 tip give gross 1,500,
        // net 1,300 and reversals 320.
        var grossKurus = sales.Sum(x => x.AmountKurus);
        var refundsKurus = refunds.Sum(x => x.AmountKurus);
        var reversalsKurus = reversals.Sum(x => x.AmountKurus + x.TipKurus);
        var netKurus = grossKurus - refundsKurus;

        // Items of the closed checks and of every check the window's payments touch (for tax).
        var paymentCheckIds = payments.Select(x => x.CheckId).Distinct().ToList();
        // Item lines are loaded once for the closed checks and for every check touched by window
        // payments, leaving out cancelled orders. closedItems narrows these to closed checks for
        // products, comps and voids, while the wider set feeds the tax calculation.
        var checkIds = checks.Select(x => x.Id).Concat(paymentCheckIds).Distinct().ToList();
        var lines = await (
                from item in db.OrderItems.AsNoTracking()
                join order in db.Orders.AsNoTracking() on item.OrderId equals order.Id
                where checkIds.Contains(order.CheckId) && order.Status != OrderStatus.Cancelled
                select new { order.CheckId, Item = item })
            .ToListAsync(cancellationToken);
        var closedIds = checks.Select(x => x.Id).ToHashSet();
        var closedItems = lines.Where(x => closedIds.Contains(x.CheckId)).Select(x => x.Item).ToList();

        // Per method, sales include tips but refunds do not; net is sales minus refunds, and
        // reversals are reported separately. A method that appears only on refunds or reversals
        // still gets a row with zero sales.
        var methods = payments.Select(x => x.Method).Distinct().Order()
            .Select(method => new PaymentMethodReportResponse(
                method,
                sales.Where(x => x.Method == method).Sum(x => x.AmountKurus + x.TipKurus),
                refunds.Where(x => x.Method == method).Sum(x => x.AmountKurus),
                sales.Where(x => x.Method == method).Sum(x => x.AmountKurus + x.TipKurus)
                    - refunds.Where(x => x.Method == method).Sum(x => x.AmountKurus),
                reversals.Where(x => x.Method == method).Sum(x => x.AmountKurus + x.TipKurus)))
            .ToList();

        // Days are the union of local payment-completion dates and local check-closure dates. A
        // day with closures but no payments, or payments but no closures, still gets a row.
        var daily = payments.Select(x => LocalDate(x.CompletedAt!.Value, zone))
            .Concat(checks.Select(x => LocalDate(x.ClosedAt!.Value, zone)))
            .Distinct().Order()
            .Select(day =>
            {
                // Payments fall on the day of their completion time and checks on the day of their
                // close time, each converted to the business zone.
                bool OnDay(Payment payment) => LocalDate(payment.CompletedAt!.Value, zone) == day;
                var dayGross = sales.Where(OnDay).Sum(x => x.AmountKurus);
                var dayRefund = refunds.Where(OnDay).Sum(x => x.AmountKurus);
                return new DailySalesReportResponse(
                    day,
                    checks.Count(x => LocalDate(x.ClosedAt!.Value, zone) == day),
                    dayGross,
                    dayRefund,
                    dayGross - dayRefund,
                    reversals.Where(OnDay).Sum(x => x.AmountKurus + x.TipKurus));
            })
            .ToList();

        // Hours are 0–23 in the local time of each check's close. Each row carries the number of
        // checks and their grand total.
        var hourly = checks.GroupBy(x => LocalHour(x.ClosedAt!.Value, zone))
            .OrderBy(x => x.Key)
            .Select(x => new HourlySalesReportResponse(x.Key, x.Count(), x.Sum(check => check.GrandTotalKurus)))
            .ToList();

        // Products are priced by their line totals, which already leave voided and comped units out.
        var productIds = closedItems.Where(x => x.ProductId is not null).Select(x => x.ProductId!.Value).Distinct().ToList();
        // Products and their categories are looked up only for ids present in closed items. A
        // product that is no longer found yields an empty category and zero cost.
        var products = await db.Products.AsNoTracking()
            .Where(x => productIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, cancellationToken);
        var categoryIds = products.Values.Select(x => x.CategoryId).Distinct().ToList();
        var categories = await db.ProductCategories.AsNoTracking()
            .Where(x => categoryIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.Name, cancellationToken);
        // Rows group by product id together with the name snapshot, so items sold under different
        // snapshot names form separate rows.
        var productRows = closedItems
            .GroupBy(x => (x.ProductId, x.ProductNameSnapshot))
            .Select(group =>
            {
                var product = group.Key.ProductId is { } id ? products.GetValueOrDefault(id) : null;
                // Sold quantity excludes voided and comped units; groups whose quantity ends at
                // zero or below are dropped further down.
                var quantity = group.Sum(x => x.Quantity - x.VoidedQuantity - x.CompedQuantity);
                var lineNet = group.Sum(x => x.LineTotalKurus);
                // When cost may be shown, cost is quantity times product cost rounded half away
                // from zero, and margin is line net minus that cost. Otherwise both are zero.
                var cost = showCost && product is not null
                    ? (long)decimal.Round(quantity * product.CostKurus, 0, MidpointRounding.AwayFromZero)
                    : 0;
                return (Product: product, Row: new ProductSalesReportResponse(
                    group.Key.ProductId,
                    group.Key.ProductNameSnapshot,
                    product is null ? "" : categories.GetValueOrDefault(product.CategoryId, ""),
                    quantity,
                    lineNet,
                    cost,
                    showCost ? lineNet - cost : 0));
            })
            .Where(x => x.Row.Quantity > 0)
            .OrderByDescending(x => x.Row.NetKurus)
            .ToList();
        // The cost total sums only the rows that survived the quantity filter.
        var costKurus = productRows.Sum(x => x.Row.CostKurus);

        // Tax is computed only for checks with payments in the window, using each check's grand
        // total and all of its non-cancelled item lines.
        var taxChecks = await db.Checks.AsNoTracking()
            .Where(x => paymentCheckIds.Contains(x.Id))
            .Select(x => new { x.Id, x.GrandTotalKurus })
            .ToListAsync(cancellationToken);
        // Each line passes its total, VAT rate and accommodation rate in basis points, with 0 for
        // the accommodation rate on non-accommodation lines. Payment amounts are signed through
        // SignedAmountKurus.
        var tax = TaxReportCalculator.Calculate(
            taxChecks.Select(check => new TaxReportCheckInput(
                check.Id,
                check.GrandTotalKurus,
                lines.Where(x => x.CheckId == check.Id)
                    .Select(x => new TaxReportLineInput(
                        x.Item.LineTotalKurus,
                        x.Item.TaxRateBasisPoints,
                        x.Item.IsAccommodation ? x.Item.AccommodationTaxRateBasisPoints : 0))
                    .ToList()))
                .ToList(),
            payments.Select(x => new TaxReportPaymentInput(x.CheckId, SignedAmountKurus(x.Status, x.AmountKurus))).ToList());

        var staff = await StaffSalesAsync(db, businessId, start, end, checks, cancellationToken);

        // Only checks with a positive guest count enter the guest figures; null and zero counts
        // are skipped.
        var guestChecks = checks.Where(x => x.GuestCount is > 0).ToList();
        var guestCount = guestChecks.Sum(x => x.GuestCount!.Value);
        var (depositMethods, depositsKeptKurus, openDepositsKurus) = await DepositReportAsync(db, businessId, start, end, cancellationToken);

        // Without explicit bounds, the previous window has the same length and ends at start; for
        // example, 10–17 March gives 3–10 March. Either bound can be supplied alone while the
        // other keeps its default.
        var previousStart = previousFrom ?? start - (end - start);
        var previousEnd = previousTo ?? start;
        var previousPayments = await LedgerAsync(db, businessId, previousStart, previousEnd, cancellationToken);
        var previousChecks = await ClosedChecksAsync(db, businessId, previousStart, previousEnd, cancellationToken);

        // Comps and voids are valued at quantity times unit price, rounded half away from zero.
        // Average check and per-guest averages use RoundedAverage. Profit is net minus cost minus
        // reversals, and it is zero when cost is hidden. The missing-cost list names products
        // whose cost is zero and is null when cost is hidden.
        return new SalesReportResponse(
            start,
            end,
            checks.Count,
            grossKurus,
            refundsKurus,
            netKurus,
            checks.Sum(x => x.DiscountKurus),
            closedItems.Sum(x => (long)decimal.Round(x.CompedQuantity * x.UnitPriceKurus, 0, MidpointRounding.AwayFromZero)),
            closedItems.Sum(x => (long)decimal.Round(x.VoidedQuantity * x.UnitPriceKurus, 0, MidpointRounding.AwayFromZero)),
            RoundedAverage(checks.Sum(x => x.GrandTotalKurus), checks.Count),
            methods,
            daily,
            productRows.Select(x => x.Row).ToList(),
            new TaxSummaryReportResponse(
                tax.BaseKurus,
                tax.VatKurus,
                tax.AccommodationTaxKurus,
                tax.GrossKurus,
                tax.VatRates.Select(x => new TaxRateReportResponse(x.RateBasisPoints, x.BaseKurus, x.TaxKurus)).ToList(),
                tax.AccommodationTaxRates.Select(x => new TaxRateReportResponse(x.RateBasisPoints, x.BaseKurus, x.TaxKurus)).ToList()),
            hourly,
            staff,
            costKurus,
            showCost ? netKurus - costKurus - reversalsKurus : 0,
            sales.Sum(x => x.TipKurus),
            new PreviousPeriodReportResponse(
                previousStart,
                previousEnd,
                previousChecks.Count,
                previousPayments.Where(x => x.Status != PaymentStatus.Reversed).Sum(x => x.AmountKurus)
                    - previousPayments.Where(x => IsOtherReversal(x.Status, x.ErrorCode)).Sum(x => x.AmountKurus),
                RoundedAverage(previousChecks.Sum(x => x.GrandTotalKurus), previousChecks.Count)),
            reversalsKurus,
            guestCount,
            guestChecks.Count,
            RoundedAverage(guestChecks.Sum(x => x.GrandTotalKurus), guestCount),
            depositMethods,
            depositsKeptKurus,
            openDepositsKurus,
            showCost
                ? productRows.Where(x => x.Product is not null && x.Product.CostKurus == 0)
                    .Select(x => x.Row.ProductName).Distinct().Order().ToList()
                : null);
    }

    /// <summary>
    /// Succeeded, reversal-pending and reversed payments completed in [start, end).
    /// </summary>
    private static Task<List<Payment>> LedgerAsync(
        AlbetroDbContext db, Guid businessId, DateTimeOffset start, DateTimeOffset end, CancellationToken cancellationToken) =>
        db.Payments.AsNoTracking()
            .Where(x => x.BusinessId == businessId
                && (x.Status == PaymentStatus.Succeeded || x.Status == PaymentStatus.ReversalPending || x.Status == PaymentStatus.Reversed)
                && x.CompletedAt >= start && x.CompletedAt < end)
            .ToListAsync(cancellationToken);

    /// <summary>
    /// Closed checks whose ClosedAt lies in [start, end); a check closed exactly at end belongs to
    /// the next window.
    /// </summary>
    private static Task<List<SalesCheck>> ClosedChecksAsync(
        AlbetroDbContext db, Guid businessId, DateTimeOffset start, DateTimeOffset end, CancellationToken cancellationToken) =>
        db.Checks.AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.Status == CheckStatus.Closed
                && x.ClosedAt >= start && x.ClosedAt < end)
            .ToListAsync(cancellationToken);

    /// <summary>
    /// One row per staff member who opened closed checks in the window, most checks first; checks
    /// with no opener form the row without a user. Serve times are ticket ready-to-served spans up
    /// to MaxServeDuration; voids and comps come from the audit trail of the window.
    /// </summary>
    private static async Task<List<StaffSalesReportResponse>> StaffSalesAsync(
        AlbetroDbContext db,
        Guid businessId,
        DateTimeOffset start,
        DateTimeOffset end,
        IReadOnlyList<SalesCheck> checks,
        CancellationToken cancellationToken)
    {
        var checkIds = checks.Select(x => x.Id).ToList();
        // A ticket counts only when both its ready and served times exist and its order belongs to
        // one of the window's closed checks.
        var served = await (
                from ticket in db.PreparationTickets.AsNoTracking()
                join order in db.Orders.AsNoTracking() on ticket.OrderId equals order.Id
                where checkIds.Contains(order.CheckId) && ticket.ReadyAt != null && ticket.ServedAt != null
                select new { order.CheckId, ticket.OrderId, ReadyAt = ticket.ReadyAt!.Value, ServedAt = ticket.ServedAt!.Value })
            .ToListAsync(cancellationToken);
        // Served rows always come from these checks, so indexing by check id always finds an entry
        // for the opener.
        var openerOf = checks.ToDictionary(x => x.Id, x => x.OpenedByUserId);

        // Adjustment entries for the window come from CheckAdjustmentLog. The unit prices of their
        // items are passed to StaffAdjustmentTotals as the basis for the totals.
        var entries = await CheckAdjustmentLog.LoadAsync(db, businessId, start, end, cancellationToken);
        var itemIds = entries.Where(x => x.ItemId is not null).Select(x => x.ItemId!.Value).Distinct().ToList();
        var basis = await db.OrderItems.AsNoTracking()
            .Where(x => itemIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => new StaffAdjustmentTotals.ItemBasis(x.UnitPriceKurus, true), cancellationToken);
        var adjustments = StaffAdjustmentTotals.Compute(entries, basis);

        var userIds = checks.Where(x => x.OpenedByUserId is not null).Select(x => x.OpenedByUserId!.Value).Distinct().ToList();
        var names = await db.Users.AsNoTracking()
            .Where(x => userIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.DisplayName, cancellationToken);

        // Grouping by opener puts every check without an opener into a single group with a null
        // key.
        return checks.GroupBy(x => x.OpenedByUserId)
            .Select(group =>
            {
                // Spans outside 0..MaxServeDuration are discarded, so a negative span or one over
                // four hours does not affect the average. The average is given in whole seconds,
                // rounded half away from zero; spans of 90 and 121 seconds average 105.5 and
                // report 106.
                var spans = served
                    .Where(x => openerOf[x.CheckId] == group.Key)
                    .Select(x => new { x.OrderId, Span = x.ServedAt - x.ReadyAt })
                    .Where(x => x.Span >= TimeSpan.Zero && x.Span <= MaxServeDuration)
                    .ToList();
                // A group with no adjustment totals reports zero voids and zero comps.
                var totals = adjustments.GetValueOrDefault(group.Key ?? Guid.Empty);
                // The served count uses distinct order ids, so several tickets for one order count
                // once.
                return new StaffSalesReportResponse(
                    group.Key,
                    group.Key is { } userId ? names.GetValueOrDefault(userId) : null,
                    group.Count(),
                    group.Sum(x => x.GrandTotalKurus),
                    spans.Select(x => x.OrderId).Distinct().Count(),
                    spans.Count == 0 ? null : (int)Math.Round(spans.Average(x => x.Span.TotalSeconds), MidpointRounding.AwayFromZero),
                    totals?.VoidCount ?? 0,
                    totals?.VoidedKurus ?? 0,
                    totals?.CompCount ?? 0,
                    totals?.CompedKurus ?? 0);
            })
            .OrderByDescending(x => x.CheckCount)
            .ToList();
    }

    /// <summary>
    /// Example: 1,005 over 2 checks is 502.5 and is reported as 503. A zero count returns 0 instead
    /// of dividing.
    /// </summary>
    internal static long RoundedAverage(long total, int count) =>
        count == 0 ? 0 : decimal.ToInt64(decimal.Round((decimal)total / count, 0, MidpointRounding.AwayFromZero));

    /// <summary>
    /// Masking applies only to open shifts, only when BlindCashCount is on, and only for callers
    /// without Management permission. In that case sales, refunds, tips, reversals and expected
    /// cash become 0 and AmountsHidden is set. A missing settings row reads as false.
    /// </summary>
    private static async Task<CashShiftResponse> HideForBlindCountAsync(
        CashShiftResponse response, Guid businessId, SessionPrincipal principal,
        AlbetroDbContext db, CancellationToken cancellationToken)
    {
        if (response.Status != CashShiftStatus.Open) return response;

        var blindCountEnabled = await db.BusinessSettings.AsNoTracking()
            .Where(x => x.BusinessId == businessId).Select(x => x.BlindCashCount)
            .SingleOrDefaultAsync(cancellationToken);
        if (!blindCountEnabled) return response;

        var management = await PermissionGate.AllowsAsync(
            db, businessId, principal, Permission.Management, cancellationToken);
        return management ? response : response with
        {
            CashSalesKurus = 0,
            CashRefundsKurus = 0,
            CashTipsKurus = 0,
            CashReversalsKurus = 0,
            ExpectedCashKurus = 0,
            AmountsHidden = true
        };
    }

    /// <summary>
    /// Open shifts use live totals. Closed shifts use the stored snapshot, except for reversals,
    /// which are recomputed and split out of the stored refund figure.
    /// </summary>
    internal static async Task<CashShiftResponse> BuildShiftResponseAsync(
        CashShift shift, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        CashShiftTotals totals;
        if (shift.Status == CashShiftStatus.Open)
        {
            // Açık vardiyada toplamlar canlı hesaplanır.
            totals = await CashShiftService.CalculateTotalsAsync(
                shift, db, cancellationToken);
        }
        else
        {
            // Kapanmış vardiyada saklanan anlık görüntü kullanılır; ters kayıtlar
            // iadelerden ayrılarak gösterilir.
            var closedTotals = await CashShiftService.CalculateTotalsAsync(
                shift, db, cancellationToken);
            // Example: stored refunds of 1,500 with 400 of recomputed reversals show 1,100 refunds
            // and 400 reversals. If recomputed reversals reach 2,000, refunds show 0 and reversals
            // are capped at 1,500, so the two never sum above the stored figure.
            var verifiedReversalAmount = closedTotals.CashReversalsKurus;
            totals = new CashShiftTotals(
                shift.CashSalesKurus,
                Math.Max(shift.CashRefundsKurus - verifiedReversalAmount, 0),
                shift.CashTipsKurus,
                shift.CashInKurus,
                shift.CashOutKurus,
                shift.ExpectedCashKurus,
                Math.Min(verifiedReversalAmount, shift.CashRefundsKurus));
        }
        // Opener and closer names are fetched in one query; an id with no user row appears as
        // "Bilinmeyen".
        var userIds = new[] { shift.OpenedByUserId, shift.ClosedByUserId }
            .Where(id => id is not null).Select(id => id!.Value).Distinct().ToArray();
        var users = await db.Users.AsNoTracking().Where(x => userIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.DisplayName, cancellationToken);
        // Movements are listed newest first, and their creators' names are fetched in one further
        // query.
        var movements = await db.CashMovements.AsNoTracking()
            .Where(x => x.CashShiftId == shift.Id).OrderByDescending(x => x.OccurredAt)
            .ToListAsync(cancellationToken);
        var movementUsers = await db.Users.AsNoTracking()
            .Where(x => movements.Select(m => m.CreatedByUserId).Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.DisplayName, cancellationToken);
        return new CashShiftResponse(
            shift.Id, shift.Status, shift.RegisterId, shift.RegisterName, shift.DeviceMode,
            users.GetValueOrDefault(shift.OpenedByUserId, "Bilinmeyen"),
            shift.ClosedByUserId is { } closedBy ? users.GetValueOrDefault(closedBy, "Bilinmeyen") : null,
            shift.OpeningCashKurus, totals.CashSalesKurus, totals.CashRefundsKurus, totals.CashTipsKurus,
            totals.CashInKurus, totals.CashOutKurus, totals.ExpectedCashKurus, shift.CountedCashKurus,
            shift.DifferenceKurus, shift.OpenedAt, shift.ClosedAt, shift.ClosingNote,
            movements.Select(x => new CashMovementResponse(
                x.Id, x.Type, x.AmountKurus, x.Reason,
                movementUsers.GetValueOrDefault(x.CreatedByUserId, "Bilinmeyen"), x.OccurredAt)).ToList(),
            totals.CashReversalsKurus);
    }

    /// <summary>
    /// SingleAsync throws if no user row exists for the movement's creator.
    /// </summary>
    private static async Task<CashMovementResponse> BuildMovementResponseAsync(
        CashMovement movement, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        var userName = await db.Users.AsNoTracking().Where(x => x.Id == movement.CreatedByUserId)
            .Select(x => x.DisplayName).SingleAsync(cancellationToken);
        return new CashMovementResponse(movement.Id, movement.Type, movement.AmountKurus,
            movement.Reason, userName, movement.OccurredAt);
    }

    /// <summary>
    /// Returns either a principal or a ready-made failure: 401 without a session, 403 without the
    /// CashShift permission. Callers return the failure unchanged.
    /// </summary>
    private static async Task<(SessionPrincipal? Principal, IResult? Failure)> AuthorizeFinancialAsync(
        HttpContext context, Guid businessId, AlbetroDbContext db, SessionAuthService sessionAuth,
        CancellationToken cancellationToken)
    {
        var principal = await sessionAuth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        if (principal is null) return (null, Results.Unauthorized());

        var allowed = await PermissionGate.AllowsAsync(
            db, businessId, principal, Permission.CashShift, cancellationToken);
        return allowed
            ? (principal, null)
            : (null, Results.Json(new ErrorResponse("Bu işlem için kasa yetkisi gerekir."),
                statusCode: StatusCodes.Status403Forbidden));
    }

    /// <summary>
    /// Wraps a single field message in the standard validation-problem result, which produces a
    /// 400.
    /// </summary>
    private static IResult Validation(string key, string message)
        => TypedResults.ValidationProblem(new Dictionary<string, string[]> { [key] = [message] });

    /// <summary>
    /// Only stages the event; the caller's SaveChangesAsync persists it together with the entity.
    /// The data object is serialised with default System.Text.Json options, so property names stay
    /// as declared.
    /// </summary>
    private static void AddAudit(
        AlbetroDbContext db, Guid businessId, Guid actorUserId, Guid commandId, string eventType,
        string entityType, Guid entityId, string? reason, object data)
    {
        db.AuditEvents.Add(new AuditEvent
        {
            BusinessId = businessId,
            ActorUserId = actorUserId,
            CommandId = commandId,
            EventType = eventType,
            EntityType = entityType,
            EntityId = entityId,
            Reason = reason,
            DataJson = JsonSerializer.Serialize(data)
        });
    }

    /// <summary>
    /// Any exception from the lookup, such as an unknown id, yields UTC instead of failing the
    /// report.
    /// </summary>
    internal static TimeZoneInfo FindTimeZone(string id)
    {
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(id);
        }
        catch
        {
            return TimeZoneInfo.Utc;
        }
    }

    /// <summary>
    /// Example: 22:30 UTC in a UTC+3 zone converts to 01:30 local, so the date is the following
    /// day.
    /// </summary>
    private static DateOnly LocalDate(DateTimeOffset value, TimeZoneInfo zone) =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(value, zone).DateTime);

    /// <summary>
    /// Gives the local hour, 0–23, used as the hourly bucket key.
    /// </summary>
    private static int LocalHour(DateTimeOffset value, TimeZoneInfo zone) =>
        TimeZoneInfo.ConvertTime(value, zone).Hour;

    /// <summary>
    /// Upper bound on a ticket's ready-to-served span for it to count in the staff serve averages.
    /// </summary>
    internal static readonly TimeSpan MaxServeDuration = TimeSpan.FromHours(4);

    /// <summary>
    /// Reversed payments are split on the error code. This method matches the pairing code and
    /// IsOtherReversal matches any other code, so each Reversed payment falls into exactly one of
    /// the two.
    /// </summary>
    internal static bool IsPaymentReversal(PaymentStatus status, string? errorCode) =>
        status == PaymentStatus.Reversed && errorCode == ReversalPairing.ReversalErrorCode;

    internal static bool IsOtherReversal(PaymentStatus status, string? errorCode) =>
        status == PaymentStatus.Reversed && errorCode != ReversalPairing.ReversalErrorCode;

    /// <summary>
    /// Only Succeeded counts as positive; ReversalPending and Reversed entries from the ledger
    /// reach the tax calculation as negative amounts.
    /// </summary>
    internal static long SignedAmountKurus(PaymentStatus status, long amountKurus) =>
        status == PaymentStatus.Succeeded ? amountKurus : -amountKurus;
}
