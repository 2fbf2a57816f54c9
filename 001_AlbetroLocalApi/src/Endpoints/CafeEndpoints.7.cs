using System.Text.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Microsoft.AspNetCore.Http;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Printing;
using Albetro.LocalApi.Realtime;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static partial class CafeEndpoints
{
    // Bir kalemin hazırlık durumu, iptal edilmemiş biletler arasında en geride kalan adımdır;
    // biletlerin hepsi iptal edildiyse durum İPTAL olur.
    private static PreparationTicketStatus ItemPreparationStatus(IEnumerable<PreparationTicketStatus> statuses)
    {
        // Statuses are ordered by preparation progress, so Min gives the least advanced ticket.
        // Cancelled tickets are dropped first so they can't hold the item back.
        var unfinished = statuses.Where(x => x != PreparationTicketStatus.Cancelled).ToList();
        return unfinished.Count > 0
            ? unfinished.Min()
            : PreparationTicketStatus.Cancelled;
    }

    /// <summary>
    /// A blank stored name is treated like a missing one.
    /// </summary>
    private static string? OpenerName(SalesCheck check, Dictionary<Guid, string> names) =>
        check.OpenedByUserId is { } openerId
        && names.TryGetValue(openerId, out var name)
        && !string.IsNullOrWhiteSpace(name)
            ? name
            : null;

    private static CheckResponse BuildCheckResponse(
        SalesCheck check,
        string? pointName,
        string? roomNumber,
        CheckMergeTargetResponse? mergedInto,
        IEnumerable<OrderItem> rawItems,
        List<Payment> paymentEntities,
        ILookup<Guid, PaymentItemAllocation> allocationsByPayment,
        string? openedByName,
        IReadOnlyDictionary<Guid, PreparationTicketStatus> preparationByItem,
        IReadOnlyDictionary<Guid, DateTimeOffset?> submittedAtByItem,
        CheckEqualSplitResponse? equalSplit = null,
        long depositRemainingKurus = 0,
        CheckEDocumentResponse? eDocument = null)
    {
        // Refund quantity per item sums the allocations of refund payments only; reversals and
        // normal payments don't count. An item with no refund gets 0 from GetValueOrDefault.
        var refundedByItem = paymentEntities
            .Where(x => PaymentKind(x) == "Refund")
            .SelectMany(x => allocationsByPayment[x.Id])
            .GroupBy(x => x.OrderItemId)
            .ToDictionary(group => group.Key, group => group.Sum(x => x.Quantity));

        var items = rawItems.Select(item => new CheckItemResponse(
            item.Id,
            item.OrderId,
            item.ProductId,
            item.ProductNameSnapshot,
            item.Quantity - item.VoidedQuantity,
            item.VoidedQuantity,
            item.CompedQuantity,
            item.UnitPriceKurus,
            item.LineTotalKurus,
            OptionSummary(item.SelectedOptionsJson),
            item.Note,
            item.TaxRateBasisPoints,
            item.IsAccommodation,
            item.AccommodationTaxRateBasisPoints,
            preparationByItem.TryGetValue(item.Id, out var preparationStatus) ? preparationStatus : null,
            submittedAtByItem.GetValueOrDefault(item.Id),
            refundedByItem.GetValueOrDefault(item.Id)))
            .ToList();
        var reversedPaymentIds = ReversedPaymentIds(paymentEntities);
        var paidKurus = SucceededPaymentTotal(paymentEntities);
        // Overpayment never produces a negative remainder.
        var remainingKurus = Math.Max(0, check.GrandTotalKurus - paidKurus);
        // Refunds are summed here; reversal rows (PAYMENT_REVERSAL) are left out so that a
        // reversal and its original payment aren't counted twice.
        var reversedKurus = paymentEntities
            .Where(x => x.Status == PaymentStatus.Reversed && x.ErrorCode != "PAYMENT_REVERSAL")
            .Sum(x => x.AmountKurus);
        return new CheckResponse(
            check.Id,
            check.BusinessId,
            check.ServicePointId,
            pointName,
            check.Channel,
            check.CustomerName,
            check.CustomerPhone,
            check.Number,
            check.Version,
            check.Status,
            check.SubtotalKurus,
            check.DiscountKurus,
            check.GrandTotalKurus,
            paidKurus,
            remainingKurus,
            reversedKurus,
            check.ClosedAt,
            items,
            paymentEntities.Select(x => new PaymentSummaryResponse(
                x.Id,
                x.Method,
                x.Status,
                x.AmountKurus,
                x.TenderedAmountKurus,
                x.ChangeAmountKurus,
                x.ExternalReference,
                x.CompletedAt,
                x.ReversalOfPaymentId,
                reversedPaymentIds.Contains(x.Id),
                allocationsByPayment[x.Id].Select(allocation => new PaymentItemAllocationResponse(
                    allocation.OrderItemId,
                    allocation.Quantity,
                    allocation.AmountKurus)).ToArray(),
                x.TipKurus,
                PaymentKind(x))).ToArray(),
            mergedInto,
            check.FirstClosedAt,
            check.RoomId,
            roomNumber,
            check.ReservationId,
            check.CreatedAt,
            openedByName,
            check.BillRequestedAt,
            check.BillRequestedBy,
            check.GuestCount,
            equalSplit,
            Math.Max(0, Math.Min(depositRemainingKurus, remainingKurus)),
            eDocument);
    }

    /// <summary>
    /// Only a Reversed row that points at another payment counts as a refund or reversal; an
    /// original payment that was later reversed is still "Payment". BuildCheckResponse compares
    /// against these exact strings.
    /// </summary>
    internal static string PaymentKind(Payment payment)
    {
        if (payment.Status != PaymentStatus.Reversed || payment.ReversalOfPaymentId is null) return "Payment";
        return payment.ErrorCode == "PAYMENT_REVERSAL" ? "Reversal" : "Refund";
    }

    private static async Task<SubmitOrderResponse> BuildSubmitOrderResponseAsync(
        SalesOrder order,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        var unordered = await db.OrderItems.AsNoTracking()
            .Where(x => x.OrderId == order.Id && x.UnorderedQuantity > 0)
            .Select(x => new UnorderedDetailResponse(
                x.ProductId,
                x.ProductNameSnapshot,
                x.UnorderedQuantity,
                x.UnorderedReason))
            .ToListAsync(cancellationToken);
        // Newest first, so First() per product picks the price from the most recent line;
        // CreatedAt ties are broken by Id to keep the pick deterministic.
        var orderedUnitPrices = await db.OrderItems.AsNoTracking()
            .Where(x => x.OrderId == order.Id && x.ProductId != null)
            .OrderByDescending(x => x.CreatedAt)
            .ThenByDescending(x => x.Id)
            .Select(x => new { item = x.ProductId!.Value, price = x.UnitPriceKurus })
            .ToListAsync(cancellationToken);
        var units = orderedUnitPrices
            .GroupBy(x => x.item)
            .ToDictionary(x => x.Key, x => x.First().price);
        return new SubmitOrderResponse(
            order.Id,
            order.CheckId,
            order.CheckNumber,
            order.Status,
            order.SubtotalKurus,
            order.SubtotalKurus - order.DiscountKurus,
            order.ServiceChargeKurus,
            order.VatKurus,
            order.GrandTotalKurus,
            order.SubtotalKurus + order.ServiceChargeKurus + order.VatKurus,
            unordered,
            units);
    }

    internal static async Task<RecipeFacts> RecipeFactsAsync(AlbetroDbContext db, Guid businessId, IReadOnlyList<Guid> productIds, CancellationToken cancellationToken)
    {
        // Product ids bind as {2}..{n+1} because {0} is the business id and {1} is the sales
        // window; e.g. three products give "{2}, {3}, {4}". An empty list yields "IN ()", so
        // callers must pass at least one id.
        var placeholders = string.Join(", ", Enumerable.Range(2, productIds.Count).Select(i => "{" + i + "}"));
        var parameters = new object[] { businessId, BusinessRules.RecipeSoldUnitsWindowDays }.Concat(productIds).ToArray();
        // Only products with a positive cost get a margin; e.g. price 200 and cost 50 give
        // (200-50)*100/200 = 75. A zero price with positive cost would divide by zero.
        var saleableMargins = await db.Products.AsNoTracking()
            .Where(x => x.BusinessId == businessId && productIds.Contains(x.Id) && x.CostKurus > 0)
            .Select(x => new { productId = x.Id, margin = (decimal)(x.PriceKurus - x.CostKurus) * 100 / x.PriceKurus })
            .ToListAsync(cancellationToken);
        // The first half finds products with a live recipe line of Preparation kind, or of Stock
        // kind whose stock item belongs to this business. The second half finds recipes that use a
        // requested product as an ingredient, but only where a non-skipping product appears in an
        // order inside the window, with a check-closing successful payment and not fully voided.
        var recipedProductIds = (await db.Database.SqlQueryRaw<Guid>($$"""
                                                                      SELECT DISTINCT product_id AS "Value"
                                                                      FROM recipe_ingredients
                                                                      WHERE business_id = {0} AND archived_at IS NULL
                                                                        AND product_id IN ({{placeholders}})
                                                                        AND (ingredient_kind = 'Preparation'
                                                                             OR (ingredient_kind = 'Stock' AND stock_item_id IS NOT NULL
                                                                                 AND stock_item_id IN (SELECT id FROM stock_items WHERE business_id = {0})))
                                                                      UNION
                                                                      SELECT DISTINCT r.product_id AS "Value"
                                                                      FROM order_items oi
                                                                      JOIN orders o ON o.id = oi.order_id
                                                                      JOIN payments p ON p.order_id = o.id AND p.status = 'Succeeded' AND p.closes_check
                                                                      JOIN products prep ON prep.id = oi.product_id AND prep.skips_preparation = false
                                                                      JOIN recipe_ingredients r ON r.business_id = {0} AND r.ingredient_kind = 'Product' AND r.archived_at IS NULL
                                                                        AND r.ingredient_product_id IN ({{placeholders}})
                                                                      WHERE oi.business_id = {0} AND oi.product_id IS NOT NULL
                                                                        AND o.submitted_at >= now() - (({1} - 1) * interval '1 day') AND oi.voided_quantity < oi.quantity
                                                                      """, parameters, cancellationToken)).ToHashSet();
        // Recipe products left without a margin are those costed at zero (or not in the requested
        // list), and they are returned by name.
        var zeroCostRecipedProductIds = recipedProductIds.Except(saleableMargins.Select(x => x.productId)).ToHashSet();
        var zeroCostProducts = await db.Products.AsNoTracking()
            .Where(x => x.BusinessId == businessId && zeroCostRecipedProductIds.Contains(x.Id))
            .Select(x => new { productId = x.Id, name = x.Name })
            .ToListAsync(cancellationToken);
        return new RecipeFacts(recipedProductIds,
            (await db.Products.AsNoTracking()
                .Where(x => x.BusinessId == businessId && productIds.Contains(x.Id) && x.SkipsPreparation).Select(x => x.Id)
                .ToListAsync(cancellationToken)).ToHashSet(),
            saleableMargins.GroupBy(x => x.productId).ToDictionary(x => x.Key, x => x.Min(margin => margin.margin)),
            null,
            zeroCostProducts);
    }

    /// <summary>Ürün yanıtı; seçenek grupları, hazırlık grupları ve kalan porsiyon da verilebilir.</summary>
    private static ProductResponse ToProductResponse(
        Product product,
        IReadOnlyList<ProductOptionGroupResponse>? optionGroups = null,
        IReadOnlyList<Guid>? preparationGroupIds = null,
        int? availablePortions = null,
        bool hasRecipe = false) => new(
        product.Id,
        product.CategoryId,
        product.Name,
        product.PriceKurus,
        product.CostKurus,
        product.TaxRateBasisPoints,
        product.KitchenRoutingKey,
        product.IsActive,
        product.IsAvailable,
        optionGroups ?? Array.Empty<ProductOptionGroupResponse>(),
        preparationGroupIds ?? Array.Empty<Guid>(),
        product.IsAccommodation,
        product.AccommodationTaxRateBasisPoints,
        product.ImageBytes is { Length: > 0 },
        product.ImageUpdatedAt,
        availablePortions,
        hasRecipe,
        product.SkipsPreparation,
        product.Version,
        product.BlockWhenOutOfStock,
        product.SortOrder,
        product.SoldOutUntil);

    private static void ValidateAccommodationTax(bool isAccommodation, int accommodationTaxRateBasisPoints, IDictionary<string, string[]> errors)
    {
        // Basis points: 10_000 is 100%. Range errors return early so the same key isn't
        // overwritten by the second check.
        if (accommodationTaxRateBasisPoints is < 0 or > 10_000)
        {
            errors["accommodationTaxRateBasisPoints"] =
                new[] { "Konaklama vergisi oranı %0-%100 aralığında olmalıdır." };
            return;
        }
        if (!isAccommodation && accommodationTaxRateBasisPoints != 0)
            errors["accommodationTaxRateBasisPoints"] =
                new[] { "Konaklama vergisi yalnızca konaklama hizmetlerinde kullanılabilir." };
    }

    /// <summary>Ürüne takılacak hazırlık grubu kimlikleri: yalnız bu işletmeye ait ve istasyonu olanlar; zaten bağlı gruplar korunur.</summary>
    private static async Task<IReadOnlyList<Guid>> ResolveProductPreparationGroupIdsAsync(Guid businessId, IReadOnlyList<Guid> requestedIds, AlbetroDbContext db, CancellationToken cancellationToken, IReadOnlyCollection<Guid>? linkedGroupIds = null)
    {
        var activeKnown = await db.PreparationGroups.AsNoTracking()
            .Where(x => x.BusinessId == businessId && requestedIds.Contains(x.Id) && x.PreparationStationId != null)
            .Select(x => x.Id)
            .ToListAsync(cancellationToken);
        // Requested order is kept. Groups already linked to the product stay even if they no
        // longer qualify, so an edit doesn't drop them silently.
        return requestedIds.Where(x => activeKnown.Contains(x) || (linkedGroupIds?.Contains(x) ?? false)).Distinct().ToArray();
    }

    private static ServicePointResponse ToServicePointResponse(ServicePoint point) => new(
        point.Id,
        point.AreaId,
        point.Code,
        point.Name,
        point.Type,
        point.Capacity,
        point.SortOrder,
        point.IsActive,
        null);

    private static Dictionary<string, string[]> ValidateCommandAndName(Guid commandId, string name, int maxLength)
    {
        var errors = new Dictionary<string, string[]>();
        if (commandId == Guid.Empty) errors["commandId"] = new[] { "commandId zorunludur." };
        // The length limit applies to the trimmed name, so padding doesn't count against it.
        if (string.IsNullOrWhiteSpace(name) || name.Trim().Length > maxLength)
            errors["name"] = new[] { $"Ad 1-{maxLength} karakter olmalıdır." };
        return errors;
    }

    private static Dictionary<string, string[]> ValidateOrder(SubmitOrderRequest request)
    {
        var errors = new Dictionary<string, string[]>();
        if (request.CommandId == Guid.Empty)
            errors[nameof(request.CommandId)] = new[] { "commandId zorunludur." };
        if (request.ExpectedCheckVersion < 1)
            errors[nameof(request.ExpectedCheckVersion)] = new[] { "Adisyon sürümü geçersizdir." };
        // Return now: the per-line checks below would dereference a null list.
        if (request.Items is null || request.Items.Count == 0)
        {
            errors[nameof(request.Items)] = new[] { "En az bir ürün zorunludur." };
            return errors;
        }
        if (request.Items.Count > 100)
            errors[nameof(request.Items)] =
                new[] { "Tek siparişte en fazla 100 satır gönderilebilir." };
        // Quantities are decimal up to 999 with at most three places; e.g. 1.25 passes and 1.2345
        // fails.
        if (request.Items.Any(x =>
            x.ProductId == Guid.Empty || x.Quantity <= 0 || x.Quantity > 999
            || decimal.Round(x.Quantity, 3) != x.Quantity
            || (x.Note?.Length ?? 0) > 500))
            errors[nameof(request.Items)] =
                new[] { "Ürün, miktar veya not alanı geçersizdir; miktar en fazla üç ondalık basamak olabilir." };
        return errors;
    }

    internal static async Task<bool> BusinessExistsAsync(
        Guid businessId,
        AlbetroDbContext db,
        CancellationToken cancellationToken) =>
        await db.Businesses.AnyAsync(x => x.Id == businessId && x.IsActive, cancellationToken);

    internal static async Task<Guid?> FindAuditEntityAsync(
        AlbetroDbContext db,
        Guid commandId,
        string eventType,
        CancellationToken cancellationToken) =>
        await db.AuditEvents
            .AsNoTracking()
            .Where(x => x.CommandId == commandId && x.EventType == eventType)
            .Select(x => x.EntityId)
            .SingleOrDefaultAsync(cancellationToken);

    internal static string UnorderableProductsMessage(
        IReadOnlyList<(string Name, bool IsActive, bool IsAvailable)> products,
        int unknownCount)
    {
        // Inactive wins over unavailable when both apply.
        var reasons = products.Select(x => !x.IsActive ? x.Name + " satıştan kaldırıldı"
            : !x.IsAvailable ? x.Name + " tükendi"
            : x.Name + " satılamıyor").ToList();
        if (unknownCount > 0)
            reasons.Add(unknownCount == 1 ? "bir ürün artık menüde yok"
                : $"{unknownCount} ürün artık menüde yok");
        return "Sipariş gönderilmedi: " + string.Join(", ", reasons) + "; sepetten çıkarıp yeniden gönderin.";
    }

    private static IResult NameTaken(string noun, bool takenByActive) => Results.Conflict(ErrorEnvelope.Create(
        takenByActive ? $"Bu adla bir {noun} zaten var."
            : $"Bu adı pasif bir {noun} kullanıyor; onu etkinleştirin."));

    /// <summary>
    /// Matching on the constraint name lets callers tell which unique index was hit.
    /// </summary>
    internal static bool IsUniqueViolationOn(DbUpdateException exception, string indexName) =>
        exception.InnerException is PostgresException p
        && p.SqlState == PostgresErrorCodes.UniqueViolation
        && p.ConstraintName == indexName;

    private static async Task<IResult?> CategoryNameTakenAsync(AlbetroDbContext db, Guid businessId, string name, Guid? exceptId, CancellationToken cancellationToken)
    {
        // ILike with a contains pattern only narrows rows in the database; exact equality is then
        // checked in memory. The pattern is escaped so % and _ in names match literally.
        var active = await db.ProductCategories.AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.IsActive
                && EF.Functions.ILike(x.Name, $"%{EscapeLike(name)}%", @"\") && (exceptId == null || x.Id != exceptId))
            .Select(x => x.Name)
            .ToListAsync(cancellationToken);
        // Active names are checked before inactive ones so a live clash reports first. Category
        // names compare with the current culture, while area names compare ordinally.
        if (active.Contains(name.Trim(), StringComparer.CurrentCultureIgnoreCase)) return NameTaken("kategori", true);

        var purged = await db.ProductCategories.AsNoTracking()
            .Where(x => x.BusinessId == businessId && !x.IsActive
                && EF.Functions.ILike(x.Name, $"%{EscapeLike(name)}%", @"\") && (exceptId == null || x.Id != exceptId))
            .Select(x => x.Name)
            .ToListAsync(cancellationToken);
        return purged.Contains(name.Trim(), StringComparer.CurrentCultureIgnoreCase) ? NameTaken("kategori", false) : null;
    }

    private static async Task<IResult?> AreaNameTakenAsync(AlbetroDbContext db, Guid businessId, string name, Guid? exceptId, CancellationToken cancellationToken)
    {
        var active = await db.Areas.AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.IsActive
                && EF.Functions.ILike(x.Name, $"%{EscapeLike(name)}%", @"\") && (exceptId == null || x.Id != exceptId))
            .Select(x => x.Name)
            .ToListAsync(cancellationToken);
        if (active.Contains(name.Trim(), StringComparer.OrdinalIgnoreCase)) return NameTaken("salon", true);

        var purged = await db.Areas.AsNoTracking()
            .Where(x => x.BusinessId == businessId && !x.IsActive
                && EF.Functions.ILike(x.Name, $"%{EscapeLike(name)}%", @"\") && (exceptId == null || x.Id != exceptId))
            .Select(x => x.Name)
            .ToListAsync(cancellationToken);
        return purged.Contains(name.Trim(), StringComparer.OrdinalIgnoreCase) ? NameTaken("salon", false) : null;
    }

    internal static async Task<Guid?> SaveSetupCommandAsync(
        AlbetroDbContext db,
        Guid commandId,
        string eventType,
        CancellationToken cancellationToken)
    {
        try
        {
            // A unique violation here may mean this command already ran.
            await db.SaveChangesAsync(cancellationToken);
            return null;
        }
        catch (DbUpdateException exception) when (
            exception.InnerException is PostgresException postgres
            && postgres.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            // The failed entities are detached so the lookup and any later save don't retry them.
            db.ChangeTracker.Clear();
            var existingEntityId = await FindAuditEntityAsync(
                db,
                commandId,
                eventType,
                cancellationToken);
            // If there is no audit row for this command, the violation came from something else,
            // such as a duplicate name, and is rethrown.
            if (existingEntityId is null) throw;
            return existingEntityId;
        }
    }

    internal static void AddAudit(
        AlbetroDbContext db,
        Guid businessId,
        Guid commandId,
        string eventType,
        string entityType,
        Guid entityId,
        object data)
    {
        db.AuditEvents.Add(new AuditEvent
        {
            BusinessId = businessId,
            CommandId = commandId,
            EventType = eventType,
            EntityType = entityType,
            EntityId = entityId,
            DataJson = JsonSerializer.Serialize(data),
        });
    }

    /// <summary>
    /// Jobs start Queued. The idempotency key lets repeated requests be recognised as one job.
    /// </summary>
    private static PrintJob NewPrintJob(
        Guid businessId,
        Guid printerId,
        PrintJobType type,
        Guid idempotencyKey,
        ReceiptPayload payload) => new()
        {
            BusinessId = businessId,
            PrinterId = printerId,
            Type = type,
            Status = PrintJobStatus.Queued,
            IdempotencyKey = idempotencyKey,
            PayloadJson = JsonSerializer.Serialize(payload, ReceiptSerialization.Options),
        };

    internal static async Task<IResult?> RequireManagerIfConfiguredAsync(
        Guid businessId,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        // Management rights are only enforced once the business has an active staff user who isn't
        // a system admin. Before that, anyone passes.
        var configured = await db.Users.AnyAsync(
            x => x.BusinessId == businessId && x.IsActive && !x.IsSystemAdmin,
            cancellationToken);
        if (!configured) return null;
        var principal = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        return await PermissionGate.AllowsAsync(db, businessId, principal, Permission.Management, cancellationToken)
            ? null
            : Results.Json(ErrorEnvelope.Create("Bu işlem için yönetim yetkiniz yok."), statusCode: 403);
    }

    internal static IResult MissingCommandId() => Results.ValidationProblem(new Dictionary<string, string[]> { ["commandId"] = new[] { "commandId zorunludur." } });
}
