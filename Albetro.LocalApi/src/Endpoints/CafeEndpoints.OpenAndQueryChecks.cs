/*
 * Opens sales checks and answers queries about them. Both open endpoints are idempotent on the
 * caller's CommandId: a command that is already saved returns its check with 200 instead of
 * creating another. A unique violation on save is treated as a race and answered by re-reading the
 * check that won. The query endpoints only select check ids, filtered by business, channel, status
 * or number, and pass them to BuildCheckResponsesAsync. That method loads each related table once
 * for the whole set, so every endpoint returns checks in the same shape.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static partial class CafeEndpoints
{
    /// <summary>
    /// Opens the table check of a service point. A point that already holds an active check
    /// answers with that check, so two waiters tapping the same table land on one check.
    /// </summary>
    private static async Task<IResult> OpenCheckAsync(
        Guid businessId,
        Guid servicePointId,
        OpenCheckRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        LicenseService licenses,
        CancellationToken cancellationToken)
    {
        // Every replay lookup below keys on the command id, so an empty one is refused before any
        // database work.
        if (request.CommandId == Guid.Empty) return MissingCommandId();
        // The replay lookup runs before the service point is loaded. A retried request whose first
        // response was lost gets its own check back with 200, even if the point has changed since.
        if (await CheckIdByCommandAsync(request.CommandId, db, cancellationToken) is { } replayId)
            return Results.Ok(await BuildCheckResponseAsync(replayId, db, cancellationToken));

        // The point must belong to the business in the route; a point of another business answers
        // 404 just like a missing one.
        var point = await db.ServicePoints.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == servicePointId && x.BusinessId == businessId, cancellationToken);
        if (point is null) return Results.NotFound();
        // An existing active check is answered before the IsActive and license tests. Those gates
        // therefore apply only when a new check would be created.
        if (await ActiveCheckIdAsync(servicePointId, db, cancellationToken) is { } activeId)
            return Results.Ok(await BuildCheckResponseAsync(activeId, db, cancellationToken));
        if (!point.IsActive)
            return Results.Conflict(new { error = "Servis noktası pasif; adisyon açılamaz." });
        if (!await licenses.CanStartNewSaleAsync(businessId, cancellationToken)) return LicenseBlocked();

        // OpenedByUserId stays null when there is no principal or the principal is a web user;
        // only other users are recorded as the opener.
        var principal = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        var check = new SalesCheck
        {
            BusinessId = businessId,
            ServicePointId = servicePointId,
            CommandId = request.CommandId,
            Channel = SalesChannel.Table,
            Status = CheckStatus.Open,
            OpenedByUserId = principal is null || principal.IsWebUser ? null : principal.UserId
        };
        // The check and its audit row are added to the same context, so the single save below
        // writes them together.
        db.Checks.Add(check);
        AddAudit(db, businessId, request.CommandId, "check.opened", "SalesCheck", check.Id, new { servicePointId, Channel = check.Channel.ToString() });
        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException exception) when (exception.InnerException is PostgresException { SqlState: PostgresErrorCodes.UniqueViolation })
        {
            // Another terminal opened the table, or saved this command, in between; its check is
            // the one to answer with.
            db.ChangeTracker.Clear();
            // The command id is tried first, so a concurrent copy of this same request maps to its
            // own check. Otherwise the answer is the active check another terminal opened on the
            // point.
            var savedId = await CheckIdByCommandAsync(request.CommandId, db, cancellationToken)
                ?? await ActiveCheckIdAsync(servicePointId, db, cancellationToken);
            // If neither lookup finds a check, the violation has some other cause, so it is
            // rethrown rather than hidden.
            if (savedId is null) throw;
            // Answers 200, not 201, because this call did not create the check it returns.
            return Results.Ok(await BuildCheckResponseAsync(savedId.Value, db, cancellationToken));
        }

        // The response is re-read from the database, as on the replay paths, so all three paths
        // return the same shape.
        return Results.Created($"/api/v1/businesses/{businessId}/checks/{check.Id}", await BuildCheckResponseAsync(check.Id, db, cancellationToken));
    }

    /// <summary>
    /// Opens a check that belongs to no table: a takeaway order or a quick sale, optionally under
    /// a customer's name.
    /// </summary>
    private static async Task<IResult> OpenDirectCheckAsync(
        Guid businessId,
        OpenDirectCheckRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        LicenseService licenses,
        CancellationToken cancellationToken)
    {
        // Field errors are collected by field name, so every problem comes back together in one
        // validation answer.
        var errors = new Dictionary<string, string[]>();
        if (request.CommandId == Guid.Empty) errors["commandId"] = ["commandId zorunludur."];
        // Table and Room checks are refused here; a table check is opened through OpenCheckAsync
        // against its service point.
        if (request.Channel is not (SalesChannel.Takeaway or SalesChannel.QuickSale))
            errors["Channel"] = ["Masasız adisyon yalnız paket ya da hızlı satış olabilir."];
        // Lengths are measured after trimming, matching what NormalizeOptional stores. A null
        // value skips the check, because a lifted comparison with null is false.
        if (request.CustomerName?.Trim().Length > 120) errors["CustomerName"] = ["Müşteri adı en çok 120 karakter olabilir."];
        if (request.CustomerPhone?.Trim().Length > 32) errors["CustomerPhone"] = ["Telefon en çok 32 karakter olabilir."];
        if (errors.Count > 0) return Results.ValidationProblem(errors);

        // A replay is answered before the business and license checks, as in OpenCheckAsync.
        if (await CheckIdByCommandAsync(request.CommandId, db, cancellationToken) is { } replayId)
            return Results.Ok(await BuildCheckResponseAsync(replayId, db, cancellationToken));
        // With no service point to load, this is the only check that ties the request to an
        // existing business.
        if (!await BusinessExistsAsync(businessId, db, cancellationToken)) return Results.NotFound();
        if (!await licenses.CanStartNewSaleAsync(businessId, cancellationToken)) return LicenseBlocked();

        var principal = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        var check = new SalesCheck
        {
            BusinessId = businessId,
            CommandId = request.CommandId,
            Channel = request.Channel,
            Status = CheckStatus.Open,
            CustomerName = NormalizeOptional(request.CustomerName, 120),
            CustomerPhone = NormalizeOptional(request.CustomerPhone, 32),
            OpenedByUserId = principal is null || principal.IsWebUser ? null : principal.UserId
        };
        db.Checks.Add(check);
        AddAudit(db, businessId, request.CommandId, "check.opened", "SalesCheck", check.Id, new { Channel = check.Channel.ToString(), check.CustomerName });
        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException exception) when (exception.InnerException is PostgresException { SqlState: PostgresErrorCodes.UniqueViolation })
        {
            // A direct check has no service point, so the only collision looked for is the same
            // command saved by another request. Anything else is rethrown.
            db.ChangeTracker.Clear();
            var savedId = await CheckIdByCommandAsync(request.CommandId, db, cancellationToken);
            if (savedId is null) throw;
            return Results.Ok(await BuildCheckResponseAsync(savedId.Value, db, cancellationToken));
        }

        return Results.Created($"/api/v1/businesses/{businessId}/checks/{check.Id}", await BuildCheckResponseAsync(check.Id, db, cancellationToken));
    }

    /// <summary>
    /// Active named accounts: takeaway and quick-sale checks that are not closed yet, oldest first.
    /// </summary>
    private static async Task<IResult> GetOpenNamedChecksAsync(
        Guid businessId,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        // Only takeaway and quick-sale checks whose status is active are listed, oldest first,
        // with no paging.
        var ids = await db.Checks.AsNoTracking()
            .Where(x => x.BusinessId == businessId
                && (x.Channel == SalesChannel.Takeaway || x.Channel == SalesChannel.QuickSale)
                && ActiveCheckStatuses.Contains(x.Status))
            .OrderBy(x => x.CreatedAt)
            .Select(x => x.Id)
            .ToListAsync(cancellationToken);
        return Results.Ok(await BuildCheckResponsesAsync(ids, db, cancellationToken));
    }

    /// <summary>
    /// The latest finished checks (closed, cancelled, merged or split), newest first, one page of
    /// RecentChecksPageSize. The next page is asked for with the ClosedAt of the last one as
    /// <paramref name="before"/>.
    /// </summary>
    private static async Task<IResult> GetRecentChecksAsync(
        Guid businessId,
        AlbetroDbContext db,
        CancellationToken cancellationToken,
        DateTimeOffset? before = null)
    {
        // The cursor is passed through QueryTime.Utc before it is compared with stored ClosedAt
        // values.
        before = QueryTime.Utc(before);
        // Checks with an active status are excluded. The rest are sorted by ClosedAt descending,
        // with Number descending breaking ties. A null cursor gives the first page.
        var ids = await db.Checks.AsNoTracking()
            .Where(x => x.BusinessId == businessId
                && !ActiveCheckStatuses.Contains(x.Status)
                && (before == null || x.ClosedAt < before))
            .OrderByDescending(x => x.ClosedAt).ThenByDescending(x => x.Number)
            .Take(RecentChecksPageSize)
            .Select(x => x.Id)
            .ToListAsync(cancellationToken);
        return Results.Ok(await BuildCheckResponsesAsync(ids, db, cancellationToken));
    }

    private static async Task<IResult> GetCheckByNumberAsync(
        Guid businessId,
        long number,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        // The id is projected as Guid?, so no match yields null rather than Guid.Empty.
        // SingleOrDefault throws if two checks of the business share a number.
        var checkId = await db.Checks.AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.Number == number)
            .Select(x => (Guid?)x.Id)
            .SingleOrDefaultAsync(cancellationToken);
        return checkId is null ? Results.NotFound() : Results.Ok(await BuildCheckResponseAsync(checkId.Value, db, cancellationToken));
    }

    private static async Task<IResult> GetCheckEndpointAsync(
        Guid businessId,
        Guid checkId,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        // BuildCheckResponseAsync is given only an id, so the business scope is checked here
        // before it is called.
        if (!await db.Checks.AnyAsync(x => x.Id == checkId && x.BusinessId == businessId, cancellationToken)) return Results.NotFound();
        return Results.Ok(await BuildCheckResponseAsync(checkId, db, cancellationToken));
    }

    /// <summary>
    /// Loads everything a check response shows in one query per table and builds the responses in
    /// the order of <paramref name="checkIds"/>; unknown ids are dropped. Items of cancelled orders
    /// are left out, as they are from the check's totals.
    /// </summary>
    internal static async Task<List<CheckResponse>> BuildCheckResponsesAsync(
        IReadOnlyList<Guid> checkIds,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        // An empty id list returns without running any of the queries below.
        if (checkIds.Count == 0)
        {
            return [];
        }

        // Ids with no row are simply absent from the dictionary; the build loop skips them later.
        var checks = await db.Checks.AsNoTracking().Where(x => checkIds.Contains(x.Id)).ToDictionaryAsync(x => x.Id, cancellationToken);
        var ids = checks.Keys.ToList();
        // Cancelled orders are filtered out here, so their items are never loaded and never shown.
        var orders = await db.Orders.AsNoTracking()
            .Where(x => ids.Contains(x.CheckId) && x.Status != OrderStatus.Cancelled)
            .ToDictionaryAsync(x => x.Id, cancellationToken);
        var orderIds = orders.Keys.ToList();
        // Items are sorted in memory by their order's SequenceNumber, then by CreatedAt, then by
        // Id so that ties come out the same each time. They are then grouped by check through
        // their order. A check with no items gets an empty group from the lookup.
        var items = (await db.OrderItems.AsNoTracking().Where(x => orderIds.Contains(x.OrderId)).ToListAsync(cancellationToken))
            .OrderBy(x => orders[x.OrderId].SequenceNumber).ThenBy(x => x.CreatedAt).ThenBy(x => x.Id)
            .ToLookup(x => orders[x.OrderId].CheckId);
        var itemIds = items.SelectMany(x => x).Select(x => x.Id).ToList();
        // Each item is joined to the tickets it appears on. An item on several tickets gets one
        // status, combined from all of them by ItemPreparationStatus. Items on no ticket have no
        // entry.
        var preparation = (await db.PreparationTicketItems.AsNoTracking()
                .Where(x => itemIds.Contains(x.OrderItemId))
                .Join(db.PreparationTickets.AsNoTracking(), x => x.PreparationTicketId, x => x.Id, (link, ticket) => new { link.OrderItemId, ticket.Status })
                .ToListAsync(cancellationToken))
            .GroupBy(x => x.OrderItemId)
            .ToDictionary(x => x.Key, x => ItemPreparationStatus(x.Select(y => y.Status)));
        // Each item takes the SubmittedAt of its order, keyed by item id.
        var submittedAt = items.SelectMany(x => x).ToDictionary(x => x.Id, x => orders[x.OrderId].SubmittedAt);
        // Payments of every status are loaded, oldest first, and grouped per check.
        var payments = (await db.Payments.AsNoTracking().Where(x => ids.Contains(x.CheckId)).OrderBy(x => x.CreatedAt).ToListAsync(cancellationToken))
            .ToLookup(x => x.CheckId);
        var paymentIds = payments.SelectMany(x => x).Select(x => x.Id).ToList();
        // The allocations are grouped by payment and passed whole to every response; each response
        // looks up its own payments.
        var allocations = (await db.PaymentItemAllocations.AsNoTracking().Where(x => paymentIds.Contains(x.PaymentId)).ToListAsync(cancellationToken))
            .ToLookup(x => x.PaymentId);
        // Labels are fetched once for the distinct service points of all the checks.
        var pointLabels = await ServicePointLabels.LabelsAsync(
            checks.Values.Where(x => x.ServicePointId.HasValue).Select(x => x.ServicePointId!.Value).Distinct().ToList(), db, cancellationToken);
        var roomIds = checks.Values.Where(x => x.RoomId.HasValue).Select(x => x.RoomId!.Value).Distinct().ToList();
        var rooms = await db.Rooms.AsNoTracking().Where(x => roomIds.Contains(x.Id)).ToDictionaryAsync(x => x.Id, x => x.Number, cancellationToken);
        var openerIds = checks.Values.Where(x => x.OpenedByUserId.HasValue).Select(x => x.OpenedByUserId!.Value).Distinct().ToList();
        var openerNames = await db.Users.AsNoTracking().Where(x => openerIds.Contains(x.Id)).ToDictionaryAsync(x => x.Id, x => x.DisplayName, cancellationToken);
        // ToDictionaryAsync throws on a duplicate key. This relies on at most one equal-split row
        // and one e-document request per check.
        var splits = await db.CheckEqualSplits.AsNoTracking().Where(x => ids.Contains(x.CheckId)).ToDictionaryAsync(x => x.CheckId, cancellationToken);
        var eDocuments = await db.EDocumentRequests.AsNoTracking()
            .Where(x => x.CheckId != null && ids.Contains(x.CheckId.Value))
            .ToDictionaryAsync(x => x.CheckId!.Value, cancellationToken);
        // Deposit totals are needed only for room checks that have a reservation; when there are
        // none, the query is skipped.
        var reservationIds = checks.Values
            .Where(x => x.Channel == SalesChannel.Room && x.ReservationId.HasValue)
            .Select(x => x.ReservationId!.Value)
            .Distinct()
            .ToList();
        var deposits = reservationIds.Count == 0
            ? new Dictionary<Guid, RoomDeposits.Totals>()
            : await RoomDeposits.TotalsAsync(reservationIds, db, cancellationToken);

        var responses = new List<CheckResponse>(checks.Count);
        // Iterating the requested ids keeps the caller's order. Distinct makes a repeated id
        // appear once, and unknown ids are skipped.
        foreach (var checkId in checkIds.Distinct())
        {
            if (!checks.TryGetValue(checkId, out var check)) continue;
            var roomNumber = check.RoomId is { } roomId ? rooms.GetValueOrDefault(roomId) : null;
            var pointLabel = check.ServicePointId is { } pointId ? pointLabels.GetValueOrDefault(pointId) : null;
            // For a room check, the room label comes first. The ?? falls back to the service point
            // label when the channel uses one. CheckPlaceName then combines that with the customer
            // name.
            var placeName = CheckPlaceName(
                check.Channel,
                check.CustomerName,
                (check.Channel == SalesChannel.Room ? RoomLabel(roomNumber) : null) ?? (UsesServicePointLabel(check.Channel) ? pointLabel : null));
            // A check without an equal split passes null, and one without deposit totals passes 0
            // as the remaining deposit.
            var split = splits.GetValueOrDefault(check.Id);
            responses.Add(BuildCheckResponse(
                check,
                placeName,
                roomNumber,
                await MergeTargetAsync(check, db, cancellationToken),
                items[check.Id],
                payments[check.Id].ToList(),
                allocations,
                OpenerName(check, openerNames),
                preparation,
                submittedAt,
                split is null ? null : new CheckEqualSplitResponse(split.People, split.StartBalanceKurus, split.GrandTotalKurus),
                check.ReservationId is { } reservationId && deposits.TryGetValue(reservationId, out var totals) ? totals.RemainingKurus : 0,
                eDocuments.TryGetValue(check.Id, out var eDocument) ? EDocumentEndpoints.Summary(eDocument) : null));
        }

        return responses;
    }

    /// <summary>
    /// SingleOrDefault expects at most one check per command id; none gives null.
    /// </summary>
    private static async Task<Guid?> CheckIdByCommandAsync(Guid commandId, AlbetroDbContext db, CancellationToken cancellationToken) =>
        await db.Checks.AsNoTracking().Where(x => x.CommandId == commandId).Select(x => (Guid?)x.Id).SingleOrDefaultAsync(cancellationToken);

    /// <summary>
    /// SingleOrDefault expects at most one active check per service point and throws if two match.
    /// </summary>
    private static async Task<Guid?> ActiveCheckIdAsync(Guid servicePointId, AlbetroDbContext db, CancellationToken cancellationToken) =>
        await db.Checks.AsNoTracking()
            .Where(x => x.ServicePointId == servicePointId && ActiveCheckStatuses.Contains(x.Status))
            .Select(x => (Guid?)x.Id)
            .SingleOrDefaultAsync(cancellationToken);
}
