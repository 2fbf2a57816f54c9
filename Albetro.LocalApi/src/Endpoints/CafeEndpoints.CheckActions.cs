/*
 * Handles actions on a single sales check: asking for or withdrawing the bill, listing open bill
 * requests, setting the guest count, and queuing a printed check receipt. It also holds the stock
 * deduction applied when order items are sold, and the helpers that build a check's place name and
 * response. The write endpoints take a client CommandId so that a repeated call is answered
 * without redoing the work. For the bill request and guest count that check is an audit row. For
 * printing it is the print job's idempotency key. Changes are staged on the shared DbContext and
 * committed by a single SaveChangesAsync, except in the stock deduction, which never saves itself.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Npgsql;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Printing;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static partial class CafeEndpoints
{
   /// <summary>
   /// Turns a sale into stock usage. Recipe quantity times line quantity is summed per stock item.
   /// The stock items are then updated and a "sale" movement is added for each one. Nothing is
   /// saved here, so the changes only persist when the caller saves the same context. For example,
   /// recipe lines of 0.2 and 0.1 for one stock item, on order lines of 3 and 2, deduct 0.2×3 +
   /// 0.1×2 = 0.8. The returned list holds a message for each item that this sale pushed below
   /// zero.
   /// </summary>
   private static async Task<IReadOnlyList<string>> ApplyRecipeStockDeductionsAsync(
      AlbetroDbContext db,
      Guid businessId,
      Guid orderId,
      IReadOnlyList<OrderItem> lineItems,
      CancellationToken cancellationToken)
   {
      // With no settings row the projected bool defaults to false, so a business without settings
      // gets no deduction.
      var businessEnabled = await db.BusinessSettings
         .AsNoTracking()
         .Where(x => x.BusinessId == businessId)
         .Select(x => x.RecipeEnabled && x.InventoryEnabled)
         .SingleOrDefaultAsync(cancellationToken);
      if (!businessEnabled)
      {
         return [];
      }

      // Lines without a product are skipped here and again in the loop below. Distinct keeps the
      // IN list small when several lines share a product.
      var productIds = lineItems
         .Where(x => x.ProductId.HasValue)
         .Select(x => x.ProductId!.Value)
         .Distinct()
         .ToList();
      if (productIds.Count == 0)
      {
         return [];
      }

      var recipeLines = await db.RecipeLines
         .AsNoTracking()
         .Where(x => x.BusinessId == businessId && productIds.Contains(x.ProductId))
         .ToListAsync(cancellationToken);
      if (recipeLines.Count == 0)
      {
         return [];
      }

      var recipesByProduct = recipeLines
         .GroupBy(x => x.ProductId)
         .ToDictionary(g => g.Key, g => g.ToList());

      var deductions = new Dictionary<Guid, decimal>();
      foreach (var line in lineItems)
      {
         // Lines whose product has no recipe lines contribute nothing.
         if (line.ProductId is not { } productId || !recipesByProduct.TryGetValue(productId, out var recipeForProduct))
         {
            continue;
         }

         foreach (var recipeLine in recipeForProduct)
         {
            // A stock item used by several products or lines accumulates into one total, giving
            // one movement per stock item.
            deductions[recipeLine.StockItemId] = deductions.GetValueOrDefault(recipeLine.StockItemId)
               + (recipeLine.Quantity * line.Quantity);
         }
      }

      if (deductions.Count == 0)
      {
         return [];
      }

      var stockIds = deductions.Keys.ToList();
      // Loaded with tracking so the quantity edits below are written by the caller's save. A
      // deduction whose stock item is not found for this business is silently dropped.
      var stockItems = await db.StockItems
         .Where(x => x.BusinessId == businessId && stockIds.Contains(x.Id))
         .ToListAsync(cancellationToken);
      var now = DateTimeOffset.UtcNow;
      var negativeWarnings = new List<string>();
      foreach (var item in stockItems)
      {
         var qty = deductions[item.Id];
         // A net total of zero, e.g. from recipe quantities of 0, leaves the item untouched and
         // writes no movement.
         if (qty == 0)
         {
            continue;
         }

         var before = item.Quantity;
         item.Quantity -= qty;
         // Warns only when this sale crosses from zero or above to below zero. Stock that was
         // already negative keeps dropping without a repeat warning, e.g. 0.5 minus 0.8 warns, but
         // -0.3 minus 0.8 does not.
         if (item.Quantity < 0 && before >= 0)
         {
            negativeWarnings.Add($"{item.Name} {FormatStockQuantity(item.Quantity)} {item.Unit}");
         }

         item.UpdatedAt = now;
         // The movement stores both the signed delta and the resulting quantity. Each movement
         // gets its own fresh CommandId rather than the request's.
         db.StockMovements.Add(new StockMovement
         {
            Id = Guid.CreateVersion7(),
            BusinessId = businessId,
            StockItemId = item.Id,
            CommandId = Guid.CreateVersion7(),
            QuantityDelta = -qty,
            QuantityAfter = item.Quantity,
            MovementType = "sale",
            OrderId = orderId,
            OccurredAt = now
         });
      }

      return negativeWarnings;
   }

   /// <summary>
   /// Whole values print with no decimals, and others with at most two, trailing zeros dropped,
   /// using the Turkce culture: 5.00 gives "5" and 1.50 gives "1.5" with that culture's separator.
   /// </summary>
   internal static string FormatStockQuantity(decimal quantity) =>
      quantity == decimal.Truncate(quantity)
         ? quantity.ToString("0", Turkce)
         : quantity.ToString("0.##", Turkce);



   /// <summary>
   /// Sets or clears the check's bill request, depending on request.Cancel. A new request also
   /// queues a bill-request slip on the confirmed check printer when there is one.
   /// </summary>
   private static async Task<IResult> RequestBillAsync(
      Guid businessId,
      Guid checkId,
      BillRequestRequest request,
      HttpContext context,
      AlbetroDbContext db,
      CancellationToken cancellationToken)
   {
      if (request.CommandId == Guid.Empty)
      {
         return MissingCommandId();
      }

      var eventType = request.Cancel ? "check.bill_request_cancelled" : "check.bill_requested";
      // The replay lookup is keyed by both CommandId and event type, so a request and its
      // cancellation are recorded and detected separately.
      var existing = await FindAuditEntityAsync(db, request.CommandId, eventType, cancellationToken);
      if (existing.HasValue)
      {
         return Results.Ok(new { alreadyApplied = true });
      }

      var check = await db.Checks.SingleOrDefaultAsync(x => x.Id == checkId && x.BusinessId == businessId, cancellationToken);
      if (check == null)
      {
         return Results.NotFound();
      }

      // Withdrawing clears the request; a check without one is left alone.
      if (request.Cancel)
      {
         // Withdrawing a request that does not exist writes no audit row, so a replay of that
         // command is not detected, but it again changes nothing.
         if (check.BillRequestedAt is not null)
         {
            check.BillRequestedAt = null;
            check.BillRequestedBy = null;
            AddAudit(db, businessId, request.CommandId, eventType, "SalesCheck", check.Id, new { check.Number });
            await db.SaveChangesAsync(cancellationToken);
         }

         return Results.Ok(new { alreadyApplied = false });
      }

      // A check that already has a bill request is left alone: no new audit row, no second
      // bill-request slip, and nothing is saved, yet the call still reports alreadyApplied = false.
      if (check.BillRequestedAt is null)
      {
         check.BillRequestedAt = DateTimeOffset.UtcNow;
         // BillRequestedBy stays null when the request has no cached session principal.
         check.BillRequestedBy = SessionAuthService.CachedPrincipal(context)?.DisplayName;
         AddAudit(db, businessId, request.CommandId, eventType, "SalesCheck", check.Id, new { check.Number });

         var printer = await db.PrinterRoleAssignments
            .AsNoTracking()
            .SingleOrDefaultAsync(x => x.BusinessId == businessId && x.Role == PrinterRole.Check && x.Status == PrinterAssignmentStatus.Confirmed, cancellationToken);
         if (printer != null)
         {
            // Resolves the room number through the check's RoomId. A check with no room, or with
            // no matching room row, yields null and the slip says "Masa".
            var roomNumber = await db.Checks.AsNoTracking().Where(x => x.Id == checkId).Select(x => x.RoomId)
               .Join(db.Rooms, roomId => roomId, room => room.Id, (_, room) => room.Number)
               .SingleOrDefaultAsync(cancellationToken);
            var place = roomNumber is null ? "Masa" : $"Oda {roomNumber}";
            // The slip carries no items, only the place, the check number and the grand total.
            var payload = new ReceiptPayload(PrintJobType.BillRequest, "Hesap talebi", place, check.Number, null, DateTimeOffset.UtcNow, [], check.GrandTotalKurus);
            // The print job reuses the request's CommandId as its idempotency key.
            db.PrintJobs.Add(NewPrintJob(businessId, printer.PrinterId, PrintJobType.BillRequest, request.CommandId, payload));
         }

         // One save commits the bill request fields, the audit row and any print job together.
         await db.SaveChangesAsync(cancellationToken);
      }

      return Results.Ok(new { alreadyApplied = false });
   }

   /// <summary>
   /// Lists active checks with an open bill request, oldest first. Each check runs its own
   /// place-name and payment queries.
   /// </summary>
   private static async Task<IResult> GetBillRequestsAsync(
      Guid businessId,
      AlbetroDbContext db,
      CancellationToken cancellationToken)
   {
      var checks = await db.Checks
         .AsNoTracking()
         .Where(x => x.BusinessId == businessId && x.BillRequestedAt != null && ActiveCheckStatuses.Contains(x.Status))
         .OrderBy(x => x.BillRequestedAt)
         .ToListAsync(cancellationToken);
      var responses = new List<BillRequestResponse>(checks.Count);
      foreach (var check in checks)
      {
         responses.Add(new BillRequestResponse(
            check.Id,
            check.Number,
            await CheckPlaceNameAsync(check.Channel, check.CustomerName, check.ServicePointId, db, cancellationToken, check.RoomId),
            check.Channel,
            check.CustomerName,
            check.BillRequestedAt!.Value,
            check.BillRequestedBy,
            Math.Max(0, check.GrandTotalKurus - await CheckPaymentTotals.EffectivePaidAsync(check.Id, db, cancellationToken))));
      }

      return Results.Ok(responses);
   }

   private static async Task<IResult> SetGuestCountAsync(
      Guid businessId,
      Guid checkId,
      GuestCountRequest request,
      AlbetroDbContext db,
      CancellationToken cancellationToken)
   {
      if (request.CommandId == Guid.Empty)
      {
         return MissingCommandId();
      }

      // Values outside 1 to 99, such as 0 or 100, are rejected before any database access.
      if (request.GuestCount is < 1 or > 99)
      {
         return Results.ValidationProblem(new Dictionary<string, string[]>
         {
            ["GuestCount"] = ["Kişi sayısı 1 ile 99 arasında olmalıdır."]
         });
      }

      var check = await db.Checks.SingleOrDefaultAsync(x => x.Id == checkId && x.BusinessId == businessId, cancellationToken);
      if (check == null)
      {
         return Results.NotFound();
      }

      // The check is loaded before the replay lookup, so an unknown check returns 404 even for a
      // replayed command.
      var existing = await FindAuditEntityAsync(db, request.CommandId, "check.guest_count_changed", cancellationToken);
      if (existing is null)
      {
         // A closed or merged check rejects a new guest count, but a replay of an
         // already applied command still succeeds.
         if (check.Status is CheckStatus.Closed or CheckStatus.Merged)
         {
            return Results.Conflict(new { error = "Adisyon kapanmış; kişi sayısı değiştirilemez." });
         }

         // Setting the same count again writes no audit row and saves nothing, but still returns
         // the current check.
         if (check.GuestCount != request.GuestCount)
         {
            var before = check.GuestCount;
            check.GuestCount = request.GuestCount;
            AddAudit(db, businessId, request.CommandId, "check.guest_count_changed",
               "SalesCheck", check.Id,
               new { checkNumber = check.Number, previousGuestCount = before, guestCount = check.GuestCount });
            await db.SaveChangesAsync(cancellationToken);
         }
      }

      // The response is rebuilt from the database, so it reflects the saved state.
      return Results.Ok(await BuildCheckResponseAsync(check.Id, db, cancellationToken));
   }

   /// <summary>
   /// Queues a full check receipt on the business's confirmed check printer. It returns 202 with
   /// the job's location for a new job and 200 with the existing job for a repeated CommandId.
   /// </summary>
   private static async Task<IResult> PrintCheckAsync(
      Guid businessId,
      Guid checkId,
      PrintCheckRequest request,
      AlbetroDbContext db,
      HttpContext context,
      CancellationToken cancellationToken)
   {
      if (request.CommandId == Guid.Empty)
      {
         return Results.ValidationProblem(new Dictionary<string, string[]>
         {
            ["CommandId"] = ["commandId zorunludur."]
         });
      }

      // Replays are detected through the print job's idempotency key rather than an audit row, and
      // they report the job's current status.
      var existing = await db.PrintJobs.AsNoTracking()
         .SingleOrDefaultAsync(x => x.IdempotencyKey == request.CommandId, cancellationToken);
      if (existing is not null)
      {
         return Results.Ok(new PrintCommandResponse(existing.Id, existing.Status, null));
      }

      var assignment = await db.PrinterRoleAssignments.AsNoTracking()
         .SingleOrDefaultAsync(x => x.BusinessId == businessId
            && x.Role == PrinterRole.Check
            && x.Status == PrinterAssignmentStatus.Confirmed, cancellationToken);
      // Users with Management or Technical permission get setup directions, and others are told to
      // notify their manager.
      if (assignment is null)
      {
         var principal = SessionAuthService.CachedPrincipal(context);
         var staff = principal is not null
            && (await PermissionGate.AllowsAsync(db, businessId, principal, Permission.Management, cancellationToken)
               || await PermissionGate.AllowsAsync(db, businessId, principal, Permission.Technical, cancellationToken));
         return Results.Conflict(new
         {
            error = staff
               ? "Onaylanmış Adisyon yazıcısı bulunamadı. Ayarlar > Yazıcılar bölümünden seçim ve test baskısı yapın."
               : "Adisyon basılmadı: adisyon yazıcısı tanımlı değil; yöneticinize bildirin."
         });
      }

      var check = await db.Checks.AsNoTracking()
         .SingleOrDefaultAsync(x => x.Id == checkId && x.BusinessId == businessId, cancellationToken);
      if (check == null)
      {
         return Results.NotFound();
      }

      var checkResponse = await BuildCheckResponseAsync(checkId, db, cancellationToken);
      var businessName = await db.Businesses.Where(x => x.Id == businessId).Select(x => x.Name).SingleAsync(cancellationToken);
      var breakdown = await CheckClosingReceipt.BuildBreakdownAsync(checkId, db, cancellationToken);
      var payload = new ReceiptPayload(
         PrintJobType.CheckReceipt,
         businessName,
         checkResponse.ServicePointName!,
         check.Number,
         null,
         DateTimeOffset.UtcNow,
         checkResponse.Items
            .Where(x => x.Quantity > 0)
            .Select(x => new ReceiptItem(
               x.Name,
               x.Quantity,
               x.UnitPriceKurus,
               x.LineTotalKurus,
               x.Note,
               x.CompedQuantity,
               0m,
               x.OptionSummary))
            .ToArray(),
         check.GrandTotalKurus,
         false,
         null,
         null,
         breakdown.Lines,
         breakdown.Change,
         check.SubtotalKurus,
         check.DiscountKurus,
         breakdown.Tip,
         breakdown.Refund,
         null,
         await CheckClosingReceipt.FooterAsync(businessId, db, cancellationToken),
         false,
         null,
         null,
         false,
         checkResponse.DepositAvailableKurus,
         checkResponse.DepositAvailableKurus > 0
            ? checkResponse.BalanceKurus - checkResponse.DepositAvailableKurus
            : 0);
      var job = NewPrintJob(businessId, assignment.PrinterId, PrintJobType.CheckReceipt, request.CommandId, payload);
      db.PrintJobs.Add(job);
      AddAudit(db, businessId, request.CommandId, "check.print_queued", "SalesCheck", check.Id, new { jobId = job.Id, assignment.PrinterId });
      try
      {
         await db.SaveChangesAsync(cancellationToken);
      }
      catch (DbUpdateException ex) when (ex.InnerException is PostgresException { SqlState: PostgresErrorCodes.UniqueViolation })
      {
         db.ChangeTracker.Clear();
         var saved = await db.PrintJobs.AsNoTracking()
            .SingleAsync(x => x.IdempotencyKey == request.CommandId, cancellationToken);
         return Results.Ok(new PrintCommandResponse(saved.Id, saved.Status, null));
      }
      return Results.Accepted($"/api/v1/businesses/{businessId}/print-jobs/{job.Id}",
         new PrintCommandResponse(job.Id, job.Status, null));
   }



   /// <summary>
   /// Builds the display name for a check's place. The room label is looked up only for Room checks
   /// that have a roomId. The service-point label is looked up only for channels other than
   /// Takeaway, Room and QuickSale. When both exist, the room label wins.
   /// </summary>
   internal static async Task<string> CheckPlaceNameAsync(
      SalesChannel channel,
      string? customerName,
      Guid? servicePointId,
      AlbetroDbContext db,
      CancellationToken cancellationToken,
      Guid? roomId = null)
   {
      var roomLabel = channel == SalesChannel.Room && roomId is { } rid
         ? RoomLabel(await db.Rooms.AsNoTracking().Where(x => x.Id == rid).Select(x => x.Number).SingleOrDefaultAsync(cancellationToken))
         : null;
      string? servicePointLabel = null;
      if (UsesServicePointLabel(channel) && servicePointId is { } pointId)
      {
         servicePointLabel = await ServicePointLabels.LabelAsync(pointId, db, cancellationToken);
      }

      return CheckPlaceName(channel, customerName, roomLabel ?? servicePointLabel);
   }

   /// <summary>
   /// A missing room number gives null, so callers fall back to other labels.
   /// </summary>
   internal static string? RoomLabel(string? number) => number is null ? null : $"Oda {number}";

   private static bool UsesServicePointLabel(SalesChannel channel) => channel
      is not (SalesChannel.Takeaway or SalesChannel.Room or SalesChannel.QuickSale);

   /// <summary>
   /// Takeaway and QuickSale ignore the label and use fixed texts or the customer name, e.g.
   /// takeaway with customer N gives "Paket • N". Room appends the customer name to the room label
   /// or "Oda hesabı". Every other channel shows the label, or "Hızlı Satış" when there is none.
   /// </summary>
   private static string CheckPlaceName(SalesChannel channel, string? customerName, string? servicePointLabel) => channel switch
   {
      SalesChannel.Takeaway => string.IsNullOrWhiteSpace(customerName) ? "Paket / Al-Götür" : $"Paket • {customerName}",
      SalesChannel.QuickSale => string.IsNullOrWhiteSpace(customerName) ? "Hızlı Satış" : $"İsimli Hesap • {customerName}",
      SalesChannel.Room => string.IsNullOrWhiteSpace(customerName) ? servicePointLabel ?? "Oda hesabı" : $"{servicePointLabel ?? "Oda hesabı"} • {customerName}",
      _ => servicePointLabel ?? "Hızlı Satış"
   };

   /// <summary>
   /// Returns null unless the check is Merged with a target id and that target row exists.
   /// Otherwise it returns the target's identity and place name.
   /// </summary>
   internal static async Task<CheckMergeTargetResponse?> MergeTargetAsync(
      SalesCheck check,
      AlbetroDbContext db,
      CancellationToken cancellationToken)
   {
      if (check.Status != CheckStatus.Merged || check.MergedIntoCheckId is not { } targetId)
      {
         return null;
      }

      var target = await db.Checks.AsNoTracking().SingleOrDefaultAsync(x => x.Id == targetId, cancellationToken);
      if (target is null)
      {
         return null;
      }

      return new CheckMergeTargetResponse(
         target.Id,
         target.Number,
         target.ServicePointId,
         await CheckPlaceNameAsync(target.Channel, target.CustomerName, target.ServicePointId, db, cancellationToken, target.RoomId),
         target.Channel);
   }

   /// <summary>
   /// Single-check wrapper over the batch builder. It reads the first row, so it relies on the
   /// builder returning a row for the given id.
   /// </summary>
   internal static async Task<CheckResponse> BuildCheckResponseAsync(
      Guid checkId,
      AlbetroDbContext db,
      CancellationToken cancellationToken)
   {
      var rows = await BuildCheckResponsesAsync([checkId], db, cancellationToken);
      return rows[0];
   }
}
