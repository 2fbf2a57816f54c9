/*
 * Pushes each business's menu to the central API as a versioned snapshot, then uploads the product
 * images the central side reports as missing. PublishAllAsync walks every business with an enabled
 * cloud connection and calls PublishAsync. PublishAsync holds the gate from MenuSnapshotState and
 * derives a publish key from the catalog revision, the preparation groups and the stock-blocked
 * products. It skips the upload when that key was already sent within the refresh interval.
 * BuildAsync assembles the snapshot from several queries, taking image hashes from
 * ImageHashesAsync, and the shared Sent map records when the next publish is due.
 */
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.Text.Json;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Endpoints;

namespace Albetro.LocalApi.Services;

public sealed class MenuSnapshotService
{
    /// <summary>
    /// Sent as the first field of every snapshot built by BuildAsync.
    /// </summary>
    internal const int SchemaVersion = 1;
    /// <summary>
    /// An unchanged publish key is sent again once this much time has passed since the recorded
    /// send time.
    /// </summary>
    internal static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(1);
    /// <summary>
    /// Images above 1 MiB (1,048,576 bytes) get no hash in the snapshot, although the product still
    /// reports HasImage.
    /// </summary>
    internal const int MaxPublishedImageBytes = 1024 * 1024;
    /// <summary>
    /// Only these content types are hashed for publishing, and the comparison is exact and
    /// case-sensitive.
    /// </summary>
    private static readonly string[] PublishedImageTypes = ["image/jpeg", "image/png", "image/webp"];
    /// <summary>
    /// When images remain outstanding, the recorded send time is backdated so the next publish
    /// comes this long after the current one instead of a full interval later.
    /// </summary>
    internal static readonly TimeSpan ImageRetryDelay = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Caps image uploads per publish; any hashes beyond this count keep the business on the
    /// shorter retry cadence.
    /// </summary>
    internal const int ImageUploadsPerRound = 20;

    private readonly AlbetroDbContext db;
    private readonly ICentralApiClient centralApi;
    private readonly ITerminalCredentialStore credentialStore;
    /// <summary>
    /// Holds the gate that publishes wait on and the Sent map of the last publish key and time for
    /// each business.
    /// </summary>
    private readonly MenuSnapshotState state;

    public MenuSnapshotService(
        AlbetroDbContext db,
        ICentralApiClient centralApi,
        ITerminalCredentialStore credentialStore,
        MenuSnapshotState state)
    {
        this.db = db;
        this.centralApi = centralApi;
        this.credentialStore = credentialStore;
        this.state = state;
    }

    public async Task PublishAllAsync(CancellationToken cancellationToken)
    {
        // The ids are materialised before the loop, so the context is not still enumerating when
        // PublishAsync runs its own queries on the same db.
        var businessIds = await db.CloudConnections.AsNoTracking()
            .Where(x => x.IsEnabled)
            .Select(x => x.BusinessId)
            .ToListAsync(cancellationToken);
        // Businesses are published one after another, and an exception from one of them stops the
        // loop for the rest.
        foreach (var businessId in businessIds)
            await PublishAsync(businessId, force: false, cancellationToken);
    }

    public async Task<bool> PublishAsync(
        Guid businessId,
        bool force,
        CancellationToken cancellationToken)
    {
        // The finally block releases the gate on every exit, including the early return and any
        // thrown exception.
        await state.Gate.WaitAsync(cancellationToken);
        try
        {
            // Checked again inside the gate, so a connection disabled after PublishAllAsync read
            // its list raises an exception instead of being published.
            var exists = await db.CloudConnections.AsNoTracking()
                .AnyAsync(x => x.BusinessId == businessId && x.IsEnabled, cancellationToken);
            if (!exists)
                throw new InvalidOperationException("Albetro bulut bağlantısı henüz yapılandırılmadı.");

            var now = DateTimeOffset.UtcNow;
            var revision = await CatalogRevision.GetAsync(db, businessId, cancellationToken);
            var stockBlocked = await StockBlockedAsync(businessId, cancellationToken);
            // The key joins three parts with slashes, for example revision/3.ticks/0 when three
            // groups exist and nothing is stock-blocked, so a change in any part forces a
            // republish.
            var publishKey = $"{revision}/{await PreparationGroupSignatureAsync(businessId, cancellationToken)}/{StockBlockedSignature(stockBlocked)}";
            // Skips only when the call is not forced, a previous send exists, its key matches and
            // less than an hour has passed; for example, after a send at 11:05 a call at 11:59
            // returns false but one at 12:05 publishes.
            if (!force
                && state.Sent.TryGetValue(businessId, out var sent)
                && sent.PublishKey == publishKey
                && now - sent.SentAt < RefreshInterval)
            {
                return false;
            }

            // The credential is read only after the skip check, so an unchanged menu returns false
            // even when no credential is stored.
            var credential = await credentialStore.ReadAsync(businessId, cancellationToken);
            if (string.IsNullOrWhiteSpace(credential))
                throw new InvalidOperationException("Korunan terminal anahtarı bulunamadı. Terminali yeniden eşleştirin.");

            var snapshot = await BuildAsync(businessId, revision, now, stockBlocked, cancellationToken);
            // If this PUT or an image step throws, Sent is left unchanged, so the next call
            // publishes whatever the key.
            var response = await centralApi.PutMenuSnapshotAsync(credential, snapshot, cancellationToken);
            // Returns true while images are left for a later round; with outstanding images at
            // 12:00 the entry is stored as 11:05, so the skip check lets the next publish through
            // at 12:05.
            var hasOutstandingImages = await UploadMissingImagesAsync(
                credential, snapshot, response.MissingImages, cancellationToken);
            // While images are still outstanding, retry after a short delay.
            // Once no image remains, use the normal hourly cadence.
            state.Sent[businessId] = (
                publishKey,
                hasOutstandingImages ? now - RefreshInterval + ImageRetryDelay : now);
            return true;
        }
        finally
        {
            state.Gate.Release();
        }
    }

    private async Task<bool> UploadMissingImagesAsync(
        string credential,
        MenuSnapshot snapshot,
        IReadOnlyList<string>? missing,
        CancellationToken cancellationToken)
    {
        // A null or empty list means there is nothing to upload and nothing outstanding.
        if (missing is not { Count: > 0 }) return false;
        // Maps each hash to the first product in snapshot order that carries it, so products
        // sharing one image upload it only once.
        var productsByHash = snapshot.Products
            .Where(x => x.ImageSha256 is not null)
            .GroupBy(x => x.ImageSha256!, StringComparer.Ordinal)
            .ToDictionary(x => x.Key, x => x.First().Id, StringComparer.Ordinal);
        // With 25 missing hashes only the first 20 are tried, and the result starts as true
        // because of the other 5.
        var hasOutstanding = missing.Count > ImageUploadsPerRound;
        foreach (var hash in missing.Take(ImageUploadsPerRound))
        {
            // A hash that no product in this snapshot carries is skipped without marking the
            // result outstanding.
            if (!productsByHash.TryGetValue(hash, out var productId)) continue;
            // Bytes are reloaded here because the snapshot carries only hashes; the result is null
            // if the product row is gone.
            var image = await db.Products.AsNoTracking()
                .Where(x => x.Id == productId)
                .Select(x => new { x.ImageBytes, x.ImageContentType })
                .SingleOrDefaultAsync(cancellationToken);
            if (image?.ImageBytes is not { Length: > 0 } bytes ||
                image.ImageContentType is null ||
                Convert.ToHexStringLower(SHA256.HashData(bytes)) != hash)
            {
                // A product can be archived, replaced, or have a different
                // image between manifest generation and this repair. Keep the
                // remaining hashes as outstanding so their follow-up manifests
                // don't regain the ordinary hourly cadence prematurely.
                hasOutstanding = true;
                continue;
            }
            try
            {
                // Any exception other than CentralApiException propagates out of PublishAsync and
                // leaves Sent unchanged.
                await centralApi.PutMenuImageAsync(
                    credential, hash, image.ImageContentType, bytes, cancellationToken);
            }
            catch (CentralApiException)
            {
                // Keep the hash outstanding for the shorter retry cadence
                // instead of turning the optional image follow-up into a hard
                // sync failure.
                hasOutstanding = true;
            }
        }
        return hasOutstanding;
    }

    internal async Task<Dictionary<Guid, string>> PublishedImageHashesAsync(
        IReadOnlyCollection<Guid> productIds,
        CancellationToken cancellationToken)
    {
        // An empty id list returns an empty map without querying.
        if (productIds.Count == 0) return new Dictionary<Guid, string>();
        // Only metadata is read, with the byte length computed in the query, so images are
        // filtered before any bytes are loaded.
        var images = await db.Products.AsNoTracking()
            .Where(x => productIds.Contains(x.Id) && x.ImageBytes != null)
            .Select(x => new { x.Id, x.ImageUpdatedAt, ImageLength = x.ImageBytes!.Length, x.ImageContentType })
            .ToListAsync(cancellationToken);
        // Uses the same eligibility rule as BuildAsync: 1 byte up to 1 MiB and one of the
        // published content types.
        return await ImageHashesAsync(
            images.Where(x => x.ImageLength is > 0 and <= MaxPublishedImageBytes &&
                PublishedImageTypes.Contains(x.ImageContentType))
                .Select(x => (x.Id, x.ImageUpdatedAt, x.ImageLength)),
            cancellationToken);
    }

    private async Task<Dictionary<Guid, string>> ImageHashesAsync(
        IEnumerable<(Guid Id, DateTimeOffset? ImageUpdatedAt, int Length)> images,
        CancellationToken cancellationToken)
    {
        var result = new Dictionary<Guid, string>();
        // Ids are queried 128 at a time, so 300 eligible images take three queries of 128, 128 and
        // 44, bounding both the Contains list and the bytes loaded per query.
        foreach (var chunk in images.Select(x => x.Id).Chunk(128))
        {
            var loaded = await db.Products.AsNoTracking()
                .Where(x => chunk.Contains(x.Id) && x.ImageBytes != null)
                .Select(x => new { x.Id, x.ImageBytes })
                .ToListAsync(cancellationToken);
            // Hashes are lowercase hex SHA-256 of the stored bytes, the same form
            // UploadMissingImagesAsync compares against.
            foreach (var image in loaded) result[image.Id] = Convert.ToHexStringLower(SHA256.HashData(image.ImageBytes!));
        }
        return result;
    }

    private async Task<string> PreparationGroupSignatureAsync(Guid businessId, CancellationToken cancellationToken)
    {
        // Max below needs at least one value, hence the empty check in the return.
        var updates = await db.PreparationGroups.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .Select(x => x.UpdatedAt)
            .ToListAsync(cancellationToken);
        // Count and latest update time of the business's preparation groups,
        // so group edits change the publish key.
        return updates.Count == 0 ? "0" : $"{updates.Count}.{updates.Max().UtcTicks}";
    }

    private async Task<IReadOnlySet<Guid>> StockBlockedAsync(Guid businessId, CancellationToken cancellationToken)
    {
        // Only products flagged BlockWhenOutOfStock are candidates, and when there are none the
        // recipe query is skipped.
        var blocking = await db.Products.AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.BlockWhenOutOfStock)
            .Select(x => x.Id)
            .ToListAsync(cancellationToken);
        if (blocking.Count == 0) return new HashSet<Guid>();
        var facts = await CafeEndpoints.RecipeFactsAsync(db, businessId, blocking, cancellationToken);
        // A product is blocked only when the recipe facts report a portion count at or below zero;
        // products missing from Portions stay sellable.
        return blocking
            .Where(id => facts.Portions.TryGetValue(id, out var remaining) && remaining <= 0)
            .ToHashSet();
    }

    /// <summary>
    /// Sorting the ids makes the signature independent of set order, so the same blocked set always
    /// gives the same key.
    /// </summary>
    private static string StockBlockedSignature(IReadOnlySet<Guid> stockBlocked) => stockBlocked.Count == 0
        ? "0"
        : string.Join(',', stockBlocked.Order());

    internal async Task<MenuSnapshot> BuildAsync(
        Guid businessId, string revision, DateTimeOffset generatedAt, IReadOnlySet<Guid> stockBlocked, CancellationToken cancellationToken)
    {
        // A missing business row throws here, which stops PublishAsync before anything is sent.
        var business = await db.Businesses.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == businessId, cancellationToken)
            ?? throw new InvalidOperationException("İşletme bulunamadı.");
        var categories = await db.ProductCategories.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .OrderBy(x => x.SortOrder).ThenBy(x => x.Name)
            .Select(x => new MenuSnapshotCategory(x.Id, x.Name, x.SortOrder, x.IsActive, x.Version))
            .ToListAsync(cancellationToken);
        // The projection reads image presence and length in the query without loading the image
        // bytes.
        var products = await db.Products.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .OrderBy(x => x.SortOrder).ThenBy(x => x.Name)
            .Select(x => new
            {
                x.Id, x.CategoryId, x.Name, x.PriceKurus, x.TaxRateBasisPoints,
                x.IsActive, x.IsAvailable,
                HasImage = x.ImageBytes != null,
                ImageLength = x.ImageBytes == null ? 0 : x.ImageBytes.Length,
                x.ImageContentType, x.ImageUpdatedAt,
                x.Description, x.Version, x.BlockWhenOutOfStock, x.SortOrder,
                x.SoldOutUntil
            })
            .ToListAsync(cancellationToken);
        // Ids of products with at least one recipe line, reported in each product's recipe flag.
        var withRecipe = (await db.RecipeLines.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .Select(x => x.ProductId)
            .Distinct()
            .ToListAsync(cancellationToken))
            .ToHashSet();
        // A product with an oversized or unsupported image still reports HasImage but gets a null
        // ImageSha256, so UploadMissingImagesAsync never maps a hash to it.
        var imageHashes = await ImageHashesAsync(
            products.Where(x => x.HasImage && x.ImageLength > 0 &&
                x.ImageLength <= MaxPublishedImageBytes &&
                PublishedImageTypes.Contains(x.ImageContentType))
                .Select(x => (x.Id, x.ImageUpdatedAt, x.ImageLength)),
            cancellationToken);

        var productIds = products.Select(x => x.Id).ToList();
        var groups = await db.ProductOptionGroups.AsNoTracking()
            .Where(x => x.BusinessId == businessId).OrderBy(x => x.SortOrder).ToListAsync(cancellationToken);
        var groupIds = groups.Select(x => x.Id).ToList();
        // Option values for all of the business's groups come from one query, grouped by GroupId,
        // and the lookup keeps SortOrder within each group.
        var optionsByGroup = (await db.ProductOptionValues.AsNoTracking()
            .Where(x => groupIds.Contains(x.GroupId)).OrderBy(x => x.SortOrder).ToListAsync(cancellationToken))
            .ToLookup(x => x.GroupId);
        // A lookup returns an empty sequence for a key with no entries, so products without option
        // groups get empty lists.
        var groupsByProduct = groups.ToLookup(x => x.ProductId);
        var preparationGroups = await db.PreparationGroups.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .OrderBy(x => x.SortOrder).ThenBy(x => x.Name)
            .Select(x => new MenuSnapshotPreparationGroup(x.Id, x.Name, x.SortOrder, x.IsActive))
            .ToListAsync(cancellationToken);
        // Products keep the query's SortOrder-then-Name order, and each product's option groups
        // keep their SortOrder.
        return new MenuSnapshot(
            SchemaVersion, generatedAt, revision, business.Name, categories,
            [.. products.Select(product => new MenuSnapshotProduct(
                product.Id, product.CategoryId, product.Name, product.PriceKurus,
                product.TaxRateBasisPoints, product.IsActive, product.IsAvailable,
                product.HasImage, product.Version,
                [.. groupsByProduct[product.Id]
                    .Select(group => new MenuSnapshotOptionGroup(
                        group.Name, group.IsRequired, group.MinimumSelection, group.MaximumSelection,
                        [.. optionsByGroup[group.Id].Select(option => new MenuSnapshotOption(
                            option.Name, option.PriceDeltaKurus))]))],
                product.Description,
                imageHashes.GetValueOrDefault(product.Id),
                product.BlockWhenOutOfStock, withRecipe.Contains(product.Id),
                stockBlocked.Contains(product.Id), product.SortOrder, product.SoldOutUntil))],
            preparationGroups,
            MenuChangeApplier.Capabilities);
    }
}
