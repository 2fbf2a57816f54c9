/*
 * Maps the room-guest and reception HTTP endpoints of a partial static class, together with the
 * query helpers they share. Guests submit and list orders and feedback, and they poll an order's
 * status. Each new order is tied to the newest guest-registration workflow found by contact email.
 * Order status comes from preparation tickets first and falls back to the stored lifecycle status.
 * The /api/room and /api/reception groups sit behind the same header-credential filter, while the
 * v1 group reads a room user from a request header. Every write path persists its changes with a
 * single SaveChangesAsync per request.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static partial class AccommodationEndpoints
{
    /// <summary>
    /// Builds guest order responses for the given ids with three queries (orders, their items and
    /// their ticket statuses) and joins them in memory through lookups. Results are newest first by
    /// SubmittedAt, or by CreatedAt when an order is unsubmitted. Items keep CreatedAt order
    /// because ToLookup preserves source order within each key. An id with no matching order row
    /// produces no entry.
    /// </summary>
    private static async Task<List<RoomGuestOrderResponse>> GetGuestOrderResponsesAsync(
        AlbetroDbContext db,
        IReadOnlyCollection<Guid> orderIds,
        CancellationToken cancellationToken)
    {
        // Returning early skips three database round trips that could only return empty results.
        if (orderIds.Count == 0)
        {
            return [];
        }

        var orders = await db.Orders
            .AsNoTracking()
            .Where(x => orderIds.Contains(x.Id))
            .ToListAsync(cancellationToken);

        var items = (await db.OrderItems
                .AsNoTracking()
                .Where(x => orderIds.Contains(x.OrderId))
                .OrderBy(x => x.CreatedAt)
                .ToListAsync(cancellationToken))
            .ToLookup(x => x.OrderId);

        // Only OrderId and Status are projected, which is all the active-ticket test below needs.
        var tickets = (await db.PreparationTickets
                .AsNoTracking()
                .Where(x => orderIds.Contains(x.OrderId))
                .Select(x => new { x.OrderId, x.Status })
                .ToListAsync(cancellationToken))
            .ToLookup(x => x.OrderId, x => x.Status);

        return orders
            .OrderByDescending(x => x.SubmittedAt ?? x.CreatedAt)
            .Select(order =>
            {
                // A ticket still Pending, Preparing or Ready overrides the stored lifecycle. For
                // example, tickets [Served, Preparing] report Submitted, while [Served] alone
                // falls back to MapStatus. An order with no tickets gets an empty sequence from
                // the lookup, so Any is false.
                var status = tickets[order.Id].Any(x => x is PreparationTicketStatus.Pending or PreparationTicketStatus.Preparing or PreparationTicketStatus.Ready)
                    ? OrderStatus.Submitted
                    : MapStatus(order.Status);

                // Status is sent in enum casing, such as Submitted, whereas the room endpoints
                // below lowercase the same value.
                return new RoomGuestOrderResponse(
                    order.Id,
                    order.CreatedAt,
                    order.ClientRequestId,
                    order.OriginApp,
                    order.OriginReference,
                    order.CurrencyCode,
                    status.ToString(),
                    order.Notes,
                    items[order.Id]
                        .Select(x => new OrderItemResponse(x.MenuItemId, x.MenuItemName, x.UnitPrice, x.Quantity, x.LineTotal, x.Notes))
                        .ToList());
            })
            .ToList();
    }

    /// <summary>
    /// Lists the pending room guest requests of one business for reception, one per confirmation
    /// code. Each request is paired with the newest order whose OriginReference equals that code.
    /// POST /api/room/orders writes the resolved confirmation code as OriginReference, and that is
    /// how the two meet here.
    /// </summary>
    private static async Task<List<ReceptionAccommodationRequestResponse>> GetReceptionRequestResponsesAsync(
        AlbetroDbContext db,
        Guid businessId,
        CancellationToken cancellationToken)
    {
        // Requests are materialised before TryResolve runs, so code resolution and deduplication
        // happen in memory. A request whose token resolves to null or blank is dropped. Within
        // each code, the request with the latest UpdatedAt, then CreatedAt, wins. Groups come out
        // in order of first appearance, so the list stays newest-created first.
        var requests = (await db.RoomGuestRequests
                .AsNoTracking()
                .Where(x => x.BusinessId == businessId && x.Status == RoomGuestRequestStatus.Pending)
                .OrderByDescending(x => x.CreatedAt)
                .ToListAsync(cancellationToken))
            .Select(x => new
            {
                Request = x,
                ConfirmationCode = RoomGuestRequestConfirmationCodeService.TryResolve(x.ConfirmationToken)
            })
            .Where(x => !string.IsNullOrWhiteSpace(x.ConfirmationCode))
            .GroupBy(x => x.ConfirmationCode!, StringComparer.Ordinal)
            .Select(group => group
                .OrderByDescending(x => x.Request.UpdatedAt)
                .ThenByDescending(x => x.Request.CreatedAt)
                .First())
            .Select(x => new
            {
                x.Request,
                ConfirmationCode = x.ConfirmationCode!
            })
            .ToList();

        // The codes are copied to an array so that Contains becomes an IN list over
        // OriginReference, scoped to the same business.
        var confirmationCodes = requests.Select(x => x.ConfirmationCode).ToArray();
        var orderRows = await db.Orders
            .AsNoTracking()
            .Where(x => x.BusinessId == businessId && confirmationCodes.Contains(x.OriginReference!))
            .ToListAsync(cancellationToken);

        // Several orders may share a reference; the one with the latest SubmittedAt, or CreatedAt
        // when unsubmitted, represents it. Ordinal comparison matches the grouping of the requests
        // above, so a request and an order whose codes differ only in case are not paired.
        var ordersByReference = orderRows
            .GroupBy(x => x.OriginReference!, StringComparer.Ordinal)
            .ToDictionary(
                x => x.Key,
                x => x.OrderByDescending(order => order.SubmittedAt ?? order.CreatedAt).First(),
                StringComparer.Ordinal);

        return requests
            .Select(x =>
            {
                // A request with no matching order is mapped with a null order id.
                var order = ordersByReference.GetValueOrDefault(x.ConfirmationCode);
                return ReceptionGuestRequestContractMapper.MapAccommodation(x.Request, order?.Id, x.ConfirmationCode);
            })
            .ToList();
    }

    /// <summary>
    /// Per-order values shown beside feedback: service type, floor, room and a lowercased derived
    /// status.
    /// </summary>
    private record OrderMeta(string Type, int FloorNumber, long RoomNumber, string Status);

    /// <summary>
    /// Collects OrderMeta for each requested id from workflows, orders and tickets, loaded in three
    /// queries and matched by a linear search per id. Every id gets an entry even when no rows
    /// exist for it: type falls back to Accommodation, floor and room to 0, and status to pending.
    /// A repeated id simply overwrites its own entry.
    /// </summary>
    private static async Task<Dictionary<Guid, OrderMeta>> GetOrderMetaAsync(
        AlbetroDbContext db,
        IReadOnlyCollection<Guid> orderIds,
        CancellationToken cancellationToken)
    {
        if (orderIds.Count == 0)
        {
            return [];
        }

        var workflows = await db.Set<ServiceOrderWorkflow>()
            .AsNoTracking()
            .Where(x => orderIds.Contains(x.OrderId))
            .ToListAsync(cancellationToken);

        var orders = await db.Orders
            .AsNoTracking()
            .Where(x => orderIds.Contains(x.Id))
            .Select(x => new { x.Id, x.Status })
            .ToListAsync(cancellationToken);

        var tickets = await db.PreparationTickets
            .AsNoTracking()
            .Where(x => orderIds.Contains(x.OrderId))
            .Select(x => new { x.OrderId, x.Status })
            .ToListAsync(cancellationToken);

        var meta = new Dictionary<Guid, OrderMeta>();
        foreach (var id in orderIds)
        {
            // FirstOrDefault takes the first matching row in query order, so when an order has
            // several workflows or tickets only that one row is consulted.
            var workflow = workflows.FirstOrDefault(x => x.OrderId == id);
            var order = orders.FirstOrDefault(x => x.Id == id);
            var ticket = tickets.FirstOrDefault(x => x.OrderId == id);
            // Active here means any status other than Served or Cancelled, while a missing ticket
            // counts as not active. For example, a first ticket in Ready gives submitted, and a
            // first ticket in Served falls through to the order's own status.
            var hasActive = ticket?.Status is not null and not PreparationTicketStatus.Served and not PreparationTicketStatus.Cancelled;

            string status;
            if (hasActive)
            {
                status = "submitted";
            }
            else
            {
                // A missing order row is treated as Draft, which MapStatus turns into pending.
                status = MapStatus(order?.Status ?? OrderLifecycleStatus.Draft).ToString().ToLowerInvariant();
            }

            meta[id] = new OrderMeta(
                workflow?.ServiceType ?? "Accommodation",
                workflow?.FloorNumber ?? 0,
                workflow?.RoomNumber ?? 0,
                status);
        }

        return meta;
    }

    /// <summary>
    /// Floor and room reference of a pending guest request, keyed by its confirmation code in the
    /// lookup built below.
    /// </summary>
    private record ReceptionFilterMeta(int FloorNumber, string RoomReference);

    /// <summary>
    /// Builds a confirmation-code lookup of floor and room reference over one business's pending
    /// guest requests. It uses the same in-memory resolve-and-deduplicate steps as
    /// GetReceptionRequestResponsesAsync, and a missing floor becomes 0.
    /// </summary>
    private static async Task<Dictionary<string, ReceptionFilterMeta>> GetReceptionFilterMetaAsync(
        AlbetroDbContext db,
        Guid businessId,
        CancellationToken cancellationToken)
    {
        var requests = (await db.RoomGuestRequests
                .AsNoTracking()
                .Where(x => x.BusinessId == businessId && x.Status == RoomGuestRequestStatus.Pending)
                .ToListAsync(cancellationToken))
            .Select(x => new
            {
                Request = x,
                ConfirmationCode = RoomGuestRequestConfirmationCodeService.TryResolve(x.ConfirmationToken)
            })
            .Where(x => !string.IsNullOrWhiteSpace(x.ConfirmationCode))
            .GroupBy(x => x.ConfirmationCode!, StringComparer.Ordinal)
            .Select(group => group
                .OrderByDescending(x => x.Request.UpdatedAt)
                .ThenByDescending(x => x.Request.CreatedAt)
                .First())
            .Select(x => new
            {
                x.ConfirmationCode,
                Meta = new ReceptionFilterMeta(x.Request.FloorNumber ?? 0, x.Request.RoomReference)
            })
            .ToList();

        // Grouping has already left one entry per code, so this ToDictionary never meets a
        // duplicate key.
        return requests.ToDictionary(
            x => x.ConfirmationCode!,
            x => x.Meta,
            StringComparer.Ordinal);
    }

    /// <summary>
    /// Registers the v1 room-accommodation group, which identifies the caller through
    /// GetCurrentUser rather than through the shared credential filter. The handlers capture the
    /// users map and read it on each request.
    /// </summary>
    public static WebApplication MapUserAccommodationEndpoints(
        this WebApplication app,
        IReadOnlyDictionary<string, RoomAccommodationUser> users)
    {
        var roomAccommodation = app.MapGroup("/api/v1/room-accommodation").WithTags("Room Accommodation");

        // Echoes the caller's room label, floor and room reference from the configured user
        // record; nothing is read from the database.
        roomAccommodation.MapGet("/context", (HttpContext context) =>
        {
            var user = GetCurrentUser(context, users);
            return Results.Ok(new
            {
                roomLabel = user.RoomLabel,
                floorNumber = user.FloorNumber,
                roomReference = user.RoomReference
            });
        });

        roomAccommodation.MapGet("/orders/{orderId:guid}/status", async (
            Guid orderId,
            HttpContext context,
            AlbetroDbContext db,
            CancellationToken cancellationToken) =>
        {
            // GetCurrentUser runs first, so a request without a known user header throws before
            // any database work.
            var user = GetCurrentUser(context, users);

            var order = await db.Orders
                .AsNoTracking()
                .Include(x => x.Items)
                .FirstOrDefaultAsync(x => x.Id == orderId, cancellationToken);

            // An unknown id is answered with 200 and a cancelled status rather than 404, and
            // lastUpdated is null.
            if (order is null)
            {
                return Results.Ok(new
                {
                    orderId,
                    status = "cancelled",
                    lastUpdated = (DateTimeOffset?)null
                });
            }

            // businessId stays null unless a business row with the order's BusinessId exists;
            // otherwise the reference resolver receives that null.
            Guid? businessId = null;
            if (db.LegacyBusinesses.Any(x => x.Id == order.BusinessId))
            {
                businessId = order.BusinessId;
            }

            var workflow = order.ExpenseWorkflow;

            // The display reference is built in two steps. OrderReferenceResolver derives a
            // fallback from the order's expense workflow and ids.
            // PreparationDisplayIdentifierResolver is then handed no ticket code, only that
            // fallback, the order id and CreatedAt.
            var fallbackReference = OrderReferenceResolver.BuildDisplayOrderReference(
                detailCode: null,
                workflow: workflow,
                orderId: order.Id,
                businessId: businessId);

            var displayOrderReference = PreparationDisplayIdentifierResolver.Resolve(
                preparationTicketCode: null,
                fallbackReference: fallbackReference,
                orderId: order.Id,
                issuedAt: order.CreatedAt);

            // Picks the latest ticket by ExpectedReadyAt, or by CreatedAt when no ready time is
            // set. The nullable projection makes an order without tickets yield null instead of a
            // default enum value.
            var preparationStatus = await db.PreparationTickets
                .AsNoTracking()
                .Where(x => x.OrderId == orderId)
                .OrderByDescending(x => x.ExpectedReadyAt ?? x.CreatedAt)
                .Select(x => (PreparationTicketStatus?)x.Status)
                .FirstOrDefaultAsync(cancellationToken);

            // preparationStage is that ticket's status name, or null when the order has no
            // tickets.
            var preparationStage = preparationStatus?.ToString();

            string status;
            // When the latest ticket is Served or Cancelled, the stored lifecycle decides.
            // Otherwise a second query asks whether any ticket is Pending, Preparing or Ready. For
            // example, a latest ticket in Ready gives submitted, and no tickets with a Draft
            // lifecycle gives pending.
            if (preparationStatus is PreparationTicketStatus.Served or PreparationTicketStatus.Cancelled)
            {
                status = MapStatus(order.Status).ToString().ToLowerInvariant();
            }
            else
            {
                var activeStatuses = new[] { PreparationTicketStatus.Pending, PreparationTicketStatus.Preparing, PreparationTicketStatus.Ready };
                // activeStatuses is an array so that Contains becomes an IN clause inside the
                // query.
                var hasActive = await db.PreparationTickets.AnyAsync(x => x.OrderId == orderId && activeStatuses.Contains(x.Status), cancellationToken);
                status = hasActive ? "submitted" : MapStatus(order.Status).ToString().ToLowerInvariant();
            }

            // lastUpdated is the submission time, falling back to creation; later ticket changes
            // do not move it.
            var lastUpdated = order.SubmittedAt ?? order.CreatedAt;

            return Results.Ok(new RoomOrderTrackingResponse(
                order.Id,
                displayOrderReference,
                status,
                preparationStage,
                lastUpdated));
        });

        return app;
    }

    /// <summary>
    /// Registers the /api/room guest endpoints and the /api/reception listing. Each group sits
    /// behind a filter that compares a request header with the credential from
    /// backupExportProtectionService. The users map serves only the /api/room/context handler.
    /// </summary>
    public static WebApplication MapNonUserAccommodationEndpoints(
        this WebApplication app,
        BackupExportProtectionService backupExportProtectionService,
        IReadOnlyDictionary<string, RoomAccommodationUser> users)
    {
        var room = app.MapGroup("/api/room").WithTags("Room Accommodation");

        // Runs before every handler in the group. A blank header or a blank configured credential
        // is rejected with 401, so no request passes while the credential is unset.
        room.AddEndpointFilter(async (context, next) =>
        {
            var http = context.HttpContext;
            var credential = http.Request.Headers["X-Albetro-Credential"].ToString().Trim();
            var expected = backupExportProtectionService.GetRoomAccommodationApiCredential();

            const string unauthorizedMessage = "Invalid bearer credential.";
            if (string.IsNullOrWhiteSpace(credential) || string.IsNullOrWhiteSpace(expected))
            {
                http.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return Results.Text(unauthorizedMessage);
            }

            // The trimmed header and the expected value are compared as UTF-8 bytes. A length
            // mismatch is rejected first, and FixedTimeEquals then compares the equal-length
            // arrays in time that does not depend on where they differ.
            var providedBytes = Encoding.UTF8.GetBytes(credential);
            var expectedBytes = Encoding.UTF8.GetBytes(expected);
            if (providedBytes.Length != expectedBytes.Length ||
                !CryptographicOperations.FixedTimeEquals(providedBytes, expectedBytes))
            {
                http.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return Results.Text(unauthorizedMessage);
            }

            // Only a matching credential reaches the handler.
            return await next(context);
        });

        // --- Orders ---

        room.MapGet("/orders", async (
            string? email,
            AlbetroDbContext db,
            CancellationToken cancellationToken) =>
        {
            // A missing or blank email yields an empty list rather than a 400.
            if (string.IsNullOrWhiteSpace(email))
            {
                return Results.Ok(new List<GuestOrderItem>());
            }

            // The email is trimmed and lowercased before it is compared with
            // NormalizedContactEmail, so differences in case or surrounding spaces still match.
            var normalizedEmail = email.Trim().ToLowerInvariant();
            // The newest guest-registration workflow for that email fixes the business and room
            // whose orders are listed.
            var registration = await db.Set<ServiceOrderWorkflow>()
                .AsNoTracking()
                .Where(x =>
                    x.ServiceType == AccommodationExpenseWorkflowDiscriminators.GuestRegistrationServiceType &&
                    x.NormalizedContactEmail == normalizedEmail)
                .OrderByDescending(x => x.CreatedAt)
                .Select(x => new
                {
                    x.BusinessId,
                    x.RoomId
                })
                .FirstOrDefaultAsync(cancellationToken);

            if (registration is null)
            {
                return Results.Ok(new List<GuestOrderItem>());
            }

            // Every workflow row for that business and room contributes its OrderId, regardless of
            // service type or creation time.
            var roomOrders = await db.Set<ServiceOrderWorkflow>()
                .AsNoTracking()
                .Where(x =>
                    x.BusinessId == registration.BusinessId &&
                    x.RoomId == registration.RoomId)
                .Select(x => new
                {
                    x.OrderId,
                    x.FloorNumber,
                    x.RoomNumber
                })
                .ToListAsync(cancellationToken);

            var orderIds = roomOrders.Select(x => x.OrderId).ToArray();
            // With no workflows there are no orders to load.
            if (orderIds.Length == 0)
            {
                return Results.Ok(new List<GuestOrderItem>());
            }

            var orders = await db.Orders
                .AsNoTracking()
                .Where(x => orderIds.Contains(x.Id))
                .ToListAsync(cancellationToken);

            var tickets = await db.PreparationTickets
                .AsNoTracking()
                .Where(x => orderIds.Contains(x.OrderId))
                .Select(x => new { x.OrderId, x.Status })
                .ToListAsync(cancellationToken);

            var ticketStatuses = tickets.ToLookup(x => x.OrderId, x => x.Status);
            // The lookup supplies floor and room per order; ToDictionary throws if two of the
            // room's workflows carry the same OrderId.
            var workflowLookup = roomOrders.ToDictionary(x => x.OrderId);

            var items = orders
                .OrderByDescending(x => x.SubmittedAt ?? x.CreatedAt)
                .Select(order =>
                {
                    // Same active-ticket rule as GetGuestOrderResponsesAsync: any Pending,
                    // Preparing or Ready ticket reports submitted.
                    var hasActiveTicket = ticketStatuses[order.Id].Any(x =>
                        x is PreparationTicketStatus.Pending or
                        PreparationTicketStatus.Preparing or
                        PreparationTicketStatus.Ready);

                    var derivedStatus = hasActiveTicket
                        ? OrderStatus.Submitted
                        : MapStatus(order.Status);

                    workflowLookup.TryGetValue(order.Id, out var wf);

                    // Total is rounded to two decimals with Math.Round's default
                    // round-half-to-even rule, so 10.125 becomes 10.12 and 10.135 becomes 10.14.
                    // An order without a workflow entry reports floor and room 0.
                    return new GuestOrderItem(
                        order.Id,
                        Math.Round(order.Total, 2),
                        order.CurrencyCode,
                        derivedStatus.ToString().ToLowerInvariant(),
                        order.SubmittedAt ?? order.CreatedAt,
                        wf?.FloorNumber ?? 0,
                        wf?.RoomNumber ?? 0);
                })
                .ToList();

            return Results.Ok(items);
        });

        // Creates a guest order from the newest guest registration made in the last eight hours.
        // It validates the items, finds the registration and business, and returns early on a
        // repeated ClientRequestId. It then prices the lines from active menu items, gets or
        // creates the room's device, builds the invoice and order, and saves them with the updated
        // workflow.
        room.MapPost("/orders", async (
            RoomGuestOrderRequest request,
            AlbetroDbContext db,
            CancellationToken cancellationToken) =>
        {
            if (request.Items is null || request.Items.Count == 0)
            {
                return Results.BadRequest(new { error = "items is required." });
            }

            // A null email becomes empty, which selects the email-less branch below.
            var normalizedEmail = (request.ContactEmail ?? string.Empty).Trim().ToLowerInvariant();
            var workflowQuery = db.Set<ServiceOrderWorkflow>()
                .Where(x => x.ServiceType == AccommodationExpenseWorkflowDiscriminators.GuestRegistrationServiceType);

            // Both branches keep only registrations created within eight hours of now; without an
            // email, the newest registration of any guest is used.
            var recentWindow = DateTimeOffset.UtcNow.AddHours(-8);
            if (!string.IsNullOrWhiteSpace(normalizedEmail))
            {
                workflowQuery = workflowQuery.Where(x =>
                    x.NormalizedContactEmail == normalizedEmail &&
                    x.CreatedAt >= recentWindow);
            }
            else
            {
                workflowQuery = workflowQuery.Where(x => x.CreatedAt >= recentWindow);
            }

            var workflow = await workflowQuery
                .OrderByDescending(x => x.CreatedAt)
                .FirstOrDefaultAsync(cancellationToken);

            if (workflow is null)
            {
                return Results.UnprocessableEntity(new { error = "No active room registration was found for this contact email and time window." });
            }

            // The business must still exist; its id scopes the idempotency check, the menu items,
            // the branch and the device.
            var business = await db.LegacyBusinesses.FirstOrDefaultAsync(x => x.Id == workflow.BusinessId, cancellationToken);
            if (business is null)
            {
                return Results.UnprocessableEntity(new { error = "Settled room registration did not resolve to an active business." });
            }

            // A non-blank ClientRequestId makes the call idempotent. If this business already has
            // an order with that id, its summary is returned with status submitted and nothing is
            // written. Floor and room in that reply come from the current registration, not from
            // the stored order.
            if (!string.IsNullOrWhiteSpace(request.ClientRequestId))
            {
                var existing = await db.Orders
                    .AsNoTracking()
                    .Where(x => x.BusinessId == business.Id && x.ClientRequestId == request.ClientRequestId)
                    .OrderByDescending(x => x.CreatedAt)
                    .FirstOrDefaultAsync(cancellationToken);

                if (existing is not null)
                {
                    return Results.Ok(new
                    {
                        id = existing.Id,
                        total = Math.Round(existing.Total, 2),
                        currency = existing.CurrencyCode,
                        status = "submitted",
                        orderedAt = existing.SubmittedAt ?? existing.CreatedAt,
                        workflow.FloorNumber,
                        workflow.RoomNumber
                    });
                }
            }

            var menuItemIds = request.Items.Select(x => x.MenuItemId).ToArray();
            var menuItems = await db.LegacyMenuItems
                .Where(x => x.BusinessId == business.Id && menuItemIds.Contains(x.Id) && x.IsActive)
                .ToListAsync(cancellationToken);

            // Distinct makes repeated ids count once: a request for items [A, A, B] needs two
            // matching rows. Any inactive, foreign or unknown id leaves the count short, and the
            // request is rejected.
            if (menuItems.Count != menuItemIds.Distinct().Count())
            {
                return Results.BadRequest(new { error = "One or more requested menu items are unavailable for this active tenant business." });
            }

            var lines = new List<SalesOrderItemDraft>();
            var subtotal = 0m;
            foreach (var requestedItem in request.Items)
            {
                // Single finds exactly one row here because the count check guaranteed one row per
                // distinct id.
                var menuItem = menuItems.Single(x => x.Id == requestedItem.MenuItemId);
                // Quantities below 1 are raised to 1, so quantity 0 at price 120 gives a line
                // total of 120. Prices come from menuItem.Price.
                var quantity = Math.Max(1, requestedItem.Quantity);
                var lineTotal = menuItem.Price * quantity;
                subtotal += lineTotal;
                lines.Add(new SalesOrderItemDraft(
                    menuItem.Id,
                    menuItem.ItemName,
                    menuItem.Price,
                    quantity,
                    lineTotal,
                    requestedItem.Notes));
            }

            // The oldest active primary branch, if there is one, is used for the device and the
            // order.
            var primaryBranch = await db.LegacyBranches
                .Where(x => x.BusinessId == business.Id && x.IsPrimary && x.IsActive)
                .OrderBy(x => x.CreatedAt)
                .FirstOrDefaultAsync(cancellationToken);

            var targetRoom = await db.LegacyRooms
                .FirstOrDefaultAsync(x => x.Id == workflow.RoomId, cancellationToken);

            // The device identifier depends only on business and room, so every order from a room
            // reuses one device row. A new row is added on first use; an existing one is touched
            // and moved to the primary branch when there is one.
            var deviceIdentifier = $"settled-auth:{workflow.BusinessId}:{workflow.RoomId}";
            var registeredDevice = await db.LegacyDevices
                .FirstOrDefaultAsync(x => x.BusinessId == business.Id && x.DeviceIdentifier == deviceIdentifier, cancellationToken);

            if (registeredDevice is null)
            {
                registeredDevice = new LegacyDevice(
                    business.Id,
                    $"Settled Authentication Session {workflow.RoomNumber}",
                    DevicePlatform.Other,
                    deviceIdentifier,
                    "1.0.0",
                    primaryBranch?.Id);
                db.LegacyDevices.Add(registeredDevice);
            }
            else
            {
                registeredDevice.Touch("1.0.0");
                if (primaryBranch is not null)
                {
                    registeredDevice.AssignBranch(primaryBranch.Id);
                }
            }

            // Tax is fixed at zero, so the order and invoice totals both equal the subtotal.
            var taxAmount = 0m;
            // The invoice number combines the first six hex digits of the business id in upper
            // case, the UTC time to the second, and the two-digit floor and room; floor 3 and room
            // 7 end in F03-R07. Room number parity picks the invoice time and status: an even room
            // such as 12 gets now plus two hours and Confirmed, while an odd room gets now and
            // Pending.
            var salesInvoice = new SalesInvoice(
                business.Id,
                $"REQ-ACC-{workflow.BusinessId.ToString("N")[..6].ToUpperInvariant()}-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}-F{workflow.FloorNumber:00}-R{workflow.RoomNumber:00}",
                DateTimeOffset.UtcNow.AddHours(workflow.RoomNumber % 2 == 0 ? 2 : 0),
                $"Room {workflow.RoomNumber} (Guest Portal)",
                workflow.RoomNumber % 2 == 0 ? SalesInvoiceStatus.Confirmed : SalesInvoiceStatus.Pending,
                PaymentMethod.Other,
                request.Notes,
                deviceId: registeredDevice.Id);

            // The branch falls back from the primary branch to the room's branch and finally to
            // Guid.Empty. The notes hold the email and the request notes joined by " | ", but only
            // when an email was sent. Currency defaults to PHP. OriginReference is the resolved
            // confirmation code when the workflow has a token, which lets reception pair the order
            // with its request; otherwise it is a generated guest.order reference with floor, room
            // and timestamp.
            var order = new SalesOrder(
                business.Id,
                primaryBranch?.Id ?? targetRoom?.BranchId ?? Guid.Empty,
                OrderSource.Device,
                request.ContactEmail is null ? null : $"{request.ContactEmail} | {request.Notes}",
                currencyCode: request.Currency ?? "PHP",
                deviceId: registeredDevice.Id,
                clientRequestId: request.ClientRequestId,
                originApp: "Albetro.RoomAccommodation",
                originReference: workflow.ConfirmationToken is not { Length: > 0 } confirmationToken
                    ? $"guest.order.f{workflow.FloorNumber:00}.r{workflow.RoomNumber:00}.{DateTimeOffset.UtcNow:yyyyMMddHHmmss}"
                    : RoomGuestRequestConfirmationCodeService.Resolve(confirmationToken),
                roomId: workflow.RoomId);
            // The invoice is linked to the order before totals and lines are applied.
            order.SetGuestWorkflow(salesInvoice.Id, salesInvoice.InvoiceNumber);
            order.ApplyTotals(subtotal, taxAmount);

            foreach (var line in lines)
            {
                order.AddItem(line);
            }

            // The invoice carries a single summary line whose quantity is the number of request
            // lines and whose amount is the subtotal. For example, 2 × 50 plus 1 × 30 gives one
            // invoice line with quantity 2 and amount 130, while the order keeps both lines.
            salesInvoice.AddItem(new InvoiceItemDraft(
                $"Room 302 settled authentication order - {menuItems.Count} items",
                lines.Count,
                subtotal,
                TaxRate: 0));
            salesInvoice.ApplyTotals(subtotal, subtotal, 0);

            // MarkSubmitted records the submission time that the list and status endpoints read,
            // and SetStatus makes MapStatus report submitted.
            order.MarkSubmitted(DateTimeOffset.UtcNow);
            order.SetStatus(OrderLifecycleStatus.Submitted);

            // The invoice, the order, the workflow returned by WithIssuedOrder and any new device
            // are written in one SaveChangesAsync.
            db.SalesInvoices.Add(salesInvoice);
            db.Orders.Add(order);
            db.Set<ServiceOrderWorkflow>().Add(workflow.WithIssuedOrder(order.Id, salesInvoice.Id));
            await db.SaveChangesAsync(cancellationToken);

            // The reply has the same shape as the one returned for a repeated ClientRequestId.
            return Results.Ok(new
            {
                id = order.Id,
                total = Math.Round(order.Total, 2),
                currency = order.CurrencyCode,
                status = "submitted",
                orderedAt = order.SubmittedAt ?? order.CreatedAt,
                workflow.FloorNumber,
                workflow.RoomNumber
            });
        });

        // Returns the 200 newest feedback submissions across all businesses. Each is enriched with
        // per-order meta and, for guest-portal reception requests, with floor and room from
        // pending guest requests.
        room.MapGet("/feedback", async (
            AlbetroDbContext db,
            CancellationToken cancellationToken) =>
        {
            var submissions = await db.LegacyProductFeedbackSubmissions
                .AsNoTracking()
                .OrderByDescending(x => x.CreatedAt)
                .Take(200)
                .ToListAsync(cancellationToken);

            // Only submissions linked to an order contribute ids to GetOrderMetaAsync.
            var orderIds = submissions.Where(x => x.OrderId is not null).Select(x => x.OrderId!.Value).ToArray();
            var orderMeta = await GetOrderMetaAsync(db, orderIds, cancellationToken);

            // These keys only decide whether reception meta is loaded at all; the lookup itself
            // covers every pending request code of one business.
            var reqFilterKeys = submissions
                .Where(x => x.LinkedSourceType == ProductFeedbackLinkedSourceType.ReceptionGuestRequest
                    && x.NormalizedEmail == null            // guest portal submissions have no email
                    && x.OrderId == null                    // exclude POS reception submissions
                    && x.LinkedSourceIdentifier is not null)
                .Select(x => x.LinkedSourceIdentifier!)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            // That business is the one of the newest submission, so requests of other businesses
            // are absent from the lookup. With no qualifying keys, an empty dictionary is used.
            var reqFilterMeta = reqFilterKeys.Length > 0
                ? await GetReceptionFilterMetaAsync(db, submissions.Select(x => x.BusinessId).FirstOrDefault(), cancellationToken)
                : [];

            // A submission without an order looks up Guid.Empty and falls back to a null type,
            // floor and room 0, and a null status. ResolveFeedbackMeta adds the reception context
            // only when the identifier matches a loaded confirmation code.
            var feedback = submissions.Select(x => new RoomGuestFeedbackResponse(
                x.Id,
                x.Content,
                StringEnumConverter.Convert<ProductFeedbackCategory, RoomFeedbackCategory>(x.Category),
                StringEnumConverter.Convert<ProductFeedbackPriority, RoomFeedbackPriority>(x.Priority),
                StringEnumConverter.Convert<ProductFeedbackStatus, RoomFeedbackStatus>(x.Status),
                StringEnumConverter.Convert<ProductFeedbackLinkedSourceType, RoomLinkedSourceType>(x.LinkedSourceType),
                x.LinkedSourceIdentifier,
                x.SelfReportedName,
                x.OrderId,
                orderMeta.TryGetValue(x.OrderId ?? Guid.Empty, out var orderMetaValue) ? orderMetaValue.Type : null,
                orderMeta.TryGetValue(x.OrderId ?? Guid.Empty, out var floorMetaValue) ? floorMetaValue.FloorNumber : 0,
                orderMeta.TryGetValue(x.OrderId ?? Guid.Empty, out var roomMeta) ? roomMeta.RoomNumber : 0,
                orderMeta.TryGetValue(x.OrderId ?? Guid.Empty, out var statusMeta) ? statusMeta.Status : null,
                x.NormalizedEmail ?? null,
                x.CreatedAt,
                x.UpdatedAt,
                ResolveFeedbackMeta(x, reqFilterMeta)
            )).ToList();

            return Results.Ok(feedback);
        });

        // Requires an email and content. The business comes from the newest registration for that
        // email; with no registration, the first business row the database returns is used, and
        // only an empty table gives 422.
        room.MapPost("/feedback", async (
            CreateRoomGuestFeedbackRequest request,
            AlbetroDbContext db,
            CancellationToken cancellationToken) =>
        {
            if (string.IsNullOrWhiteSpace(request.ContactEmail) || string.IsNullOrWhiteSpace(request.Content))
            {
                return Results.BadRequest(new { error = "contactEmail and content are required." });
            }

            var normalizedEmail = request.ContactEmail.Trim().ToLowerInvariant();
            var registration = await db.Set<ServiceOrderWorkflow>()
                .AsNoTracking()
                .Where(x => x.ServiceType == AccommodationExpenseWorkflowDiscriminators.GuestRegistrationServiceType && x.NormalizedContactEmail == normalizedEmail)
                .OrderByDescending(x => x.CreatedAt)
                .FirstOrDefaultAsync(cancellationToken);

            var business = registration is not null
                ? await db.LegacyBusinesses.FirstOrDefaultAsync(x => x.Id == registration.BusinessId, cancellationToken)
                : await db.LegacyBusinesses.FirstOrDefaultAsync(cancellationToken);

            if (business is null)
            {
                return Results.UnprocessableEntity(new { error = "A registered tenant business is required before room feedback can be created." });
            }

            var submission = new LegacyProductFeedbackSubmission(
                business.Id,
                StringEnumConverter.Convert<RoomFeedbackCategory, ProductFeedbackCategory>(request.Category),
                StringEnumConverter.Convert<RoomFeedbackPriority, ProductFeedbackPriority>(request.Priority),
                request.Content,
                normalizedEmail,
                request.OrderId,
                StringEnumConverter.Convert<RoomLinkedSourceType, ProductFeedbackLinkedSourceType>(request.LinkedSourceType),
                request.LinkedSourceIdentifier,
                request.SelfReportedName);

            db.LegacyProductFeedbackSubmissions.Add(submission);
            await db.SaveChangesAsync(cancellationToken);

            // The reply states status New and leaves type, floor, room and order status empty, as
            // the list does for submissions without an order.
            return Results.Ok(new RoomGuestFeedbackResponse(
                submission.Id,
                submission.Content,
                request.Category,
                request.Priority,
                RoomFeedbackStatus.New,
                request.LinkedSourceType,
                submission.LinkedSourceIdentifier,
                submission.SelfReportedName,
                submission.OrderId,
                null,
                0,
                0,
                null,
                submission.NormalizedEmail,
                submission.CreatedAt,
                submission.UpdatedAt));
        });

        // Looks the submission up by id alone and passes null for any category, priority or status
        // the request omits; Content is passed as given.
        room.MapPut("/feedback/{feedbackId:guid}", async (
            Guid feedbackId,
            UpdateRoomGuestFeedbackRequest request,
            AlbetroDbContext db,
            CancellationToken cancellationToken) =>
        {
            var submission = await db.LegacyProductFeedbackSubmissions
                .FirstOrDefaultAsync(x => x.Id == feedbackId, cancellationToken);

            if (submission is null)
            {
                // An unknown id yields 404.
                return Results.NotFound(new { error = "Room guest request not found." });
            }

            submission.ApplyUpdate(
                request.Category is null ? null : StringEnumConverter.Convert<RoomFeedbackCategory, ProductFeedbackCategory>(request.Category),
                request.Priority is null ? null : StringEnumConverter.Convert<RoomFeedbackPriority, ProductFeedbackPriority>(request.Priority),
                request.Status is null ? null : StringEnumConverter.Convert<RoomFeedbackStatus, ProductFeedbackStatus>(request.Status),
                request.Content);

            await db.SaveChangesAsync(cancellationToken);

            // The reply is rebuilt from the tracked entity after saving, so it shows the values
            // ApplyUpdate left on it.
            return Results.Ok(new RoomGuestFeedbackResponse(
                submission.Id,
                submission.Content,
                StringEnumConverter.Convert<ProductFeedbackCategory, RoomFeedbackCategory>(submission.Category),
                StringEnumConverter.Convert<ProductFeedbackPriority, RoomFeedbackPriority>(submission.Priority),
                StringEnumConverter.Convert<ProductFeedbackStatus, RoomFeedbackStatus>(submission.Status),
                StringEnumConverter.Convert<ProductFeedbackLinkedSourceType, RoomLinkedSourceType>(submission.LinkedSourceType),
                submission.LinkedSourceIdentifier,
                submission.SelfReportedName,
                submission.OrderId,
                null,
                0,
                0,
                null,
                submission.NormalizedEmail,
                submission.CreatedAt,
                submission.UpdatedAt));
        });

        // Answers like the v1 context endpoint, but here the credential filter also applies.
        room.MapGet("/context", (HttpContext context) =>
        {
            var user = GetCurrentUser(context, users);
            return Results.Ok(new
            {
                roomLabel = user.RoomLabel,
                floorNumber = user.FloorNumber,
                roomReference = user.RoomReference
            });
        });

        // Creates an order through the same steps as POST /api/room/orders, with three
        // differences. Every success, including a repeated ClientRequestId, returns an empty 200.
        // Menu rows are checked against the number of request lines. OriginReference is always the
        // generated guest.order reference.
        room.MapPost("/orders/receive", async (
            RoomGuestOrderRequest request,
            AlbetroDbContext db,
            CancellationToken cancellationToken) =>
        {
            if (request.Items is null || request.Items.Count == 0)
            {
                return Results.BadRequest(new { error = "items is required." });
            }

            var normalizedEmail = (request.ContactEmail ?? string.Empty).Trim().ToLowerInvariant();
            var workflowQuery = db.Set<ServiceOrderWorkflow>()
                .Where(x => x.ServiceType == AccommodationExpenseWorkflowDiscriminators.GuestRegistrationServiceType);

            var recentWindow = DateTimeOffset.UtcNow.AddHours(-8);
            if (!string.IsNullOrWhiteSpace(normalizedEmail))
            {
                workflowQuery = workflowQuery.Where(x =>
                    x.NormalizedContactEmail == normalizedEmail &&
                    x.CreatedAt >= recentWindow);
            }
            else
            {
                workflowQuery = workflowQuery.Where(x => x.CreatedAt >= recentWindow);
            }

            var workflow = await workflowQuery
                .OrderByDescending(x => x.CreatedAt)
                .FirstOrDefaultAsync(cancellationToken);

            if (workflow is null)
            {
                return Results.UnprocessableEntity(new { error = "No active room registration was found for this contact email and time window." });
            }

            var business = await db.LegacyBusinesses.FirstOrDefaultAsync(x => x.Id == workflow.BusinessId, cancellationToken);
            if (business is null)
            {
                return Results.UnprocessableEntity(new { error = "Settled accommodation workflow did not resolve to an active business." });
            }

            if (!string.IsNullOrWhiteSpace(request.ClientRequestId))
            {
                var existing = await db.Orders
                    .AsNoTracking()
                    .Where(x => x.BusinessId == business.Id && x.ClientRequestId == request.ClientRequestId)
                    .OrderByDescending(x => x.CreatedAt)
                    .FirstOrDefaultAsync(cancellationToken);

                if (existing is not null)
                {
                    return Results.Ok();
                }
            }

            var menuItemIds = request.Items.Select(x => x.MenuItemId).ToArray();
            var menuItems = await db.LegacyMenuItems
                .Where(x => x.BusinessId == business.Id && menuItemIds.Contains(x.Id) && x.IsActive)
                .ToListAsync(cancellationToken);

            // Rows are matched per distinct id but compared with the raw line count, so a request
            // listing the same menu item twice is rejected with 400.
            if (menuItems.Count != request.Items.Count)
            {
                return Results.BadRequest(new { error = "One or more requested menu items are unavailable for this active tenant business." });
            }

            var lines = new List<SalesOrderItemDraft>();
            var subtotal = 0m;
            foreach (var requestedItem in request.Items)
            {
                var menuItem = menuItems.Single(x => x.Id == requestedItem.MenuItemId);
                var quantity = Math.Max(1, requestedItem.Quantity);
                var lineTotal = menuItem.Price * quantity;
                subtotal += lineTotal;
                lines.Add(new SalesOrderItemDraft(
                    menuItem.Id,
                    menuItem.ItemName,
                    menuItem.Price,
                    quantity,
                    lineTotal,
                    requestedItem.Notes));
            }

            var primaryBranch = await db.LegacyBranches
                .Where(x => x.BusinessId == business.Id && x.IsPrimary && x.IsActive)
                .OrderBy(x => x.CreatedAt)
                .FirstOrDefaultAsync(cancellationToken);

            var targetRoom = await db.LegacyRooms
                .FirstOrDefaultAsync(x => x.Id == workflow.RoomId, cancellationToken);

            var deviceIdentifier = $"settled-auth:{workflow.BusinessId}:{workflow.RoomId}";
            var registeredDevice = await db.LegacyDevices
                .FirstOrDefaultAsync(x => x.BusinessId == business.Id && x.DeviceIdentifier == deviceIdentifier, cancellationToken);

            if (registeredDevice is null)
            {
                registeredDevice = new LegacyDevice(
                    business.Id,
                    $"Settled Authentication Session {workflow.RoomNumber}",
                    DevicePlatform.Other,
                    deviceIdentifier,
                    "1.0.0",
                    primaryBranch?.Id);
                db.LegacyDevices.Add(registeredDevice);
            }
            else
            {
                registeredDevice.Touch("1.0.0");
                if (primaryBranch is not null)
                {
                    registeredDevice.AssignBranch(primaryBranch.Id);
                }
            }

            var taxAmount = 0m;
            var salesInvoice = new SalesInvoice(
                business.Id,
                $"REQ-ACC-{workflow.BusinessId.ToString("N")[..6].ToUpperInvariant()}-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}-F{workflow.FloorNumber:00}-R{workflow.RoomNumber:00}",
                DateTimeOffset.UtcNow.AddHours(workflow.RoomNumber % 2 == 0 ? 2 : 0),
                $"Room {workflow.RoomNumber} (Guest Portal)",
                workflow.RoomNumber % 2 == 0 ? SalesInvoiceStatus.Confirmed : SalesInvoiceStatus.Pending,
                PaymentMethod.Other,
                request.Notes,
                deviceId: registeredDevice.Id);

            var order = new SalesOrder(
                business.Id,
                primaryBranch?.Id ?? targetRoom?.BranchId ?? Guid.Empty,
                OrderSource.Device,
                request.ContactEmail is null ? null : $"{request.ContactEmail} | {request.Notes}",
                currencyCode: request.Currency ?? "PHP",
                deviceId: registeredDevice.Id,
                clientRequestId: request.ClientRequestId,
                originApp: "Albetro.RoomAccommodation",
                originReference: $"guest.order.f{workflow.FloorNumber:00}.r{workflow.RoomNumber:00}.{DateTimeOffset.UtcNow:yyyyMMddHHmmss}",
                roomId: workflow.RoomId);
            order.SetGuestWorkflow(salesInvoice.Id, salesInvoice.InvoiceNumber);
            order.ApplyTotals(subtotal, taxAmount);

            foreach (var line in lines)
            {
                order.AddItem(line);
            }

            salesInvoice.AddItem(new InvoiceItemDraft(
                $"Room 302 settled authentication order - {menuItems.Count} items",
                lines.Count,
                subtotal,
                TaxRate: 0));
            salesInvoice.ApplyTotals(subtotal, subtotal, 0);

            order.MarkSubmitted(DateTimeOffset.UtcNow);
            order.SetStatus(OrderLifecycleStatus.Submitted);

            db.SalesInvoices.Add(salesInvoice);
            db.Orders.Add(order);
            db.Set<ServiceOrderWorkflow>().Add(workflow.WithIssuedOrder(order.Id, salesInvoice.Id));
            await db.SaveChangesAsync(cancellationToken);

            return Results.Ok();
        });

        // Same tracking logic as the v1 status endpoint without the user lookup; access rests on
        // the group's credential filter.
        room.MapGet("/orders/{orderId:guid}/status", async (
            Guid orderId,
            AlbetroDbContext db,
            CancellationToken cancellationToken) =>
        {
            var order = await db.Orders
                .AsNoTracking()
                .Include(x => x.Items)
                .FirstOrDefaultAsync(x => x.Id == orderId, cancellationToken);

            if (order is null)
            {
                return Results.Ok(new
                {
                    orderId,
                    status = "cancelled",
                    lastUpdated = (DateTimeOffset?)null
                });
            }

            Guid? businessId = null;
            if (db.LegacyBusinesses.Any(x => x.Id == order.BusinessId))
            {
                businessId = order.BusinessId;
            }

            var workflow = order.ExpenseWorkflow;

            var fallbackReference = OrderReferenceResolver.BuildDisplayOrderReference(
                detailCode: null,
                workflow: workflow,
                orderId: order.Id,
                businessId: businessId);

            var displayOrderReference = PreparationDisplayIdentifierResolver.Resolve(
                preparationTicketCode: null,
                fallbackReference: fallbackReference,
                orderId: order.Id,
                issuedAt: order.CreatedAt);

            var preparationStatus = await db.PreparationTickets
                .AsNoTracking()
                .Where(x => x.OrderId == orderId)
                .OrderByDescending(x => x.ExpectedReadyAt ?? x.CreatedAt)
                .Select(x => (PreparationTicketStatus?)x.Status)
                .FirstOrDefaultAsync(cancellationToken);

            var preparationStage = preparationStatus?.ToString();

            string status;
            if (preparationStatus is PreparationTicketStatus.Served or PreparationTicketStatus.Cancelled)
            {
                status = MapStatus(order.Status).ToString().ToLowerInvariant();
            }
            else
            {
                var activeStatuses = new[] { PreparationTicketStatus.Pending, PreparationTicketStatus.Preparing, PreparationTicketStatus.Ready };
                var hasActive = await db.PreparationTickets.AnyAsync(x => x.OrderId == orderId && activeStatuses.Contains(x.Status), cancellationToken);
                status = hasActive ? "submitted" : MapStatus(order.Status).ToString().ToLowerInvariant();
            }

            var lastUpdated = order.SubmittedAt ?? order.CreatedAt;

            return Results.Ok(new RoomOrderTrackingResponse(
                order.Id,
                displayOrderReference,
                status,
                preparationStage,
                lastUpdated));
        });

        // Reception routes repeat the credential check of the room group.
        var reception = app.MapGroup("/api/reception").WithTags("Reception Accommodation");

        reception.AddEndpointFilter(async (context, next) =>
        {
            var http = context.HttpContext;
            var credential = http.Request.Headers["X-Albetro-Credential"].ToString().Trim();
            var expected = backupExportProtectionService.GetRoomAccommodationApiCredential();

            const string unauthorizedMessage = "Invalid bearer credential.";
            if (string.IsNullOrWhiteSpace(credential) || string.IsNullOrWhiteSpace(expected))
            {
                http.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return Results.Text(unauthorizedMessage);
            }

            var providedBytes = Encoding.UTF8.GetBytes(credential);
            var expectedBytes = Encoding.UTF8.GetBytes(expected);
            if (providedBytes.Length != expectedBytes.Length ||
                !CryptographicOperations.FixedTimeEquals(providedBytes, expectedBytes))
            {
                http.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return Results.Text(unauthorizedMessage);
            }

            return await next(context);
        });

        // businessId is a required Guid bound from the query string, and only that business's
        // pending requests are listed.
        reception.MapGet("/accommodation-requests", async (
            Guid businessId,
            AlbetroDbContext db,
            CancellationToken cancellationToken) =>
        {
            return Results.Ok(new ReceptionAccommodationRequestsResponse(
                await GetReceptionRequestResponsesAsync(db, businessId, cancellationToken)));
        });

        return app;
    }

    /// <summary>
    /// Looks up the caller by the X-Room-User header value, using whatever key comparer the
    /// supplied dictionary has. A blank or unknown name throws OperationCanceledException instead
    /// of returning an HTTP result.
    /// </summary>
    private static RoomAccommodationUser GetCurrentUser(HttpContext httpContext, IReadOnlyDictionary<string, RoomAccommodationUser> users)
    {
        var username = httpContext.Request.Headers["X-Room-User"].ToString();
        if (string.IsNullOrWhiteSpace(username) || !users.TryGetValue(username, out var user))
        {
            throw new OperationCanceledException("Missing or invalid room user context.");
        }

        return user;
    }

    /// <summary>
    /// Only Submitted maps to Submitted; every other lifecycle value, Draft included, reports
    /// Pending.
    /// </summary>
    private static OrderStatus MapStatus(OrderLifecycleStatus status) =>
        status switch
        {
            OrderLifecycleStatus.Submitted => OrderStatus.Submitted,
            _ => OrderStatus.Pending
        };

    /// <summary>
    /// Returns floor and room context for a reception-request submission that has no order, when
    /// its LinkedSourceIdentifier is a confirmation code in the lookup; any other submission gets
    /// null. Unlike the key filter in the feedback list, it ignores NormalizedEmail. A null
    /// RoomReference becomes an empty string.
    /// </summary>
    private static RoomGuestRequestContext? ResolveFeedbackMeta(
        LegacyProductFeedbackSubmission x,
        Dictionary<string, ReceptionFilterMeta> reqFilterLookup)
    {
        if (x.LinkedSourceType == ProductFeedbackLinkedSourceType.ReceptionGuestRequest
            && x.OrderId is null
            && x.LinkedSourceIdentifier is not null
            && reqFilterLookup.TryGetValue(x.LinkedSourceIdentifier, out var meta))
        {
            return new RoomGuestRequestContext
            {
                FloorNumber = meta.FloorNumber,
                RoomNumber = meta.RoomReference ?? ""
            };
        }

        return null;
    }
}
