/*
 * Maps PUT and DELETE routes that let a signed-in, non-web session register or remove a browser
 * push subscription. Both handlers resolve the principal through SessionAuthService first and
 * refuse web users with a 403. PUT runs Validate, then either refreshes the row that already has
 * the same endpoint or, for a new endpoint, drops the caller terminal's rows and trims the
 * business's list before adding one. DELETE only removes rows belonging to the caller's own
 * terminal.
 */
using System.Buffers.Text;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;

namespace Albetro.LocalApi.Endpoints;

public static class WebPushEndpoints
{
    /// <summary>
    /// Counting the new row, a new-endpoint save leaves a business at no more than 200 rows,
    /// because SaveAsync prunes the other terminals' rows down to 199 first.
    /// </summary>
    internal const int MaxSubscriptionsPerBusiness = 200;
    internal const int MaxEndpointLength = 2048;
    private const string EndpointIndex = "IX_web_push_subscriptions_Endpoint";

    public static IEndpointRouteBuilder MapWebPushEndpoints(this IEndpointRouteBuilder routes)
    {
        var group = routes.MapGroup("/api/v1/businesses/{businessId:guid}");
        group.MapPut("/push-subscription", SaveAsync);
        group.MapDelete("/push-subscription", DeleteAsync);
        return routes;
    }

    private static async Task<IResult> SaveAsync(Guid businessId, WebPushSubscriptionRequest request,
        HttpContext context, AlbetroDbContext db, SessionAuthService auth, CancellationToken cancellationToken)
    {
        var principal = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        if (principal is null)
        {
            return Results.Unauthorized();
        }
        // Kilit ekranı bildirimi yalnız garsonlara; kapasitesi kısıtlı web
        // oturumlarının da bu cihaza kayıt kurmasını engelliyoruz.
        if (principal.IsWebUser)
        {
            return Forbidden("Kilitli ekran bildirimi yalnız garson telefonunda açılır.");
        }

        var error = Validate(request);
        if (error is not null)
        {
            return Results.BadRequest(new { error });
        }

        var endpoint = request.Endpoint.Trim();
        // Loads every row of the business into memory. The endpoint match and the pruning below
        // both work on this list.
        var subscriptions = await db.WebPushSubscriptions
            .Where(x => x.BusinessId == businessId)
            .ToListAsync(cancellationToken);
        // The match is on the trimmed endpoint only, regardless of terminal, so a row found here
        // is reassigned to the caller's user and terminal below.
        var existing = subscriptions.FirstOrDefault(x => x.Endpoint == endpoint);
        if (existing is null)
        {
            // Tarayıcı profili önceki cihaz kimliğini sakladığında aynı
            // tarayıcı örneği gönderim listesini sınırsız şişiremez. Eski
            // cihaz kayıtları da kendiliğinden temizlenir ve yeni adresi alır.
            foreach (var stale in subscriptions.Where(x => x.TerminalId == principal.TerminalId))
            {
                db.WebPushSubscriptions.Remove(stale);
            }
            var remaining = subscriptions.Where(x => x.TerminalId != principal.TerminalId).ToList();
            // Example: with 205 rows from other terminals, slots is 199, so the 6 oldest by
            // UpdatedAt are removed and the new row brings the total to 200.
            var slots = Math.Max(0, MaxSubscriptionsPerBusiness - 1);
            if (remaining.Count > slots)
            {
                foreach (var old in remaining
                             .OrderBy(x => x.UpdatedAt)
                             .Take(remaining.Count - slots))
                {
                    db.WebPushSubscriptions.Remove(old);
                }
            }
        }

        var now = DateTimeOffset.UtcNow;
        if (existing is null)
        {
            db.WebPushSubscriptions.Add(new WebPushSubscription
            {
                Id = Guid.NewGuid(),
                BusinessId = businessId,
                UserId = principal.UserId,
                TerminalId = principal.TerminalId,
                Endpoint = endpoint,
                P256dh = request.P256dh.Trim(),
                Auth = request.Auth.Trim(),
                CreatedAt = now,
                UpdatedAt = now,
                Version = ConcurrencyHelper.InitialVersion,
            });
        }
        else
        {
            // The update path keeps the row's Id and CreatedAt, and no pruning runs on it.
            existing.UserId = principal.UserId;
            existing.TerminalId = principal.TerminalId;
            existing.P256dh = request.P256dh.Trim();
            existing.Auth = request.Auth.Trim();
            existing.UpdatedAt = now;
        }
        await ConcurrencyHelper.SaveForCreateAsync(db, cancellationToken);
        return Results.Ok(new { saved = true });
    }

    private static async Task<IResult> DeleteAsync(Guid businessId, string? endpoint, HttpContext context,
        AlbetroDbContext db, SessionAuthService auth, CancellationToken cancellationToken)
    {
        var principal = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        if (principal is null)
        {
            return Results.Unauthorized();
        }
        if (principal.IsWebUser)
        {
            return Forbidden("Kilitli ekran bildirimi yalnız garson telefonunda açılır.");
        }

        // Yalnız çağıranın kendi kaydı silinir.
        var query = db.WebPushSubscriptions
            .Where(x => x.BusinessId == businessId && x.TerminalId == principal.TerminalId);
        // Without an endpoint query value, every row of the caller's terminal in this business is
        // deleted. With one, only the row whose endpoint matches after trimming is deleted.
        if (!string.IsNullOrWhiteSpace(endpoint))
        {
            var address = endpoint.Trim();
            query = query.Where(x => x.Endpoint == address);
        }
        // ExecuteDeleteAsync deletes in the database without loading rows. The handler returns 204
        // whether or not any row matched.
        await query.ExecuteDeleteAsync(cancellationToken);
        return Results.NoContent();
    }

    // Tarayıcı PushSubscription'ı tam olarak budur: uç nokta + bir P-256 ortak
    // anahtarı (65 byte, 0x04'le başlar) + 16 byte'lık kimlik doğrulama sırrı.
    internal static string? Validate(WebPushSubscriptionRequest request)
    {
        // A null endpoint becomes null here and fails the first check, so a missing field produces
        // the address error instead of an exception.
        var endpoint = request.Endpoint?.Trim();
        if (string.IsNullOrEmpty(endpoint) ||
            endpoint.Length > MaxEndpointLength ||
            !Uri.TryCreate(endpoint, UriKind.Absolute, out var address) ||
            address.Scheme != Uri.UriSchemeHttps ||
            !string.IsNullOrEmpty(address.UserInfo))
        {
            return "Tarayıcının bildirim adresi geçersiz.";
        }
        // The order matters: key[0] is read only after the length check passes, and auth is
        // decoded only once the key is valid.
        if (!TryDecode(request.P256dh, out var key) ||
            key.Length != 65 || key[0] != 0x04 ||
            !TryDecode(request.Auth, out var auth) ||
            auth.Length != 16)
        {
            return "Tarayıcının bildirim anahtarı geçersiz.";
        }
        return null;
    }

    private static bool TryDecode(string? value, out byte[] bytes)
    {
        bytes = [];
        var text = value?.Trim();
        // The 120-character cap sits above both valid sizes: a 65-byte key is 87 unpadded
        // Base64Url characters and a 16-byte secret is 22.
        if (string.IsNullOrEmpty(text) || text.Length > 120)
        {
            return false;
        }
        try
        {
            // Invalid input raises FormatException, which becomes a false result with bytes left
            // empty.
            bytes = Base64Url.DecodeFromChars(text.AsSpan());
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns a 403 carrying the same { error } JSON shape as the BadRequest responses.
    /// </summary>
    private static IResult Forbidden(string message) =>
        Microsoft.AspNetCore.Http.Results.Json(new { error = message }, statusCode: StatusCodes.Status403Forbidden);
}
