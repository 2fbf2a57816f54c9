/*
 * Places a QR-code room guest order on the stay's open room account and records it as a room guest
 * request of kind Order. Control runs in a fixed order: scope and deployment checks, input
 * validation, a replay lookup by commandId, rejection of accommodation products, resolution of the
 * account under a room lock, a retried submit through the shared cafe order path, then the request
 * row, audit attribution and room-account resync. The commandId ties these steps together, so a
 * repeated call returns the earlier order instead of placing a second one.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.ComponentModel.DataAnnotations;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

// Karekod oda siparişi: odanın açık hesabına ortak sipariş yoluyla yazılır ve oda misafir talebi
// olarak (Kind=Order) kaydedilir.
public static partial class AccommodationEndpoints
{
    static async Task<IResult> RoomGuestOrderAsync(
        Guid businessId, RoomGuestOrderRequest request, HttpContext context,
        AlbetroDbContext db, UnroutedProductNotices unroutedNotices,
        IConfiguration configuration, CancellationToken cancellationToken)
    {
        // Passing requireStay true means a successful scope carries a stay, which later lines read
        // without a null check.
        var (scopeProblem, scope) = await RoomGuestScopeAsync(
            businessId, context, db, requireStay: true, cancellationToken);
        if (scopeProblem is not null) return scopeProblem;
        // This check comes after the scope check, so a problem with the scope is returned before
        // the 503 offline response.
        if (DeploymentMode.IsCloud(configuration))
            return Results.Json(
                new { message = RoomGuestOrdersOfflineMessage, code = "room_guest_orders_offline" }, statusCode: StatusCodes.Status503ServiceUnavailable);
        if (!scope!.OrdersEnabled) return RoomGuestOrdersClosed();
        var note = CafeEndpoints.CollapseWhitespace(request.Note?.Trim());
        var errors = new Dictionary<string, string[]>();
        if (request.CommandId == Guid.Empty) errors["commandId"] = ["commandId zorunludur."];
        // The quantity check runs only when the list has a valid size, so Any is never called on a
        // null list.
        if (request.Items is not { Count: > 0 and <= RoomGuestMaxLines })
            errors["items"] = [$"Sepette 1-{RoomGuestMaxLines} ürün olmalıdır."];
        else if (request.Items.Any(x => x.ProductId == Guid.Empty || x.Quantity is < 1 or > RoomGuestMaxQuantity))
            errors["items"] = ["Bir üründen 1-20 adet sipariş verilir."];
        if (note is not null && note.Length > RoomGuestNoteMaxLength)
            errors["note"] = [$"Not en çok {RoomGuestNoteMaxLength} karakter olabilir."];
        if (errors.Count > 0) return Results.ValidationProblem(errors);
        // The length check has already run on the collapsed text, and an empty result is stored as
        // null rather than an empty string.
        if (string.IsNullOrEmpty(note)) note = null;
        var room = scope.Room;
        var stay = scope.Stay;

        // Yeniden deneme: aynı commandId'li önceki kayıt varsa aynı sonuç kurulur.
        var prior = await db.RoomGuestRequests.AsNoTracking().SingleOrDefaultAsync(
            x => x.BusinessId == businessId && x.CommandId == request.CommandId, cancellationToken);
        // A prior row is replayed only if it is an order, has an OrderId and belongs to this stay;
        // the same commandId from another stay or another request kind gets a 409.
        if (prior is { Kind: RoomGuestRequestKind.Order, OrderId: { } priorOrderId } && prior.ReservationId == stay.Id)
            return await OrderPlacedAsync(businessId, scope, priorOrderId, db, cancellationToken);
        if (prior is not null)
            return Results.Conflict(new { message = "Sipariş gönderilemedi. Yeniden deneyin." });

        // Konaklama ürünleri odadan sipariş edilemez.
        var productIds = request.Items.Select(x => x.ProductId).Distinct().ToList();
        // Duplicate product ids are removed first, and only products of this business count, so
        // one accommodation product rejects the whole basket.
        var accommodationProduct = await db.Products.AsNoTracking()
            .AnyAsync(x => productIds.Contains(x.Id) && x.BusinessId == businessId && x.IsAccommodation, cancellationToken);
        if (accommodationProduct)
            return Results.ValidationProblem(new Dictionary<string, string[]>
                { ["items"] = ["Bu ürün odadan sipariş edilemez."] });

        Guid? accountId = null;
        // The lambda returns null on success and a conflict when there is no account; the result
        // is passed out through the captured accountId.
        var locked = await LockedAsync(db, [room.Id], cancellationToken, async () =>
        {
            // The order goes to the stay's room account while it still takes new lines.
            var stayAccountId = await db.Reservations.AsNoTracking()
                .Where(x => x.Id == stay.Id).Select(x => x.RoomAccountCheckId).SingleAsync(cancellationToken);
            // The stay's room account is accepted only while its status is Open or PartiallyPaid;
            // any other status leaves accountId null.
            accountId = stayAccountId is { } candidate && await db.Checks.AsNoTracking().AnyAsync(
                    x => x.Id == candidate && (x.Status == CheckStatus.Open || x.Status == CheckStatus.PartiallyPaid),
                    cancellationToken)
                ? candidate
                : null;
            return accountId is null ? Results.Conflict(new { message = NoAccountMessage }) : null!;
        });
        // With no account, whatever LockedAsync produced is returned as the response.
        if (accountId is not { } checkId) return locked;

        // Keeps a commandId bound to a single check: if an order already used it on a different
        // check, submitting here would reuse the command elsewhere.
        var contradictingCommand = await db.Orders.AsNoTracking().AnyAsync(
            x => x.CommandId == request.CommandId && x.CheckId != checkId, cancellationToken);
        if (contradictingCommand)
            return Results.Conflict(new { message = "Sipariş gönderilemedi. Yeniden deneyin." });

        var submitLines = request.Items.Select(x => new SubmitOrderItemRequest(x.ProductId, x.Quantity, null, x.SelectedOptionIds)).ToList();
        Guid? orderId = null;
        // Makes at most three attempts. Each attempt rereads the check Version, so a concurrent
        // change to the account leads to a retry with the fresh version rather than a failure.
        for (var attempt = 0; attempt < 3 && orderId is null; attempt++)
        {
            // Clears entities left tracked by a failed attempt so they are not saved with the next
            // one.
            db.ChangeTracker.Clear();
            var expectedVersion = await db.Checks.AsNoTracking()
                .Where(x => x.Id == checkId).Select(x => x.Version).SingleAsync(cancellationToken);
            // Sipariş ortak sipariş yolundan geçer; mutfak fişine karekod notu düşülür.
            var orderContext = new DefaultHttpContext { RequestServices = context.RequestServices };
            // A fresh context carries only the request services and this kitchen note into the
            // shared order path.
            orderContext.Items["Albetro.KitchenPlaceNote"] = "Karekod siparişi";
            var submitResult = await CafeEndpoints.SubmitOrderAsync(businessId,
                checkId, new SubmitOrderRequest(request.CommandId, expectedVersion, submitLines),
                orderContext, db, unroutedNotices, cancellationToken);
            if (submitResult is IValueHttpResult { Value: SubmitOrderResponse done })
                orderId = done.OrderId;
            else
            {
                // A result without a status code is treated as 500.
                var status = submitResult is IStatusCodeHttpResult withStatus ? withStatus.StatusCode ?? StatusCodes.Status500InternalServerError : StatusCodes.Status500InternalServerError;
                var failureBody = submitResult is IValueHttpResult { Value: { } failureValue }
                    ? System.Text.Json.JsonSerializer.Serialize(failureValue) : "{}";
                // A 409 whose serialized body contains currentVersion is a version clash; for
                // example, a clash on the first attempt moves to attempt two with the new version.
                if (status == StatusCodes.Status409Conflict && failureBody.Contains("\"currentVersion\"", StringComparison.Ordinal))
                    continue; // hesap oynadı → tazele
                // A 400 from the shared path is reshaped into an items validation error for the
                // guest.
                if (status == StatusCodes.Status400BadRequest)
                    return Results.ValidationProblem(new Dictionary<string, string[]>
                        { ["items"] = [MenuChangeApplier.RejectionMessage(status, failureBody)] });
                return Results.Json(new { message = RoomGuestOrdersOfflineMessage, code = "room_guest_order_rejected" }, statusCode: StatusCodes.Status409Conflict);
            }
        }
        // Reached only after three version clashes in a row.
        if (orderId is not { } placedOrderId)
            return Results.Conflict(new { message = "Sipariş gönderilemedi. Yeniden deneyin." });

        db.ChangeTracker.Clear();
        try
        {
            db.RoomGuestRequests.Add(new RoomGuestRequest
            {
                BusinessId = businessId, RoomId = room.Id, ReservationId = stay.Id,
                Kind = RoomGuestRequestKind.Order, Status = RoomGuestRequestStatus.Open,
                Note = note, OrderId = placedOrderId, CommandId = request.CommandId
            });
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException exception) when (CafeEndpoints.IsUniqueViolationOn(exception, GuestRequestIndex))
        {
            db.ChangeTracker.Clear();
        }

        // Bu komutla aktörsüz yazılan denetim kayıtları misafire atfedilir.
        await db.AuditEvents.Where(x => x.BusinessId == businessId && x.CommandId == request.CommandId &&
                                        x.ActorUserId == null && x.ActorLabel == null)
            .ExecuteUpdateAsync(set => set
                .SetProperty(x => x.ActorUserId, (Guid?)null)
                .SetProperty(x => x.ActorLabel, $"Misafir (Oda {room.Number})"), cancellationToken);

        // Hesaptaki satış değişti → Oda Hesabı eşlemelerini yeniden eşitle.
        await ActivatorUtilities.CreateInstance<RoomAccountSyncFilter>(context.RequestServices)
            .SendAsync(context, checkId);

        // Builds the response the same way as the replay path, so a retried call gets the same
        // shape.
        return await OrderPlacedAsync(businessId, scope, placedOrderId, db, cancellationToken);
    }
}
