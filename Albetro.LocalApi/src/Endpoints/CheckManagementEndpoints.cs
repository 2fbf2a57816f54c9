/*
 * Rearranges sales checks through HTTP endpoints under one business route group. It can move a
 * table check to another table, merge two table checks and undo that merge, move chosen item
 * quantities to another table and undo that move, set or clear an equal split, fold a check into a
 * room account, cancel an empty check, and close a check with a zero balance. Most mutating
 * handlers run in the same order: validate the request, replay a known command from its audit row,
 * authorize, load the checks, compare expected versions, and refuse while payments are unresolved.
 * Only then do they change the tracked entities, add an audit row and an outbox event, and save
 * once. The undo handlers rebuild their work from the JSON that the forward operation wrote into
 * its audit row, so those property names are a contract between the writer and MergeUndo.Parse or
 * SplitUndo.Parse.
 */
using System.Globalization;
using System.Text.Json;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static partial class CheckManagementEndpoints
{
    /// <summary>
    /// Sent as the `code` of TargetOccupied's conflict body, so a client can tell "table already
    /// has a check" apart from other 409 answers and offer a merge instead.
    /// </summary>
    internal const string TargetOccupiedError = "target_occupied";
    /// <summary>
    /// Used both as the audit EventType and as the outbox EventType. ReadReplayTargetAsync and
    /// UnsplitItemsAsync find earlier split rows by this exact string, so renaming it would hide
    /// every split already stored.
    /// </summary>
    internal const string SplitEventType = "check.items_split";
    /// <summary>
    /// Written by UnsplitItemsAsync as its audit and outbox event type, and looked up by the same
    /// string when a command id is replayed.
    /// </summary>
    internal const string UnsplitEventType = "check.items_unsplit";
    /// <summary>
    /// Conflict code for every refused split quantity in SplitItemsAsync, whether too many plain
    /// units or too many comped units were asked for.
    /// </summary>
    internal const string SplitQuantityError = "split_quantity";
    /// <summary>
    /// Upper bound on request lines that ValidateSplit enforces before any database work. Each line
    /// costs a few queries in the split loop.
    /// </summary>
    private const int MaxSplitLines = 200;

    /// <summary>
    /// Paid counts as active alongside Open, PaymentPending and PartiallyPaid, so a fully paid
    /// check that is not yet closed still occupies its table and can still be merged, split or
    /// moved. The array is also used inside LINQ queries, where EF Core turns Contains into an SQL
    /// IN list.
    /// </summary>
    private static readonly CheckStatus[] ActiveStatuses =
    [
        CheckStatus.Open,
        CheckStatus.PaymentPending,
        CheckStatus.PartiallyPaid,
        CheckStatus.Paid
    ];

    /// <summary>
    /// Shared by UnmergeCheckAsync and UnsplitItemsAsync. They subtract the audit row's OccurredAt
    /// from the current UTC time, so a request that arrives 2 minutes and 1 second after the merge
    /// or split is refused.
    /// </summary>
    internal static readonly TimeSpan UnmergeWindow = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Formats the quantities and amounts inside split and close messages: Count(1.5m) gives "1,5",
    /// and SplitMoney(123456) gives "1.234,56 ₺", with a comma for decimals and a dot for
    /// thousands.
    /// </summary>
    private static readonly CultureInfo SplitCulture = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Registers the nine check operations on one group. Each handler receives businessId and
    /// checkId from the route by parameter name, the request record from the JSON body, and the
    /// rest from dependency injection. Equal split uses PUT because it sets a value, and every
    /// other route uses POST. The same builder is returned so further calls can chain.
    /// </summary>
    public static IEndpointRouteBuilder MapCheckManagementEndpoints(this IEndpointRouteBuilder routes)
    {
        // The guid constraints mean a non-GUID business or check id never reaches a handler;
        // routing answers with 404 instead.
        var group = routes.MapGroup("/api/v1/businesses/{businessId:guid}");
        group.MapPost("/checks/{checkId:guid}/move", MoveCheckAsync);
        group.MapPost("/checks/{checkId:guid}/merge", MergeCheckAsync);
        group.MapPost("/checks/{checkId:guid}/unmerge", UnmergeCheckAsync);
        group.MapPost("/checks/{checkId:guid}/split-items", SplitItemsAsync);
        group.MapPost("/checks/{checkId:guid}/unsplit-items", UnsplitItemsAsync);
        group.MapPut("/checks/{checkId:guid}/equal-split", SetEqualSplitAsync);
        group.MapPost("/checks/{checkId:guid}/move-to-room", MoveToRoomAsync);
        group.MapPost("/checks/{checkId:guid}/cancel", CancelEmptyCheckAsync);
        group.MapPost("/checks/{checkId:guid}/close-zero", CloseZeroBalanceCheckAsync);
        return routes;
    }

    /// <summary>
    /// Used by MergeCheckAsync and MoveToRoomAsync. It moves every source order and payment to the
    /// target, adds the source totals to the target and sets both statuses. Nothing is saved here.
    /// When the combined payments exceed the combined total, it returns a conflict together with
    /// entities that are already changed. Both callers then return that conflict without calling
    /// SaveChangesAsync, so the changes are never written. The returned MergeMoves keeps the
    /// original order sequences and the payment ids, which the merge audit row needs for undo.
    /// </summary>
    private static async Task<(IResult? Error, long PaidKurus, MergeMoves Moves)> MergeIntoAsync(
        SalesCheck source,
        SalesCheck target,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        // The target orders are loaded only to find the highest sequence number, so that moved
        // orders can be numbered after it.
        var targetOrders = await db.Orders
            .Where(x => x.CheckId == target.Id)
            .ToListAsync(cancellationToken);
        // Sorting by sequence keeps the source orders in their relative order after renumbering.
        // Orders of every status move, cancelled ones included.
        var orders = await db.Orders
            .Where(x => x.CheckId == source.Id)
            .OrderBy(x => x.SequenceNumber)
            .ToListAsync(cancellationToken);
        // Example: if the target has orders numbered 1 to 3 and the source has 1 and 2, the source
        // orders become 4 and 5. A target with no orders starts counting from 0, so the first
        // moved order gets 1.
        var sequence = targetOrders.Count == 0
            ? 0
            : targetOrders.Max(x => x.SequenceNumber);
        // The original sequence numbers are captured before the loop overwrites them.
        // UnmergeCheckAsync puts them back from the audit row.
        var movedOrders = orders.Select(x => new MovedOrder(x.Id, x.SequenceNumber)).ToList();
        foreach (var order in orders)
        {
            order.CheckId = target.Id;
            order.SequenceNumber = ++sequence;
        }

        // These payments are loaded with tracking and in every status, reversal rows included, so
        // changing CheckId below moves all of them when the context saves.
        var sourcePayments = await db.Payments
            .Where(x => x.CheckId == source.Id)
            .ToListAsync(cancellationToken);
        foreach (var payment in sourcePayments)
        {
            payment.CheckId = target.Id;
        }

        // Each sum uses checked, so an overflow throws OverflowException instead of wrapping. The
        // discount is summed as well, so if both checks had grand total equal to subtotal minus
        // discount, the target still does afterwards.
        target.SubtotalKurus = checked(target.SubtotalKurus + source.SubtotalKurus);
        target.DiscountKurus = checked(target.DiscountKurus + source.DiscountKurus);
        target.GrandTotalKurus = checked(target.GrandTotalKurus + source.GrandTotalKurus);
        // This query reads the database, where the source payments still point at the source
        // because nothing has been saved yet. Appending sourcePayments therefore counts each
        // payment exactly once.
        var targetPayments = await db.Payments.AsNoTracking()
            .Where(x => x.CheckId == target.Id)
            .ToListAsync(cancellationToken);
        var paidKurus = CheckPaymentTotals.EffectivePaid(targetPayments.Concat(sourcePayments));
        var moves = new MergeMoves(movedOrders, sourcePayments.Select(x => x.Id).ToList());
        // Example: combined total 15000 and combined payments 15500 gives a conflict, and the
        // caller saves nothing.
        if (paidKurus > target.GrandTotalKurus)
        {
            return (Results.Conflict(new { error = "Birleşik ödeme toplamı adisyon toplamını aşıyor." }), paidKurus, moves);
        }

        // A single timestamp is shared by the target's ClosedAt and the source's ClosedAt.
        var now = DateTimeOffset.UtcNow;
        var remaining = target.GrandTotalKurus - paidKurus;
        // Status rule for the target: Closed when nothing remains and the total is above zero;
        // otherwise PartiallyPaid when anything was paid; otherwise Open. A merged total of 0 with
        // no payments stays Open. A target that was Paid becomes Closed or PartiallyPaid depending
        // on what the source brought.
        target.Status = remaining == 0 && target.GrandTotalKurus > 0
            ? CheckStatus.Closed
            : paidKurus > 0 ? CheckStatus.PartiallyPaid : CheckStatus.Open;
        // ClosedAt is cleared whenever the target does not close.
        target.ClosedAt = target.Status is CheckStatus.Closed ? now : null;
        // Both versions go up. Clients send these values back as their expected versions, and the
        // merge audit stores this new target version as targetVersionAfter.
        target.Version++;
        // UnmergeCheckAsync follows MergedIntoCheckId to find the target, and it requires the
        // source to still be Merged.
        source.Status = CheckStatus.Merged;
        source.MergedIntoCheckId = target.Id;
        source.ClosedAt = now;
        source.Version++;
        return (null, paidKurus, moves);
    }

    /// <summary>
    /// Merges one open table check into another after sensitive-operation approval. A command id
    /// that already has a "check.merged" audit row is answered from the current database state
    /// before approval is asked again. Otherwise the handler checks both versions, both table
    /// checks and unresolved payments, calls MergeIntoAsync, writes the audit row that undo depends
    /// on, and saves.
    /// </summary>
    private static async Task<IResult> MergeCheckAsync(
        Guid businessId,
        Guid checkId,
        MergeCheckRequest request,
        HttpContext context,
        AlbetroDbContext db,
        ActionApprovalService approvalService,
        CancellationToken cancellationToken)
    {
        // Validate reports every problem at once: an empty command id, a version below 1, and a
        // reason that is empty or longer than 500 characters after trimming.
        if (Validate(request.CommandId, request.ExpectedSourceVersion, request.Reason) is { } invalid)
        {
            return invalid;
        }

        if (request.ExpectedTargetVersion < 1)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]> { ["ExpectedTargetVersion"] = ["Hedef adisyon sürümü geçersizdir."] });
        }

        // Refusing a self-merge here avoids loading one check as both source and target, where the
        // totals would be doubled onto itself.
        if (request.TargetCheckId == checkId)
        {
            return Results.Conflict(new { error = "Adisyon kendisiyle birleştirilemez." });
        }

        // The replay answer is built from the data as it is now, not as it was after the first
        // call. A retried request therefore sees later changes too.
        if (await ReadReplayTargetAsync(request.CommandId, "check.merged", db, cancellationToken)
            is { } replayTargetId)
        {
            return Results.Ok(await BuildResponseAsync(checkId, replayTargetId, db, cancellationToken));
        }

        // The outcome carries Actor and Approver, which AddAudit writes as the acting and
        // approving users.
        var approval = await approvalService.AuthorizeSensitiveAsync(
            context,
            businessId,
            SensitiveOperation.MergeChecks,
            request.ApproverUserId,
            request.ApproverPin,
            db,
            cancellationToken);
        if (!approval.IsApproved)
        {
            return ApprovalError(approval);
        }

        // One query loads both checks, limited to this business. A check id that belongs to
        // another business matches nothing and ends in 404.
        var checks = await db.Checks
            .Where(x => x.BusinessId == businessId && (x.Id == checkId || x.Id == request.TargetCheckId))
            .ToListAsync(cancellationToken);
        var source = checks.SingleOrDefault(x => x.Id == checkId);
        var target = checks.SingleOrDefault(x => x.Id == request.TargetCheckId);
        if (source is null || target is null)
        {
            return Results.NotFound();
        }

        // The source version is compared before the target version, so when both are stale the
        // client learns about the source first.
        if (source.Version != request.ExpectedSourceVersion)
        {
            return VersionConflict(source);
        }

        if (target.Version != request.ExpectedTargetVersion)
        {
            return TargetVersionConflict(target);
        }

        // Both checks must be active table checks with a service point. Room accounts, named
        // checks and checks without a table are refused here.
        if (source.Channel is not SalesChannel.Table
            || target.Channel is not SalesChannel.Table
            || !ActiveStatuses.Contains(source.Status)
            || !ActiveStatuses.Contains(target.Status)
            || source.ServicePointId is null
            || target.ServicePointId is null)
        {
            return Results.Conflict(new { error = "Yalnızca iki açık masa adisyonu birleştirilebilir." });
        }

        // A payment that is pending, has an unknown outcome or is pending reversal blocks the
        // merge, because the money it may still add cannot be placed on one check.
        if (await HasUnresolvedPaymentAsync(source.Id, db, cancellationToken) ||
            await HasUnresolvedPaymentAsync(target.Id, db, cancellationToken))
        {
            return Results.Conflict(new { error = "Bekleyen veya sonucu belirsiz ödeme varken adisyon birleştirilemez." });
        }

        // When MergeIntoAsync reports a conflict, the handler returns without saving, so none of
        // the tracked changes reach the database.
        var (mergeError, paidKurus, moves) = await MergeIntoAsync(source, target, db, cancellationToken);
        if (mergeError is not null)
        {
            return mergeError;
        }

        // The audit row's EntityId is the source check, which is what UnmergeCheckAsync filters
        // on. MergeUndo.Parse reads movedOrders, movedPaymentIds and targetVersionAfter from
        // DataJson, and ReadReplayTargetAsync reads targetCheckId. movedGrandTotalKurus is still
        // the source's own total because MergeIntoAsync changed only the source's status fields.
        AddAudit(
            db,
            businessId,
            approval,
            request.CommandId,
            "check.merged",
            source.Id,
            request.Reason,
            new
            {
                sourceCheckId = source.Id,
                targetCheckId = target.Id,
                sourceServicePointId = source.ServicePointId,
                targetServicePointId = target.ServicePointId,
                movedGrandTotalKurus = source.GrandTotalKurus,
                paidKurus,
                movedOrders = moves.Orders.Select(x => new { id = x.Id, sequence = x.Sequence }).ToArray(),
                movedPaymentIds = moves.PaymentIds,
                targetVersionAfter = target.Version,
                targetNumber = target.Number,
                targetServicePointLabel = target.ServicePointId is { } targetPointId
                    ? await ServicePointLabels.LabelAsync(targetPointId, db, cancellationToken)
                    : null
            });
        // The outbox event belongs to the target aggregate and carries the target's new grand
        // total.
        db.OutboxEvents.Add(new OutboxEvent
        {
            BusinessId = businessId,
            AggregateType = "SalesCheck",
            AggregateId = target.Id,
            EventType = "check.merged",
            PayloadJson = JsonSerializer.Serialize(new { sourceCheckId = source.Id, targetCheckId = target.Id, grandTotalKurus = target.GrandTotalKurus })
        });
        // One SaveChangesAsync writes the moved orders and payments, both checks, the audit row
        // and the outbox event together. EF Core wraps a relational save in a single transaction.
        await db.SaveChangesAsync(cancellationToken);

        return Results.Ok(await BuildResponseAsync(source.Id, target.Id, db, cancellationToken));
    }

    /// <summary>
    /// Stores or clears one equal-split record per check: a number of people and the balance the
    /// split started from. A null People value clears the record. The other branches either keep
    /// the stored record or reset it, using the check's current balance as the new starting point.
    /// </summary>
    private static async Task<IResult> SetEqualSplitAsync(
        Guid businessId,
        Guid checkId,
        SetEqualSplitRequest request,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        // People is optional. When it is given, it must be between 2 and 99 inclusive; 1 and 100
        // are both refused.
        if (request.People is { } requestedPeople && (requestedPeople < 2 || requestedPeople > 99))
        {
            return Results.ValidationProblem(new Dictionary<string, string[]> { ["People"] = ["Kişi sayısı 2-99 olmalıdır."] });
        }

        // The check is read without tracking because only its status and grand total are used.
        // Nothing on the check changes here.
        var check = await db.Checks.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == checkId && x.BusinessId == businessId, cancellationToken);
        if (check is null)
        {
            return Results.NotFound();
        }

        // The existing split is tracked so that the code below can either remove it or update it
        // in place.
        var existing = await db.CheckEqualSplits
            .SingleOrDefaultAsync(x => x.CheckId == checkId, cancellationToken);
        // Clearing runs before the status check, so a split can be removed from a closed check as
        // well. The answer is 204 whether or not a record existed.
        if (request.People is not { } people)
        {
            if (existing is not null)
            {
                db.CheckEqualSplits.Remove(existing);
                await db.SaveChangesAsync(cancellationToken);
            }

            return Results.NoContent();
        }

        if (!ActiveStatuses.Contains(check.Status))
        {
            return Results.Conflict(new { error = "Kapanmış adisyon bölünmez." });
        }

        // The balance left to split is the grand total minus effective payments. When nothing
        // remains, a new split is refused.
        var remaining = check.GrandTotalKurus - await CheckPaymentTotals.EffectivePaidAsync(check.Id, db, cancellationToken);
        if (remaining <= 0)
        {
            return Results.Conflict(new { error = "Adisyonda bölünecek kalan yok." });
        }

        // A repeated PUT with the same people count and an unchanged grand total keeps the stored
        // start balance. Example: total 10000 split 4 ways starts at 10000. After a 2500 payment,
        // the same PUT still returns 10000. Sending Restart true stores 7500 instead.
        if (existing is not null && !request.Restart && existing.People == people && existing.GrandTotalKurus == check.GrandTotalKurus)
        {
            return Results.Ok(ToSplitResponse(existing));
        }

        // A new record is added only when none exists. Otherwise the tracked record is overwritten
        // field by field.
        existing ??= db.CheckEqualSplits.Add(new CheckEqualSplit { BusinessId = businessId, CheckId = checkId }).Entity;
        existing.People = people;
        existing.StartBalanceKurus = remaining;
        existing.GrandTotalKurus = check.GrandTotalKurus;
        existing.UpdatedAt = DateTimeOffset.UtcNow;
        // A unique violation means a concurrent request inserted a record for the same check
        // first. The tracker is cleared so the failed insert is not retried, and the record that
        // won is returned.
        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException exception)
            when (exception.InnerException is PostgresException { SqlState: PostgresErrorCodes.UniqueViolation })
        {
            db.ChangeTracker.Clear();
            var current = await db.CheckEqualSplits.AsNoTracking()
                .SingleAsync(x => x.CheckId == checkId, cancellationToken);
            return Results.Ok(ToSplitResponse(current));
        }

        return Results.Ok(ToSplitResponse(existing));
    }

    /// <summary>
    /// Maps the stored split to the response: people, the starting balance and the grand total that
    /// balance was taken from.
    /// </summary>
    private static CheckEqualSplitResponse ToSplitResponse(CheckEqualSplit split) =>
        new(split.People, split.StartBalanceKurus, split.GrandTotalKurus);

    /// <summary>
    /// Returns Open when nothing was paid, and also when payments cover the whole total; otherwise
    /// PartiallyPaid. Example: total 5000 with 2000 paid gives PartiallyPaid, and with 5000 paid
    /// gives Open. Both checks therefore come back from an unmerge without closing.
    /// </summary>
    private static CheckStatus StatusAfterUnmerge(long grandTotalKurus, long paidKurus) =>
        paidKurus <= 0 || paidKurus >= grandTotalKurus ? CheckStatus.Open : CheckStatus.PartiallyPaid;

    /// <summary>
    /// Folds an active non-room check into an open room account by reusing MergeIntoAsync. This
    /// requires the accommodation module and the Payments permission, but no approver PIN. The
    /// replay lookup runs only after authorization succeeds. The audit row is typed
    /// "check.moved_to_room" and has no movedOrders or movedPaymentIds, so UnmergeCheckAsync, which
    /// searches for "check.merged", never matches it.
    /// </summary>
    private static async Task<IResult> MoveToRoomAsync(
        Guid businessId,
        Guid checkId,
        MoveToRoomRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        // All field errors are collected into one dictionary so the client gets every problem in a
        // single validation response.
        var errors = new Dictionary<string, string[]>();
        if (request.CommandId == Guid.Empty)
        {
            errors["CommandId"] = ["commandId zorunludur."];
        }

        if (request.ExpectedSourceVersion < 1)
        {
            errors["ExpectedSourceVersion"] = ["Adisyon sürümü geçersizdir."];
        }

        if (request.ExpectedTargetVersion < 1)
        {
            errors["ExpectedTargetVersion"] = ["Oda hesabının sürümü geçersizdir."];
        }

        if (errors.Count > 0)
        {
            return Results.ValidationProblem(errors);
        }

        // When the accommodation module is off, the answer is 404 with the code
        // "accommodation_disabled", so a client can tell it apart from a missing check.
        if (!await AccommodationEndpoints.ModuleEnabledAsync(businessId, db, cancellationToken))
        {
            return Results.NotFound(new
            {
                error = "Konaklama modülü kapalı. İşletme sahibi web uygulamasında (app.webpanel.example) Modüller'den açar.",
                code = "accommodation_disabled"
            });
        }

        // Without a principal for this business the answer is 401. Web users and terminal users
        // both pass, and they are told apart later for ActorUserId.
        var principal = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        if (principal is null)
        {
            return Results.Unauthorized();
        }

        if (!await PermissionGate.AllowsAsync(db, businessId, principal, Permission.Payments, cancellationToken))
        {
            return Results.Json(new { error = "Adisyonu odaya taşımak için ödeme yetkisi gerekir." }, statusCode: StatusCodes.Status403Forbidden);
        }

        // A known command id returns the current state of the source and the room account that the
        // first call used.
        if (await ReadReplayTargetAsync(request.CommandId, "check.moved_to_room", db, cancellationToken)
            is { } replayTargetId)
        {
            return Results.Ok(await MoveToRoomResponseAsync(checkId, replayTargetId, db, cancellationToken));
        }

        var checks = await db.Checks
            .Where(x => x.BusinessId == businessId && (x.Id == checkId || x.Id == request.TargetCheckId))
            .ToListAsync(cancellationToken);
        var source = checks.SingleOrDefault(x => x.Id == checkId);
        var target = checks.SingleOrDefault(x => x.Id == request.TargetCheckId);
        if (source is null || target is null)
        {
            return Results.NotFound();
        }

        if (source.Version != request.ExpectedSourceVersion)
        {
            return VersionConflict(source);
        }

        if (target.Version != request.ExpectedTargetVersion)
        {
            return TargetVersionConflict(target);
        }

        // The target must be an active room-channel check that has a RoomId. The conflict is
        // marked as target-side so the client can refresh its list of rooms.
        if (target.Channel is not SalesChannel.Room
            || target.RoomId is null
            || !ActiveStatuses.Contains(target.Status))
        {
            return Results.Conflict(new
            {
                error = "Seçilen hesap açık bir oda hesabı değil. Konaklayan odaları yenileyin.",
                code = "check_changed",
                scope = new { side = "target" }
            });
        }

        // Any active check whose channel is not Room may move, which includes non-table checks. A
        // room account cannot be folded into another room.
        if (source.Channel is SalesChannel.Room || !ActiveStatuses.Contains(source.Status))
        {
            return Results.Conflict(new { error = "Yalnız açık bir masa, isimli ya da paket adisyonu odaya taşınır." });
        }

        if (await HasUnresolvedPaymentAsync(source.Id, db, cancellationToken) ||
            await HasUnresolvedPaymentAsync(target.Id, db, cancellationToken))
        {
            return Results.Conflict(new { error = "Bekleyen veya sonucu belirsiz ödeme varken adisyon odaya taşınamaz." });
        }

        // A check that is fully paid has nothing to move. Example: total 8000 with 8000 paid
        // leaves 0, which is refused.
        var sourcePaid = await CheckPaymentTotals.EffectivePaidAsync(source.Id, db, cancellationToken);
        if (source.GrandTotalKurus - sourcePaid <= 0)
        {
            return Results.Conflict(new { error = "Adisyonda ödenmemiş tutar yok; odaya taşınacak bir şey yok." });
        }

        // The paid total and the moved ids returned by MergeIntoAsync are discarded here because
        // the room-move audit row does not record them.
        var (mergeError, _, _) = await MergeIntoAsync(source, target, db, cancellationToken);
        if (mergeError is not null)
        {
            return mergeError;
        }

        // SingleAsync throws if the target's room row is missing. The room number is stored in the
        // audit data.
        var roomNumber = await db.Rooms.AsNoTracking()
            .Where(x => x.Id == target.RoomId)
            .Select(x => x.Number)
            .SingleAsync(cancellationToken);
        // ActorUserId stays null for web users, which this handler tells apart using the
        // principal.
        db.AuditEvents.Add(new AuditEvent
        {
            BusinessId = businessId,
            ActorUserId = principal.IsWebUser ? null : principal.UserId,
            CommandId = request.CommandId,
            EventType = "check.moved_to_room",
            EntityType = "SalesCheck",
            EntityId = source.Id,
            DataJson = JsonSerializer.Serialize(new
            {
                sourceCheckId = source.Id,
                targetCheckId = target.Id,
                sourceServicePointId = source.ServicePointId,
                sourceNumber = source.Number,
                targetNumber = target.Number,
                roomId = target.RoomId,
                roomNumber,
                sourceGrandTotalKurus = source.GrandTotalKurus,
                targetGrandTotalKurus = target.GrandTotalKurus
            })
        });
        // The outbox event uses "check.merged", the same type as a table merge, so consumers see a
        // room move as a merge.
        db.OutboxEvents.Add(new OutboxEvent
        {
            BusinessId = businessId,
            AggregateType = "SalesCheck",
            AggregateId = target.Id,
            EventType = "check.merged",
            PayloadJson = JsonSerializer.Serialize(new { sourceCheckId = source.Id, targetCheckId = target.Id, grandTotalKurus = target.GrandTotalKurus })
        });
        // A concurrency exception clears the tracker and returns the source's version as read
        // again from the database, even when it was the room account that changed.
        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateConcurrencyException)
        {
            db.ChangeTracker.Clear();
            var current = await db.Checks.AsNoTracking().SingleAsync(x => x.Id == checkId, cancellationToken);
            return VersionConflict(current);
        }

        // Answers with the source's new id and version and the room account's full check response.
        return Results.Ok(await MoveToRoomResponseAsync(source.Id, target.Id, db, cancellationToken));
    }

    /// <summary>
    /// Reads the source again without tracking so that its saved version is returned, and delegates
    /// the target's full check view to CafeEndpoints.
    /// </summary>
    private static async Task<MoveToRoomResponse> MoveToRoomResponseAsync(
        Guid sourceCheckId,
        Guid targetCheckId,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        var source = await db.Checks.AsNoTracking().SingleAsync(x => x.Id == sourceCheckId, cancellationToken);
        var target = await CafeEndpoints.BuildCheckResponseAsync(targetCheckId, db, cancellationToken);
        return new MoveToRoomResponse(source.Id, source.Version, target);
    }

    /// <summary>
    /// Cancels an Open check that has no live orders and a zero total. No approval is needed. A
    /// replayed command id, or a check that is already cancelled, returns success, so retries and
    /// duplicate taps are harmless.
    /// </summary>
    private static async Task<IResult> CancelEmptyCheckAsync(
        Guid businessId,
        Guid checkId,
        CancelCheckRequest request,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        if (request.CommandId == Guid.Empty)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]> { ["commandId"] = ["commandId zorunludur."] });
        }

        var check = await db.Checks
            .SingleOrDefaultAsync(x => x.Id == checkId && x.BusinessId == businessId, cancellationToken);
        if (check is null)
        {
            return Results.NotFound();
        }

        // The replay lookup matches business, command id and event type together.
        var replayed = await db.AuditEvents.AsNoTracking().AnyAsync(
            x => x.BusinessId == businessId && x.CommandId == request.CommandId && x.EventType == "check.cancelled",
            cancellationToken);
        // A check that is already Cancelled answers 200 with its current version even under a new
        // command id, and no second audit row is written.
        if (replayed || check.Status is CheckStatus.Cancelled)
        {
            return Results.Ok(new CancelCheckResponse(check.Id, check.Version, CheckStatus.Cancelled.ToString()));
        }

        // Only Open checks can be cancelled. PartiallyPaid, Paid and PaymentPending checks are
        // refused, as are closed ones.
        if (check.Status is not CheckStatus.Open)
        {
            return Results.Conflict(new { error = "Yalnızca açık adisyon iptal edilebilir." });
        }

        // The room account of a reservation that is still checked in cannot be cancelled. A room
        // account whose reservation has ended, or that has no reservation, falls through to the
        // emptiness check.
        if (check.Channel is SalesChannel.Room &&
            check.ReservationId is { } reservationId &&
            await db.Reservations.AnyAsync(x => x.Id == reservationId && x.Status == ReservationStatus.CheckedIn, cancellationToken))
        {
            return Results.Conflict(new { error = "Konaklayan konuğun oda hesabı iptal edilmez; boş hesap çıkışta kendiliğinden kapanır." });
        }

        // Orders in any status other than Cancelled block the cancel, and so does any positive
        // total. Example: two orders that are both cancelled and a total of 0 allow the cancel.
        var hasOrders = await db.Orders.AsNoTracking()
            .AnyAsync(x => x.CheckId == check.Id && x.Status != OrderStatus.Cancelled, cancellationToken);
        if (hasOrders || check.GrandTotalKurus > 0)
        {
            return Results.Conflict(new { error = "Adisyon iptal edilmedi: adisyonda gönderilmiş ürün var (bu arada başka bir kasadan eklenmiş olabilir). Adisyonu yenileyip kontrol edin; ürünleri iptal edin ya da ödemeyi alın." });
        }

        // Status, ClosedAt and Version change together, so clients holding the old version get a
        // conflict on their next write.
        check.Status = CheckStatus.Cancelled;
        check.ClosedAt = DateTimeOffset.UtcNow;
        check.Version++;
        db.AuditEvents.Add(new AuditEvent
        {
            BusinessId = businessId,
            CommandId = request.CommandId,
            EventType = "check.cancelled",
            EntityType = "SalesCheck",
            EntityId = check.Id,
            DataJson = JsonSerializer.Serialize(new
            {
                servicePointId = check.ServicePointId,
                channel = check.Channel.ToString(),
                reason = request.Reason
            })
        });
        db.OutboxEvents.Add(new OutboxEvent
        {
            BusinessId = businessId,
            AggregateType = "SalesCheck",
            AggregateId = check.Id,
            EventType = "check.cancelled",
            PayloadJson = JsonSerializer.Serialize(new { checkId = check.Id })
        });
        await db.SaveChangesAsync(cancellationToken);

        // The response reports the version incremented above and the status name "Cancelled".
        return Results.Ok(new CancelCheckResponse(check.Id, check.Version, check.Status.ToString()));
    }

    /// <summary>
    /// Reverses a split within UnmergeWindow, using the SplitUndo data stored in the split's audit
    /// row. The Orders or Payments permission is enough; no approver is needed. The current state
    /// must match the recorded state exactly: both versions, every touched item and every created
    /// order. Only then are quantities returned, created rows deleted and both checks' totals
    /// recomputed.
    /// </summary>
    private static async Task<IResult> UnsplitItemsAsync(
        Guid businessId,
        Guid checkId,
        UnsplitCheckItemsRequest request,
        HttpContext context,
        AlbetroDbContext db,
        ActionApprovalService approvalService,
        CancellationToken cancellationToken)
    {
        // The command id, the split's command id and both expected versions are all required. A
        // single error message is filed under CommandId.
        if (request.CommandId == Guid.Empty ||
            request.SplitCommandId == Guid.Empty ||
            request.ExpectedSourceVersion < 1 ||
            request.ExpectedTargetVersion < 1)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["CommandId"] = ["commandId, ayırmanın komutu ve iki adisyonun sürümü zorunludur."]
            });
        }

        // A replay uses the unsplit event type, so the split's own audit row never counts as a
        // replay of this command.
        if (await ReadReplayTargetAsync(request.CommandId, UnsplitEventType, db, cancellationToken)
            is { } replayTargetId)
        {
            return Results.Ok(await BuildResponseAsync(checkId, replayTargetId, db, cancellationToken));
        }

        var approval = await approvalService.AuthorizeWithoutApprovalAsync(
            context,
            businessId,
            db,
            [Permission.Orders, Permission.Payments],
            "Ayırmayı geri almak için sipariş ya da ödeme yetkisi gerekir.",
            cancellationToken);
        if (!approval.IsApproved)
        {
            return ApprovalError(approval);
        }

        // The split is found by its command id, event type and source check id together.
        // SingleOrDefaultAsync throws if two rows match.
        var split = await db.AuditEvents.AsNoTracking()
            .Where(x => x.BusinessId == businessId &&
                        x.CommandId == request.SplitCommandId &&
                        x.EventType == SplitEventType &&
                        x.EntityId == checkId)
            .Select(x => new { x.OccurredAt, x.DataJson })
            .SingleOrDefaultAsync(cancellationToken);
        // Parse returns null both for malformed JSON and for rows whose lists or target id are
        // missing. Both cases get the same "not found" conflict.
        var undo = split is null ? null : SplitUndo.Parse(split.DataJson);
        if (split is null || undo is null)
        {
            return Results.Conflict(new { error = "Geri alınacak kalem ayırma bulunamadı." });
        }

        // Same two-minute rule as unmerge, measured from when the split was recorded.
        if (DateTimeOffset.UtcNow - split.OccurredAt > UnmergeWindow)
        {
            return Results.Conflict(new { error = "Ayırma artık geri alınamaz; kalemleri \"Kalemleri ayır\" ile yeniden taşıyın." });
        }

        // The target id comes from the audit data, not from the request, so a client cannot point
        // the undo at another check.
        var checks = await db.Checks
            .Where(x => x.BusinessId == businessId && (x.Id == checkId || x.Id == undo.TargetCheckId))
            .ToListAsync(cancellationToken);
        var source = checks.SingleOrDefault(x => x.Id == checkId);
        var target = checks.SingleOrDefault(x => x.Id == undo.TargetCheckId);
        if (source is null || target is null)
        {
            return Results.NotFound();
        }

        // Each version must equal both what the client expects and what the split left behind.
        // Example: the split left the source at 7 and the target at 3. Adding an order to the
        // target makes it 4, and the undo is refused.
        if (source.Version != request.ExpectedSourceVersion ||
            source.Version != undo.SourceVersionAfter ||
            target.Version != request.ExpectedTargetVersion ||
            target.Version != undo.TargetVersionAfter ||
            !ActiveStatuses.Contains(source.Status) ||
            !ActiveStatuses.Contains(target.Status))
        {
            return Results.Conflict(new
            {
                error = $"Adisyon #{source.Number} ya da #{target.Number} ayırmadan sonra değişti; ayırma geri alınamaz.",
                code = "check_changed",
                checkVersion = source.Version
            });
        }

        if (await HasUnresolvedPaymentAsync(source.Id, db, cancellationToken) ||
            await HasUnresolvedPaymentAsync(target.Id, db, cancellationToken))
        {
            return Results.Conflict(new { error = "Bekleyen veya sonucu belirsiz ödeme varken ayırma geri alınamaz." });
        }

        // For a whole line the source and target item ids are the same row, and Distinct collapses
        // them so the count below compares correctly.
        var itemIds = undo.Lines
            .SelectMany(x => new[] { x.SourceItemId, x.TargetItemId })
            .Distinct()
            .ToList();
        // The items are loaded with tracking so they can be changed or removed. A missing id means
        // that row was deleted after the split.
        var items = await db.OrderItems
            .Where(x => itemIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, cancellationToken);
        var createdOrderIds = undo.CreatedOrderIds.ToList();
        // A created order must still belong to the target. One that moved elsewhere reduces the
        // count and blocks the undo.
        var createdOrders = await db.Orders
            .Where(x => createdOrderIds.Contains(x.Id) && x.CheckId == target.Id)
            .ToListAsync(cancellationToken);
        // Any shortfall in items or created orders means the target changed in a way the undo
        // cannot rebuild, so nothing is modified.
        if (items.Count != itemIds.Count || createdOrders.Count != createdOrderIds.Count)
        {
            return Results.Conflict(new
            {
                error = $"Adisyon #{target.Number} ayırmadan sonra değişti; ayırma geri alınamaz.",
                code = "check_changed",
                checkVersion = source.Version
            });
        }

        var now = DateTimeOffset.UtcNow;
        long returnedKurus = 0;
        // returnedKurus totals what goes back, measured from the target rows as they are now. The
        // target's subtotal is reduced by that amount below.
        foreach (var line in undo.Lines)
        {
            if (line.Whole)
            {
                // A whole line is the original row. It is moved back by pointing it at its
                // original order again, and its line total is unchanged.
                var item = items[line.SourceItemId];
                item.OrderId = line.SourceOrderId;
                item.UpdatedAt = now;
                returnedKurus = checked(returnedKurus + item.LineTotalKurus);
            }
            else
            {
                var sourceItem = items[line.SourceItemId];
                var targetItem = items[line.TargetItemId];
                // Example: the row had quantity 5 with 1 comped, and the split moved 2 plain units
                // plus 1 comped unit, leaving quantity 2 with 0 comped. The undo adds 3 and 1,
                // giving quantity 5 with 1 comped again.
                sourceItem.Quantity += line.Quantity + line.CompedQuantity;
                sourceItem.CompedQuantity += line.CompedQuantity;
                // The line total is recalculated with the same function the split used, so the row
                // gets back the amount it would have if it had never been split.
                sourceItem.LineTotalKurus = AdjustmentEndpoints.CalculateLineTotal(sourceItem);
                sourceItem.UpdatedAt = now;
                returnedKurus = checked(returnedKurus + targetItem.LineTotalKurus);
                db.OrderItems.Remove(targetItem);
            }
        }

        // Only the ticket links that the split added for its copied rows are deleted. The source
        // rows' own links stay in place.
        var linkIds = undo.CreatedLinkIds.ToList();
        if (linkIds.Count > 0)
        {
            db.PreparationTicketItems.RemoveRange(await db.PreparationTicketItems
                .Where(x => linkIds.Contains(x.Id))
                .ToListAsync(cancellationToken));
        }

        // Print routes created for the copied rows are removed by id, in the same way as the
        // ticket links.
        var destinationIds = undo.CreatedDestinationIds.ToList();
        if (destinationIds.Count > 0)
        {
            db.OrderItemPrintDestinations.RemoveRange(await db.OrderItemPrintDestinations
                .Where(x => destinationIds.Contains(x.Id))
                .ToListAsync(cancellationToken));
        }

        // The created orders are removed after their items have been sent back or deleted, and the
        // single save writes all of it together.
        db.Orders.RemoveRange(createdOrders);
        // This database read still sees the source orders as they were before the changes above,
        // which is correct because the split never moved source orders.
        var sourceOrderIds = await db.Orders.AsNoTracking()
            .Where(x => x.CheckId == source.Id && x.Status != OrderStatus.Cancelled)
            .Select(x => x.Id)
            .ToListAsync(cancellationToken);
        // Lines that the undo touches are left out here because their new totals come from the
        // tracked items below. Without that exclusion they would be counted twice.
        var otherLineTotals = await db.OrderItems.AsNoTracking()
            .Where(x => sourceOrderIds.Contains(x.OrderId) && !itemIds.Contains(x.Id))
            .Select(x => x.LineTotalKurus)
            .ToListAsync(cancellationToken);
        // Example: other lines sum to 6000 and the restored rows come to 4000, so the subtotal is
        // 10000, and the grand total is that minus the unchanged discount.
        source.SubtotalKurus = otherLineTotals.Sum() + undo.Lines.Sum(x => items[x.SourceItemId].LineTotalKurus);
        source.GrandTotalKurus = source.SubtotalKurus - source.DiscountKurus;
        var sourcePaid = await CheckPaymentTotals.EffectivePaidAsync(source.Id, db, cancellationToken);
        // The source becomes PartiallyPaid when any effective payment exists and Open otherwise,
        // whatever its status was before.
        source.Status = sourcePaid > 0 ? CheckStatus.PartiallyPaid : CheckStatus.Open;
        source.Version++;
        // The target loses exactly what the returned rows are worth now. Its discount is
        // unchanged, so the grand total is derived again from the new subtotal.
        target.SubtotalKurus = checked(target.SubtotalKurus - returnedKurus);
        target.GrandTotalKurus = target.SubtotalKurus - target.DiscountKurus;
        target.Version++;
        // A target check that the split itself created is cancelled and closed, because all of its
        // contents have just gone back.
        if (undo.TargetCreated)
        {
            target.Status = CheckStatus.Cancelled;
            target.ClosedAt = now;
        }

        // The audit reason is a fixed text here because the unsplit request carries no reason of
        // its own.
        AddAudit(
            db,
            businessId,
            approval,
            request.CommandId,
            UnsplitEventType,
            source.Id,
            "Kalem ayırma geri alındı",
            new
            {
                sourceCheckId = source.Id,
                targetCheckId = target.Id,
                splitCommandId = request.SplitCommandId,
                sourceNumber = source.Number,
                targetNumber = target.Number,
                sourceServicePointLabel = source.ServicePointId is { } sourcePointId
                    ? await ServicePointLabels.LabelAsync(sourcePointId, db, cancellationToken)
                    : null,
                targetServicePointLabel = target.ServicePointId is { } targetPointId
                    ? await ServicePointLabels.LabelAsync(targetPointId, db, cancellationToken)
                    : null,
                targetCreated = undo.TargetCreated,
                returnedKurus,
                undone = true
            });
        // The outbox payload tells consumers whether the target check was cancelled as part of the
        // undo.
        db.OutboxEvents.Add(new OutboxEvent
        {
            BusinessId = businessId,
            AggregateType = "SalesCheck",
            AggregateId = source.Id,
            EventType = UnsplitEventType,
            PayloadJson = JsonSerializer.Serialize(new { sourceCheckId = source.Id, targetCheckId = target.Id, targetCancelled = undo.TargetCreated })
        });
        // A single save commits the restored items, the deleted copies, links, routes and orders,
        // both checks, the audit row and the outbox event.
        await db.SaveChangesAsync(cancellationToken);

        return Results.Ok(await BuildResponseAsync(source.Id, target.Id, db, cancellationToken));
    }

    /// <summary>
    /// Moves an open table check to an empty table. A table that already holds an active check is
    /// refused with <see cref="TargetOccupiedError"/>; the two checks can be merged instead.
    /// </summary>
    private static async Task<IResult> MoveCheckAsync(
        Guid businessId,
        Guid checkId,
        MoveCheckRequest request,
        HttpContext context,
        AlbetroDbContext db,
        ActionApprovalService approvalService,
        CancellationToken cancellationToken)
    {
        // The same Validate as merge applies, checked here against the check's own expected
        // version.
        if (Validate(request.CommandId, request.ExpectedCheckVersion, request.Reason) is { } invalid)
        {
            return invalid;
        }

        // The move's audit row stores the moved check itself as targetCheckId, so the replay
        // builds the response with that id on both sides.
        if (await ReadReplayTargetAsync(request.CommandId, "check.moved", db, cancellationToken)
            is { } replayTargetId)
        {
            return Results.Ok(await BuildResponseAsync(checkId, replayTargetId, db, cancellationToken));
        }

        // Moving a table uses the same sensitive operation as merging, so it requires the same
        // approver.
        var approval = await approvalService.AuthorizeSensitiveAsync(
            context,
            businessId,
            SensitiveOperation.MergeChecks,
            request.ApproverUserId,
            request.ApproverPin,
            db,
            cancellationToken);
        if (!approval.IsApproved)
        {
            return ApprovalError(approval);
        }

        var check = await db.Checks
            .SingleOrDefaultAsync(x => x.Id == checkId && x.BusinessId == businessId, cancellationToken);
        if (check is null)
        {
            return Results.NotFound();
        }

        if (check.Version != request.ExpectedCheckVersion)
        {
            return VersionConflict(check);
        }

        // The pattern both requires a service point and captures it as sourcePointId for the
        // same-table check and the audit row.
        if (check.Channel is not SalesChannel.Table
            || !ActiveStatuses.Contains(check.Status)
            || check.ServicePointId is not { } sourcePointId)
        {
            return Results.Conflict(new { error = "Yalnızca açık bir masa adisyonu taşınabilir." });
        }

        if (request.TargetServicePointId == sourcePointId)
        {
            return Results.Conflict(new { error = "Adisyon zaten bu masada." });
        }

        // The target table must belong to this business and be active. A missing or inactive table
        // is reported as a validation error, not as 404.
        var target = await db.ServicePoints.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == request.TargetServicePointId && x.BusinessId == businessId && x.IsActive, cancellationToken);
        if (target is null)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]> { ["TargetServicePointId"] = ["Etkin hedef masa bulunamadı."] });
        }

        // This catches a table that is already taken before any change is made. A check opened on
        // the table at the same moment is caught by the unique violation handler at save.
        if (await db.Checks.AnyAsync(x => x.ServicePointId == target.Id && ActiveStatuses.Contains(x.Status), cancellationToken))
        {
            return TargetOccupied();
        }

        // The old table's label is read before ServicePointId changes, so the audit row records
        // both names.
        var oldServicePointName = await ServicePointLabels.LabelAsync(sourcePointId, db, cancellationToken);
        check.ServicePointId = target.Id;
        check.Version++;
        AddAudit(
            db,
            businessId,
            approval,
            request.CommandId,
            "check.moved",
            check.Id,
            request.Reason,
            new
            {
                targetCheckId = check.Id,
                checkNumber = check.Number,
                fromServicePointId = sourcePointId,
                toServicePointId = target.Id,
                oldServicePointName,
                newServicePointName = await ServicePointLabels.LabelAsync(target.Id, db, cancellationToken)
            });
        db.OutboxEvents.Add(new OutboxEvent
        {
            BusinessId = businessId,
            AggregateType = "SalesCheck",
            AggregateId = check.Id,
            EventType = "check.moved",
            PayloadJson = JsonSerializer.Serialize(new { checkId = check.Id, fromServicePointId = sourcePointId, toServicePointId = target.Id })
        });
        // A version conflict answers with the check's current version. A unique violation answers
        // as an occupied target and does not read the check again.
        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateConcurrencyException)
        {
            db.ChangeTracker.Clear();
            var current = await db.Checks.AsNoTracking().SingleAsync(x => x.Id == checkId, cancellationToken);
            return VersionConflict(current);
        }
        catch (DbUpdateException exception)
            when (exception.InnerException is PostgresException { SqlState: PostgresErrorCodes.UniqueViolation })
        {
            // Another terminal opened a check on the target table in between.
            return TargetOccupied();
        }

        // Source and target are the same check, so the response shows the check at its new table.
        return Results.Ok(await BuildResponseAsync(check.Id, check.Id, db, cancellationToken));
    }

    /// <summary>
    /// Undoes a merge within <see cref="UnmergeWindow"/>: the moved orders and payments go back to
    /// the merged check, which opens again at its own table, and the target's totals drop by the
    /// amounts the merge added. Refused once either check changed after the merge.
    /// </summary>
    private static async Task<IResult> UnmergeCheckAsync(
        Guid businessId,
        Guid checkId,
        UnmergeCheckRequest request,
        HttpContext context,
        AlbetroDbContext db,
        ActionApprovalService approvalService,
        CancellationToken cancellationToken)
    {
        // The source's own version is not requested. The source cannot change while Merged, and it
        // is the target version that guards the undo.
        if (request.CommandId == Guid.Empty || request.ExpectedTargetVersion < 1)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["CommandId"] = ["commandId ve birleşen adisyonun sürümü zorunludur."]
            });
        }

        // A repeated unmerge command returns the current state of the check and the target the
        // first call used.
        if (await ReadReplayTargetAsync(request.CommandId, "check.unmerged", db, cancellationToken)
            is { } replayTargetId)
        {
            return Results.Ok(await BuildResponseAsync(checkId, replayTargetId, db, cancellationToken));
        }

        // Undoing a merge needs the Orders or Payments permission, without a PIN approver.
        var approval = await approvalService.AuthorizeWithoutApprovalAsync(
            context,
            businessId,
            db,
            [Permission.Orders, Permission.Payments],
            "Birleştirmeyi geri almak için sipariş ya da ödeme yetkisi gerekir.",
            cancellationToken);
        if (!approval.IsApproved)
        {
            return ApprovalError(approval);
        }

        // Taking the newest merge audit for this source means a check that was merged, unmerged
        // and merged again undoes the latest merge.
        var merge = await db.AuditEvents.AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.EventType == "check.merged" && x.EntityId == checkId)
            .OrderByDescending(x => x.OccurredAt)
            .Select(x => new { x.OccurredAt, x.DataJson })
            .FirstOrDefaultAsync(cancellationToken);
        var undo = merge is null ? null : MergeUndo.Parse(merge.DataJson);
        if (merge is null || undo is null)
        {
            return Results.Conflict(new { error = "Geri alınacak birleştirme bulunamadı." });
        }

        // The window is measured from the newest merge, even if the check merged several times.
        if (DateTimeOffset.UtcNow - merge.OccurredAt > UnmergeWindow)
        {
            return Results.Conflict(new { error = "Birleştirme artık geri alınamaz; ürünleri \"Kalemleri ayır\" ile taşıyın." });
        }

        var source = await db.Checks.SingleOrDefaultAsync(x => x.Id == checkId && x.BusinessId == businessId, cancellationToken);
        if (source is null)
        {
            return Results.NotFound();
        }

        // The target is found through the check's MergedIntoCheckId, not through the audit data.
        var target = source.MergedIntoCheckId is { } targetId
            ? await db.Checks.SingleOrDefaultAsync(x => x.Id == targetId && x.BusinessId == businessId, cancellationToken)
            : null;
        if (source.Status != CheckStatus.Merged || target is null)
        {
            return Results.Conflict(new { error = "Adisyon birleştirilmiş değil; geri alınacak bir şey yok." });
        }

        // The target must be unchanged since the merge: its version must equal both the client's
        // expected version and the targetVersionAfter recorded in the audit row.
        if (target.Version != request.ExpectedTargetVersion ||
            target.Version != undo.TargetVersionAfter ||
            !ActiveStatuses.Contains(target.Status))
        {
            return Results.Conflict(new
            {
                error = $"Adisyon #{target.Number} birleştirmeden sonra değişti; birleştirme geri alınamaz.",
                code = "check_changed",
                checkVersion = target.Version,
                scope = new { side = "target" }
            });
        }

        // Only the target is checked for unresolved payments, because the merge moved every source
        // payment onto it.
        if (await HasUnresolvedPaymentAsync(target.Id, db, cancellationToken))
        {
            return Results.Conflict(new { error = "Bekleyen veya sonucu belirsiz ödeme varken birleştirme geri alınamaz." });
        }

        // Every order and payment that the merge moved must still be on the target. Anything
        // missing or moved again blocks the undo.
        var orderIds = undo.Orders.Select(x => x.Id).ToList();
        var orders = await db.Orders
            .Where(x => orderIds.Contains(x.Id) && x.CheckId == target.Id)
            .ToDictionaryAsync(x => x.Id, cancellationToken);
        var paymentIds = undo.PaymentIds.ToList();
        var payments = await db.Payments
            .Where(x => paymentIds.Contains(x.Id) && x.CheckId == target.Id)
            .ToListAsync(cancellationToken);
        if (orders.Count != orderIds.Count || payments.Count != paymentIds.Count)
        {
            return Results.Conflict(new
            {
                error = $"Adisyon #{target.Number} birleştirmeden sonra değişti; birleştirme geri alınamaz.",
                code = "check_changed",
                checkVersion = target.Version,
                scope = new { side = "target" }
            });
        }

        // Each order gets back its original sequence number, so the source's order numbering is
        // what it was before the merge.
        foreach (var moved in undo.Orders)
        {
            orders[moved.Id].CheckId = source.Id;
            orders[moved.Id].SequenceNumber = moved.Sequence;
        }

        foreach (var payment in payments)
        {
            payment.CheckId = source.Id;
        }

        // The merge added the source's totals to the target unchanged, so the same amounts come off.
        target.SubtotalKurus = checked(target.SubtotalKurus - source.SubtotalKurus);
        // Subtracting the discount mirrors the merge, which added the source's discount to the
        // target's.
        target.DiscountKurus = checked(target.DiscountKurus - source.DiscountKurus);
        target.GrandTotalKurus = checked(target.GrandTotalKurus - source.GrandTotalKurus);
        // The source's paid amount comes from the returned payment entities in memory, even before
        // they are saved.
        var sourcePaid = CheckPaymentTotals.EffectivePaid(payments);
        // The database still lists the returned payments under the target, so they are excluded by
        // id to count only what the target had before the merge.
        var targetPaid = CheckPaymentTotals.EffectivePaid(
            (await db.Payments.AsNoTracking().Where(x => x.CheckId == target.Id).ToListAsync(cancellationToken))
                .Where(x => !paymentIds.Contains(x.Id)));
        // Both checks reopen through StatusAfterUnmerge, so neither comes back as Closed even when
        // it is fully paid.
        target.Status = StatusAfterUnmerge(target.GrandTotalKurus, targetPaid);
        target.Version++;
        source.Status = StatusAfterUnmerge(source.GrandTotalKurus, sourcePaid);
        // The source is taken out of the merge by clearing its pointer and its ClosedAt, and its
        // version goes up so stale clients conflict.
        source.MergedIntoCheckId = null;
        source.ClosedAt = null;
        source.Version++;
        // The audit records the returned order and payment ids with the target's identity. The
        // reason is a fixed text because the request carries none.
        AddAudit(
            db,
            businessId,
            approval,
            request.CommandId,
            "check.unmerged",
            source.Id,
            "Birleştirme geri alındı",
            new
            {
                sourceCheckId = source.Id,
                targetCheckId = target.Id,
                sourceNumber = source.Number,
                targetNumber = target.Number,
                returnedGrandTotalKurus = source.GrandTotalKurus,
                returnedOrderIds = orderIds,
                returnedPaymentIds = paymentIds
            });
        // The outbox event belongs to the source aggregate, while the payload carries the target's
        // reduced grand total.
        db.OutboxEvents.Add(new OutboxEvent
        {
            BusinessId = businessId,
            AggregateType = "SalesCheck",
            AggregateId = source.Id,
            EventType = "check.unmerged",
            PayloadJson = JsonSerializer.Serialize(new { sourceCheckId = source.Id, targetCheckId = target.Id, grandTotalKurus = target.GrandTotalKurus })
        });
        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException exception)
            when (exception.InnerException is PostgresException { SqlState: PostgresErrorCodes.UniqueViolation })
        {
            // The merged check's table got a new check after the merge; it cannot open there again.
            return TargetOccupied();
        }

        // The response shows the reopened source and the target's new totals and balance.
        return Results.Ok(await BuildResponseAsync(source.Id, target.Id, db, cancellationToken));
    }

    /// <summary>
    /// Moves unpaid quantities of some lines to another table: to that table's open check, or to a
    /// new check opened on an empty table. A line moved in full keeps its row; a part of a line
    /// becomes a new row in a copy of its order on the target. What was created is stored in the
    /// audit row, so <see cref="UnsplitItemsAsync"/> can undo it.
    /// </summary>
    private static async Task<IResult> SplitItemsAsync(
        Guid businessId,
        Guid checkId,
        SplitCheckItemsRequest request,
        HttpContext context,
        AlbetroDbContext db,
        ActionApprovalService approvalService,
        CancellationToken cancellationToken)
    {
        // The split-specific rules are checked only after the common validation passes, so a
        // request with both kinds of problems reports only the common ones first.
        if ((Validate(request.CommandId, request.ExpectedSourceVersion, request.Reason) ?? ValidateSplit(request)) is { } invalid)
        {
            return invalid;
        }

        if (await ReadReplayTargetAsync(request.CommandId, SplitEventType, db, cancellationToken)
            is { } replayTargetId)
        {
            return Results.Ok(await BuildResponseAsync(checkId, replayTargetId, db, cancellationToken));
        }

        var approval = await approvalService.AuthorizeSensitiveAsync(
            context,
            businessId,
            SensitiveOperation.MergeChecks,
            request.ApproverUserId,
            request.ApproverPin,
            db,
            cancellationToken);
        if (!approval.IsApproved)
        {
            return ApprovalError(approval);
        }

        var source = await db.Checks
            .SingleOrDefaultAsync(x => x.Id == checkId && x.BusinessId == businessId, cancellationToken);
        if (source is null)
        {
            return Results.NotFound();
        }

        if (source.Version != request.ExpectedSourceVersion)
        {
            return VersionConflict(source);
        }

        if (!ActiveStatuses.Contains(source.Status))
        {
            return Results.Conflict(new { error = "Yalnızca açık bir adisyonun kalemleri ayrılabilir." });
        }

        SalesCheck target;
        // ValidateSplit has already ensured that exactly one target form is given: either an
        // existing check or an empty table.
        var targetCreated = request.TargetCheckId is null;
        if (request.TargetCheckId is { } targetCheckId)
        {
            // Splitting into the source itself is refused before the target is even loaded.
            if (targetCheckId == source.Id)
            {
                return Results.Conflict(new { error = "Kalemler aynı adisyona ayrılamaz." });
            }

            var existingTarget = await db.Checks
                .SingleOrDefaultAsync(x => x.Id == targetCheckId && x.BusinessId == businessId, cancellationToken);
            if (existingTarget is null)
            {
                return Results.NotFound();
            }

            // Only a table check can receive split items. A room account or a named check is
            // refused.
            if (existingTarget.Channel is not SalesChannel.Table)
            {
                return Results.Conflict(new { error = "Kalemler yalnız bir masanın adisyonuna ayrılabilir." });
            }

            // ValidateSplit already ensured a positive ExpectedTargetVersion, so the comparison is
            // against a real value. A closed target is reported with the same conflict code as a
            // stale one.
            if (existingTarget.Version != request.ExpectedTargetVersion || !ActiveStatuses.Contains(existingTarget.Status))
            {
                return SplitTargetConflict(existingTarget);
            }

            target = existingTarget;
        }
        else
        {
            // For a new target the table must be active and belong to this business, the same as
            // in MoveCheckAsync.
            var point = await db.ServicePoints.AsNoTracking()
                .SingleOrDefaultAsync(x => x.Id == request.TargetServicePointId && x.BusinessId == businessId && x.IsActive, cancellationToken);
            if (point is null)
            {
                return Results.ValidationProblem(new Dictionary<string, string[]> { ["TargetServicePointId"] = ["Etkin hedef masa bulunamadı."] });
            }

            if (await db.Checks.AnyAsync(x => x.ServicePointId == point.Id && ActiveStatuses.Contains(x.Status), cancellationToken))
            {
                return TargetOccupied();
            }

            // The new check takes the request's command id and the next number from the database
            // sequence. OpenedByUserId stays null when the actor is a web user.
            target = new SalesCheck
            {
                BusinessId = businessId,
                ServicePointId = point.Id,
                CommandId = request.CommandId,
                Number = await NextCheckNumberAsync(db, cancellationToken),
                Channel = SalesChannel.Table,
                Status = CheckStatus.Open,
                OpenedByUserId = approval.Actor!.IsWebUser ? null : approval.Actor.UserId
            };
            db.Checks.Add(target);
        }

        // A new target cannot have payments, so only the source is checked in that case.
        if (await HasUnresolvedPaymentAsync(source.Id, db, cancellationToken) ||
            (!targetCreated && await HasUnresolvedPaymentAsync(target.Id, db, cancellationToken)))
        {
            return Results.Conflict(new { error = "Bekleyen veya sonucu belirsiz ödeme varken kalem ayrılamaz." });
        }

        // Items are matched only inside non-cancelled orders of the source. Since ValidateSplit
        // rejected duplicate ids, any shortfall in the count means an item is gone or not on this
        // check.
        var itemIds = request.Items.Select(x => x.OrderItemId).ToList();
        var rows = await (from item in db.OrderItems
                          join order in db.Orders on item.OrderId equals order.Id
                          where itemIds.Contains(item.Id) && order.CheckId == source.Id && order.Status != OrderStatus.Cancelled
                          select new { item, order })
            .ToDictionaryAsync(x => x.item.Id, cancellationToken);
        if (rows.Count != itemIds.Count)
        {
            return Results.Conflict(new
            {
                error = "İşlem kaydedilmedi: seçilen kalemlerden biri bu arada adisyondan çıktı. Adisyonu yenileyip yeniden seçin.",
                code = "check_changed",
                checkVersion = source.Version
            });
        }

        // The payments are read without tracking; they serve only to find paid quantities and the
        // effective paid total.
        var sourcePayments = await db.Payments.AsNoTracking().Where(x => x.CheckId == source.Id).ToListAsync(cancellationToken);
        // Returns the paid quantity per order item, counting only payments that took effect and
        // were not reversed.
        var paidQuantities = await PaidItemQuantitiesAsync(sourcePayments, db, cancellationToken);
        var plans = new List<SplitPlan>(request.Items.Count);
        foreach (var line in request.Items)
        {
            var (item, order) = (rows[line.OrderItemId].item, rows[line.OrderItemId].order);
            // An item with no paid allocation counts as 0 paid. Example: quantity 5 with 1 voided,
            // 1 comped and 1 paid leaves 2 units that can move.
            var paid = paidQuantities.GetValueOrDefault(item.Id);
            // Paid units stay on the source, so only the unpaid, not voided, not comped part moves
            // at full price; comped units move as comped.
            var movable = item.Quantity - item.VoidedQuantity - item.CompedQuantity - paid;
            // A request above what can move gets a message that says how much was paid and how
            // much can still move. A negative movable amount is shown as 0.
            if (line.Quantity > movable)
            {
                return Results.Conflict(new { error = SplitQuantityMessage(item, paid, Math.Max(0, movable)), code = SplitQuantityError, checkVersion = source.Version });
            }

            // Comped units can move only up to the number the row has comped.
            if (line.CompedQuantity > item.CompedQuantity)
            {
                return Results.Conflict(new { error = $"{item.ProductNameSnapshot} için en çok {Count(item.CompedQuantity)} ikram adedi ayrılabilir.", code = SplitQuantityError, checkVersion = source.Version });
            }

            // A line moves whole only when nothing on it was paid or voided and every plain and
            // comped unit is requested. Example: quantity 4 with 1 comped, asked as 3 plus 1
            // comped, moves the row itself.
            var whole = paid == 0 && item.VoidedQuantity == 0
                && line.Quantity == item.Quantity - item.CompedQuantity && line.CompedQuantity == item.CompedQuantity;
            // Both halves are priced the way every line is, so rounding follows the same rule.
            var moved = new OrderItem
            {
                UnitPriceKurus = item.UnitPriceKurus,
                Quantity = line.Quantity + line.CompedQuantity,
                CompedQuantity = line.CompedQuantity
            };
            // This priced remainder keeps the voided units and the remaining comped ones. Example:
            // quantity 5 with 1 comped, after moving 2 plus 1 comped, leaves quantity 2 with 0
            // comped.
            var left = new OrderItem
            {
                UnitPriceKurus = item.UnitPriceKurus,
                Quantity = item.Quantity - line.Quantity - line.CompedQuantity,
                VoidedQuantity = item.VoidedQuantity,
                CompedQuantity = item.CompedQuantity - line.CompedQuantity
            };
            // A whole line keeps its stored total and leaves 0 behind. A partial line prices both
            // halves separately, so the two parts may not add up exactly to the old line total.
            plans.Add(whole
                ? new SplitPlan(item, order, line, true, 0, item.LineTotalKurus)
                : new SplitPlan(item, order, line, false, AdjustmentEndpoints.CalculateLineTotal(left), AdjustmentEndpoints.CalculateLineTotal(moved)));
        }

        // The source keeps its discount, so it must still cover it and what was already paid.
        var movedKurus = plans.Sum(x => x.MovedAmount);
        // The source subtotal drops by each line's old total minus its new total. Example:
        // subtotal 10000 and a line going from 3000 to 1800 gives 8800. The target gains
        // movedKurus, which is summed separately.
        var sourceSubtotal = checked(source.SubtotalKurus - plans.Sum(x => x.Item.LineTotalKurus - x.SourceLineAfter));
        var sourcePaid = CheckPaymentTotals.EffectivePaid(sourcePayments);
        // Example: with a discount of 1000, a subtotal that would fall to 900 is refused.
        if (source.DiscountKurus > sourceSubtotal)
        {
            return CheckTotalRule($"Ayırma, adisyonun ara toplamını indirimin ({SplitMoney(source.DiscountKurus)}) altına düşürür. Önce indirimi düşürün ya da kaldırın.", source);
        }

        // Example: subtotal 8800 minus discount 1000 is 7800, which is less than 8000 paid, so the
        // split is refused.
        if (sourceSubtotal - source.DiscountKurus < sourcePaid)
        {
            return CheckTotalRule($"Ayırma, adisyon toplamını alınan ödemelerin ({SplitMoney(sourcePaid)}) altına düşürür. Önce ödemelerden birini geri alın.", source);
        }

        var now = DateTimeOffset.UtcNow;
        // The nullable cast makes an empty target give null from MaxAsync, which becomes 0,
        // instead of throwing.
        var nextSequence = targetCreated
            ? 0
            : await db.Orders.Where(x => x.CheckId == target.Id).MaxAsync(x => (int?)x.SequenceNumber, cancellationToken) ?? 0;
        var targetOrders = new Dictionary<Guid, SalesOrder>();
        var undoLines = new List<SplitUndoLine>(plans.Count);
        var createdLinkIds = new List<Guid>();
        var createdDestinationIds = new List<Guid>();
        // Processing plans in source order sequence numbers the copied orders in the same order.
        // The dictionary makes sure each source order gets only one copy on the target.
        foreach (var plan in plans.OrderBy(x => x.Order.SequenceNumber))
        {
            if (!targetOrders.TryGetValue(plan.Order.Id, out var targetOrder))
            {
                // Each copied order keeps its source order's status and submit time, and gets a
                // fresh version-7 command id of its own.
                targetOrder = new SalesOrder
                {
                    BusinessId = businessId,
                    CheckId = target.Id,
                    CommandId = Guid.CreateVersion7(),
                    SequenceNumber = ++nextSequence,
                    Status = plan.Order.Status,
                    SubmittedAt = plan.Order.SubmittedAt
                };
                db.Orders.Add(targetOrder);
                targetOrders[plan.Order.Id] = targetOrder;
            }

            if (plan.Whole)
            {
                // A whole line moves by pointing the existing row at the copied order, using that
                // order's Id before anything is saved.
                plan.Item.OrderId = targetOrder.Id;
                plan.Item.UpdatedAt = now;
                // For a whole line the source and target item ids are the same, which
                // UnsplitItemsAsync uses to move the row back.
                undoLines.Add(new SplitUndoLine(plan.Item.Id, plan.Item.Id, plan.Order.Id, true, plan.Line.Quantity, plan.Line.CompedQuantity, plan.MovedAmount));
                continue;
            }

            // The copy's quantity counts the comped units too, and its line total is the amount
            // priced in the plan, so the target's subtotal grows by exactly movedKurus.
            var copy = new OrderItem
            {
                BusinessId = businessId,
                OrderId = targetOrder.Id,
                ProductId = plan.Item.ProductId,
                ProductNameSnapshot = plan.Item.ProductNameSnapshot,
                SelectedOptionsJson = plan.Item.SelectedOptionsJson,
                UnitPriceKurus = plan.Item.UnitPriceKurus,
                Quantity = plan.Line.Quantity + plan.Line.CompedQuantity,
                CompedQuantity = plan.Line.CompedQuantity,
                TaxRateBasisPoints = plan.Item.TaxRateBasisPoints,
                IsAccommodation = plan.Item.IsAccommodation,
                AccommodationTaxRateBasisPoints = plan.Item.AccommodationTaxRateBasisPoints,
                LineTotalKurus = plan.MovedAmount,
                Note = plan.Item.Note
            };
            db.OrderItems.Add(copy);
            // The source row loses the same plain and comped units and takes the remainder total
            // priced in the plan.
            plan.Item.Quantity -= plan.Line.Quantity + plan.Line.CompedQuantity;
            plan.Item.CompedQuantity -= plan.Line.CompedQuantity;
            plan.Item.LineTotalKurus = plan.SourceLineAfter;
            plan.Item.UpdatedAt = now;

            // The new row joins the kitchen tickets and printer routes of the row it came from, so
            // the kitchen still sees the whole quantity.
            foreach (var ticketId in await db.PreparationTicketItems.AsNoTracking()
                         .Where(x => x.OrderItemId == plan.Item.Id).Select(x => x.PreparationTicketId).ToListAsync(cancellationToken))
            {
                // Each new link gets its own Id right away so it can be listed for the undo before
                // the save.
                var link = new PreparationTicketItem { BusinessId = businessId, PreparationTicketId = ticketId, OrderItemId = copy.Id };
                db.PreparationTicketItems.Add(link);
                createdLinkIds.Add(link.Id);
            }

            foreach (var route in await db.OrderItemPrintDestinations.AsNoTracking()
                         .Where(x => x.OrderItemId == plan.Item.Id).ToListAsync(cancellationToken))
            {
                // The copy is routed to the same preparation group and printer as the source row,
                // and the new route's id is kept for the undo.
                var destination = new OrderItemPrintDestination { BusinessId = businessId, OrderItemId = copy.Id, PreparationGroupId = route.PreparationGroupId, PrinterId = route.PrinterId };
                db.OrderItemPrintDestinations.Add(destination);
                createdDestinationIds.Add(destination.Id);
            }

            // The undo line records which row was created, which source order it came from, and
            // the quantities that moved.
            undoLines.Add(new SplitUndoLine(plan.Item.Id, copy.Id, plan.Order.Id, false, plan.Line.Quantity, plan.Line.CompedQuantity, plan.MovedAmount));
        }

        // The source grand total is derived from the new subtotal and the unchanged discount. The
        // two rules above keep it from dropping below zero or below what was paid.
        source.SubtotalKurus = sourceSubtotal;
        source.GrandTotalKurus = sourceSubtotal - source.DiscountKurus;
        source.Version++;
        target.SubtotalKurus = checked(target.SubtotalKurus + movedKurus);
        target.GrandTotalKurus = target.SubtotalKurus - target.DiscountKurus;
        // A newly created target keeps its initial version, because that version is what the undo
        // later compares against as targetVersionAfter.
        if (!targetCreated)
        {
            target.Version++;
        }

        // SplitUndo.Parse reads this DataJson with web defaults, which ignore case. The undo lines
        // are records serialized with their declared names, and they still map back correctly. The
        // recorded versions are the ones after the increments above.
        AddAudit(
            db,
            businessId,
            approval,
            request.CommandId,
            SplitEventType,
            source.Id,
            request.Reason,
            new
            {
                sourceCheckId = source.Id,
                targetCheckId = target.Id,
                targetCreated,
                sourceVersionAfter = source.Version,
                targetVersionAfter = target.Version,
                sourceNumber = source.Number,
                targetNumber = target.Number,
                sourceServicePointLabel = source.ServicePointId is { } sourcePointId
                    ? await ServicePointLabels.LabelAsync(sourcePointId, db, cancellationToken)
                    : null,
                targetServicePointLabel = target.ServicePointId is { } targetPointId
                    ? await ServicePointLabels.LabelAsync(targetPointId, db, cancellationToken)
                    : null,
                movedKurus,
                lines = undoLines,
                createdOrderIds = targetOrders.Values.Select(x => x.Id).ToArray(),
                createdLinkIds,
                createdDestinationIds
            });
        // The outbox event belongs to the source aggregate and tells consumers the amount that
        // moved.
        db.OutboxEvents.Add(new OutboxEvent
        {
            BusinessId = businessId,
            AggregateType = "SalesCheck",
            AggregateId = source.Id,
            EventType = SplitEventType,
            PayloadJson = JsonSerializer.Serialize(new { sourceCheckId = source.Id, targetCheckId = target.Id, movedKurus })
        });
        // Only when a new target was created is a unique violation treated as an occupied table.
        // Otherwise the exception propagates.
        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateConcurrencyException)
        {
            db.ChangeTracker.Clear();
            var current = await db.Checks.AsNoTracking().SingleAsync(x => x.Id == checkId, cancellationToken);
            return VersionConflict(current);
        }
        catch (DbUpdateException exception)
            when (targetCreated && exception.InnerException is PostgresException { SqlState: PostgresErrorCodes.UniqueViolation })
        {
            // Another terminal opened a check on the target table in between.
            return TargetOccupied();
        }

        // The response pairs the source with the target check, whether that target existed already
        // or was just created.
        return Results.Ok(await BuildResponseAsync(source.Id, target.Id, db, cancellationToken));
    }

    /// <summary>
    /// Closes an open check whose balance is zero, because everything on it was paid or was comped
    /// or discounted away. A staying guest's room account is not closed this way.
    /// </summary>
    private static async Task<IResult> CloseZeroBalanceCheckAsync(
        Guid businessId,
        Guid checkId,
        CloseZeroCheckRequest request,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        // Only the command id is required. The reason is optional and, when given, is stored after
        // trimming.
        if (request.CommandId == Guid.Empty)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]> { ["commandId"] = ["commandId zorunludur."] });
        }

        var check = await db.Checks
            .SingleOrDefaultAsync(x => x.Id == checkId && x.BusinessId == businessId, cancellationToken);
        if (check is null)
        {
            return Results.NotFound();
        }

        // A repeated command id, or a check that is already Closed, returns success without a
        // second receipt or audit row.
        var replayed = await db.AuditEvents.AsNoTracking().AnyAsync(
            x => x.BusinessId == businessId && x.CommandId == request.CommandId && x.EventType == "check.closed",
            cancellationToken);
        if (replayed || check.Status is CheckStatus.Closed)
        {
            return Results.Ok(new CloseZeroCheckResponse(check.Id, check.Version, CheckStatus.Closed.ToString()));
        }

        // A check that is not active, such as Merged or Cancelled, gets the same message as a
        // version conflict.
        if (!ActiveStatuses.Contains(check.Status))
        {
            return Results.Conflict(new { error = SourceConflictMessage(check) });
        }

        // The room account of a guest who is still checked in cannot be closed this way, in the
        // same way as for cancel.
        if (check.Channel is SalesChannel.Room &&
            check.ReservationId is { } reservationId &&
            await db.Reservations.AnyAsync(x => x.Id == reservationId && x.Status == ReservationStatus.CheckedIn, cancellationToken))
        {
            return Results.Conflict(new { error = "Konaklayan konuğun oda hesabı kapatılmaz; hesap çıkışta kapanır." });
        }

        if (await HasUnresolvedPaymentAsync(check.Id, db, cancellationToken))
        {
            return Results.Conflict(new { error = "Bekleyen veya sonucu belirsiz ödeme varken adisyon kapatılamaz." });
        }

        // The balance must be exactly zero. Example: total 0 with nothing paid closes, and 5000
        // with 5000 paid closes. Overpayment and underpayment each get their own message.
        var balance = check.GrandTotalKurus - await CheckPaymentTotals.EffectivePaidAsync(check.Id, db, cancellationToken);
        if (balance != 0)
        {
            return Results.Conflict(new
            {
                error = balance > 0
                    ? $"Adisyon kapatılmadı: {SplitMoney(balance)} ödenmemiş tutar var. Ödemeyi alın."
                    : "Adisyon kapatılmadı: alınan ödemeler adisyon toplamını aşıyor. Fazla ödemeyi geri alın.",
                code = "check_total_rule",
                checkVersion = check.Version
            });
        }

        var now = DateTimeOffset.UtcNow;
        check.Status = CheckStatus.Closed;
        check.ClosedAt = now;
        check.Version++;
        // The receipt is queued on the same context, so it is saved together with the status
        // change.
        await CheckClosingReceipt.QueueAsync(businessId, check, db, cancellationToken);
        // totalPaidKurus records the grand total, which equals the effective paid amount because
        // the balance was zero.
        db.AuditEvents.Add(new AuditEvent
        {
            BusinessId = businessId,
            CommandId = request.CommandId,
            EventType = "check.closed",
            EntityType = "SalesCheck",
            EntityId = check.Id,
            Reason = string.IsNullOrWhiteSpace(request.Reason) ? null : request.Reason.Trim(),
            DataJson = JsonSerializer.Serialize(new { closedAt = now, totalPaidKurus = check.GrandTotalKurus, zeroBalance = true })
        });
        db.OutboxEvents.Add(new OutboxEvent
        {
            BusinessId = businessId,
            AggregateType = "SalesCheck",
            AggregateId = check.Id,
            EventType = "check.closed",
            PayloadJson = JsonSerializer.Serialize(new { checkId = check.Id, closedAt = now })
        });
        // A concurrency failure returns the check's version as stored at the moment the conflict
        // is answered.
        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateConcurrencyException)
        {
            db.ChangeTracker.Clear();
            var current = await db.Checks.AsNoTracking().SingleAsync(x => x.Id == checkId, cancellationToken);
            return VersionConflict(current);
        }

        return Results.Ok(new CloseZeroCheckResponse(check.Id, check.Version, check.Status.ToString()));
    }

    /// <summary>
    /// This is the shared answer for a table that already has a check, from both the pre-check and
    /// the unique violation at save.
    /// </summary>
    private static IResult TargetOccupied() =>
        Results.Conflict(new
        {
            error = "Hedef masada açık adisyon var; adisyonları birleştirin ya da başka bir masa seçin.",
            code = TargetOccupiedError
        });

    /// <summary>
    /// Returns the paid quantity per order item. Payments marked Reversed with the reversal error
    /// code name the payment they cancel, and those payments are excluded. The rest count when
    /// Succeeded or ReversalPending. Example: A allocates 2 of item X, B allocates 1 of X, and a
    /// reversal row cancels B, so X shows 2 paid.
    /// </summary>
    private static async Task<Dictionary<Guid, decimal>> PaidItemQuantitiesAsync(
        IReadOnlyList<Payment> payments,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        var reversedIds = payments
            .Where(x => x.Status == PaymentStatus.Reversed &&
                        x.ErrorCode == ReversalPairing.ReversalErrorCode &&
                        x.ReversalOfPaymentId is not null)
            .Select(x => x.ReversalOfPaymentId!.Value)
            .ToHashSet();
        var effective = payments
            .Where(x => (x.Status == PaymentStatus.Succeeded || x.Status == PaymentStatus.ReversalPending) &&
                        !reversedIds.Contains(x.Id))
            .Select(x => x.Id)
            .ToList();
        // Without any effective payment, no allocation query runs and an empty dictionary is
        // returned.
        if (effective.Count == 0)
        {
            return [];
        }

        return await db.PaymentItemAllocations.AsNoTracking()
            .Where(x => effective.Contains(x.PaymentId))
            .GroupBy(x => x.OrderItemId)
            .Select(x => new { x.Key, Quantity = x.Sum(y => y.Quantity) })
            .ToDictionaryAsync(x => x.Key, x => x.Quantity, cancellationToken);
    }

    /// <summary>
    /// Takes the next value from a PostgreSQL sequence, so concurrent terminals never get the same
    /// number. A number taken by a save that then fails is not given back.
    /// </summary>
    private static async Task<long> NextCheckNumberAsync(AlbetroDbContext db, CancellationToken cancellationToken)
    {
        var value = await db.Database
            .SqlQueryRaw<long>("SELECT nextval('albetro.check_number_sequence') AS \"Value\"")
            .ToListAsync(cancellationToken);
        return value.Single();
    }

    /// <summary>
    /// Chooses one of four messages: paid with some left, fully paid, unpaid with some left, or
    /// nothing left to move.
    /// </summary>
    private static string SplitQuantityMessage(OrderItem item, decimal paid, decimal movable)
    {
        var name = item.ProductNameSnapshot;
        if (paid > 0)
        {
            return movable > 0
                ? $"{name}: {Count(paid)} adedi ödendi; yalnız ödenmemiş {Count(movable)} adet ayrılabilir."
                : name + " ödendi; ödenmiş ürün başka masaya ayrılamaz.";
        }

        return movable > 0 ? name + " için en çok " + Count(movable) + " adet ayrılabilir." : name + " ayrılabilecek adet kalmadı.";
    }

    /// <summary>
    /// The message depends on whether the target is still active (changed) or no longer active
    /// (closed or merged), and the body is marked as target-side.
    /// </summary>
    private static IResult SplitTargetConflict(SalesCheck target) =>
        Results.Conflict(new
        {
            error = ActiveStatuses.Contains(target.Status)
                ? "İşlem kaydedilmedi: kalemlerin gideceği adisyon bu arada başka bir kasada değişti. Kontrol edip yeniden onaylayın."
                : "İşlem kaydedilmedi: kalemlerin gideceği adisyon bu arada kapandı ya da birleştirildi. Başka bir masa seçin.",
            code = "check_changed",
            checkVersion = target.Version,
            scope = new { side = "target" }
        });

    /// <summary>
    /// Rejects a split that would break a total rule, and returns the source's version under the
    /// code check_total_rule.
    /// </summary>
    private static IResult CheckTotalRule(string message, SalesCheck source) =>
        Results.Conflict(new
        {
            error = message,
            code = "check_total_rule",
            checkVersion = source.Version
        });

    /// <summary>
    /// Up to three decimals and no trailing zeros: 2m gives "2", and 0.125m gives "0,125".
    /// </summary>
    private static string Count(decimal quantity) => quantity.ToString("0.###", SplitCulture);

    /// <summary>
    /// Divides minor units by 100 before formatting. Example: 4550 gives "45,50 ₺".
    /// </summary>
    private static string SplitMoney(long kurus) => ((decimal)kurus / 100m).ToString("N2", SplitCulture) + " ₺";

    /// <summary>
    /// Collects all three errors at once. The reason's length is measured after trimming, so 501
    /// spaces fail as empty and 502 characters with a leading space fail as too long.
    /// </summary>
    private static IResult? Validate(Guid commandId, int expectedVersion, string? reason)
    {
        var errors = new Dictionary<string, string[]>();
        if (commandId == Guid.Empty)
        {
            errors["commandId"] = ["commandId zorunludur."];
        }

        if (expectedVersion < 1)
        {
            errors["expectedVersion"] = ["Adisyon sürümü geçersizdir."];
        }

        if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length > 500)
        {
            errors["reason"] = ["Neden 1-500 karakter olmalıdır."];
        }

        return errors.Count == 0 ? null : Results.ValidationProblem(errors);
    }

    /// <summary>
    /// Uses the status code from the approval outcome when there is one, and 403 otherwise.
    /// </summary>
    private static IResult ApprovalError(ApprovalOutcome outcome) =>
        Results.Json(new { error = outcome.ErrorMessage }, statusCode: outcome.ErrorStatus ?? StatusCodes.Status403Forbidden);

    /// <summary>
    /// Returns the check's current version so the client can refresh and retry with that value.
    /// </summary>
    private static IResult VersionConflict(SalesCheck check)
    {
        return Results.Conflict(new
        {
            error = SourceConflictMessage(check),
            code = "check_changed",
            checkVersion = check.Version
        });
    }

    /// <summary>
    /// A Closed or Merged check gets a fixed message. Every other status gets the message from the
    /// shared conflict service.
    /// </summary>
    private static string SourceConflictMessage(SalesCheck check) =>
        check.Status is CheckStatus.Closed or CheckStatus.Merged
            ? "İşlem kaydedilmedi: adisyon bu arada başka bir kasada kapatıldı."
            : Services.CheckConflictMessage.For(check);

    /// <summary>
    /// The message depends on why the merge target is unusable: cancelled, merged elsewhere, still
    /// active but changed, or closed.
    /// </summary>
    private static IResult TargetVersionConflict(SalesCheck target)
    {
        return Results.Conflict(new
        {
            error = target.Status switch
            {
                CheckStatus.Cancelled => "İşlem kaydedilmedi: birleştirilecek adisyon bu arada başka bir kasada iptal edildi. Başka bir adisyon seçin.",
                CheckStatus.Merged => "İşlem kaydedilmedi: birleştirilecek adisyon bu arada başka bir kasada başka bir adisyonla birleştirildi. Başka bir adisyon seçin.",
                _ when ActiveStatuses.Contains(target.Status) => "İşlem kaydedilmedi: birleştirilecek adisyon bu arada başka bir kasada değişti. Kontrol edip yeniden onaylayın.",
                _ => "İşlem kaydedilmedi: birleştirilecek adisyon bu arada başka bir kasada kapandı. Başka bir adisyon seçin."
            },
            code = "check_changed",
            checkVersion = target.Version,
            scope = new { side = "target" }
        });
    }

    /// <summary>
    /// Writes one audit row for an approved operation. It dereferences approval.Actor and
    /// approval.Approver with the null-forgiving operator, so a null one throws
    /// NullReferenceException. The reason is trimmed. DataJson is serialized with default options,
    /// which keep property names as they are declared.
    /// </summary>
    private static void AddAudit(
        AlbetroDbContext db,
        Guid businessId,
        ApprovalOutcome approval,
        Guid commandId,
        string eventType,
        Guid entityId,
        string reason,
        object data) =>
        db.AuditEvents.Add(new AuditEvent
        {
            BusinessId = businessId,
            ActorUserId = approval.Actor!.UserId,
            ApproverUserId = approval.Approver!.Id,
            CommandId = commandId,
            EventType = eventType,
            EntityType = "SalesCheck",
            EntityId = entityId,
            Reason = reason.Trim(),
            DataJson = JsonSerializer.Serialize(data)
        });


    /// <summary>
    /// Reads both checks again without tracking, so the saved versions are returned. The table
    /// comes from the target, and SingleAsync throws if the target has no matching table. The
    /// balance is never negative: total 5000 with 5500 paid gives 0.
    /// </summary>
    private static async Task<CheckManagementResponse> BuildResponseAsync(
        Guid sourceCheckId,
        Guid targetCheckId,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        var source = await db.Checks.AsNoTracking().SingleAsync(x => x.Id == sourceCheckId, cancellationToken);
        var target = await db.Checks.AsNoTracking().SingleAsync(x => x.Id == targetCheckId, cancellationToken);
        var point = await db.ServicePoints.AsNoTracking().SingleAsync(x => x.Id == target.ServicePointId, cancellationToken);
        var paidKurus = await CheckPaymentTotals.EffectivePaidAsync(target.Id, db, cancellationToken);
        return new CheckManagementResponse(
            source.Id,
            source.Version,
            target.Id,
            target.Version,
            point.Id,
            point.Name,
            target.GrandTotalKurus,
            paidKurus,
            Math.Max(0, target.GrandTotalKurus - paidKurus));
    }

    /// <summary>
    /// Matches only on command id and event type, not on business. SingleOrDefaultAsync throws on
    /// duplicate rows, and GetProperty throws when the stored JSON has no targetCheckId.
    /// </summary>
    private static async Task<Guid?> ReadReplayTargetAsync(Guid commandId, string eventType, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        var audit = await db.AuditEvents.AsNoTracking().SingleOrDefaultAsync(x => x.CommandId == commandId && x.EventType == eventType, cancellationToken);
        if (audit is null)
        {
            return null;
        }

        using var data = JsonDocument.Parse(audit.DataJson);
        return data.RootElement.GetProperty("targetCheckId").GetGuid();
    }

    /// <summary>
    /// Counts a payment as unresolved while it is Pending, has an unknown outcome, or is pending
    /// reversal.
    /// </summary>
    private static async Task<bool> HasUnresolvedPaymentAsync(Guid checkId, AlbetroDbContext db, CancellationToken cancellationToken) =>
        await db.Payments.AsNoTracking().AnyAsync(x => x.CheckId == checkId &&
            (x.Status == PaymentStatus.Pending ||
             x.Status == PaymentStatus.OutcomeUnknown ||
             x.Status == PaymentStatus.ReversalPending), cancellationToken);

    /// <summary>
    /// The first rule fails when both target forms are given or neither is. The item rules are
    /// checked in order and only the first failure is reported. Quantities may have up to three
    /// decimals: 1.5 passes, and 1.2345 fails because rounding changes it.
    /// </summary>
    private static IResult? ValidateSplit(SplitCheckItemsRequest request)
    {
        var errors = new Dictionary<string, string[]>();
        if (!request.TargetCheckId.HasValue == !request.TargetServicePointId.HasValue)
        {
            errors["target"] = ["Hedef olarak ya boş bir masa ya da bir masanın adisyonu seçilmelidir."];
        }

        if (request.TargetCheckId.HasValue && request.ExpectedTargetVersion is null or <= 0)
        {
            errors["ExpectedTargetVersion"] = ["Hedef adisyon sürümü geçersizdir."];
        }

        if (request.Items is null || request.Items.Count == 0)
        {
            errors["Items"] = ["Ayrılacak en az bir kalem seçilmelidir."];
        }
        else if (request.Items.Count > MaxSplitLines)
        {
            errors["Items"] = [$"Bir seferde en çok {MaxSplitLines} kalem satırı ayrılabilir."];
        }
        else if (request.Items.Any(x => x.OrderItemId == Guid.Empty || x.Quantity < 0 || x.CompedQuantity < 0 || x.Quantity + x.CompedQuantity <= 0
                                     || decimal.Round(x.Quantity, 3) != x.Quantity || decimal.Round(x.CompedQuantity, 3) != x.CompedQuantity))
        {
            errors["Items"] = ["Ayrılacak her kalemin adedi sıfırdan büyük olmalıdır."];
        }
        else if (request.Items.Select(x => x.OrderItemId).Distinct().Count() != request.Items.Count)
        {
            errors["Items"] = ["Aynı kalem bir kez seçilmelidir."];
        }

        return errors.Count == 0 ? null : Results.ValidationProblem(errors);
    }

    /// <summary>
    /// An order id paired with its sequence number before the merge.
    /// </summary>
    private sealed record MovedOrder(Guid Id, int Sequence);

    /// <summary>
    /// What the merge moved: orders with their original sequences, and the ids of the source's
    /// payments.
    /// </summary>
    private sealed record MergeMoves(IReadOnlyList<MovedOrder> Orders, IReadOnlyList<Guid> PaymentIds);

    /// <summary>
    /// Built from a merge audit row. Parse returns null when movedOrders, movedPaymentIds or
    /// targetVersionAfter is absent or has the wrong JSON kind. A malformed element inside an array
    /// still throws from GetGuid or GetInt32.
    /// </summary>
    private sealed record MergeUndo(IReadOnlyList<MovedOrder> Orders, IReadOnlyList<Guid> PaymentIds, int TargetVersionAfter)
    {
        public static MergeUndo? Parse(string dataJson)
        {
            using var document = JsonDocument.Parse(dataJson);
            var root = document.RootElement;
            if (!root.TryGetProperty("movedOrders", out var orders) || orders.ValueKind != JsonValueKind.Array ||
                !root.TryGetProperty("movedPaymentIds", out var payments) || payments.ValueKind != JsonValueKind.Array ||
                !root.TryGetProperty("targetVersionAfter", out var version) || version.ValueKind != JsonValueKind.Number)
            {
                return null;
            }

            return new MergeUndo(
                orders.EnumerateArray()
                    .Select(x => new MovedOrder(x.GetProperty("id").GetGuid(), x.GetProperty("sequence").GetInt32()))
                    .ToList(),
                payments.EnumerateArray().Select(x => x.GetGuid()).ToList(),
                version.GetInt32());
        }
    }

    /// <summary>
    /// The planned change for one request line. SourceLineAfter is the source row's new total, 0
    /// for a whole line, and MovedAmount is what the target gains.
    /// </summary>
    private sealed record SplitPlan(OrderItem Item, SalesOrder Order, SplitCheckItemRequest Line, bool Whole, long SourceLineAfter, long MovedAmount);

    /// <summary>
    /// One stored line of a split. SourceItemId equals TargetItemId for a whole line; for a partial
    /// line TargetItemId is the copy the undo deletes.
    /// </summary>
    private sealed record SplitUndoLine(
        Guid SourceItemId,
        Guid TargetItemId,
        Guid SourceOrderId,
        bool Whole,
        decimal Quantity,
        decimal CompedQuantity,
        long AmountKurus);

    /// <summary>
    /// Read back from a split audit row by constructor binding. Web defaults match the camelCase
    /// names in DataJson without regard to case. A property missing from the JSON leaves its
    /// default value, which Parse then rejects.
    /// </summary>
    private sealed record SplitUndo(
        Guid TargetCheckId,
        bool TargetCreated,
        int SourceVersionAfter,
        int TargetVersionAfter,
        IReadOnlyList<SplitUndoLine> Lines,
        IReadOnlyList<Guid> CreatedOrderIds,
        IReadOnlyList<Guid> CreatedLinkIds,
        IReadOnlyList<Guid> CreatedDestinationIds)
    {
        /// <summary>
        /// The options are built once and reused by every Parse call.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

        public static SplitUndo? Parse(string dataJson)
        {
            try
            {
                // Deserialize returns null for the JSON literal null. Missing lists come back as
                // null and a missing target as Guid.Empty, and both are caught by the checks
                // below.
                var undo = JsonSerializer.Deserialize<SplitUndo>(dataJson, Options);
                return undo is not null &&
                       undo.Lines is not null &&
                       undo.CreatedOrderIds is not null &&
                       undo.CreatedLinkIds is not null &&
                       undo.CreatedDestinationIds is not null &&
                       undo.TargetCheckId != Guid.Empty
                    ? undo
                    : null;
            }
            catch (JsonException)
            {
                // Only JsonException becomes null, so malformed stored data gets the same "not
                // found" conflict as a missing row.
                return null;
            }
        }
    }
}
