/*
 * Provides the cafe endpoints that serve a product image, open a check at a service point or as a
 * direct quick-payment check, and turn stored checks into response objects. Both open handlers
 * follow the same order: they validate the customer name, insert a SalesCheck and save it, reload
 * it as a response, then resolve the caller's session to report whether that user may close
 * checks. BuildCheckResponsesAsync loads related data for a batch of checks into dictionaries
 * keyed by id, then builds one CheckResponse per check, with a few fields still fetched by a query
 * per check.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Middleware;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Options;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static partial class CafeEndpoints
{
    static async Task<IResult> GetProductImageAsync(
        Guid businessId,
        Guid productId,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        // Filtering on both the product id and the business id means a product of another business
        // yields 404 rather than its image.
        var product = await db.Products.AsNoTracking()
            .SingleOrDefaultAsync(
                x => x.Id == productId && x.BusinessId == businessId,
                cancellationToken);
        // A missing product and a product without an image both give 404 through the
        // null-conditional access.
        if (product?.Image is null) return Results.NotFound();
        return Results.File(product.Image, product.ImageContentType);
    }

    public static async Task<IResult> OpenCheckAsync(OpenCheckRequest request, Guid servicePointId, Guid businessId, LicenseService licenses, SessionAuthService auth, AlbetroDbContext db, HttpContext context, CancellationToken cancellationToken)
    {
        // An empty or whitespace-only name is rejected with 400 before anything is written, and
        // the stored name is trimmed.
        if (string.IsNullOrWhiteSpace(request.CustomerName))
            throw new ApiBusinessException("invalid_request", "Müşteri adı zorunlu.", StatusCodes.Status400BadRequest);

        var check = new SalesCheck
        {
            BusinessId = businessId,
            ServicePointId = servicePointId,
            CustomerName = request.CustomerName.Trim()
        };

        db.SalesChecks.Add(check);
        // The check is saved before LoadCheckResponse so that the reload by check.Id finds the
        // row.
        await db.SaveChangesAsync(cancellationToken);

        var response = await LoadCheckResponse(check.Id, businessId, db, cancellationToken);
        // The principal is dereferenced without a null check, so this path relies on an
        // authenticated caller being present.
        var principal = CurrentPrincipal(context)!;
        var session = await auth.RequireSessionAsync(context.MachineId(), principal.UserId, cancellationToken);
        // An Admin session short-circuits the operator, which skips the database lookup in
        // UserCanCloseAsync.
        var closable = session.RoleName == LocalUserRole.Admin || await UserCanCloseAsync(session.UserId, db, cancellationToken);
        return Results.Ok(new OpenCheckResponse
        {
            Check = response,
            CurrentRegisterClientId = principal.RegisterClientId,
            CurrentMachineId = principal.MachineId,
            CurrentUserCanClose = closable
        });
    }

    private static async Task<bool> UserCanCloseAsync(Guid userId, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        // Only an active admin user counts here; an inactive admin falls through to the permission
        // check.
        var isAdmin = await db.LocalUsers.AsNoTracking().AnyAsync(x => x.Id == userId && x.Role == LocalUserRole.Admin && x.IsActive, cancellationToken);
        if (isAdmin) return true;
        // Any permission row for the user with SalesClose set is enough to return true.
        return await db.Permissions.AsNoTracking().AnyAsync(x => x.UserId == userId && x.SalesClose, cancellationToken);
    }

    public static async Task<IResult> OpenDirectCheckAsync(
        OpenDirectCheckRequest request,
        Guid businessId,
        LicenseService licenses,
        SessionAuthService auth,
        AlbetroDbContext db,
        HttpContext context,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.CustomerName))
            throw new ApiBusinessException("invalid_request", "Müşteri adı zorunlu.", StatusCodes.Status400BadRequest);

        // When the business has no settings row, FirstOrDefaultAsync yields false for the bool, so
        // the screen-capacity branch runs.
        var cloudFlowEnabled = await db.BusinessSettings.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .Select(x => x.CloudFlowEnabled)
            .FirstOrDefaultAsync(cancellationToken);

        if (cloudFlowEnabled)
        {
            await licenses.EnsureCloudFlowAccessAsync(businessId, cancellationToken);
        }
        else
        {
            // Seats in use are the register clients of the business that have no DeregisterAt;
            // this count is handed to the license capacity check.
            var seatsUsed = await db.RegisterClients.CountAsync(
                x => x.BusinessId == businessId && x.DeregisterAt == null,
                cancellationToken);
            await licenses.EnsureScreenCapacityAsync(businessId, seatsUsed, cancellationToken);
        }

        // The table number is one above the highest quick-payment number used in the business, and
        // DefaultIfEmpty makes the first one 1. Example: existing numbers 3 and 7 give 8.
        var nextTable = await db.SalesChecks.AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.QuickPaymentTableNo != null)
            .Select(x => x.QuickPaymentTableNo!.Value)
            .DefaultIfEmpty(0L)
            .MaxAsync(cancellationToken) + 1;

        // A null ServicePointId together with a QuickPaymentTableNo marks the check as a direct
        // check.
        var check = new SalesCheck
        {
            BusinessId = businessId,
            ServicePointId = null,
            QuickPaymentTableNo = nextTable,
            CustomerName = request.CustomerName.Trim()
        };

        db.SalesChecks.Add(check);
        await db.SaveChangesAsync(cancellationToken);

        var response = await LoadCheckResponse(check.Id, businessId, db, cancellationToken);
        var principal = CurrentPrincipal(context)!;
        var session = await auth.RequireSessionAsync(context.MachineId(), principal.UserId, cancellationToken);
        var closable = session.RoleName == LocalUserRole.Admin || await UserCanCloseAsync(session.UserId, db, cancellationToken);
        return Results.Ok(new OpenCheckResponse
        {
            Check = response,
            CurrentRegisterClientId = principal.RegisterClientId,
            CurrentMachineId = principal.MachineId,
            CurrentUserCanClose = closable
        });
    }

    private static async Task<Dictionary<Guid, string>> GetUserNamesAsync(IEnumerable<SalesCheck> checks, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        // Only checks with an opener are used, and each id is queried once; with no ids the method
        // returns an empty map without a query.
        var ids = checks.Select(x => x.OpenedByUserId).Where(x => x.HasValue).Select(x => x!.Value).Distinct().ToList();
        if (ids.Count == 0) return new Dictionary<Guid, string>();
        return await db.LocalUsers.AsNoTracking().Where(x => ids.Contains(x.Id)).ToDictionaryAsync(x => x.Id, x => x.DisplayName, cancellationToken);
    }

   /// <summary>
   /// Responses follow the order in which checks come back from the database, not the order of
   /// checkIds, and ids with no matching check are left out. An empty list returns at once without
   /// a query.
   /// </summary>
   internal static async Task<List<CheckResponse>> BuildCheckResponsesAsync(
      IReadOnlyList<Guid> checkIds,
      AlbetroDbContext db,
      CancellationToken cancellationToken)
   {
      if (checkIds.Count == 0)
      {
         return [];
      }

      var checks = await db.Checks.AsNoTracking().Where(x => checkIds.Contains(x.Id)).ToListAsync(cancellationToken);
      var openerNames = await OpenerNamesAsync(checks, db, cancellationToken);

      // Item counts add up the Quantity of lines with a positive quantity, and LastPreparedAt is
      // their latest PrintedAt. Example: lines of 2, 3 and 0 give 5. A check with no such lines
      // has no entry, so it gets 0 items and a null LastPreparedAt.
      var items = await db.OrderItems.AsNoTracking()
         .Where(x => checkIds.Contains(x.CheckId) && x.Quantity > 0)
         .GroupBy(x => x.CheckId)
         .Select(g => new
         {
            CheckId = g.Key,
            ItemCount = g.Sum(x => x.Quantity),
            LastPreparedAt = g.Max(x => x.PrintedAt)
         })
         .ToDictionaryAsync(x => x.CheckId, cancellationToken);

      // Only closed or refunded checks report a payment method, so sale payments are loaded only
      // for those checks.
      var settledCheckIds = checks
         .Where(x => x.Status is CheckStatus.Closed or CheckStatus.Refunded)
         .Select(x => x.Id)
         .ToList();
      // The map stays null when no check is settled, and the per-check lookup tests for null.
      // Grouping runs in memory, and MaxBy keeps the sale payment with the latest PaidAt for each
      // check.
      var latestSalePayments = settledCheckIds.Count == 0
         ? null
         : (await db.Payments.AsNoTracking()
               .Where(x => x.PaymentType == PaymentType.Sale && settledCheckIds.Contains(x.CheckId))
               .ToListAsync(cancellationToken))
            .GroupBy(x => x.CheckId)
            .ToDictionary(g => g.Key, g => g.MaxBy(x => x.PaidAt));

      var tableSessionIds = checks.Where(x => x.TableSessionId.HasValue).Select(x => x.TableSessionId!.Value).Distinct().ToList();
      // A table number is found by joining each table session to its physical table.
      var tables = tableSessionIds.Count == 0
         ? new Dictionary<Guid, int>()
         : await db.TableSessions.AsNoTracking()
            .Where(x => tableSessionIds.Contains(x.Id))
            .Join(db.PhysicalTables, x => x.PhysicalTableId, x => x.Id, (session, table) => new { session.Id, table.Number })
            .ToDictionaryAsync(x => x.Id, x => x.Number, cancellationToken);

      var roomIds = checks.Where(x => x.RoomId.HasValue).Select(x => x.RoomId!.Value).Distinct().ToList();
      var rooms = roomIds.Count == 0
         ? new Dictionary<Guid, (string Number, string? GuestName)>()
         : await db.Rooms.AsNoTracking()
            .Where(x => roomIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => (x.Number, x.GuestName), cancellationToken);
      // Registered-person names are loaded only for checks that also have a room.
      var registeredIds = checks.Where(x => x.RoomId.HasValue && x.RegisteredPersonId.HasValue).Select(x => x.RegisteredPersonId!.Value).Distinct().ToList();
      var registeredNames = registeredIds.Count == 0
         ? new Dictionary<Guid, string>()
         : await db.RegisteredPeople.AsNoTracking()
            .Where(x => registeredIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.DisplayName, cancellationToken);

      // The list is sized to the number of loaded checks, since each check adds exactly one
      // response.
      var responses = new List<CheckResponse>(checks.Count);
      foreach (var check in checks)
      {
         // The place name is the customer with the room label for a room check whose room was
         // found, or with "Masa n" for a table check whose session was found, and otherwise null.
         // The guest name prefers the registered person and falls back to the room's guest. The
         // customer name is set only when there is no room and it is non-empty. The remaining
         // amount is GrandTotalKurus minus PaidTotalKurus, for example 15000 minus 10000 gives
         // 5000. The merged target's number is searched in the batch plus a fresh query that runs
         // whenever MergedIntoCheckId is set.
         responses.Add(new CheckResponse(
            check.Id,
            check.Number,
            check.Channel,
            check.Status,
            check.ServicePointId,
            check.Channel == SalesChannel.Room && check.RoomId is { } roomId && rooms.TryGetValue(roomId, out var room)
               ? CheckPlaceName(check.Channel, check.CustomerName, RoomLabel(room.Number))
               : check.Channel == SalesChannel.Table && check.TableSessionId is { } sessionId && tables.TryGetValue(sessionId, out var tableNumber)
                  ? CheckPlaceName(check.Channel, check.CustomerName, $"Masa {tableNumber}")
                  : null,
            check.RoomId is { } checkRoomId && rooms.TryGetValue(checkRoomId, out var checkRoom)
               ? RoomLabel(checkRoom.Number)
               : null,
            check.RegisteredPersonId is { } registeredId && registeredNames.TryGetValue(registeredId, out var registeredName)
               ? registeredName
               : check.RoomId is { } guestRoomId && rooms.TryGetValue(guestRoomId, out var hotelRoom)
                  ? hotelRoom.GuestName
                  : null,
            check.ResidentNote,
            check.Channel == SalesChannel.QuickSale ? null : OrderEndpoints.SourceName(check.ServicePointId),
            check.RoomId == null && check.CustomerName is { Length: > 0 } customerName ? customerName : null,
            check.TableSessionId.HasValue && tables.TryGetValue(check.TableSessionId.Value, out var number) ? number : null,
            check.AssignedStaffId,
            check.AssignedStaffId.HasValue && openerNames.TryGetValue(check.AssignedStaffId.Value, out var openerName)
               ? openerName
               : null,
            items.TryGetValue(check.Id, out var item) ? item.ItemCount : 0,
            check.SubtotalKurus,
            check.DiscountKurus,
            check.GrandTotalKurus,
            check.PaidTotalKurus,
            check.RefundedTotalKurus,
            check.GrandTotalKurus - check.PaidTotalKurus,
            item?.LastPreparedAt,
            check.ClosedAt,
            latestSalePayments is not null && latestSalePayments.TryGetValue(check.Id, out var salePayment) ? salePayment?.PaymentMethod : null,
            check.CreatedAt,
            check.MergedIntoCheckId,
            check.MergedIntoCheckId is { } targetId
               ? checks.Concat(await db.Checks.AsNoTracking().Where(x => x.Id == targetId).ToListAsync(cancellationToken)).FirstOrDefault(x => x.Id == targetId)?.Number
               : null,
            check.ShareToken,
            check.AcikHesapRehberId,
            check.AcikHesapUyeId,
            check.AcikHesapRehberId is { } ahrId
            && await db.CustomerDirectoryEntries.AsNoTracking()
               .Where(r => r.Id == ahrId).Select(r => r.FullName).SingleOrDefaultAsync(cancellationToken) is { } ahrAdi
               ? ahrAdi : null,
            CheckKisiSecimi.MusteriAdi(check.CikarilanMusteriAdi, check.AcikHesapRehberId, check.AcikHesapUyeId, check.AcikHesapTarihi),
            check.VerilmisAcikHesapUyeId is { } vuid
            && await db.AcikHesapUyeleri.AsNoTracking().Where(u => u.Id == vuid).Select(u => u.Ad).SingleOrDefaultAsync(cancellationToken)
               is { } vAdi
               && await db.AcikHesapUyeleri.AsNoTracking().Where(u => u.Id == vuid).Select(u => u.AcikHesapRehberId).SingleOrDefaultAsync(cancellationToken)
                  is { } vrid
               && await db.CustomerDirectoryEntries.AsNoTracking().Where(r => r.Id == vrid).Select(r => r.FullName).SingleOrDefaultAsync(cancellationToken)
                  is { } vAhAdi
                  ? CheckKisiSecimi.VerilenMetin(vAdi, vAhAdi) : null,
            check.VerilmisAcikHesapUyeId,
            check.CiktiAdisyonLimiti is { } ct2
               ? new CiktiAdisyonLimitiDto((CiktiAdisyonLimiti)ct2, await CiktiAlinanKisiListesiAsync(check.Id, db, cancellationToken))
               : null,
            check.AdisyonKimlikDogrulandi,
            check.AlikoyulmamisLimit is { } lim
               ? new AlikoyulmamisLimitDto(lim, await AlikoyulmamisKisiListesiAsync(check.Id, db, cancellationToken))
               : null));
      }

      return responses;
   }

   /// <summary>
   /// Staff names come from POS operator sessions rather than user records. Open sessions sort
   /// first, then closed ones by the most recent ClosedAt, or OpenedAt when ClosedAt is missing.
   /// Staff without any session get no entry.
   /// </summary>
   private static async Task<Dictionary<Guid, string>> OpenerNamesAsync(
      IEnumerable<SalesCheck> checks,
      AlbetroDbContext db,
      CancellationToken cancellationToken)
   {
      var ids = checks.Select(x => x.AssignedStaffId).Where(x => x.HasValue)
         .Select(x => x!.Value).Distinct().ToList();
      if (ids.Count == 0)
      {
         return new Dictionary<Guid, string>();
      }

      var sessions = await db.PosOperatorSessions.AsNoTracking()
         .Where(x => ids.Contains(x.PosUserId))
         .OrderBy(x => x.ClosedAt == null ? 0 : 1)
         .ThenByDescending(x => x.ClosedAt ?? x.OpenedAt)
         .ToListAsync(cancellationToken);
      var result = new Dictionary<Guid, string>();
      foreach (var session in sessions)
      {
         // TryAdd keeps the first session seen for each user, so an open session's operator name
         // wins over older ones; otherwise the most recent closed session's name is used.
         result.TryAdd(session.PosUserId, session.OperatorName);
      }

      return result;
   }
}
