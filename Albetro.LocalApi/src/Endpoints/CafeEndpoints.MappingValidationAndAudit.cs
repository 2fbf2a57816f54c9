/*
 * Shared helpers for the café endpoints: they map checks, products and service points to response
 * records, validate incoming commands, and write audit events that make setup commands repeatable.
 * BuildCheckResponse combines a check with its items, payments and per-payment item allocations,
 * and derives paid, remaining, reversed and refunded amounts from payment status and the reversal
 * error code that PaymentKind also reads. SaveSetupCommandAsync expects an audit event for the
 * command to be queued with AddAudit in the same context before saving, so that a unique violation
 * can be answered with the entity from an earlier run. RequireManagerIfConfiguredAsync enforces
 * the management permission only once the business has an active user who is not a system admin.
 */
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
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static partial class CafeEndpoints
{
    // Bir kalemin hazırlık durumu, iptal edilmemiş biletler arasında en geride kalan adımdır;
    // biletlerin hepsi iptal edildiyse durum İPTAL olur.
    private static PreparationTicketStatus ItemPreparationStatus(IEnumerable<PreparationTicketStatus> statuses)
    {
        // An item with no tickets at all also ends up Cancelled, because the filtered list is
        // empty. Min relies on the enum ordering, where earlier preparation steps compare lower.
        var unfinished = statuses.Where(x => x != PreparationTicketStatus.Cancelled).ToList();
        return unfinished.Count > 0
            ? unfinished.Min()
            : PreparationTicketStatus.Cancelled;
    }

    /// <summary>
    /// Yields null when the check has no opener, the opener is missing from the lookup, or the
    /// stored name is blank, so callers never get an empty name.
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
        // Refunded quantity per order item: allocations of payments that PaymentKind labels
        // "Refund" are summed by item, so refunds allocating 1 and 2 of the same item give 3. The
        // lookup indexer yields an empty sequence for a payment without allocations.
        var refundedByItem = paymentEntities
            .Where(x => PaymentKind(x) == "Refund")
            .SelectMany(x => allocationsByPayment[x.Id])
            .GroupBy(x => x.OrderItemId)
            .ToDictionary(group => group.Key, group => group.Sum(x => x.Quantity));

        // Quantity is reported net of voids, so 3 ordered with 1 voided shows 2 and VoidedQuantity
        // 1. Items without a preparation entry get a null status, and submitted time and refunded
        // quantity fall back to their defaults.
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
        // Overpayment is clamped to zero: a grand total of 10000 kuruş with 12000 paid gives 0,
        // not -2000.
        var remainingKurus = Math.Max(0, check.GrandTotalKurus - paidKurus);
        // Rows carrying the reversal error code are left out, so this total adds up only reversed
        // payments and refunds, not the reversal entries themselves.
        var reversedKurus = paymentEntities
            .Where(x => x.Status == PaymentStatus.Reversed && x.ErrorCode != ReversalPairing.ReversalErrorCode)
            .Sum(x => x.AmountKurus);
        // The deposit still usable is capped by what remains: 5000 deposit with 3000 remaining
        // reports 3000, and a negative deposit reports 0.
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

    internal static string PaymentKind(Payment payment)
    {
        // Anything not reversed, or reversed without pointing at another payment, is labelled a
        // plain payment.
        if (payment.Status != PaymentStatus.Reversed || payment.ReversalOfPaymentId is null) return "Payment";
        // Among rows that point at another payment, the error code alone separates a reversal from
        // a refund.
        return payment.ErrorCode == ReversalPairing.ReversalErrorCode ? "Reversal" : "Refund";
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

    /// <summary>
    /// Rates are in basis points, so 10_000 is 100% and 800 is 8%.
    /// </summary>
    private static void ValidateAccommodationTax(bool isAccommodation, int accommodationTaxRateBasisPoints, IDictionary<string, string[]> errors)
    {
        if (accommodationTaxRateBasisPoints is < 0 or > 10_000)
        {
            errors["accommodationTaxRateBasisPoints"] =
                new[] { "Konaklama vergisi oranı %0-%100 aralığında olmalıdır." };
            // Returning here keeps the range message from being replaced by the accommodation-only
            // message below.
            return;
        }
        // A product that is not an accommodation service must carry a rate of exactly 0.
        if (!isAccommodation && accommodationTaxRateBasisPoints != 0)
            errors["accommodationTaxRateBasisPoints"] =
                new[] { "Konaklama vergisi yalnızca konaklama hizmetlerinde kullanılabilir." };
    }

    /// <summary>Ürüne takılacak hazırlık grubu kimlikleri: yalnız bu işletmeye ait ve etkin olanlar; zaten bağlı gruplar korunur.</summary>
    private static async Task<IReadOnlyList<Guid>> ResolveProductPreparationGroupIdsAsync(Guid businessId, IReadOnlyList<Guid> requestedIds, AlbetroDbContext db, CancellationToken cancellationToken, IReadOnlyCollection<Guid>? linkedGroupIds = null)
    {
        // Only requested ids that belong to this business and are active come back from the
        // database.
        var activeKnown = await db.PreparationGroups.AsNoTracking()
            .Where(x => x.BusinessId == businessId && requestedIds.Contains(x.Id) && x.IsActive)
            .Select(x => x.Id)
            .ToListAsync(cancellationToken);
        // Request order is kept and duplicates removed; groups already linked survive even if now
        // inactive. Requested [A, B, A, C] with A active, B inactive but linked and C unknown
        // gives [A, B].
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

    /// <summary>
    /// The trimmed length is checked, so with maxLength 50 the name "  abc  " passes as 3
    /// characters while a whitespace-only or null name fails.
    /// </summary>
    private static Dictionary<string, string[]> ValidateCommandAndName(Guid commandId, string name, int maxLength)
    {
        var errors = new Dictionary<string, string[]>();
        if (commandId == Guid.Empty) errors["commandId"] = new[] { "commandId zorunludur." };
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
        // Returning early matters because the checks below dereference Items.
        if (request.Items is null || request.Items.Count == 0)
        {
            errors[nameof(request.Items)] = new[] { "En az bir ürün zorunludur." };
            return errors;
        }
        // This check and the next write the same key, so when rows are also invalid the field
        // message below is the one returned.
        if (request.Items.Count > 100)
            errors[nameof(request.Items)] =
                new[] { "Tek siparişte en fazla 100 satır gönderilebilir." };
        // Quantities are decimals with at most three places: 1.5 passes, but 2.0001 rounds to
        // 2.000 and fails. A null note counts as length 0.
        if (request.Items.Any(x =>
            x.ProductId == Guid.Empty || x.Quantity <= 0 || x.Quantity > 999
            || decimal.Round(x.Quantity, 3) != x.Quantity
            || (x.Note?.Length ?? 0) > 500))
            errors[nameof(request.Items)] =
                new[] { "Ürün, miktar veya not alanı geçersizdir; miktar en fazla üç ondalık basamak olabilir." };
        return errors;
    }

    /// <summary>
    /// Inactive businesses count as not existing.
    /// </summary>
    internal static async Task<bool> BusinessExistsAsync(
        Guid businessId,
        AlbetroDbContext db,
        CancellationToken cancellationToken) =>
        await db.Businesses.AnyAsync(x => x.Id == businessId && x.IsActive, cancellationToken);

    /// <summary>
    /// Finds the entity recorded by an earlier audit event for the same command and event type;
    /// more than one match makes SingleOrDefaultAsync throw.
    /// </summary>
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

    /// <summary>
    /// Inactive wins over sold out for each product. Tea sold out plus two unknown products yields
    /// "Sipariş gönderilmedi: Tea tükendi, 2 ürün artık menüde yok; sepetten çıkarıp yeniden
    /// gönderin."
    /// </summary>
    internal static string UnorderableProductsMessage(
        IReadOnlyList<(string Name, bool IsActive, bool IsAvailable)> products,
        int unknownCount)
    {
        var reasons = products.Select(x => !x.IsActive ? x.Name + " satıştan kaldırıldı"
            : !x.IsAvailable ? x.Name + " tükendi"
            : x.Name + " satılamıyor").ToList();
        if (unknownCount > 0)
            reasons.Add(unknownCount == 1 ? "bir ürün artık menüde yok"
                : $"{unknownCount} ürün artık menüde yok");
        return "Sipariş gönderilmedi: " + string.Join(", ", reasons) + "; sepetten çıkarıp yeniden gönderin.";
    }

    private static IResult NameTaken(string noun, bool takenByActive) => NameUniqueness.Taken(noun, [takenByActive])!;

    /// <summary>
    /// Returns true only for a Postgres unique violation on the named constraint; other errors and
    /// other constraints give false.
    /// </summary>
    internal static bool IsUniqueViolationOn(DbUpdateException exception, string indexName) =>
        exception.InnerException is PostgresException p
        && p.SqlState == PostgresErrorCodes.UniqueViolation
        && p.ConstraintName == indexName;

    internal static async Task<Guid?> SaveSetupCommandAsync(
        AlbetroDbContext db,
        Guid commandId,
        string eventType,
        CancellationToken cancellationToken)
    {
        // Null means this save went through; a non-null id means the command had already been
        // applied and that entity should be reused.
        try
        {
            await db.SaveChangesAsync(cancellationToken);
            return null;
        }
        catch (DbUpdateException exception) when (
            exception.InnerException is PostgresException postgres
            && postgres.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            // Clearing the tracker drops the rejected pending changes so they are not retried by
            // later saves on this context.
            db.ChangeTracker.Clear();
            var existingEntityId = await FindAuditEntityAsync(
                db,
                commandId,
                eventType,
                cancellationToken);
            // With no matching audit event the conflict is unrelated to a repeated command, so the
            // original exception is rethrown unchanged.
            if (existingEntityId is null) throw;
            return existingEntityId;
        }
    }

    /// <summary>
    /// Only queues the event in the context; nothing is stored until SaveChangesAsync runs, and the
    /// data uses default serializer settings.
    /// </summary>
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
    /// New jobs start as Queued; like AddAudit, this only builds the entity and leaves saving to
    /// the caller.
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
        // Until the business has an active user who is not a system admin, the method returns null
        // and any caller may proceed.
        var configured = await db.Users.AnyAsync(
            x => x.BusinessId == businessId && x.IsActive && !x.IsSystemAdmin,
            cancellationToken);
        if (!configured) return null;
        var principal = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        // A null result means allowed; otherwise the caller gets a 403 JSON error.
        return await PermissionGate.AllowsAsync(db, businessId, principal, Permission.Management, cancellationToken)
            ? null
            : Results.Json(new ErrorResponse("Bu işlem için yönetim yetkiniz yok."), statusCode: StatusCodes.Status403Forbidden);
    }

    /// <summary>
    /// Uses the same key and message as ValidateCommandAndName, for endpoints that need only the
    /// commandId check.
    /// </summary>
    internal static IResult MissingCommandId() => Results.ValidationProblem(new Dictionary<string, string[]> { ["commandId"] = new[] { "commandId zorunludur." } });
}
