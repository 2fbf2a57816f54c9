/*
 * Fetches the menu changes waiting at the central service for each business and applies them
 * locally, by running the POS endpoint handlers against a synthetic HttpContext. ApplyAllAsync
 * walks the enabled cloud connections and calls ApplyAsync. ApplyAsync reads the business
 * credential, fetches the pending changes, passes each one to ApplyOneAsync and posts an Applied
 * or Rejected outcome back. ApplyOneAsync skips changes already in the audit log and dispatches by
 * kind to a builder that checks the target's version and maps JSON fields into a request.
 * InvokeAsync runs the handler and turns the HTTP status into an outcome, and unexpected failures
 * are counted in the shared MenuChangeState until the third one turns into a rejection.
 */
using System.Collections.Concurrent;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Endpoints;

namespace Albetro.LocalApi.Services;

// Sahip'in web panelinde yaptığı ve merkezde bekleyen menü değişikliklerini
// bu Server'a uygular: CafeEndpoints'in yazma uçlarını süreç içinden çağırır,
// böylece istek doğrulama ve denetim kaydı POS'takiyle aynı yoldan geçer.
public sealed class MenuChangeApplier
{
    // Uygulanan değişikliklerin denetim kaydına yazılan neden.
    internal const string WebReason = "Sahip paneli (web)";
    /// <summary>
    /// Returned whenever the stored Version of the target differs from the change's BaseVersion, so
    /// an edit made against an older copy is rejected instead of overwriting newer local data.
    /// </summary>
    internal const string StaleMessage = "Bu kayıt kasada değişti; güncel hâli yüklendi, yeniden deneyin.";
    /// <summary>
    /// A change that throws is reported as rejected on its third failure. The first and second
    /// failures report nothing and only raise the count.
    /// </summary>
    private const int MaxAttempts = 3;

    // Bu sürümün uygulayabildiği türler.
    internal static readonly IReadOnlyList<string> SupportedKinds =
    [
        "product.update",
        "category.update",
        "product.create",
        "category.create",
        "product.options",
        "category.product-order",
    ];

    /// <summary>
    /// The switch in ApplyOneAsync handles the supported kinds. The three extra names match
    /// optional fields that ApplyProductAsync passes through: description, blockWhenOutOfStock and
    /// soldOutToday.
    /// </summary>
    internal static readonly IReadOnlyList<string> Capabilities = [
        .. SupportedKinds,
        "product.description",
        "product.stock-block",
        "product.sold-out-today"];

    /// <summary>
    /// One context serves every change in a pass, which is why ApplyOneAsync clears its change
    /// tracker before each change.
    /// </summary>
    private readonly AlbetroDbContext _db;
    private readonly ICentralApiClient _centralApi;
    private readonly ITerminalCredentialStore _credentialStore;
    private readonly SessionAuthService _auth;
    /// <summary>
    /// Temporarily pointed at the synthetic context during InvokeAsync, so code that reads the
    /// accessor sees the in-process request.
    /// </summary>
    private readonly Microsoft.AspNetCore.Http.IHttpContextAccessor _httpContextAccessor;
    /// <summary>
    /// Becomes RequestServices of the synthetic context, so the executed IResult resolves its
    /// services from here.
    /// </summary>
    private readonly IServiceProvider _services;
    /// <summary>
    /// Holds FailedAttempts keyed by change id, so failure counts survive between calls for as long
    /// as this state object lives.
    /// </summary>
    private readonly MenuChangeState _state;
    private readonly ILogger<MenuChangeApplier> _logger;

    public MenuChangeApplier(
        AlbetroDbContext db,
        ICentralApiClient centralApi,
        ITerminalCredentialStore credentialStore,
        SessionAuthService auth,
        Microsoft.AspNetCore.Http.IHttpContextAccessor httpContextAccessor,
        IServiceProvider services,
        MenuChangeState state,
        ILogger<MenuChangeApplier> logger)
    {
        _db = db;
        _centralApi = centralApi;
        _credentialStore = credentialStore;
        _auth = auth;
        _httpContextAccessor = httpContextAccessor;
        _services = services;
        _state = state;
        _logger = logger;
    }

    public async Task<MenuChangeApplyResult> ApplyAllAsync(CancellationToken cancellationToken)
    {
        // Only businesses whose cloud connection is enabled are processed, and each is handled in
        // turn.
        var businessIds = await _db.CloudConnections.AsNoTracking()
            .Where(x => x.IsEnabled)
            .Select(x => x.BusinessId)
            .ToListAsync(cancellationToken);

        var applied = 0;
        var rejected = 0;
        foreach (var businessId in businessIds)
        {
            // An exception from ApplyAsync, such as a failed result post, ends the loop, and the
            // counts gathered so far are lost.
            var result = await ApplyAsync(businessId, cancellationToken);
            applied += result.Applied;
            rejected += result.Rejected;
        }

        return new MenuChangeApplyResult(applied, rejected);
    }

    public async Task<MenuChangeApplyResult> ApplyAsync(Guid businessId, CancellationToken cancellationToken)
    {
        var credential = await _credentialStore.ReadAsync(businessId, cancellationToken);
        // Without a stored credential the central service cannot be queried, so the business
        // contributes zero applied and zero rejected.
        if (string.IsNullOrWhiteSpace(credential))
        {
            return new MenuChangeApplyResult(0, 0);
        }

        var response = await _centralApi.GetPendingMenuChangesAsync(credential, cancellationToken);
        var applied = 0;
        var rejected = 0;

        foreach (var change in response.Changes)
        {
            var outcome = await ApplyOneAsync(businessId, change, cancellationToken);
            // A null outcome is a transient failure below MaxAttempts. Nothing is posted and the
            // failure count is kept, so the next attempt continues counting from it.
            if (outcome is null)
            {
                continue;
            }

            await _centralApi.PostMenuChangeResultAsync(
                credential, change.Id, outcome.Value.Applied ? "Applied" : "Rejected",
                outcome.Value.Reason, cancellationToken);
            // The counter is cleared only after the result is posted. If the post throws, the
            // count stays and the loop stops.
            _state.FailedAttempts.TryRemove(change.Id, out _);
            if (outcome.Value.Applied) applied++;
            else rejected++;
        }

        return new MenuChangeApplyResult(applied, rejected);
    }

    private async Task<(bool Applied, string? Reason)?> ApplyOneAsync(
        Guid businessId, CentralMenuChange change, CancellationToken cancellationToken)
    {
        // Any exception except cancellation is caught below. Cancellation propagates and leaves
        // the failure count unchanged.
        try
        {
            // Önceki değişiklikten izlenen nesneler bu komutu etkilemesin.
            _db.ChangeTracker.Clear();

            // Bu komutun denetim kaydı zaten varsa değişiklik uygulanmıştır;
            // yeniden uygulamadan onaylanmış olarak bildir.
            if (await _db.AuditEvents.AsNoTracking()
                .AnyAsync(x => x.CommandId == change.Id && x.BusinessId == businessId, cancellationToken))
            {
                // Applying the change again would duplicate it, so a change whose id already has
                // an audit event is confirmed without running any handler.
                return (true, null);
            }

            // Each builder returns a definite outcome. Unknown kinds are rejected at once with a
            // message asking for a Server update, and they are never retried.
            return change.Kind switch
            {
                "product.update" => await ApplyProductAsync(businessId, change, cancellationToken),
                "category.update" => await ApplyCategoryAsync(businessId, change, cancellationToken),
                "product.create" => await CreateProductAsync(businessId, change, cancellationToken),
                "category.create" => await CreateCategoryAsync(businessId, change, cancellationToken),
                "product.options" => await ReplaceOptionsAsync(businessId, change, cancellationToken),
                "category.product-order" => await ApplyProductOrderAsync(businessId, change, cancellationToken),
                _ => (false, "Bu değişiklik türünü bu Server sürümü uygulayamıyor; Server'ı güncelleyin."),
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Example: the first failure stores 1 and returns null, the second stores 2 and
            // returns null, and the third stores 3 and becomes a rejection with a generic reason.
            // Exceptions raised by a builder count here too, such as TryGetProperty on an option
            // entry that is not a JSON object.
            var attempts = _state.FailedAttempts.AddOrUpdate(
                change.Id, 1, static (_, count) => count + 1);
            _logger.LogWarning(
                "Menü değişikliği uygulanamadı ({Attempt}/{MaxAttempts}): {ErrorType}",
                attempts, MaxAttempts, ex.GetType().Name);
            return attempts >= MaxAttempts
                ? (false, "Server değişikliği uygulayamadı: beklenmeyen hata.")
                : null;
        }
    }

    private async Task<(bool Applied, string? Reason)> ApplyProductAsync(
        Guid businessId, CentralMenuChange change, CancellationToken cancellationToken)
    {
        // The product is loaded untracked and scoped to the business, so an id belonging to
        // another business reads as not found.
        var product = await _db.Products.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == change.TargetId && x.BusinessId == businessId, cancellationToken);
        if (product is null)
        {
            return (false, "Ürün Server'da bulunamadı.");
        }

        if (product.Version != change.BaseVersion)
        {
            return (false, StaleMessage);
        }

        // The current preparation group links are reloaded and sent unchanged, because the update
        // request replaces them and the web change does not carry them.
        var groupIds = await _db.ProductPreparationGroups.AsNoTracking()
            .Where(x => x.ProductId == product.Id)
            .Select(x => x.PreparationGroupId)
            .ToListAsync(cancellationToken);

        var fields = change.Fields;
        // Each editable field falls back to the current value when it is missing or has the wrong
        // JSON type. For example, "priceKurus": "1500" sent as a string leaves the price
        // unchanged. Tax, routing, accommodation, cost and skipsPreparation are always copied from
        // the record.
        var request = new UpdateProductRequest(
            change.Id,
            GuidField(fields, "categoryId") ?? product.CategoryId,
            StringField(fields, "name") ?? product.Name,
            LongField(fields, "priceKurus") ?? product.PriceKurus,
            product.TaxRateBasisPoints,
            product.KitchenRoutingKey,
            BoolField(fields, "isActive") ?? product.IsActive,
            BoolField(fields, "isAvailable") ?? product.IsAvailable,
            groupIds,
            product.IsAccommodation,
            product.AccommodationTaxRateBasisPoints,
            product.CostKurus,
            product.SkipsPreparation,
            StringField(fields, "description"),
            BlockWhenOutOfStock: BoolField(fields, "blockWhenOutOfStock"),
            SoldOutToday: BoolField(fields, "soldOutToday"));

        return await InvokeAsync(businessId, change.Id, context =>
            CafeEndpoints.UpdateProductAsync(businessId, product.Id, request, context, _db, _auth, cancellationToken), cancellationToken);
    }

    private async Task<(bool Applied, string? Reason)> ApplyCategoryAsync(
        Guid businessId, CentralMenuChange change, CancellationToken cancellationToken)
    {
        var category = await _db.ProductCategories.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == change.TargetId && x.BusinessId == businessId, cancellationToken);
        if (category is null)
        {
            return (false, "Kategori Server'da bulunamadı.");
        }

        // The version check guards against the category having changed on the register since the
        // owner loaded it.
        if (category.Version != change.BaseVersion)
        {
            return (false, StaleMessage);
        }

        var fields = change.Fields;
        // Missing name, sortOrder or isActive keep the category's current values.
        var request = new UpdateCategoryRequest(
            change.Id,
            StringField(fields, "name") ?? category.Name,
            IntField(fields, "sortOrder") ?? category.SortOrder,
            BoolField(fields, "isActive") ?? category.IsActive);

        return await InvokeAsync(businessId, change.Id, context =>
            CafeEndpoints.UpdateCategoryAsync(businessId, category.Id, request, context, _db, _auth, cancellationToken), cancellationToken);
    }

    private async Task<(bool Applied, string? Reason)> ApplyProductOrderAsync(
        Guid businessId, CentralMenuChange change, CancellationToken cancellationToken)
    {
        var category = await _db.ProductCategories.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == change.TargetId && x.BusinessId == businessId, cancellationToken);
        if (category is null)
        {
            return (false, "Kategori Server'da bulunamadı.");
        }

        if (category.Version != change.BaseVersion)
        {
            return (false, StaleMessage);
        }

        // A missing or non-array productIds becomes an empty list. Entries that are not valid GUID
        // strings are dropped silently, so ["a", "<guid>"] yields one id.
        var orderedIds = GuidListField(change.Fields, "productIds") ?? [];
        var request = new ReorderCategoryProductsRequest(change.Id, orderedIds);
        return await InvokeAsync(businessId, change.Id, context =>
            CafeEndpoints.ReorderCategoryProductsAsync(
                businessId, category.Id, request, context, _db, _auth, cancellationToken), cancellationToken);
    }

    private async Task<(bool Applied, string? Reason)> ReplaceOptionsAsync(
        Guid businessId, CentralMenuChange change, CancellationToken cancellationToken)
    {
        var product = await _db.Products.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == change.TargetId && x.BusinessId == businessId, cancellationToken);
        if (product is null)
        {
            return (false, "Ürün Server'da bulunamadı.");
        }

        if (product.Version != change.BaseVersion)
        {
            return (false, StaleMessage);
        }

        // The whole option set is replaced, so a missing or non-array optionGroups is rejected
        // rather than being read as clearing all options.
        if (!change.Fields.TryGetProperty("optionGroups", out var groups) || groups.ValueKind != JsonValueKind.Array)
        {
            return (false, "Seçenek grupları yok.");
        }

        var groupRequests = new List<ReplaceProductOptionGroupRequest>();
        foreach (var group in groups.EnumerateArray())
        {
            var optionRequests = new List<ReplaceProductOptionValueRequest>();
            // A group without an options array is sent with an empty option list.
            if (group.TryGetProperty("options", out var optionValues) && optionValues.ValueKind == JsonValueKind.Array)
            {
                foreach (var optionValue in optionValues.EnumerateArray())
                {
                    // An option missing its name gets an empty string, and one missing its price
                    // delta gets 0.
                    optionRequests.Add(new ReplaceProductOptionValueRequest(
                        StringField(optionValue, "name") ?? string.Empty,
                        LongField(optionValue, "priceDeltaKurus") ?? 0));
                }
            }

            // Group defaults are an empty name, not required, minimum 0 and maximum 1.
            groupRequests.Add(new ReplaceProductOptionGroupRequest(
                StringField(group, "name") ?? string.Empty,
                BoolField(group, "isRequired") ?? false,
                IntField(group, "minimumSelection") ?? 0,
                IntField(group, "maximumSelection") ?? 1,
                optionRequests));
        }

        var request = new ReplaceProductOptionsRequest(change.Id, groupRequests);
        return await InvokeAsync(businessId, change.Id, context =>
            CafeEndpoints.ReplaceProductOptionsAsync(
                businessId, product.Id, request, context, _db, _auth, cancellationToken), cancellationToken);
    }

    private async Task<(bool Applied, string? Reason)> CreateCategoryAsync(
        Guid businessId, CentralMenuChange change, CancellationToken cancellationToken)
    {
        // Because ?? short-circuits, the MAX query runs only when sortOrder is absent. With
        // existing orders up to 4 the new category gets 5. With no categories MAX is null, null +
        // 1 stays null, and the result is 0.
        var fields = change.Fields;
        // Sıra verilmemişse kategori mevcut en büyük sıranın arkasına ekleniyor.
        var sortOrder = IntField(fields, "sortOrder") ?? await _db.ProductCategories.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .MaxAsync(x => (int?)x.SortOrder, cancellationToken) + 1 ?? 0;
        var request = new CreateCategoryRequest(
            change.Id,
            StringField(fields, "name") ?? string.Empty,
            sortOrder);

        return await InvokeAsync(businessId, change.Id, context =>
            CafeEndpoints.CreateCategoryAsync(businessId, request, context, _db, _auth, cancellationToken), cancellationToken);
    }

    private async Task<(bool Applied, string? Reason)> CreateProductAsync(
        Guid businessId, CentralMenuChange change, CancellationToken cancellationToken)
    {
        var fields = change.Fields;
        // Product creation defaults to going through preparation when skipsPreparation is missing.
        var skipsPreparation = BoolField(fields, "skipsPreparation") ?? false;

        var groupIds = GuidListField(fields, "preparationGroupIds");
        // Groups are chosen automatically only when the list is absent. An explicit empty array is
        // used as given, and a product that skips preparation with no list gets an empty list.
        if (groupIds is null && !skipsPreparation)
        {
            // Hazırlık grubu verilmemişse işletmenin ilk etkin grubu kullanılıyor.
            var first = await _db.PreparationGroups.AsNoTracking()
                .Where(x => x.BusinessId == businessId && x.IsActive)
                .OrderBy(x => x.SortOrder).ThenBy(x => x.Name)
                .Select(x => (Guid?)x.Id)
                .FirstOrDefaultAsync(cancellationToken);
            // If the business has no active group the product is created with no groups.
            groupIds = first is { } id ? [id] : [];
        }

        // A missing categoryId is sent as Guid.Empty, and name and price default to an empty
        // string and 0. Tax defaults to 1000 basis points. Routing key, accommodation, cost and
        // stock blocking are fixed to null, false, 0 and false.
        var request = new CreateProductRequest(
            change.Id,
            GuidField(fields, "categoryId") ?? Guid.Empty,
            StringField(fields, "name") ?? string.Empty,
            LongField(fields, "priceKurus") ?? 0,
            IntField(fields, "taxRateBasisPoints") ?? 1000,
            KitchenRoutingKey: null,
            groupIds ?? [],
            IsAccommodation: false,
            AccommodationTaxRateBasisPoints: 0,
            CostKurus: 0,
            skipsPreparation,
            StringField(fields, "description"),
            BlockWhenOutOfStock: false);

        return await InvokeAsync(businessId, change.Id, context =>
            CafeEndpoints.CreateProductAsync(businessId, request, context, _db, _auth, cancellationToken), cancellationToken);
    }

    // POS ucunu süreç içinde çalıştırır; başarılıysa denetim kaydının nedenini
    // Sahip paneli olarak işaretler, değilse yanıt gövdesinden ret nedenini çıkarır.
    private async Task<(bool Applied, string? Reason)> InvokeAsync(
        Guid businessId, Guid commandId, Func<Microsoft.AspNetCore.Http.HttpContext, Task<IResult>> handler, CancellationToken cancellationToken)
    {
        // Çağrı, işletmenin en eski etkin Sahip kullanıcısı adına yapılıyor.
        var businessUser = await _db.Users.AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.IsActive && !x.IsSystemAdmin
                        && x.WebEmail == null && x.Role == UserRole.Owner)
            .OrderBy(x => x.CreatedAt)
            .FirstOrDefaultAsync(cancellationToken);

        // The body is swapped for a MemoryStream so the response written by ExecuteAsync can be
        // read back for a rejection reason.
        var context = new DefaultHttpContext { RequestServices = _services };
        context.Response.Body = new MemoryStream();
        if (businessUser is not null)
        {
            // The in-process session expires five minutes after it is created and carries
            // WebReason, the same reason that is later written onto the audit event.
            SessionAuthService.UseInProcessPrincipal(context, new SessionPrincipal(
                Guid.Empty, businessId, businessUser.Id, businessUser.DisplayName,
                UserRole.Owner, DateTimeOffset.UtcNow.AddMinutes(5), "SAHIP-PANELI", WebReason));
        }

        // The previous accessor value is restored in finally, so a throwing handler does not leave
        // the synthetic context visible to later code.
        var saved = _httpContextAccessor.HttpContext;
        _httpContextAccessor.HttpContext = context;
        try
        {
            var result = await handler(context);
            // Executing the IResult fills in the status code and body, which is why the status is
            // read only after this call.
            await result.ExecuteAsync(context);
        }
        finally
        {
            _httpContextAccessor.HttpContext = saved;
        }

        var status = context.Response.StatusCode;
        if (status is >= 200 and < 300)
        {
            // A bulk update outside the change tracker relabels the audit event the handler wrote
            // under this command id. ApplyOneAsync later relies on that same event to detect
            // changes that are already applied.
            await _db.AuditEvents
                .Where(x => x.CommandId == commandId && x.BusinessId == businessId)
                .ExecuteUpdateAsync(x => x.SetProperty(a => a.Reason, WebReason), cancellationToken);
            return (true, null);
        }

        if (status >= 500)
        {
            // Server-side errors are thrown so ApplyOneAsync counts them toward MaxAttempts
            // instead of rejecting the change immediately.
            throw new InvalidOperationException($"POS ucu {status} döndü.");
        }

        // Any other status, for example 400, 404 or 409, becomes a definite rejection with a
        // reason taken from the body.
        context.Response.Body.Position = 0;
        var body = await new StreamReader(context.Response.Body).ReadToEndAsync(cancellationToken);
        return (false, RejectionMessage(status, body));
    }

    /// <summary>
    /// Picks the first usable text in this order: a non-blank message, then a non-blank detail,
    /// then the first message of the first errors entry, then title. For example,
    /// {"errors":{"name":["Required"]}} gives "Required".
    /// </summary>
    internal static string RejectionMessage(int status, string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                foreach (var key in new[] { "message", "detail" })
                {
                    if (document.RootElement.TryGetProperty(key, out var value)
                        && value.ValueKind == JsonValueKind.String
                        && !string.IsNullOrWhiteSpace(value.GetString()))
                    {
                        return value.GetString()!;
                    }
                }

                if (document.RootElement.TryGetProperty("errors", out var errors)
                    && errors.ValueKind == JsonValueKind.Object)
                {
                    foreach (var error in errors.EnumerateObject())
                    {
                        if (error.Value.ValueKind == JsonValueKind.Array
                            && error.Value.GetArrayLength() > 0
                            && error.Value[0].GetString() is { Length: > 0 } message)
                        {
                            return message;
                        }
                    }
                }

                if (document.RootElement.TryGetProperty("title", out var title)
                    && title.GetString() is { Length: > 0 } fallback)
                {
                    return fallback;
                }
            }
        }
        catch (System.Text.Json.JsonException)
        {
        }

        // With no usable text, a 404 gives a not-found message and any other status gives a
        // generic message with the code.
        return status == StatusCodes.Status404NotFound
            ? "Kayıt Server'da bulunamadı."
            : $"Server değişikliği uygulamadı ({status}).";
    }

    /// <summary>
    /// Each field reader returns null both when the property is absent and when it has the wrong
    /// JSON type, so callers treat both cases as not given.
    /// </summary>
    private static string? StringField(JsonElement fields, string name)
        => fields.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static long? LongField(JsonElement fields, string name)
        => fields.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number)
            ? number
            : null;

    /// <summary>
    /// A value outside the int range, or one with a fraction such as 3.5, fails TryGetInt32 and
    /// reads as absent.
    /// </summary>
    private static int? IntField(JsonElement fields, string name)
        => fields.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)
            ? number
            : null;

    private static bool? BoolField(JsonElement fields, string name)
        => fields.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : null;

    /// <summary>
    /// Null means the property is absent or not an array, which is different from an empty list.
    /// CreateProductAsync relies on that difference.
    /// </summary>
    private static List<Guid>? GuidListField(JsonElement fields, string name)
    {
        if (!fields.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var result = new List<Guid>();
        foreach (var item in value.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.String && Guid.TryParse(item.GetString(), out var id))
            {
                result.Add(id);
            }
        }

        return result;
    }

    /// <summary>
    /// A string that does not parse as a GUID reads as absent, like a missing property.
    /// </summary>
    private static Guid? GuidField(JsonElement fields, string name)
        => fields.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && Guid.TryParse(value.GetString(), out var id)
            ? id
            : null;
}
