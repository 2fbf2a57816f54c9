/*
 * Serves a business's stock HTTP API: item list, creation, manual movements, movement history, a
 * printed purchase list, recipe read and replace, a period report and alerts. Each handler shown
 * first calls AuthorizeAsync and returns its error result unchanged. Writes are keyed by a client
 * CommandId: create and print look up the earlier result for that id and return it, and a
 * unique-index violation on the id during save becomes a replay or a 409. Manual movements run
 * inside an execution-strategy retry with a transaction and a row lock on the item. The report
 * works out opening and closing balances backwards from the current quantity, using movement sums
 * computed in the database.
 */
using System.Globalization;
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Printing;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static partial class StockEndpoints
{
    /// <summary>
    /// Reason text of the opening-balance count movement written by CreateAsync. The report
    /// compares against this exact string to leave those rows out of adjustments and balance
    /// back-calculation, so changing it stops existing rows from being recognised.
    /// </summary>
    internal const string OpeningBalanceReason = "Açılış bakiyesi";

    internal const int MaxStockAlertItems = 100;

    /// <summary>
    /// Upper bound on rows returned by ListMovementsAsync.
    /// </summary>
    private const int MaxListedMovements = 100;

    /// <summary>
    /// Bound on purchase-list lines: PrintPurchaseListAsync accepts 1 to this many distinct items.
    /// </summary>
    internal const int MaxPurchaseListLines = 60;

    /// <summary>
    /// Audit event type written on item creation and searched for by CreatedItemAsync.
    /// </summary>
    private const string ItemCreatedEvent = "stock.item_created";

    /// <summary>
    /// Limit on the trimmed Reason length of a manual movement.
    /// </summary>
    private const int MaxReasonLength = 500;

    /// <summary>
    /// Both groups constrain businessId, and item routes constrain itemId, to GUIDs, so
    /// "purchase-list" can never bind as an item id and non-GUID segments simply do not match.
    /// </summary>
    public static IEndpointRouteBuilder MapStockEndpoints(this IEndpointRouteBuilder routes)
    {
        var item = routes.MapGroup("/api/v1/businesses/{businessId:guid}/stock-items");
        item.MapGet("", ListAsync);
        item.MapPost("", CreateAsync);
        item.MapPut("/{itemId:guid}", UpdateAsync);
        item.MapPost("/{itemId:guid}/movements", AddMovementAsync);
        item.MapGet("/{itemId:guid}/movements", ListMovementsAsync);
        item.MapPost("/purchase-list/print", PrintPurchaseListAsync);

        var recipe = routes.MapGroup("/api/v1/businesses/{businessId:guid}/products/{productId:guid}/recipe");
        recipe.MapGet("", GetRecipeAsync);
        recipe.MapPut("", UpdateRecipeAsync);

        routes.MapGet("/api/v1/businesses/{businessId:guid}/stock-report", GetStockReportAsync);
        routes.MapGet("/api/v1/businesses/{businessId:guid}/stock-alerts", GetStockAlertsAsync);
        return routes;
    }

    /// <summary>
    /// Returns at most four names of recipe ingredients that are inactive but not deleted, ordered
    /// by name. The inner join drops recipe lines whose stock item row is absent, so the result is
    /// a sample for a message, not a full count.
    /// </summary>
    internal static Task<List<string>> PassiveRecipeIngredientsAsync(Guid businessId, Guid productId, AlbetroDbContext db, CancellationToken cancellationToken) =>
        (from line in db.RecipeLines.AsNoTracking()
         join item in db.StockItems.AsNoTracking() on line.StockItemId equals item.Id
         where line.BusinessId == businessId && line.ProductId == productId && !item.IsActive && !item.IsDeleted
         orderby item.Name
         select item.Name).Take(4).ToListAsync(cancellationToken);

    private static async Task<IResult> PrintPurchaseListAsync(Guid businessId, PrintPurchaseListRequest request, HttpContext context, AlbetroDbContext db, SessionAuthService auth, CancellationToken cancellationToken)
    {
        var (principal, error) = await AuthorizeAsync(context, businessId, db, auth, cancellationToken);
        if (error is not null) return error;
        var requested = request.Lines ?? [];
        var errors = new Dictionary<string, string[]>();
        if (request.CommandId == Guid.Empty) errors["CommandId"] = ["Komut kimliği zorunludur."];
        // "is > Max or 0" rejects both an empty list and more than 60 lines. The Distinct count
        // catches repeats: three lines where two share an item give 2 != 3 and fail.
        if (requested.Count is > MaxPurchaseListLines or 0 || requested.Select(x => x.StockItemId).Distinct().Count() != requested.Count)
            errors["Lines"] = [$"Listede 1-{MaxPurchaseListLines} malzeme olur; her malzeme bir kez."];
        // Quantities must lie in (0, 1,000,000].
        if (requested.Any(x => x.Quantity is <= 0 or > 1_000_000))
            errors["Quantity"] = ["Miktar sıfırdan büyük olmalıdır."];
        if (errors.Count > 0) return TypedResults.ValidationProblem(errors);

        // Idempotent replay: a job already stored for this CommandId in this business is returned
        // as is, without re-reading the requested lines.
        var existing = await db.PrintJobs.AsNoTracking().SingleOrDefaultAsync(
            x => x.IdempotencyKey == request.CommandId && x.BusinessId == businessId, cancellationToken);
        if (existing != null) return Results.Ok(PrinterEndpoints.ToPrintJobResponse(existing));

        var ids = requested.Select(x => x.StockItemId).ToList();
        var items = await db.StockItems.AsNoTracking()
            .Where(x => x.BusinessId == businessId && !x.IsDeleted && ids.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, cancellationToken);
        // The ids are distinct at this point, so a count mismatch means at least one item is
        // deleted, absent or belongs to another business.
        if (items.Count != ids.Count)
            return TypedResults.Conflict(new { message = "Malzemeler bu arada değişti; Alınacaklar'ı yeniden açın." });
        // The list prints on whichever printer holds the Check role for the business; with none
        // assigned, nothing is queued.
        var assignment = await db.PrinterRoleAssignments.AsNoTracking().SingleOrDefaultAsync(
            x => x.BusinessId == businessId && x.Role == PrinterRole.Check, cancellationToken);
        if (assignment == null) return TypedResults.Conflict(new { message = "Adisyon yazıcısı seçilmemiş; Yazıcılar ekranından Adisyon yazıcısını seçin." });
        var businessName = await db.Businesses.Where(x => x.Id == businessId).Select(x => x.Name).SingleAsync(cancellationToken);
        // The payload is typed as a test page with blank receipt fields, carrying a heading and
        // one PurchaseLine text per requested item, in request order.
        var payload = new ReceiptPayload(PrintJobType.TestPage, businessName, "", 0, null, DateTimeOffset.UtcNow, [], 0, false, null, null, null, 0, 0, 0, 0, 0, null, null, false,
            "ALINACAKLAR", requested.Select(x => PurchaseLine(items[x.StockItemId], x.Quantity)).ToList(), false, 0, 0);
        var job = new PrintJob
        {
            BusinessId = businessId,
            PrinterId = assignment.PrinterId,
            Type = PrintJobType.TestPage,
            Status = PrintJobStatus.Queued,
            IdempotencyKey = request.CommandId,
            PayloadJson = System.Text.Json.JsonSerializer.Serialize(payload, ReceiptSerialization.Options)
        };
        db.PrintJobs.Add(job);
        // The job is saved as Queued, and the response has the same shape as a replay.
        await db.SaveChangesAsync(cancellationToken);
        return Results.Ok(PrinterEndpoints.ToPrintJobResponse(job));
    }

    /// <summary>
    /// Builds one printed line. The state suffix depends on the on-hand quantity: negative, zero,
    /// or the amount held. Example: item Süt, unit L, on hand 2.5, requested 6 gives "Süt: 6 L
    /// (elde 2,5 L)"; with a null quantity only the name and state are printed.
    /// </summary>
    internal static string PurchaseLine(StockItem item, decimal? quantity)
    {
        var state = item.Quantity < 0 ? "eksiye düştü, sayımı gözden geçirin" :
            item.Quantity == 0 ? "bitti" : $"elde {FormatPurchaseQuantity(item.Quantity)} {item.Unit}";
        return quantity is null ? $"{item.Name}: {state}" : $"{item.Name}: {FormatPurchaseQuantity(quantity.Value)} {item.Unit} ({state})";
    }

    /// <summary>
    /// "0.###" rounds to three decimals and drops trailing zeros, and tr-TR uses a comma separator,
    /// so 1.2500 prints as "1,25".
    /// </summary>
    private static string FormatPurchaseQuantity(decimal value) => value.ToString("0.###", CultureInfo.GetCultureInfo("tr-TR"));

    /// <summary>
    /// Checks run in a fixed order: no session gives 401; inventory disabled gives 409 with code
    /// inventory_disabled; no management permission gives 403. A missing settings row reads as
    /// false through SingleOrDefaultAsync and is treated as disabled. On success Principal is
    /// non-null, which callers rely on with "!".
    /// </summary>
    internal static async Task<(SessionPrincipal? Principal, IResult? Error)> AuthorizeAsync(HttpContext context, Guid businessId, AlbetroDbContext db, SessionAuthService auth, CancellationToken cancellationToken)
    {
        var principal = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        if (principal is null) return (null, TypedResults.Json(new { message = "Oturum gerekli." }, statusCode: StatusCodes.Status401Unauthorized));

        var inventoryEnabled = await db.BusinessSettings.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .Select(x => x.InventoryEnabled)
            .SingleOrDefaultAsync(cancellationToken);
        if (!inventoryEnabled) return (null, TypedResults.Json(new { code = "inventory_disabled", message = "Stok modülü kapalı." }, statusCode: StatusCodes.Status409Conflict));
        if (!await PermissionGate.AllowsAsync(db, businessId, principal, Permission.Management, cancellationToken))
            return (null, TypedResults.Json(new { message = "Stok yönetimi için yönetim yetkisi gerekir." }, statusCode: StatusCodes.Status403Forbidden));
        return (principal, null);
    }

    /// <summary>
    /// Inactive items are never low. An active item is low at zero or below, or at or below its
    /// threshold when one is set. Example: quantity 3 with minimum 3 is low; quantity 0.5 with no
    /// minimum is not.
    /// </summary>
    private static bool IsLow(StockItem item) => item.IsActive && (item.Quantity <= 0 || item.MinQuantity is { } min && item.Quantity <= min);

    private static StockItemResponse ToResponse(StockItem item) => new(
        item.Id, item.Name, item.Unit, item.Quantity, item.MinQuantity, item.CostKurus, IsLow(item), item.IsActive, item.UpdatedAt);

    /// <summary>
    /// Returns every non-deleted item, inactive ones included, in name order and without paging.
    /// </summary>
    private static async Task<IResult> ListAsync(Guid businessId, HttpContext context, AlbetroDbContext db, SessionAuthService auth, CancellationToken cancellationToken)
    {
        var (principal, error) = await AuthorizeAsync(context, businessId, db, auth, cancellationToken);
        if (error is not null) return error;
        var items = await db.StockItems.AsNoTracking()
            .Where(x => x.BusinessId == businessId && !x.IsDeleted)
            .OrderBy(x => x.Name)
            .ToListAsync(cancellationToken);
        return Results.Ok(items.Select(ToResponse).ToList());
    }

    /// <summary>
    /// Only these types may be posted by hand; "sale" and "void_restore", which the report also
    /// sums, are not in this list.
    /// </summary>
    private static readonly string[] ManualMovementTypes = ["purchase", "waste", "adjustment", "count"];
    /// <summary>
    /// Absolute bound on a movement quantity, applied in either direction by QuantityLimitError.
    /// </summary>
    private const decimal MaxQuantity = 1_000_000_000m;

    /// <summary>
    /// Trim removes the trailing space when unit is empty, so "5 " becomes "5".
    /// </summary>
    internal static string StockAlertSummary(decimal quantity, string unit) =>
        $"{CafeEndpoints.FormatStockQuantity(quantity)} {unit}".Trim();

    /// <summary>
    /// Materyal oluşturur. Adı mağaza içinde eşsizdir: aynı adla ikinci kayıt,
    /// mevcut bakiyenin üzerine yazılmak yerine 422 ile reddedilir.
    /// </summary>
    private static async Task<IResult> CreateAsync(
        Guid businessId,
        CreateStockItemRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        var (principal, authError) = await AuthorizeAsync(context, businessId, db, auth, cancellationToken);
        if (authError is not null)
        {
            return authError;
        }

        // Null name or unit becomes empty and fails the length checks below, and lengths are
        // measured after trimming.
        var name = request.Name?.Trim() ?? "";
        var unit = request.Unit?.Trim() ?? "";
        var errors = new Dictionary<string, string[]>();
        if (name.Length is 0 or > 160)
        {
            errors["Name"] = ["Malzeme adı 1-160 karakter olmalıdır."];
        }
        if (unit.Length is 0 or > 24)
        {
            errors["Unit"] = ["Birim 1-24 karakter olmalıdır."];
        }
        // Only the signs of the opening quantity, threshold and cost are checked here; zero is
        // allowed for each.
        if (request.InitialQuantity < 0)
        {
            errors["InitialQuantity"] = ["Başlangıç miktarı negatif olamaz."];
        }
        if (request.MinQuantity is { } min && min < 0)
        {
            errors["MinQuantity"] = ["Eşik negatif olamaz."];
        }
        if (request.CostKurus < 0)
        {
            errors["CostKurus"] = ["Maliyet negatif olamaz."];
        }
        if (errors.Count > 0)
        {
            return Results.ValidationProblem(errors);
        }
        // An empty CommandId is replaced by a fresh one, so such a request never matches an
        // earlier creation; a supplied id is looked up first.
        var commandId = request.CommandId == Guid.Empty ? Guid.CreateVersion7() : request.CommandId;
        var replayed = await CreatedItemAsync(db, businessId, commandId, cancellationToken);
        if (replayed is not null)
        {
            return replayed;
        }
        // A non-null result from the name and unit check is returned as the response, and nothing
        // is written.
        var taken = await NameAndUnitTakenAsync(db, businessId, name, unit, null, true, cancellationToken);
        if (taken is not null)
        {
            return taken;
        }

        var now = DateTimeOffset.UtcNow;
        var item = new StockItem
        {
            Id = Guid.CreateVersion7(),
            BusinessId = businessId,
            Name = name,
            Unit = unit,
            Quantity = request.InitialQuantity,
            MinQuantity = request.MinQuantity,
            CostKurus = request.CostKurus,
            IsActive = true,
            CreatedAt = now,
            UpdatedAt = now,
        };
        // The item, its optional opening movement and the audit event are added to the context and
        // stored together by the single SaveChangesAsync below.
        db.StockItems.Add(item);
        // Açılış bakiyesi raporlarda sayım sınıfı olarak görünür.
        if (request.InitialQuantity != 0)
        {
            // Written only for a non-zero opening quantity. QuantityDelta equals QuantityAfter
            // because the item starts from zero. The actor is stored as a user id for non-web
            // principals and as a display label for web users.
            db.StockMovements.Add(new StockMovement
            {
                Id = Guid.CreateVersion7(),
                BusinessId = businessId,
                StockItemId = item.Id,
                CommandId = commandId,
                QuantityDelta = request.InitialQuantity,
                QuantityAfter = request.InitialQuantity,
                MovementType = "count",
                Reason = OpeningBalanceReason,
                ActorUserId = principal!.IsWebUser ? null : principal.UserId,
                ActorLabel = principal.IsWebUser ? principal.DisplayName : null,
                OccurredAt = now,
            });
        }
        // The audit event is always added, so CreatedItemAsync can still find a creation that had
        // a zero opening quantity and therefore no movement.
        db.AuditEvents.Add(new AuditEvent
        {
            BusinessId = businessId,
            ActorUserId = principal!.IsWebUser ? null : principal.UserId,
            ActorLabel = principal.IsWebUser ? principal.DisplayName : null,
            CommandId = commandId,
            EventType = ItemCreatedEvent,
            EntityType = "StockItem",
            EntityId = item.Id,
            DataJson = JsonSerializer.Serialize(new { item.Name, item.Unit, item.Quantity }),
            OccurredAt = now,
        });
        // If a concurrent request with the same CommandId saved first, a unique index rejects this
        // save. The tracker is cleared so the unsaved entities do not linger; then the earlier
        // result is replayed, or 409 is returned when the id belongs to some other operation.
        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException exception) when (IsCommandIdTaken(exception))
        {
            db.ChangeTracker.Clear();
            var replay = await CreatedItemAsync(db, businessId, commandId, cancellationToken);
            return replay ?? CommandIdTaken();
        }
        return Results.Ok(ToResponse(item));
    }

    /// <summary>
    /// Bu komutun oluşturduğu materyal varsa onu, yoksa null döner. Yanıt kaybolmuş
    /// olabilir; istemci aynı CommandId ile tekrar dener.
    /// </summary>
    private static async Task<IResult?> CreatedItemAsync(
        AlbetroDbContext db,
        Guid businessId,
        Guid commandId,
        CancellationToken cancellationToken)
    {
        // Looks first for any movement carrying this CommandId, whatever its type, then falls back
        // to the item-created audit event. The item lookups do not filter IsDeleted, so a
        // soft-deleted item is still returned.
        var replayMovement = await db.StockMovements
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.BusinessId == businessId && x.CommandId == commandId, cancellationToken);
        if (replayMovement is not null)
        {
            var replayedItem = await db.StockItems
                .AsNoTracking()
                .FirstOrDefaultAsync(
                    x => x.BusinessId == businessId && x.Id == replayMovement.StockItemId,
                    cancellationToken);
            return replayedItem is null ? null : Results.Ok(ToResponse(replayedItem));
        }
        var replayEvent = await db.AuditEvents
            .AsNoTracking()
            .FirstOrDefaultAsync(
                x => x.BusinessId == businessId && x.CommandId == commandId && x.EventType == ItemCreatedEvent,
                cancellationToken);
        // The pattern covers both a missing event and an event whose EntityId is null; both yield
        // null.
        if (replayEvent?.EntityId is not { } createdId)
        {
            return null;
        }
        var createdItem = await db.StockItems
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.BusinessId == businessId && x.Id == createdId, cancellationToken);
        return createdItem is null ? null : Results.Ok(ToResponse(createdItem));
    }

    private static async Task<IResult> AddMovementAsync(
        Guid businessId,
        Guid itemId,
        StockMovementRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        var (principal, authError) = await AuthorizeAsync(context, businessId, db, auth, cancellationToken);
        if (authError is not null)
        {
            return authError;
        }

        // The type is trimmed and lower-cased before the check, so " Waste " is accepted as
        // "waste".
        var type = (request.Type ?? "").Trim().ToLowerInvariant();
        if (!ManualMovementTypes.Contains(type))
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["Type"] = ["Hareket tipi purchase, waste, adjustment veya count olmalıdır."],
            });
        }
        // Here an empty CommandId is rejected rather than generated, as it is in CreateAsync.
        if (request.CommandId == Guid.Empty)
        {
            return CommandIdError();
        }
        // Rejects a quantity above the absolute limit or with more than three decimals; zero and
        // negative values pass this check.
        if (QuantityLimitError(request.Quantity) is { } overLimit)
        {
            return overLimit;
        }
        // A null Reason is allowed; a non-null one is measured after trimming.
        if (request.Reason is { } reason && reason.Trim().Length > MaxReasonLength)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["Reason"] = [$"Not en çok {MaxReasonLength} karakter olabilir."],
            });
        }

        // The strategy may run the delegate again after a transient failure. Each attempt clears
        // the tracker and opens a new transaction, so a retry starts clean. The item row lock is
        // taken inside the transaction before the movement is recorded, so concurrent movements on
        // one item are handled one after another until commit.
        var strategy = db.Database.CreateExecutionStrategy();
        try
        {
            return await strategy.ExecuteAsync(async () =>
            {
                db.ChangeTracker.Clear();
                await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
                await StockRowLock.LockAsync(db, [itemId], cancellationToken);
                var result = await RecordStockMovementAsync(
                    itemId,
                    businessId,
                    request,
                    type,
                    principal!,
                    db,
                    cancellationToken
                );
                // The commit happens whatever IResult the recorder returned, including error
                // results.
                await transaction.CommitAsync(cancellationToken);
                return result;
            });
        }
        catch (DbUpdateException exception) when (IsCommandIdTaken(exception))
        {
            return CommandIdTaken();
        }
    }

    /// <summary>
    /// Stok hareketleri, en yeni önce. Kaydeden adı o anki kasiyer kaydından okunur.
    /// </summary>
    private static async Task<IResult> ListMovementsAsync(
        Guid businessId,
        Guid itemId,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        // An unknown itemId is not rejected; it just yields an empty list.
        var (_, authError) = await AuthorizeAsync(context, businessId, db, auth, cancellationToken);
        if (authError is not null)
        {
            return authError;
        }

        // The list is capped at MaxListedMovements, newest first, so older movements do not
        // appear.
        var movements = await db.StockMovements
            .AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.StockItemId == itemId)
            .OrderByDescending(x => x.OccurredAt)
            .Take(MaxListedMovements)
            .ToListAsync(cancellationToken);
        // The distinct actor ids are resolved in one query instead of one lookup per row.
        var userIds = movements
            .Where(x => x.ActorUserId is not null)
            .Select(x => x.ActorUserId!.Value)
            .Distinct()
            .ToList();
        // With no user ids, the database call is skipped and an empty dictionary is used.
        var names = userIds.Count == 0
            ? []
            : await db.Users.AsNoTracking()
                .Where(x => userIds.Contains(x.Id))
                .ToDictionaryAsync(x => x.Id, x => x.DisplayName, cancellationToken);
        // The actor shown is the current display name when the user row exists, otherwise the
        // stored ActorLabel. Rows written for a non-web user have a null label, so an id with no
        // matching user shows null.
        return Results.Ok(movements.Select(x =>
            new StockMovementResponse(
                x.Id,
                x.StockItemId,
                x.QuantityDelta,
                x.QuantityAfter,
                x.MovementType,
                x.Reason,
                x.ActorUserId is { } userId && names.TryGetValue(userId, out var name) ? name : x.ActorLabel,
                x.OccurredAt))
            .ToList());
    }

    private static string FormatQuantity(decimal value) =>
        value.ToString("0.###", CultureInfo.GetCultureInfo("tr-TR"));

    /// <summary>
    /// Bir ürünün reçetesi: satışta stoktan düşen miktarlar.
    /// </summary>
    private static async Task<IResult> GetRecipeAsync(
        Guid businessId,
        Guid productId,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        var (_, authError) = await AuthorizeAsync(context, businessId, db, auth, cancellationToken);
        if (authError is not null)
        {
            return authError;
        }

        // The recipe is built and returned after authorization alone; the product's existence is
        // not checked in this method.
        return Results.Ok(await BuildRecipeAsync(db, businessId, productId, cancellationToken));
    }

    /// <summary>
    /// Reçeteyi tamamen değiştirir. Satır listesi gönderilmezse hiçbir şey değişmez;
    /// boş liste reçeteyi kaldırır.
    /// </summary>
    private static async Task<IResult> UpdateRecipeAsync(
        Guid businessId,
        Guid productId,
        UpdateRecipeRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        var (principal, authError) = await AuthorizeAsync(context, businessId, db, auth, cancellationToken);
        if (authError is not null)
        {
            return authError;
        }
        // CommandId is required before anything else in the body is looked at.
        if (request.CommandId == Guid.Empty)
        {
            return CommandIdError();
        }
        // A null Lines list is rejected so that a missing field cannot clear a recipe; an empty
        // list is the explicit way to remove it.
        if (request.Lines is null)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["Lines"] = ["Reçete satırları gönderilmedi. Reçeteyi kaldırmak için boş liste gönderin."],
            });
        }

        try
        {
            // The whole recipe update, including its replay check, runs in one locked transaction
            // under the execution strategy, so a transient failure repeats it from the start.
            return await UpdateRecipeInTransactionAsync(businessId, productId, request, principal!, db, cancellationToken);
        }
        catch (DbUpdateException exception) when (IsCommandIdTaken(exception))
        {
            // Only a CommandId unique violation is turned into 409; other database errors
            // propagate.
            return CommandIdTaken();
        }
    }

    private static IResult CommandIdError()
    {
        return Results.ValidationProblem(new Dictionary<string, string[]>
        {
            ["CommandId"] = ["Komut kimliği gerekli."],
        });
    }

    /// <summary>
    /// Returned when a CommandId clashes with a different operation's stored record.
    /// </summary>
    private static IResult CommandIdTaken() =>
        Results.Conflict(new { error = "Bu komut kimliği başka bir işlem için kullanıldı." });

    /// <summary>
    /// Matches only a PostgreSQL unique violation on one of these two named indexes. Any other
    /// DbUpdateException, including other unique constraints, is not caught by the filters that use
    /// this.
    /// </summary>
    private static bool IsCommandIdTaken(DbUpdateException exception) =>
        exception.InnerException is PostgresException
        {
            SqlState: PostgresErrorCodes.UniqueViolation,
            ConstraintName: "IX_audit_events_CommandId_EventType" or "IX_stock_movements_CommandId"
        };

    private static IResult QuantityError(string message)
    {
        return Results.ValidationProblem(new Dictionary<string, string[]>
        {
            ["Quantity"] = [message],
        });
    }

    /// <summary>
    /// Example: 1.2345 rounds to 1.235, which differs, so it is rejected; 1.2300 equals its
    /// rounding and passes; -2,000,000,000 exceeds the bound by absolute value.
    /// </summary>
    private static IResult? QuantityLimitError(decimal quantity)
    {
        if (Math.Abs(quantity) > MaxQuantity)
        {
            return QuantityError("Miktar çok büyük.");
        }
        if (decimal.Round(quantity, 3) != quantity)
        {
            return QuantityError("Miktar en çok üç ondalık olabilir.");
        }
        return null;
    }

    /// <summary>
    /// Per item consumption, waste, purchase and adjustment over [from, to] with the opening and
    /// closing balances; the range defaults to the last 30 days.
    /// </summary>
    private static async Task<IResult> GetStockReportAsync(
        Guid businessId,
        DateTimeOffset? from,
        DateTimeOffset? to,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        var (_, authError) = await AuthorizeAsync(context, businessId, db, auth, cancellationToken);
        if (authError is not null) return authError;

        // Missing bounds default to now and to 30 days before the end. Both bounds are inclusive
        // in the period query below.
        var toValue = QueryTime.Utc(to) ?? DateTimeOffset.UtcNow;
        var fromValue = QueryTime.Utc(from) ?? toValue.AddDays(-30);

        // Tüm SUM'ları DB'de topla; istemciye her hareketi çekip bellekte
        // dolaşmak geçmiş arttıkça yavaşlardı
        var movements = await db.StockMovements.AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.OccurredAt >= fromValue && x.OccurredAt <= toValue)
            .GroupBy(x => x.StockItemId)
            .Select(x => new
            {
                StockItemId = x.Key,
                SaleNet = x.Sum(m => m.MovementType == "sale" || m.MovementType == "void_restore" ? m.QuantityDelta : 0),
                Waste = x.Sum(m => m.MovementType == "waste" ? m.QuantityDelta : 0),
                Purchase = x.Sum(m => m.MovementType == "purchase" ? m.QuantityDelta : 0),
                Adjusted = x.Sum(m => m.MovementType == "count" && m.Reason != OpeningBalanceReason || m.MovementType == "adjustment" ? m.QuantityDelta : 0)
            })
            .ToDictionaryAsync(x => x.StockItemId, cancellationToken);

        // Dönem başı stok = mevcut stok − [dönem başı, şimdi] deltaları
        // (açılış bakiyesi sayımları hariç)
        var sinceFrom = await db.StockMovements.AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.OccurredAt >= fromValue && !(x.MovementType == "count" && x.Reason == OpeningBalanceReason))
            .GroupBy(x => x.StockItemId)
            .Select(x => new { StockItemId = x.Key, Delta = x.Sum(m => m.QuantityDelta) })
            .ToDictionaryAsync(x => x.StockItemId, x => x.Delta, cancellationToken);

        // Dönem sonu stok = mevcut stok − (dönem sonu, şimdi] deltaları
        // (açılış bakiyesi sayımları hariç)
        var afterTo = await db.StockMovements.AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.OccurredAt > toValue && !(x.MovementType == "count" && x.Reason == OpeningBalanceReason))
            .GroupBy(x => x.StockItemId)
            .Select(x => new { StockItemId = x.Key, Delta = x.Sum(m => m.QuantityDelta) })
            .ToDictionaryAsync(x => x.StockItemId, x => x.Delta, cancellationToken);

        // Non-deleted items, inactive included, so the totals and rows also cover inactive items.
        var items = await db.StockItems.AsNoTracking().Where(x => x.BusinessId == businessId && !x.IsDeleted).OrderBy(x => x.Name).ToListAsync(cancellationToken);
        long totalConsumedCostKurus = 0;
        long totalWastedCostKurus = 0;
        var lowStockCount = 0;
        var response = new List<StockReportItemResponse>(items.Count);

        foreach (var item in items)
        {
            movements.TryGetValue(item.Id, out var m);
            // Sale and waste sums are negated so outflows stored as negative deltas report as
            // positive amounts; purchase is kept as summed. An item with no movements in the
            // period gets zeros.
            var saleNet = m is null ? decimal.Zero : -m.SaleNet;
            var waste = m is null ? decimal.Zero : -m.Waste;
            var purchase = m is null ? decimal.Zero : m.Purchase;
            // CostKurus is multiplied by the consumed quantity and rounded away from zero: 2.5
            // units at 3 kuruş is 7.5, which becomes 8.
            var consumedCostKurus = (long)decimal.Round(saleNet * item.CostKurus, 0, MidpointRounding.AwayFromZero);
            var wastedCostKurus = (long)decimal.Round(waste * item.CostKurus, 0, MidpointRounding.AwayFromZero);
            var low = IsLow(item);
            if (low) lowStockCount += 1;
            totalConsumedCostKurus += consumedCostKurus;
            totalWastedCostKurus += wastedCostKurus;
            // Example: current 10, deltas since the start summing to -4 give 14 at open; deltas
            // after the end summing to +2 give 8 at close. An item with no such movements reports
            // its current quantity for both.
            var atOpen = item.Quantity - sinceFrom.GetValueOrDefault(item.Id);
            var atClose = item.Quantity - afterTo.GetValueOrDefault(item.Id);
            response.Add(new StockReportItemResponse(item.Id, item.Name, item.Unit, item.Quantity, item.MinQuantity, low, saleNet, waste, purchase, consumedCostKurus, wastedCostKurus, m?.Adjusted ?? decimal.Zero,
                atOpen, atClose, item.IsActive));
        }

        // The low-stock count includes only items IsLow accepts, so inactive items never add to
        // it.
        return Results.Ok(new StockReportResponse(fromValue, toValue, response, totalConsumedCostKurus, totalWastedCostKurus, lowStockCount));
    }
}
