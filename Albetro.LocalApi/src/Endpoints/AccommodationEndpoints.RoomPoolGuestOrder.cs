/*
 * Creates a guest order for a room from a room panel or front desk caller and returns a JSON
 * summary of it. The request passes through a fixed sequence of checks: caller scope, hotel
 * license readiness, pool selection, stay and arrival fields, order type, then the line items.
 * After that the guest's stay phase may change, the items are posted to hotel operations, and the
 * order and a metrics event are saved together. Broadcasting, kitchen tickets and the virtual
 * studio reply all run after that save. Only a scope that carries a staff id produces an order;
 * any other scope gets Unauthorized after the checks have run.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static partial class AccommodationEndpoints
{
    /// <summary>
    /// Returns a 400 or 403 result at the first check that fails, so a rejected request writes no
    /// order.
    /// </summary>
    public static async Task<IResult> CreateRoomGuestOrder(
        Guid businessId,
        RoomGuestOrderRequest request,
        AlbetroDbContext db,
        HttpContext context,
        SessionAuthService auth,
        LicenseService licenses,
        UnroutedProductNotices unroutedNotices,
        IConfiguration configuration,
        CancellationToken cancellationToken)
    {
        // The scope is a four-part tuple. Only its second part, the staff id, and its third part,
        // the pool flag, are used here.
        var (actorError, scope) = await TryGetRoomGuestScope(context, db, auth, businessId, cancellationToken);
        if (actorError is not null)
            return actorError;
        var (_, staffId, allowPool, _) = scope;

        // When the business cannot accept checked-in stay orders, the reply is a 403 whose detail
        // joins all blocking messages with spaces.
        var hotelReadiness = await licenses.GetHotelStayOrderReadinessAsync(businessId, cancellationToken);
        if (!hotelReadiness.CanAcceptCheckedInStayOrders)
            return Results.Problem(
                detail: string.Join(" ", hotelReadiness.BlockingMessages),
                statusCode: StatusCodes.Status403Forbidden,
                title: "albetro_hotel_stay_order_license_required");

        // Resolution is skipped only for a pool-allowed caller who sends an empty id. For a caller
        // without pool rights it runs with whatever id arrived.
        var selectedPool = allowPool && request.RoomPoolCatalogEntryId == Guid.Empty
            ? null
            : await PoolAvailability.ResolveBookablePoolAsync(db, businessId, request.RoomPoolCatalogEntryId, cancellationToken);
        // A failed resolution is rejected only for a pool-allowed caller who named a pool. For
        // other callers a null pool falls through, and the mode becomes live.
        if (allowPool && request.RoomPoolCatalogEntryId != Guid.Empty && selectedPool is null && request.RoomPoolCatalogEntryId != Guid.Empty)
            return Results.BadRequest(new { error = "room_pool_not_found_or_unavailable" });

        // Callers without pool rights may not send any stay-length or arrival field. Sending even
        // one of them rejects the whole request.
        if (!allowPool && (request.ExpectedNights.HasValue || request.ExpectedStayEnd.HasValue || request.ArrivalFlightId.HasValue ||
            !string.IsNullOrWhiteSpace(request.ArrivalFlightNumber) || request.ArrivalFlightTime.HasValue ||
            request.ArrivalLat.HasValue || request.ArrivalLon.HasValue || !string.IsNullOrWhiteSpace(request.ArrivalCity)))
            return Results.BadRequest(new { error = "room_guest_room_live_stay_only" });

        // The order type is trimmed and lowercased, so " Chat " becomes "chat". A null value or
        // any other word maps to null and is rejected.
        var orderType = request.OrderType?.Trim().ToLowerInvariant() switch
        {
            "chat" => "chat",
            "whatsapp" => "whatsapp",
            "general" => "general",
            _ => null
        };
        if (orderType is null)
            return Results.BadRequest(new { error = "invalid_order_type" });

        if (!ModuleCatalog.OrderTypeModuleSatisfied(licenses.GetBusinessPurchasedProductIds(businessId), orderType))
            return Results.Problem("Licensed product required for this order_type.", statusCode: StatusCodes.Status403Forbidden);

        // The mode is "pool" whenever a pool entry resolved, even for a caller without pool
        // rights.
        var accommodationMode = selectedPool is not null ? "pool" : "live";
        // Pool-allowed callers default to 1 night when none is sent. All other callers are fixed
        // at 1 night.
        var expectedNights = allowPool
            ? (request.ExpectedNights ?? 1)
            : 1;
        // Zero nights is allowed. Only a negative value or one above MaxNights is rejected.
        if (expectedNights < 0 || expectedNights > MaxNights)
            return Results.BadRequest(new { error = "invalid_expected_nights" });

        // The end date is reduced to its date part. For example, with 3 nights and no end date,
        // the end becomes today (UTC) plus 3 days.
        var expectedStayEnd = request.ExpectedStayEnd?.Date;
        if (!allowPool)
            expectedStayEnd = null;
        else if (request.ExpectedNights.HasValue && request.ExpectedNights.Value <= 0)
            expectedStayEnd = (expectedStayEnd ?? DateTime.UtcNow.Date).Date;
        else if (expectedStayEnd == null && expectedNights > 0)
            expectedStayEnd = DateTime.UtcNow.Date.AddDays(expectedNights);
        else if (expectedStayEnd != null && expectedStayEnd.Value.Date < DateTime.UtcNow.Date)
            return Results.BadRequest(new { error = "invalid_expected_stay_end" });

        // A null items list becomes an empty list, so the checks and sums below never see null.
        var items = request.Items?.ToList() ?? new List<SubmitOrderItemRequest>();
        // This call gets the same list instance that the validations below, the order's ItemsJson
        // and the total all read.
        await NormalizeFoodMedicinePickupLocationAsync(db, businessId, items, cancellationToken);

        var requestItemErrors = await ValidateRequestCatalogItemsAsync(db, businessId, items, cancellationToken);
        if (requestItemErrors.Count > 0)
            return Results.BadRequest(new { error = "invalid_product_catalog_item", items = requestItemErrors });

        var requestItemFoodMedicineErrors = ValidateFoodMedicinePickupItems(items);
        if (requestItemFoodMedicineErrors.Count > 0)
            return Results.BadRequest(new { error = "pickup_location_required", items = requestItemFoodMedicineErrors });

        FoodMedicineOrderScope? foodMedicineOrderScope = null;
        // A pickup scope is resolved from the room only when the items need a pickup location. A
        // null scope means the room has no building or no pickup point is available.
        if (FoodMedicineOrderScope.RequiresPickupLocation(items))
        {
            foodMedicineOrderScope = await FoodMedicineOrderScope.TryResolveFromItemsAsync(db, businessId, request.RoomId, cancellationToken);
            if (foodMedicineOrderScope is null)
            {
                return Results.BadRequest(new
                {
                    error = "room_building_required_or_pickup_unavailable"
                });
            }
        }

        var foodMedicinePickupError = await ValidateFoodMedicinePickupAsync(
            db,
            businessId,
            items,
            null,
            cancellationToken);
        if (foodMedicinePickupError is not null)
            return foodMedicinePickupError;

        // The scope may still be null here when no item needed a pickup location. Both selector
        // arguments return null for every item.
        var bundledFoodPickupError = await FoodMedicineOrderBundling.EnsureBundledOrdersUsePoolPickupAsync(
            db,
            businessId,
            items,
            foodMedicineOrderScope,
            _ => null,
            _ => null,
            cancellationToken);
        if (bundledFoodPickupError is not null)
            return bundledFoodPickupError;

        // The result carries either an error or the single product id that the order is filed
        // under.
        var catalogError = await ValidateCatalogItemsBelongToProductAsync(db, businessId, null, items, cancellationToken);
        if (catalogError.Error is not null)
            return catalogError.Error;

        var productId = catalogError.ProductId;
        if (productId == null)
            return Results.BadRequest(new { error = "order_lines_missing_product" });

        // The selected pool may be null here. The items are checked against it either way.
        var roomPoolError = ValidateRoomPoolCatalogItems(selectedPool, items);
        if (roomPoolError is not null)
            return roomPoolError;

        // A missing price counts as 0. For example, a line at 12.5 × 2 plus an unpriced line × 3
        // totals 25.
        var totalAmount = items.Sum(i => (i.Price ?? 0) * i.Quantity);
        var lifecycleNow = DateTimeOffset.UtcNow;
        // Any source other than chat or whatsapp becomes "api". It is stored below with a
        // "room_guest_" prefix.
        var source = request.Source is "chat" or "whatsapp" ? request.Source : "api";
        var orderFlow = OrderFlowPolicy.GetFlowKind(items, orderType);
        // OrdersOpenForReservation is chosen only when the caller has pool rights, a pool
        // resolved, and its PoolMode parses to that mode. Every other case targets Full.
        var targetStayPhase = allowPool &&
                              selectedPool is not null &&
                              PoolAvailability.TryParseMode(selectedPool.PoolMode, out var targetPoolMode) &&
                              targetPoolMode == StayPhase.StayPhaseMode.OrdersOpenForReservation
            ? StayPhase.StayPhase.OrdersOpenForReservation
            : StayPhase.StayPhase.Full;
        // This runs before the staff id check below, so a request that ends in Unauthorized may
        // still have attempted the transition.
        if (allowPool)
            await StayPhase.GuestStayPhasePolicy.ApplyRequestedTransitionIfAllowedAsync(
                db,
                businessId,
                request.GuestId,
                targetStayPhase,
                lifecycleNow,
                cancellationToken);

        if (staffId != null)
        {
            // Front desk posting is used when the caller has pool rights, and room panel posting
            // otherwise. Each line is reduced to its catalog item id and quantity.
            var postingResult = await HotelOperationalPostingService.PostItemsIfAllowedAsync(
                db,
                businessId,
                staffId.Value,
                HotelOperationalPermission.ManageGuestOrders,
                allowPool ? HotelOperationalRuntime.UserAgentFrontDesk : HotelOperationalRuntime.UserAgentRoomPanel,
                items.Select(item => new HotelOperationalLineItem(item.CatalogItemId, item.Quantity)).ToList(),
                cancellationToken);

            // Next(100, 999) yields 100 to 998, giving numbers like RG-20240101120000-457. The
            // status history starts with a single pending entry stamped with lifecycleNow.
            var order = new Domain.AppServiceOrder
            {
                Id = Guid.NewGuid(),
                BusinessId = businessId,
                OrderNumber = $"RG-{DateTime.UtcNow:yyyyMMddHHmmss}-{Random.Shared.Next(100, 999)}",
                OrderType = orderType,
                Source = $"room_guest_{source}",
                Channel = $"room_guest_{source}",
                Status = "pending",
                ProductId = productId.Value,
                GuestId = request.GuestId,
                WhatsAppNumber = request.WhatsAppNumber,
                CustomerWaId = null,
                CustomerName = request.CustomerName?.Trim(),
                OrderFlow = orderFlow,
                AccommodationMode = accommodationMode,
                RoomPoolCatalogEntryId = selectedPool?.Id,
                ExpectedNights = allowPool ? expectedNights : null,
                ExpectedStayEnd = expectedStayEnd,
                ArrivalFlightId = request.ArrivalFlightId,
                ArrivalFlightNumber = string.IsNullOrWhiteSpace(request.ArrivalFlightNumber) ? null : request.ArrivalFlightNumber.Trim(),
                ArrivalFlightTime = request.ArrivalFlightTime,
                ArrivalLat = request.ArrivalLat,
                ArrivalLon = request.ArrivalLon,
                ArrivalCity = string.IsNullOrWhiteSpace(request.ArrivalCity) ? null : request.ArrivalCity.Trim(),
                OrderStatusHistoryJson = AccommodationOrderLifecycle.AppendStatusHistory(
                    null,
                    "pending",
                    lifecycleNow,
                    "room_guest_order_created"),
                ItemsJson = System.Text.Json.JsonSerializer.Serialize(items),
                TotalAmount = totalAmount,
                Language = request.Language,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };
            // Lines that no operation could route are collapsed to distinct product ids.
            var unroutedProductIds = postingResult.UnroutedCatalogItems
                .Select(line => line.ProductId)
                .Distinct()
                .ToList();
            // The returned subset is sent back as unrouted_notice_product_ids.
            var newlyUnroutedProductIds = await unroutedNotices.ConsumeNewProductIdsAsync(
                db,
                businessId,
                unroutedProductIds,
                cancellationToken);
            // NextPosting and PostingResultJson are set only when the posting result calls for a
            // work order. NextPosting is serialized even when the serialized result is null.
            if (HotelOperationalPostingService.ShouldCreateWorkOrderFor(postingResult, isFrontDesk: allowPool))
            {
                var posted = HotelOperationalPostingService.SerializeResult(postingResult);
                order.NextPosting = HotelNextPostingContract.Serialize(HotelNextPostingContract.FromSerializedResult(posted));
                if (posted is not null)
                    order.PostingResultJson = JsonSerializer.Serialize(posted);
            }

            // The event is built from the order before either is added, and one SaveChangesAsync
            // commits both together.
            var event_ = HotelMetricsService.BuildRoomGuestCreatedEvent(order);
            await db.AppServiceOrders.AddAsync(order, cancellationToken);
            await db.HotelOperationalEvents.AddAsync(event_, cancellationToken);
            await db.SaveChangesAsync(cancellationToken);
            // Broadcasting and kitchen ticket enqueueing come after the save, so they work from an
            // order that is already stored.
            await HotelMetricsService.BroadcastEventAsync(context.RequestServices.GetRequiredService<IHotelRealtimeHub>(), event_, cancellationToken);
            await OrderKitchenPrintEnqueue.TryEnqueueInitialTicketsAsync(
                db,
                businessId,
                order,
                outputId: null,
                cancellationToken);
            string? studioReplyLine = null;
            try
            {
                // The pool entry is looked up by matching its Id to the order's product id, not to
                // the selected pool.
                var pool = await db.RoomPoolCatalogEntries
                    .AsNoTracking()
                    .FirstOrDefaultAsync(p => p.BusinessId == businessId && p.Id == productId.Value, cancellationToken);
                if (pool is not null &&
                    string.Equals(pool.PoolMode, PoolAvailability.PoolModeVirtualStudio, StringComparison.OrdinalIgnoreCase))
                {
                    var noteEn = await VirtualStudioPhoneService.TryAttachStudioPhoneAsync(
                        db,
                        businessId,
                        order.Id,
                        productId.Value,
                        order.CustomerName,
                        order.WhatsAppNumber,
                        cancellationToken);
                    // The Notes column is re-read without tracking, and a stored note takes
                    // precedence over noteEn.
                    var orderNote = await db.AppServiceOrders
                        .AsNoTracking()
                        .Where(o => o.Id == order.Id)
                        .Select(o => o.Notes)
                        .FirstOrDefaultAsync(cancellationToken);
                    var line = HotelStudioWelcome.FormatOrderedStudioLine(
                        pool.LabelEn,
                        pool.StudioServiceExtensionNumber,
                        orderNote ?? noteEn);
                    // A blank formatted line leaves studioReplyLine null, so the response has no
                    // studio number.
                    if (!string.IsNullOrWhiteSpace(line))
                        studioReplyLine = line;
                }
            }
            catch
            {
                /* Order already persisted; do not fail checkout for studio link errors. */
            }

            // When PostingResultJson is null, "null" is deserialized, so both posting and the
            // next_posting input are null.
            return Results.Ok(new
            {
                id = order.Id,
                order_number = order.OrderNumber,
                order_type = order.OrderType,
                status = order.Status,
                total_amount = order.TotalAmount,
                flow = orderFlow,
                guest_phone_label = OrderFlowPolicy.GuestPhoneLabel,
                pending_kitchen_approval = orderFlow == OrderFlowPolicy.PendingKitchen,
                created_at = order.CreatedAt,
                catalog_product_id = order.ProductId,
                room_pool_catalog_entry_id = order.RoomPoolCatalogEntryId,
                order_status_history = PublicAccommodationOrderLifecycle.BuildStatusHistory(
                    order.Status,
                    order.OrderStatusHistoryJson,
                    order.CreatedAt,
                    order.UpdatedAt),
                posting = JsonSerializer.Deserialize<object?>(order.PostingResultJson ?? "null"),
                posting_has_catalog_line_id = postingResult.HasCatalogLineId,
                next_posting = HotelNextPostingContract.FromSerializedResult(
                    JsonSerializer.Deserialize<object?>(order.PostingResultJson ?? "null")),
                unrouted_catalog_items = postingResult.UnroutedCatalogItems,
                unrouted_notice_product_ids = newlyUnroutedProductIds,
                virtual_studio_reply_line = studioReplyLine,
                virtual_studio_number = string.IsNullOrWhiteSpace(studioReplyLine)
                    ? null
                    : HotelStudioWelcome.ExtractNumber(studioReplyLine)
            });
        }

        // Reached only when the scope had no staff id, after every validation and any stay phase
        // transition.
        return Results.Unauthorized();
    }
}
