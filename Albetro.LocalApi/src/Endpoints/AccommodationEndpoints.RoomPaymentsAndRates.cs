/*
 * Serves reception payments against a checked-in guest's room account and the management side of
 * accommodation pricing: night-charge settings, room types and rate periods. Each handler first
 * calls GuardAsync with the permissions it needs and returns any denial unchanged. It then
 * collects field errors into one dictionary, checks whether the command id was already handled,
 * and only then loads and changes tracked entities. All changes, including audit rows and, for
 * payments, an outbox event, are staged and committed by a single save, and known database
 * failures are turned into 200, 409 or changed-record answers.
 */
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
    /// <summary>
    /// Registers only the payment POST on the given group; the guid route constraint means a
    /// reservation id that is not a GUID does not match this route at all.
    /// </summary>
    private static void MapRoomPaymentEndpoints(RouteGroupBuilder group)
    {
        group.MapPost("/reservations/{reservationId:guid}/payments", ReceiveRoomPaymentAsync);
    }

    /// <summary>
    /// Reception takes a payment on a staying guest's open room account, at most the unpaid
    /// amount. Like the late-charge payment it is not tied to a cash shift; a repeated command
    /// returns the first payment's result.
    /// </summary>
    private static async Task<IResult> ReceiveRoomPaymentAsync(Guid businessId, Guid reservationId, RoomPaymentRequest request, HttpContext context, AlbetroDbContext db, SessionAuthService auth, CancellationToken cancellationToken)
    {
        (IResult? denied, SessionPrincipal? principal) = await GuardAsync(businessId, context, db, auth, cancellationToken, [Permission.Reception]);
        // When denied is null the principal is used further down; the null-forgiving access before
        // the web-user check relies on GuardAsync returning a principal in that case.
        if (denied is not null)
        {
            return denied;
        }

        // Every field is checked before returning, so a client gets all its errors in one
        // validation response instead of one per attempt.
        Dictionary<string, string[]> errors = [];
        // The command id is the key for spotting repeats in the payment lookup below, so an empty
        // one is rejected.
        if (request.CommandId == Guid.Empty)
        {
            errors["commandId"] = ["commandId zorunludur."];
        }
        // Amounts are in kuruş, so 150000 means 1,500.00 lira; zero and negative amounts are
        // refused and MaxDepositKurus caps the top.
        if (request.AmountKurus <= 0 || request.AmountKurus > MaxDepositKurus)
        {
            errors["amountKurus"] = ["Ödeme tutarı sıfırdan büyük ve en çok 10.000.000 ₺ olmalıdır."];
        }
        if (!RoomPaymentMethods.Contains(request.Method))
        {
            errors["method"] = ["Ödeme nakit, kart ya da havaleyle alınır."];
        }
        if (errors.Count > 0)
        {
            return Results.ValidationProblem(errors);
        }
        // Web users are refused only after validation, so a malformed request from a web user
        // still receives the field errors first.
        if (principal!.IsWebUser)
        {
            return Forbidden("Ödemeyi resepsiyon ekranından alın.");
        }

        // A repeat is found by command id within this business before the reservation is even
        // read; the 200 reply carries the account's current figures, which may differ from those
        // right after the first payment.
        Payment? existing = await db.Payments.AsNoTracking().SingleOrDefaultAsync(x => x.CommandId == request.CommandId && x.BusinessId == businessId, cancellationToken);
        if (existing is not null)
        {
            return Results.Ok(await RoomPaymentResponseAsync(existing.Id, existing.CheckId, db, cancellationToken));
        }

        Reservation? reservation = await db.Reservations.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == reservationId && x.BusinessId == businessId, cancellationToken);
        if (reservation is null)
        {
            return Results.NotFound();
        }
        // The check is loaded tracked because its status, ClosedAt and Version change below; it
        // only qualifies when the reservation is checked in, has a room account id, and the check
        // is Open or PartiallyPaid, and every other case ends in the room_account_not_open
        // conflict.
        SalesCheck? account = reservation.Status == ReservationStatus.CheckedIn && reservation.RoomAccountCheckId is Guid accountId
            ? await db.Checks.SingleOrDefaultAsync(
                x => x.Id == accountId && (x.Status == CheckStatus.Open || x.Status == CheckStatus.PartiallyPaid), cancellationToken)
            : null;
        if (account is null)
        {
            return Results.Conflict(new { error = "Konaklamanın açık oda hesabı yok.", code = "room_account_not_open" });
        }
        // The unpaid amount is the grand total minus the effective paid sum; with a total of
        // 500000 and 200000 paid, unpaid is 300000 and any payment above 300000 is refused.
        // Math.Max keeps a negative unpaid from appearing in the message or the response.
        long unpaid = account.GrandTotalKurus - await CheckPaymentTotals.EffectivePaidAsync(account.Id, db, cancellationToken);
        if (request.AmountKurus > unpaid)
        {
            return Results.Conflict(new
            {
                error = $"Hesapta {Money(Math.Max(0, unpaid))} ödenmemiş; ödeme bundan büyük olamaz.",
                code = "room_payment_too_large",
                unpaidKurus = Math.Max(0, unpaid),
            });
        }

        DateTimeOffset now = DateTimeOffset.UtcNow;
        // The payment is stored as already succeeded, with the tendered sum equal to the amount
        // and no change or tip, and CashShiftId stays null so it belongs to no shift.
        Payment payment = new()
        {
            BusinessId = businessId,
            CheckId = account.Id,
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
        // The payment only joins the unit of work here; nothing is written until the single save
        // further down.
        db.Payments.Add(payment);
        // As RoomDeposits.ApplyAsync: partially paid while a balance remains, closed (with the
        // closing receipt queued as the till does) when the payment settles it.
        long balance = unpaid - request.AmountKurus;
        // The balance cannot go below zero because amounts above unpaid were refused; unpaid
        // 300000 and a payment of 300000 gives 0, which closes the check with ClosedAt set, while
        // a payment of 100000 leaves 200000 and PartiallyPaid with ClosedAt cleared.
        account.Status = balance == 0 ? CheckStatus.Closed : CheckStatus.PartiallyPaid;
        account.ClosedAt = balance == 0 ? now : null;
        // The account's Version is raised on every change, matching how room types, periods and
        // rooms are bumped in the handlers below.
        account.Version += 1;
        if (balance == 0)
        {
            // Only the payment that brings the balance to zero queues the closing receipt, and it
            // is staged in the same unit of work as the payment.
            await CheckClosingReceipt.QueueAsync(businessId, account, db, cancellationToken);
        }
        // The audit payload keeps remainingKurus, the balance left after this payment, next to the
        // amount and method.
        CafeEndpoints.AddAudit(db, businessId, request.CommandId, "reservation.room_payment_received", nameof(Payment), payment.Id,
            new { reservation.GuestName, reservationId, checkId = account.Id, method = payment.Method.ToString(), payment.AmountKurus, remainingKurus = balance });
        // The payment.succeeded event is added to the same save as the payment, so the event row
        // is stored together with the payment it describes.
        db.OutboxEvents.Add(new OutboxEvent
        {
            BusinessId = businessId,
            AggregateType = nameof(Payment),
            AggregateId = payment.Id,
            EventType = "payment.succeeded",
            PayloadJson = System.Text.Json.JsonSerializer.Serialize(new
            {
                paymentId = payment.Id,
                checkId = account.Id,
                method = payment.Method.ToString(),
                amountKurus = payment.AmountKurus,
            }),
        });
        // Only a PostgreSQL unique violation wrapped in DbUpdateException is handled; any other
        // save failure propagates to the caller.
        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException exception) when (exception.InnerException is PostgresException { SqlState: PostgresErrorCodes.UniqueViolation })
        {
            // A concurrent request with the same command saved first; its payment is the answer.
            db.ChangeTracker.Clear();
            // After clearing the tracker the command id is read again from the database; a payment
            // found there is answered with 200, and when none exists the request gets
            // room_account_changed so the client can retry.
            Payment? racing = await db.Payments.AsNoTracking().SingleOrDefaultAsync(x => x.CommandId == request.CommandId && x.BusinessId == businessId, cancellationToken);
            return racing is not null
                ? Results.Ok(await RoomPaymentResponseAsync(racing.Id, racing.CheckId, db, cancellationToken))
                : Results.Conflict(new { error = "Hesap bu arada değişti; yeniden deneyin.", code = "room_account_changed" });
        }

        // The Created location points at the check rather than the payment, because the response
        // body describes the account's state.
        return Results.Created($"/api/v1/businesses/{businessId}/checks/{account.Id}",
            await RoomPaymentResponseAsync(payment.Id, account.Id, db, cancellationToken));
    }

    /// <summary>
    /// Reads the check untracked after any save, so the figures come from stored data; SingleAsync
    /// throws when the check does not exist, and the remaining amount is clamped at zero, so an
    /// overpaid check reports 0.
    /// </summary>
    private static async Task<RoomPaymentResponse> RoomPaymentResponseAsync(Guid paymentId, Guid checkId, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        SalesCheck check = await db.Checks.AsNoTracking().SingleAsync(x => x.Id == checkId, cancellationToken);
        long effectivePaid = await CheckPaymentTotals.EffectivePaidAsync(checkId, db, cancellationToken);
        return new RoomPaymentResponse(paymentId, checkId, check.Status.ToString(), effectivePaid, Math.Max(0, check.GrandTotalKurus - effectivePaid));
    }

    /// <summary>
    /// Both management and reception may read rates; the principal is discarded because nothing
    /// later depends on who asked.
    /// </summary>
    private static async Task<IResult> GetRatesAsync(Guid businessId, HttpContext context, AlbetroDbContext db, SessionAuthService auth, CancellationToken cancellationToken)
    {
        (IResult? denied, SessionPrincipal? _) = await GuardAsync(businessId, context, db, auth, cancellationToken, [Permission.Management, Permission.Reception]);
        if (denied is not null)
        {
            return denied;
        }

        // The rates view is built by BuildRatesAsync, which reads everything untracked, so this
        // handler never writes.
        return Results.Ok(await BuildRatesAsync(businessId, db, cancellationToken));
    }

    /// <summary>
    /// Runs separate queries for settings, room types, active-room counts per type, rate periods
    /// and their prices, then joins them in memory; types come ordered by SortOrder then Name,
    /// periods by StartDate.
    /// </summary>
    private static async Task<AccommodationRatesResponse> BuildRatesAsync(Guid businessId, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        BusinessSettings settings = await NightChargeSettingsAsync(businessId, db, cancellationToken);
        List<RoomType> types = await db.RoomTypes.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .OrderBy(x => x.SortOrder).ThenBy(x => x.Name)
            .ToListAsync(cancellationToken);
        // Only active rooms count, as in TypeResponseAsync.
        Dictionary<Guid, int> roomCounts = await db.Rooms.AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.IsActive && x.RoomTypeId != null)
            .GroupBy(x => x.RoomTypeId!.Value)
            .Select(x => new { RoomTypeId = x.Key, Count = x.Count() })
            .ToDictionaryAsync(x => x.RoomTypeId, x => x.Count, cancellationToken);
        // A room type with no active rooms is absent from roomCounts, and GetValueOrDefault then
        // reports 0 rooms for it.
        List<RatePeriod> periods = await db.RatePeriods.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .OrderBy(x => x.StartDate)
            .ToListAsync(cancellationToken);
        // Prices for all periods are fetched in one query and grouped by PeriodId; indexing the
        // lookup with a period that has no prices yields an empty sequence, so that period is
        // still listed.
        List<Guid> periodIds = periods.Select(x => x.Id).ToList();
        ILookup<Guid, RatePeriodPrice> prices = (await db.RatePeriodPrices.AsNoTracking()
                .Where(x => periodIds.Contains(x.PeriodId))
                .ToListAsync(cancellationToken))
            .ToLookup(x => x.PeriodId);
        return new AccommodationRatesResponse(
            ToSettingsResponse(settings),
            types.Select(x => ToTypeResponse(x, roomCounts.GetValueOrDefault(x.Id))).ToList(),
            periods.Select(x => ToPeriodResponse(x, prices[x.Id])).ToList());
    }

    private static async Task<IResult> SetNightChargesAsync(Guid businessId, UpdateNightChargeSettingsRequest request, HttpContext context, AlbetroDbContext db, SessionAuthService auth, CancellationToken cancellationToken)
    {
        (IResult? denied, SessionPrincipal? principal) = await GuardAsync(businessId, context, db, auth, cancellationToken, [Permission.Management]);
        if (denied is not null)
        {
            return denied;
        }

        // Unlike the other write handlers, this one applies the values directly and does not look
        // up an earlier result for the command id.
        Dictionary<string, string[]> errors = [];
        if (request.CommandId == Guid.Empty)
        {
            errors["commandId"] = ["commandId zorunludur."];
        }
        // CheckOutHour is an hour of the day, so only 0 through 23 are accepted.
        if (request.CheckOutHour < 0 || request.CheckOutHour > 23)
        {
            errors["checkOutHour"] = ["Çıkış saati 0-23 olmalıdır."];
        }
        // Rates are in basis points, where 10000 is 100% and 1800 is 18%; both taxes accept 0
        // through 10000.
        if (request.VatBasisPoints is < 0 or > 10000)
        {
            errors["vatBasisPoints"] = ["KDV oranı %0-%100 olmalıdır."];
        }
        if (request.AccommodationTaxBasisPoints is < 0 or > 10000)
        {
            errors["accommodationTaxBasisPoints"] = ["Konaklama vergisi %0-%100 olmalıdır."];
        }

        if (errors.Count > 0)
        {
            return Results.ValidationProblem(errors);
        }

        // The settings row is loaded tracked; when the business has none, a new row is created and
        // added, so this save inserts it.
        BusinessSettings? settings = await db.BusinessSettings.SingleOrDefaultAsync(x => x.BusinessId == businessId, cancellationToken);
        if (settings is null)
        {
            settings = new BusinessSettings { BusinessId = businessId };
            db.BusinessSettings.Add(settings);
        }

        // Snapshots are taken before and after assigning the request values, and the audit entry
        // is added only when the two compare unequal.
        NightChargeSettingsResponse before = ToSettingsResponse(settings);
        settings.NightChargesEnabled = request.Enabled;
        settings.CheckOutHour = request.CheckOutHour;
        settings.AccommodationVatBasisPoints = request.VatBasisPoints;
        settings.AccommodationTaxBasisPoints = request.AccommodationTaxBasisPoints;
        NightChargeSettingsResponse after = ToSettingsResponse(settings);
        if (before != after)
        {
            CafeEndpoints.AddAudit(db, businessId, request.CommandId, "accommodation.night_charges_updated", "BusinessSettings", settings.Id, new {before, after});
        }
        await db.SaveChangesAsync(cancellationToken);
        return Results.Ok(after);
    }

    private static async Task<IResult> CreateRoomTypeAsync(Guid businessId, CreateRoomTypeRequest request, HttpContext context, AlbetroDbContext db, SessionAuthService auth, CancellationToken cancellationToken)
    {
        (IResult? denied, SessionPrincipal? principal) = await GuardAsync(businessId, context, db, auth, cancellationToken, [Permission.Management]);
        if (denied is not null)
        {
            return denied;
        }

        // ValidateRoomType checks the command id, name and price; its dictionary is returned as
        // the validation problem when it holds any entry.
        Dictionary<string, string[]> errors = ValidateRoomType(request.CommandId, request.Name, request.NightlyPriceKurus);
        if (errors.Count > 0)
        {
            return Results.ValidationProblem(errors);
        }

        // A repeat is found through the audit trail: when a room_type.created entry already exists
        // for this command id, the type it names is returned with 200 instead of creating another.
        Guid? existing = await CafeEndpoints.FindAuditEntityAsync(db, request.CommandId, "room_type.created", cancellationToken);
        if (existing is Guid createdId)
        {
            return Results.Ok(await TypeResponseAsync(createdId, db, cancellationToken));
        }

        // The name is trimmed and passed through CollapseWhitespace, and that same normalised form
        // is both checked for uniqueness and stored.
        string name = CafeEndpoints.CollapseWhitespace(request.Name.Trim())!;
        // The pre-check passes null as the id to exclude because no type exists yet; the
        // unique-index catch on save covers a name taken between this check and the commit.
        if (await RoomTypeNameTakenAsync(db, businessId, name, null, cancellationToken) is { } taken)
        {
            return taken;
        }

        RoomType type = new()
        {
            BusinessId = businessId,
            Name = name,
            NightlyPriceKurus = request.NightlyPriceKurus,
            SortOrder = request.SortOrder
        };
        db.RoomTypes.Add(type);
        CafeEndpoints.AddAudit(db, businessId, request.CommandId, "room_type.created", "RoomType", type.Id, new {type.Name, type.NightlyPriceKurus});
        // When SaveSetupCommandAsync returns an id, that id rather than the new type's own id is
        // used in the location and the response.
        Guid? committedId;
        try
        {
            committedId = await CafeEndpoints.SaveSetupCommandAsync(db, request.CommandId, "room_type.created", cancellationToken);
        }
        catch (DbUpdateException exception) when (CafeEndpoints.IsUniqueViolationOn(exception, RoomTypeNameIndex))
        {
            return NameTaken("oda tipi");
        }

        Guid typeId = committedId is Guid id ? id : type.Id;
        string location = $"/api/v1/businesses/{businessId}/accommodation/room-types/{typeId}";
        return Results.Created(location, await TypeResponseAsync(typeId, db, cancellationToken));
    }

    private static async Task<IResult> UpdateRoomTypeAsync(Guid businessId, Guid roomTypeId, UpdateRoomTypeRequest request, HttpContext context, AlbetroDbContext db, SessionAuthService auth, CancellationToken cancellationToken)
    {
        (IResult? denied, SessionPrincipal? principal) = await GuardAsync(businessId, context, db, auth, cancellationToken, [Permission.Management]);
        if (denied is not null)
        {
            return denied;
        }

        Dictionary<string, string[]> errors = ValidateRoomType(request.CommandId, request.Name, request.NightlyPriceKurus);
        // ExpectedVersion must be at least 1; after validation it is compared with the stored
        // Version, and a mismatch returns Changed with the record's current state without writing.
        if (request.ExpectedVersion < 1)
        {
            errors["expectedVersion"] = ["Kayıt sürümü geçersizdir."];
        }
        if (errors.Count > 0)
        {
            return Results.ValidationProblem(errors);
        }

        // A repeat of this command id returns the type from the earlier update's audit entry, even
        // when the route names another type.
        Guid? existing = await CafeEndpoints.FindAuditEntityAsync(db, request.CommandId, "room_type.updated", cancellationToken);
        if (existing is Guid updatedId)
        {
            return Results.Ok(await TypeResponseAsync(updatedId, db, cancellationToken));
        }

        RoomType? type = await db.RoomTypes.SingleOrDefaultAsync(x => x.Id == roomTypeId && x.BusinessId == businessId, cancellationToken);
        if (type is null)
        {
            return Results.NotFound();
        }

        if (type.Version != request.ExpectedVersion)
        {
            return Changed("Oda tipi", await TypeResponseAsync(type.Id, db, cancellationToken));
        }

        string name = CafeEndpoints.CollapseWhitespace(request.Name.Trim())!;
        // The type's own id is excluded, so saving a type under its current name is not reported
        // as taken.
        if (await RoomTypeNameTakenAsync(db, businessId, name, type.Id, cancellationToken) is { } taken)
        {
            return taken;
        }

        // All rooms of the type, active or not, are loaded tracked: their active count decides
        // whether deactivation is allowed, and all of them are renamed when the name changes.
        List<Room> rooms = await db.Rooms.Where(x => x.RoomTypeId == type.Id).ToListAsync(cancellationToken);
        // Deactivation is checked only on a change from active to inactive; with 3 active rooms of
        // the type the request gets a conflict naming 3, while inactive rooms never block it.
        if (type.IsActive && !request.IsActive)
        {
            int active = rooms.Count(x => x.IsActive);
            if (active > 0)
            {
                return Results.Conflict(new { Message = $"{type.Name} pasifleşmez: {active} oda bu tipte. Önce odaların tipini değiştirin." });
            }
        }
        var before = new {type.Name, type.NightlyPriceKurus, type.IsActive};
        // Rooms keep their own copy of the type name, so a rename rewrites it on every room of the
        // type and raises each room's Version.
        if (type.Name != name)
        {
            foreach (Room room in rooms)
            {
                room.RoomType = name;
                room.Version++;
            }
        }
        type.Name = name;
        type.NightlyPriceKurus = request.NightlyPriceKurus;
        type.SortOrder = request.SortOrder;
        type.IsActive = request.IsActive;
        // The type's Version rises by one per successful update, so a client holding the old value
        // is answered with Changed on its next attempt.
        type.Version++;
        CafeEndpoints.AddAudit(db, businessId, request.CommandId, "room_type.updated", "RoomType", type.Id, new {before, after = new {type.Name, type.NightlyPriceKurus, type.IsActive}});
        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException exception) when (CafeEndpoints.IsUniqueViolationOn(exception, RoomTypeNameIndex))
        {
            return NameTaken("oda tipi");
        }
        catch (DbUpdateConcurrencyException)
        {
            db.ChangeTracker.Clear();
            return Changed("Oda tipi", await TypeResponseAsync(roomTypeId, db, cancellationToken));
        }
        return Results.Ok(await TypeResponseAsync(type.Id, db, cancellationToken));
    }

    private static async Task<IResult> CreateRatePeriodAsync(Guid businessId, CreateRatePeriodRequest request, HttpContext context, AlbetroDbContext db, SessionAuthService auth, CancellationToken cancellationToken)
    {
        (IResult? denied, SessionPrincipal? principal) = await GuardAsync(businessId, context, db, auth, cancellationToken, [Permission.Management]);
        if (denied is not null)
        {
            return denied;
        }

        // ValidatePeriod checks the command id, name, dates and prices; date or price problems
        // that need the database are left to PeriodProblemAsync.
        Dictionary<string, string[]> errors = ValidatePeriod(request.CommandId, request.Name, request.StartDate, request.EndDate, request.Prices);
        if (errors.Count > 0)
        {
            return Results.ValidationProblem(errors);
        }

        // A repeated create command returns the period recorded in its audit entry with 200 rather
        // than adding a second period.
        Guid? existing = await CafeEndpoints.FindAuditEntityAsync(db, request.CommandId, "rate_period.created", cancellationToken);
        if (existing is Guid createdId)
        {
            return Results.Ok(await PeriodResponseAsync(createdId, db, cancellationToken));
        }

        // PeriodProblemAsync receives null as the period to exclude because the new period has no
        // row yet; any result it returns is sent back unchanged.
        if (await PeriodProblemAsync(db, businessId, null, request.StartDate, request.EndDate, request.Prices, cancellationToken) is { } problem)
        {
            return problem;
        }

        RatePeriod period = new()
        {
            BusinessId = businessId,
            Name = CafeEndpoints.CollapseWhitespace(request.Name.Trim())!,
            StartDate = request.StartDate,
            EndDate = request.EndDate
        };
        db.RatePeriods.Add(period);
        // Prices are added after the period is added, so they are created for this new period
        // within the same save.
        AddPeriodPrices(db, period, request.Prices);
        CafeEndpoints.AddAudit(db, businessId, request.CommandId, "rate_period.created", "RatePeriod", period.Id, new {period.Name, period.StartDate, period.EndDate, request.Prices});
        // As with room types, an id returned by SaveSetupCommandAsync takes the place of the new
        // period's own id in the reply.
        Guid? committedId = await CafeEndpoints.SaveSetupCommandAsync(db, request.CommandId, "rate_period.created", cancellationToken);
        Guid periodId = committedId is Guid id ? id : period.Id;
        string location = $"/api/v1/businesses/{businessId}/accommodation/rate-periods/{periodId}";
        return Results.Created(location, await PeriodResponseAsync(periodId, db, cancellationToken));
    }

    private static async Task<IResult> UpdateRatePeriodAsync(Guid businessId, Guid periodId, UpdateRatePeriodRequest request, HttpContext context, AlbetroDbContext db, SessionAuthService auth, CancellationToken cancellationToken)
    {
        (IResult? denied, SessionPrincipal? principal) = await GuardAsync(businessId, context, db, auth, cancellationToken, [Permission.Management]);
        if (denied is not null)
        {
            return denied;
        }

        Dictionary<string, string[]> errors = ValidatePeriod(request.CommandId, request.Name, request.StartDate, request.EndDate, request.Prices);
        if (request.ExpectedVersion < 1)
        {
            errors["expectedVersion"] = ["Kayıt sürümü geçersizdir."];
        }
        if (errors.Count > 0)
        {
            return Results.ValidationProblem(errors);
        }

        Guid? existing = await CafeEndpoints.FindAuditEntityAsync(db, request.CommandId, "rate_period.updated", cancellationToken);
        if (existing is Guid updatedId)
        {
            return Results.Ok(await PeriodResponseAsync(updatedId, db, cancellationToken));
        }

        // The period is loaded tracked and scoped to the business, so an id from another business
        // gets 404.
        RatePeriod? period = await db.RatePeriods.SingleOrDefaultAsync(x => x.Id == periodId && x.BusinessId == businessId, cancellationToken);
        if (period is null)
        {
            return Results.NotFound();
        }

        if (period.Version != request.ExpectedVersion)
        {
            return Changed("Dönem", await PeriodResponseAsync(period.Id, db, cancellationToken));
        }

        // The period's own id is excluded so its current dates do not count against the new ones.
        if (await PeriodProblemAsync(db, businessId, period.Id, request.StartDate, request.EndDate, request.Prices, cancellationToken) is { } problem)
        {
            return problem;
        }

        // Prices are replaced wholesale: every stored price row for the period is removed and the
        // request's prices are added, all committed by the one save below.
        db.RatePeriodPrices.RemoveRange(await db.RatePeriodPrices.Where(x => x.PeriodId == period.Id).ToListAsync(cancellationToken));
        period.Name = CafeEndpoints.CollapseWhitespace(request.Name.Trim())!;
        period.StartDate = request.StartDate;
        period.EndDate = request.EndDate;
        period.Version++;
        AddPeriodPrices(db, period, request.Prices);
        CafeEndpoints.AddAudit(db, businessId, request.CommandId, "rate_period.updated", "RatePeriod", period.Id, new {period.Name, period.StartDate, period.EndDate, request.Prices});
        try
        {
            // Only a concurrency failure is handled here; the tracker is cleared and the client
            // gets Changed with the stored period, and any other save error propagates.
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateConcurrencyException)
        {
            db.ChangeTracker.Clear();
            return Changed("Dönem", await PeriodResponseAsync(periodId, db, cancellationToken));
        }
        return Results.Ok(await PeriodResponseAsync(period.Id, db, cancellationToken));
    }
}
