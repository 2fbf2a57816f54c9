/*
 * Serves the kitchen and waiter display endpoints for one business: listing preparation tickets,
 * moving a ticket forward through its statuses, and reporting served orders for waiter alerts.
 * Each handler first resolves the session principal through SessionAuthService and returns 401
 * when there is none. A status change runs request validation, display and role checks, a
 * command-id lookup in the audit log, a version check and a transition rule. It then updates the
 * ticket and its order's aggregate status and writes an audit row and an outbox event in one
 * SaveChanges. Ticket views for both listing and status changes come from BuildResponsesAsync.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static class KitchenEndpoints
{
    /// <summary>
    /// Tags both the audit row and the outbox event. The command-id lookup in ChangeStatusAsync
    /// filters audit rows on this value, so changing it hides earlier commands from that check.
    /// </summary>
    private const string StatusChangedEvent = "preparation_ticket.status_changed";
    /// <summary>
    /// Served tickets stay on the kitchen list for this many hours after serving, and only while
    /// their check was also closed within the same window.
    /// </summary>
    internal const int ClosedCheckTicketHours = 12;
    /// <summary>
    /// Cancelled tickets are listed for this many minutes after cancellation, and only when the
    /// caller passes includeCancelled=true.
    /// </summary>
    internal const int CancelledTicketMinutes = 10;
    internal const int DefaultOrderDelayMinutes = 15;
    internal const int MinOrderDelayMinutes = 5;
    internal const int MaxOrderDelayMinutes = 120;
    internal const int MaxAlertTickets = 60;
    /// <summary>
    /// Both the order's ServedAt and a served ticket's ServedAt are compared against a cutoff this
    /// many hours back.
    /// </summary>
    internal const int OrderAlertWindowHours = 3;

    public static IEndpointRouteBuilder MapKitchenEndpoints(this IEndpointRouteBuilder routes)
    {
        // Every route sits under a business-scoped prefix, and the guid constraint keeps a
        // non-GUID businessId from matching any of them.
        var group = routes.MapGroup("/api/v1/businesses/{businessId:guid}");
        group.MapGet("/kitchen/tickets", GetTicketsAsync);
        group.MapPost("/kitchen/tickets/{ticketId:guid}/status", ChangeStatusAsync);
        group.MapGet("/order-alerts", GetOrderAlertsAsync);
        return routes;
    }

    /// <summary>
    /// Lists the tickets the caller may see on the board. Ids are only selected when the kitchen
    /// display is both enabled and permitted, then filtered by remaining items. The filter depends
    /// on which displays apply. A null includeCancelled behaves like false.
    /// </summary>
    private static async Task<IResult> GetTicketsAsync(
        Guid businessId,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken,
        bool? includeCancelled = null)
    {
        var principal = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        if (principal is null)
        {
            return Results.Unauthorized();
        }

        // When the business has no settings row, both displays count as enabled.
        var availability = await GetDisplayAvailabilityAsync(businessId, db, cancellationToken);
        // These statuses are listed regardless of age. Served and cancelled tickets only appear
        // inside their time windows.
        var allowedStatuses = new[]
        {
            PreparationTicketStatus.Submitted,
            PreparationTicketStatus.InPreparation,
            PreparationTicketStatus.Ready
        };
        // The cutoff is taken once in UTC. A request at 20:00 lists tickets served at 08:00 or
        // later whose check closed at 08:00 or later.
        var closedFrom = DateTimeOffset.UtcNow.AddHours(-ClosedCheckTicketHours);
        // A display applies only when the business setting enables it and the role policy grants
        // the matching permission.
        var canKitchen = availability.KitchenDisplayEnabled
            && (await PermissionGate.GetPolicyAsync(db, businessId, cancellationToken))
                .Allows(principal.Role, Permission.KitchenDisplay);
        var canWaiter = availability.WaiterDisplayEnabled
            && (await PermissionGate.GetPolicyAsync(db, businessId, cancellationToken))
                .Allows(principal.Role, Permission.WaiterDisplay);
        // A caller with neither display gets 200 with an empty list rather than 403.
        if (!canKitchen && !canWaiter)
        {
            return Results.Ok(new List<KitchenTicketResponse>());
        }

        // Matches active tickets, recently served tickets whose order's check was closed inside
        // the window, and, on request, recently cancelled tickets. The oldest submission comes
        // first, and BuildResponsesAsync keeps that order.
        var ticketIds = canKitchen
            ? await db.PreparationTickets.AsNoTracking()
                .Where(item => item.BusinessId == businessId
                    && (allowedStatuses.Contains(item.Status)
                        || (item.Status == PreparationTicketStatus.Served
                            && item.ServedAt >= closedFrom
                            && db.Orders.Any(order => order.Id == item.OrderId
                                && db.Checks.Any(check => check.Id == order.CheckId
                                    && check.Status == CheckStatus.Closed
                                    && check.ClosedAt >= closedFrom)))
                        || (includeCancelled == true
                            && item.Status == PreparationTicketStatus.Cancelled
                            && item.CancelledAt >= DateTimeOffset.UtcNow.AddMinutes(-CancelledTicketMinutes))))
                .OrderBy(item => item.SubmittedAt)
                .Select(item => item.Id)
                .ToArrayAsync(cancellationToken)
            : [];
        var responses = await BuildResponsesAsync(ticketIds, db, cancellationToken);
        // A kitchen-only caller asking for cancelled tickets keeps cancelled tickets even when all
        // their items are voided, so a fully voided cancellation still shows.
        if (canKitchen && !canWaiter && includeCancelled == true)
        {
            responses = responses
                .Where(response => response.Items.Count > 0 || response.Status == PreparationTicketStatus.Cancelled)
                .ToList();
        }
        else
        {
            // When the waiter display applies, active tickets stay even with no remaining items.
            // Only served or cancelled tickets with nothing left are dropped.
            if (canWaiter)
            {
                responses = responses
                    .Where(response => response.Items.Count > 0
                        || allowedStatuses.Contains(response.Status))
                    .ToList();
            }
            else
            {
                // Otherwise any ticket whose items are all voided is removed.
                responses = responses.Where(response => response.Items.Count > 0).ToList();
            }
        }

        return Results.Ok(responses);
    }

    /// <summary>
    /// Returns up to four served orders from the alert window. Each one's check is neither open nor
    /// cancelled, and it still has an active ticket or a ticket served inside the window. No other
    /// open table check may exist at the same service point. Only a valid principal is required.
    /// </summary>
    private static async Task<IResult> GetOrderAlertsAsync(
        Guid businessId,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        var principal = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        if (principal is null)
        {
            return Results.Unauthorized();
        }

        // Capturing now once keeps the order and ticket cutoffs identical.
        var now = DateTimeOffset.UtcNow;
        var alertSince = now.AddHours(-OrderAlertWindowHours);
        // The check must exist for the outer filter to pass, so the CheckStatus subquery's First
        // in the projection always has a row.
        var waiterAlerts = await db.Orders.AsNoTracking()
            .Where(item => item.BusinessId == businessId
                && item.Status == OrderStatus.Served
                && item.ServedAt >= alertSince
                && db.Checks.Any(check => check.Id == item.CheckId
                    && check.Status != CheckStatus.Open
                    && check.Status != CheckStatus.Cancelled
                    && db.PreparationTickets.Any(ticket => ticket.OrderId == item.Id
                        && ticket.BusinessId == businessId
                        && (ticket.Status == PreparationTicketStatus.Submitted
                                || ticket.Status == PreparationTicketStatus.InPreparation
                                || ticket.Status == PreparationTicketStatus.Ready
                            || (ticket.Status == PreparationTicketStatus.Served && ticket.ServedAt >= alertSince)))
                    && !db.Checks.Any(sibling => sibling.BusinessId == businessId
                        && sibling.Channel == SalesChannel.Table
                        && sibling.ServicePointId == check.ServicePointId
                        && sibling.Status == CheckStatus.Open)))
            .Take(4)
            .Select(item => new
            {
                item.Id,
                item.SequenceNumber,
                CheckStatus = db.Checks.Where(check => check.Id == item.CheckId).Select(check => check.Status).First(),
                item.ServedAt,
                childAlerted = db.Orders.Any(other => other.BusinessId == businessId
                    && other.Id != item.Id
                    && other.Status != OrderStatus.Cancelled
                    && other.Status != OrderStatus.Completed
                    && db.Checks.Any(otherCheck => otherCheck.Id == other.CheckId
                        && otherCheck.BusinessId == businessId
                        && otherCheck.Status != CheckStatus.Closed
                        && otherCheck.Status != CheckStatus.Cancelled))
                    && !db.Orders.Any(other => other.BusinessId == businessId
                        && other.Status != OrderStatus.Cancelled
                        && other.Status != OrderStatus.Completed
                        && db.Checks.Any(otherCheck => otherCheck.Id == other.CheckId
                            && otherCheck.BusinessId == businessId
                            && otherCheck.Status != CheckStatus.Closed
                            && otherCheck.Status != CheckStatus.Cancelled)
                        && db.Orders.Any(other2 => other2.BusinessId == businessId
                            && other2.Status != OrderStatus.Cancelled
                            && other2.Status != OrderStatus.Completed
                            && db.Checks.Any(otherCheck => otherCheck.Id == other.CheckId
                                && otherCheck.BusinessId == businessId
                                && otherCheck.Status != CheckStatus.Closed
                                && otherCheck.Status != CheckStatus.Cancelled)))
            })
            .ToListAsync(cancellationToken);
        return Results.Ok(waiterAlerts);
    }

    /// <summary>
    /// Applies one forward status step to a ticket. Validation runs before authentication, so a
    /// malformed body gets 400 without a session lookup. The order after that is display, role,
    /// command id, ticket lookup, version, then transition.
    /// </summary>
    private static async Task<IResult> ChangeStatusAsync(
        Guid businessId,
        Guid ticketId,
        ChangeKitchenTicketStatusRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        WebPushQueue webPush,
        CancellationToken cancellationToken)
    {
        // Errors are gathered per field so a client sees every invalid field in one response.
        var errors = new Dictionary<string, string[]>();
        if (request.CommandId == Guid.Empty)
        {
            errors["CommandId"] = ["commandId zorunludur."];
        }
        if (request.ExpectedVersion < 1)
        {
            errors["ExpectedVersion"] = ["Hazırlama bileti sürümü geçersizdir."];
        }
        // Only forward targets are accepted. Submitted and Cancelled can never be requested
        // through this endpoint.
        if (request.Status is not (PreparationTicketStatus.InPreparation or PreparationTicketStatus.Ready or PreparationTicketStatus.Served))
        {
            errors["Status"] = ["Durum Hazırlanıyor, Hazır veya Servis Edildi olmalıdır."];
        }
        if (errors.Count > 0)
        {
            return Results.ValidationProblem(errors);
        }

        var principal = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        if (principal is null)
        {
            return Results.Unauthorized();
        }

        var availability = await GetDisplayAvailabilityAsync(businessId, db, cancellationToken);
        // InPreparation and Ready need the kitchen display, Served needs the waiter display. The
        // default arm cannot be reached after validation but keeps the switch total.
        var displayEnabled = request.Status switch
        {
            PreparationTicketStatus.InPreparation or PreparationTicketStatus.Ready => availability.KitchenDisplayEnabled,
            PreparationTicketStatus.Served => availability.WaiterDisplayEnabled,
            _ => false
        };
        if (!displayEnabled)
        {
            return Results.Json(new { message = "Bu operasyon ekranı işletme ayarlarından kapatılmıştır." }, statusCode: StatusCodes.Status403Forbidden);
        }

        var policy = await PermissionGate.GetPolicyAsync(db, businessId, cancellationToken);
        var permission = CanChangeStatus(policy, principal.Role, request.Status);
        if (!permission)
        {
            return Results.Json(new { message = "Rolünüz bu hazırlama durumunu değiştiremez." }, statusCode: StatusCodes.Status403Forbidden);
        }

        // A retried command is detected through the audit row written on success. If no row
        // exists, EntityId projects to null. SingleOrDefaultAsync throws if two audit rows share
        // the command id and event type.
        var existingCommand = await db.AuditEvents.AsNoTracking()
            .Where(audit => audit.CommandId == request.CommandId && audit.EventType == StatusChangedEvent)
            .Select(audit => audit.EntityId)
            .SingleOrDefaultAsync(cancellationToken);
        // A repeat for the same ticket returns the current ticket state without applying anything
        // again. A command id already used for a different ticket gets 409.
        if (existingCommand.HasValue)
        {
            return existingCommand == ticketId
                ? Results.Ok(await BuildResponseAsync(ticketId, db, cancellationToken))
                : Results.Conflict(new { message = "Komut kimliği başka bir hazırlama işleminde kullanılmış." });
        }

        // Filtering on businessId makes another business's ticket a 404. The ticket is loaded
        // tracked so the changes below are saved.
        var ticket = await db.PreparationTickets.SingleOrDefaultAsync(
            item => item.Id == ticketId && item.BusinessId == businessId,
            cancellationToken);
        if (ticket is null)
        {
            return Results.NotFound();
        }

        // The client sends the version it last saw. A mismatch returns the current version and
        // status so the terminal can refresh and retry.
        if (ticket.Version != request.ExpectedVersion)
        {
            return Results.Conflict(new { message = "Hazırlama bileti başka bir terminal tarafından güncellendi.", currentVersion = ticket.Version, status = ticket.Status });
        }

        // Checked after the version so a stale client hears about the newer version first.
        if (!CanTransition(ticket.Status, request.Status))
        {
            return Results.Conflict(new
            {
                message = $"{StatusLabel(ticket.Status)} durumundan {StatusLabel(request.Status)} durumuna geçilemez.",
                currentVersion = ticket.Version,
                status = ticket.Status
            });
        }

        var previousStatus = ticket.Status;
        var now = DateTimeOffset.UtcNow;
        ticket.Status = request.Status;
        // With an expected version of 3, the ticket becomes 4, and the audit data and outbox
        // payload both record 4.
        ticket.Version += 1;
        // Only the timestamp for the new status is set, and earlier step timestamps are left as
        // they were.
        switch (request.Status)
        {
            case PreparationTicketStatus.InPreparation:
                ticket.StartedAt = now;
                break;
            case PreparationTicketStatus.Ready:
                ticket.ReadyAt = now;
                break;
            case PreparationTicketStatus.Served:
                ticket.ServedAt = now;
                break;
        }

        // Must run after ticket.Status is assigned, because the aggregate uses the changed
        // ticket's in-memory status rather than the stored one.
        await UpdateOrderAggregateStatusAsync(ticket.OrderId, ticket, db, cancellationToken);
        // This row is what the command-id lookup finds on a retry, which is why CommandId and
        // EntityId are recorded.
        db.AuditEvents.Add(new AuditEvent
        {
            BusinessId = businessId,
            ActorUserId = principal.UserId,
            CommandId = request.CommandId,
            EventType = StatusChangedEvent,
            EntityType = "PreparationTicket",
            EntityId = ticket.Id,
            DataJson = JsonSerializer.Serialize(new
            {
                ticket.OrderId,
                ticket.PreparationGroupId,
                FromStatus = previousStatus.ToString(),
                ToStatus = request.Status.ToString(),
                ticket.Version,
                TerminalId = principal.TerminalId,
                TerminalName = principal.TerminalName
            })
        });
        // The outbox event is added to the same SaveChanges as the ticket, so the event is
        // persisted only together with the state change.
        db.OutboxEvents.Add(new OutboxEvent
        {
            BusinessId = businessId,
            AggregateType = "PreparationTicket",
            AggregateId = ticket.Id,
            EventType = StatusChangedEvent,
            PayloadJson = JsonSerializer.Serialize(new
            {
                ticketId = ticket.Id,
                ticket.OrderId,
                ticket.PreparationGroupId,
                status = request.Status,
                version = ticket.Version
            })
        });

        // When EF Core reports a concurrency conflict on save, nothing is committed and the caller
        // gets 409 without a currentVersion.
        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateConcurrencyException)
        {
            return Results.Conflict(new { message = "Hazırlama bileti başka bir terminal tarafından güncellendi." });
        }

        // The push job is queued only after a successful save and only for the Ready step.
        if (request.Status == PreparationTicketStatus.Ready)
        {
            webPush.Enqueue(new WebPushJob(businessId, ticket.Id));
        }

        // The response is rebuilt from the database so it reflects the saved ticket, order and
        // items.
        var response = await BuildResponseAsync(ticket.Id, db, cancellationToken);
        return Results.Ok(response);
    }

    /// <summary>
    /// Uses the same status-to-display split as the availability check: kitchen permission for
    /// InPreparation and Ready, waiter permission for Served.
    /// </summary>
    private static bool CanChangeStatus(RolePermissionPolicy policy, UserRole role, PreparationTicketStatus target)
        => target switch
        {
            PreparationTicketStatus.InPreparation or PreparationTicketStatus.Ready => policy.Allows(role, Permission.KitchenDisplay),
            PreparationTicketStatus.Served => policy.Allows(role, Permission.WaiterDisplay),
            _ => false
        };

    /// <summary>
    /// Allows only the single next step: Submitted to InPreparation, InPreparation to Ready, Ready
    /// to Served. Served and Cancelled have no outgoing step, and no step can be skipped.
    /// </summary>
    private static bool CanTransition(PreparationTicketStatus from, PreparationTicketStatus to)
        => from switch
        {
            PreparationTicketStatus.Submitted => to is PreparationTicketStatus.InPreparation,
            PreparationTicketStatus.InPreparation => to is PreparationTicketStatus.Ready,
            PreparationTicketStatus.Ready => to is PreparationTicketStatus.Served,
            _ => false
        };

    /// <summary>
    /// Derives the order's status from all its tickets. The other tickets are read untracked from
    /// the database, and the changed ticket's unsaved status is added in their place.
    /// </summary>
    private static async Task UpdateOrderAggregateStatusAsync(
        Guid orderId,
        PreparationTicket changedTicket,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        // SingleAsync throws if the ticket's order does not exist.
        var order = await db.Orders.SingleAsync(item => item.Id == orderId, cancellationToken);
        var otherTicketStatuses = await db.PreparationTickets.AsNoTracking()
            .Where(item => item.OrderId == orderId && item.Id != changedTicket.Id)
            .Select(item => item.Status)
            .ToListAsync(cancellationToken);
        otherTicketStatuses.Add(changedTicket.Status);
        // Cancelled tickets are ignored, so an order whose tickets are all cancelled becomes
        // Cancelled.
        var activeStatuses = otherTicketStatuses
            .Where(status => status != PreparationTicketStatus.Cancelled)
            .ToArray();
        // Checked from most to least advanced. With tickets Served, Ready and Cancelled, the
        // active set is Served and Ready: not all served, but all Ready or Served, so the order
        // becomes Ready.
        order.Status = activeStatuses.Length == 0
            ? OrderStatus.Cancelled
            : activeStatuses.All(status => status is PreparationTicketStatus.Served)
                ? OrderStatus.Served
                : activeStatuses.All(status => status is PreparationTicketStatus.Ready or PreparationTicketStatus.Served)
                    ? OrderStatus.Ready
                    : activeStatuses.Any(status => status is PreparationTicketStatus.InPreparation or PreparationTicketStatus.Ready or PreparationTicketStatus.Served)
                        ? OrderStatus.InPreparation
                        : OrderStatus.Submitted;
        // The waiter alerts look back from the time the order was served.
        if (order.Status == OrderStatus.Served) order.ServedAt ??= changedTicket.ServedAt;
    }

    /// <summary>
    /// Holds the two business setting flags that gate the displays.
    /// </summary>
    private sealed record DisplayAvailability(bool KitchenDisplayEnabled, bool WaiterDisplayEnabled);

    private static async Task<DisplayAvailability> GetDisplayAvailabilityAsync(
        Guid businessId,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        var availability = await db.BusinessSettings.AsNoTracking()
            .Where(item => item.BusinessId == businessId)
            .Select(item => new DisplayAvailability(item.KitchenDisplayEnabled, item.WaiterDisplayEnabled))
            .SingleOrDefaultAsync(cancellationToken);
        // A missing settings row yields both displays enabled.
        return availability ?? new DisplayAvailability(true, true);
    }

    /// <summary>
    /// Indexes the first result, so it throws if the ticket no longer exists. Callers use it only
    /// after the ticket was found or saved.
    /// </summary>
    private static async Task<KitchenTicketResponse> BuildResponseAsync(Guid ticketId, AlbetroDbContext db, CancellationToken cancellationToken)
        => (await BuildResponsesAsync([ticketId], db, cancellationToken))[0];

    /// <summary>
    /// Builds ticket views with a fixed number of batched queries: tickets, then orders, checks,
    /// group names, ticket-item links, order items, service points and rooms. The output follows
    /// the input id order. Ids with no ticket are skipped, and a repeated id yields a repeated
    /// view.
    /// </summary>
    internal static async Task<List<KitchenTicketResponse>> BuildResponsesAsync(
        IReadOnlyList<Guid> ticketIds,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        var ids = ticketIds.ToArray();
        var tickets = await db.PreparationTickets.AsNoTracking()
            .Where(item => ids.Contains(item.Id))
            .ToDictionaryAsync(item => item.Id, cancellationToken);
        var orderIds = tickets.Values.Select(item => item.OrderId).Distinct().ToArray();
        var orders = await db.Orders.AsNoTracking()
            .Where(item => orderIds.Contains(item.Id))
            .ToDictionaryAsync(item => item.Id, cancellationToken);
        var checkIds = orders.Values.Select(item => item.CheckId).Distinct().ToArray();
        var checks = await db.Checks.AsNoTracking()
            .Where(item => checkIds.Contains(item.Id))
            .ToDictionaryAsync(item => item.Id, cancellationToken);
        var groupIds = tickets.Values.Select(item => item.PreparationGroupId).Distinct().ToArray();
        var groups = await db.PreparationGroups.AsNoTracking()
            .Where(item => groupIds.Contains(item.Id))
            .ToDictionaryAsync(item => item.Id, item => item.Name, cancellationToken);

        var itemRelations = await db.PreparationTicketItems.AsNoTracking()
            .Where(item => ids.Contains(item.PreparationTicketId))
            .Select(item => new { item.PreparationTicketId, item.OrderItemId })
            .ToListAsync(cancellationToken);
        var orderItemIds = itemRelations.Select(item => item.OrderItemId).Distinct().ToArray();
        var orderItems = await db.OrderItems.AsNoTracking()
            .Where(item => orderItemIds.Contains(item.Id))
            .ToListAsync(cancellationToken);

        var servicePointIds = checks.Values
            .Where(item => item.ServicePointId.HasValue)
            .Select(item => item.ServicePointId!.Value)
            .Distinct()
            .ToArray();
        // The query is skipped when no check has a service point.
        var servicePoints = servicePointIds.Length == 0
            ? new Dictionary<Guid, string>()
            : await db.ServicePoints.AsNoTracking()
                .Where(item => servicePointIds.Contains(item.Id))
                .ToDictionaryAsync(item => item.Id, item => item.Name, cancellationToken);
        var roomIds = checks.Values
            .Where(item => item.RoomId.HasValue)
            .Select(item => item.RoomId!.Value)
            .Distinct()
            .ToArray();
        var rooms = roomIds.Length == 0
            ? new Dictionary<Guid, string>()
            : await db.Rooms.AsNoTracking()
                .Where(item => roomIds.Contains(item.Id))
                .ToDictionaryAsync(item => item.Id, item => $"Oda {item.Number}", cancellationToken);
        return ticketIds
            .Where(tickets.ContainsKey)
            .Select(ticketId =>
            {
                var ticket = tickets[ticketId];
                // Dictionary indexing throws if a ticket's order or the order's check was not
                // loaded.
                var order = orders[ticket.OrderId];
                var check = checks[order.CheckId];
                var relatedIds = itemRelations
                    .Where(item => item.PreparationTicketId == ticket.Id)
                    .Select(item => item.OrderItemId)
                    .ToHashSet();
                // Items are sorted by id so the row order is stable between requests.
                var allRows = orderItems
                    .Where(item => relatedIds.Contains(item.Id))
                    .OrderBy(item => item.Id)
                    .ToList();
                // A service point name takes precedence over a room label. With neither,
                // BuildResponse falls back to the off-table name.
                var assignedServicePointLabel = check.ServicePointId.HasValue
                    && servicePoints.TryGetValue(check.ServicePointId.Value, out var servicePointName)
                        ? servicePointName
                        : null;
                var roomLabel = check.RoomId.HasValue && rooms.TryGetValue(check.RoomId.Value, out var roomName)
                    ? roomName
                    : null;
                return BuildResponse(
                    ticket,
                    order,
                    check,
                    groups.GetValueOrDefault(ticket.PreparationGroupId, "Hazırlama grubu"),
                    allRows,
                    assignedServicePointLabel ?? roomLabel);
            })
            .ToList();
    }

    /// <summary>
    /// Splits each order item into what remains to prepare and what was voided. Quantity 3 with 1
    /// voided gives a row of 2 and a voided entry of 1. Quantity 2 with 2 voided appears only in
    /// the voided list.
    /// </summary>
    private static KitchenTicketResponse BuildResponse(
        PreparationTicket ticket,
        SalesOrder order,
        SalesCheck check,
        string preparationGroupName,
        List<OrderItem> orderItems,
        string? servicePointLabel)
    {
        var rows = orderItems
            .Select(item => new KitchenTicketItemResponse(
                item.Id,
                item.ProductNameSnapshot,
                item.Quantity - item.VoidedQuantity,
                OptionSummary(item.SelectedOptionsJson),
                item.Note))
            .Where(item => item.Quantity > 0)
            .ToArray();
        var voided = orderItems
            .Where(item => item.VoidedQuantity > 0)
            .Select(item => new KitchenTicketItemResponse(
                item.Id,
                item.ProductNameSnapshot,
                item.VoidedQuantity,
                OptionSummary(item.SelectedOptionsJson),
                item.Note))
            .ToArray();
        // Tickets without a service point or room label get a name derived from the check's
        // channel and customer name.
        var label = servicePointLabel ?? ServicePointLabels.OffTableName(check.Channel, check.CustomerName);
        return new KitchenTicketResponse(
            ticket.Id,
            ticket.OrderId,
            ticket.PreparationGroupId,
            preparationGroupName,
            ticket.Version,
            ticket.Status,
            check.Id,
            check.Number,
            label,
            check.Channel,
            check.CustomerName,
            order.SequenceNumber,
            ticket.SubmittedAt,
            ticket.StartedAt,
            ticket.ReadyAt,
            ticket.ServedAt,
            rows,
            voided,
            ticket.CancelledAt,
            check.Status is CheckStatus.Closed ? check.ClosedAt : null);
    }

    private static string? OptionSummary(string selectedOptionsJson)
        => CafeEndpoints.OptionSummary(selectedOptionsJson);

    private static string StatusLabel(PreparationTicketStatus status)
        => status switch
        {
            PreparationTicketStatus.Submitted => "Yeni",
            PreparationTicketStatus.InPreparation => "Hazırlanıyor",
            PreparationTicketStatus.Ready => "Hazır",
            PreparationTicketStatus.Served => "Servis Edildi",
            PreparationTicketStatus.Cancelled => "İptal",
            _ => status.ToString()
        };
}
