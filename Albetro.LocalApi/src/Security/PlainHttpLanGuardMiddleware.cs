/*
 * Turns away plain-HTTP requests that reach the configured plain port from a non-loopback address,
 * but only once the server is listening on an HTTPS address, and lets two exact paths through;
 * every other request goes on to the next delegate. A rejected request gets 403, with an HTML page
 * when GarsonWebEndpoints.IsGarsonPath matches the path and a JSON error otherwise. Whether HTTPS
 * is listening is read from the server's address feature and cached only after addresses exist.
 * Warnings about rejected requests are throttled per remote address through a shared concurrent
 * dictionary.
 */
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.Extensions.Logging;

namespace Albetro.LocalApi.Security;

/// <summary>
/// <c>:5181</c> TLS dinlerken düz HTTP kapısı yalnız kurulum/TLS keşfi ve terminal etkinleştirmesi içindir;
/// yerel ağ istemcilerini şifreli kapıya (<c>:5181</c>) yönlendirir. Loopback istekleri ve HTTPS istekleri
/// bu middleware'den etkilenmez.
/// </summary>
public sealed class PlainHttpLanGuardMiddleware
{
    /// <summary>Yanıtta dönen makine nedeni.</summary>
    internal const string ErrorCode = "plain_http_closed";

    /// <summary>Düz kapıda serbest kalan yollar: kurulum keşfi ve terminal etkinleştirme (ilk bağlantı şifresiz).</summary>
    internal static readonly string[] AllowedPaths = ["/api/v1/system/tls", "/api/v1/terminal-activation/status"];

    /// <summary>
    /// Throttle window for LogOncePerAddress: an address logged at 12:00 is not logged again until
    /// 12:10 or later.
    /// </summary>
    private static readonly TimeSpan LogInterval = TimeSpan.FromMinutes(10);

    private readonly RequestDelegate _next;
    private readonly IServer _server;
    private readonly ILogger<PlainHttpLanGuardMiddleware> _logger;
    private readonly int _plainPort;
    /// <summary>
    /// Keyed by the remote address text, or "?" when there is none; the shown code only adds or
    /// overwrites entries and never removes them.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTimeOffset> _lastLogged = new();
    /// <summary>
    /// Null means HTTPS listening is not yet known; once addresses exist, the answer is stored here
    /// and reused for every later request.
    /// </summary>
    private bool? _tlsListening;

    public PlainHttpLanGuardMiddleware(RequestDelegate next, Microsoft.Extensions.Configuration.IConfiguration configuration, IServer server, ILogger<PlainHttpLanGuardMiddleware> logger)
    {
        _next = next;
        _server = server;
        _logger = logger;
        // Defaults to 5180 when unset. It is compared with each connection's local port, so only
        // requests arriving on that listener can be blocked.
        _plainPort = configuration.GetValue("LocalApi:HttpPort", 5180);
    }

    public async System.Threading.Tasks.Task InvokeAsync(HttpContext context)
    {
        // All five conditions must hold to block. TlsListening is checked last, so it is consulted
        // only for requests that would otherwise be rejected.
        if (!context.Request.IsHttps
            && context.Connection.LocalPort == _plainPort
            && !IsLoopback(context.Connection.RemoteIpAddress)
            && !IsAllowed(context.Request.Path)
            && TlsListening())
        {
            LogOncePerAddress(context);
            // The status is set before any body is written, because the headers are sent with the
            // first write.
            context.Response.StatusCode = StatusCodes.Status403Forbidden;

            // Paths matching GarsonWebEndpoints.IsGarsonPath get a readable HTML page that links
            // to the HTTPS address; all other blocked paths get a JSON body.
            if (Albetro.LocalApi.Endpoints.GarsonWebEndpoints.IsGarsonPath(context.Request.Path))
            {
                Albetro.LocalApi.Endpoints.GarsonWebEndpoints.ApplyPageHeaders(context.Response);
                context.Response.ContentType = "text/html; charset=utf-8";
                await context.Response.WriteAsync(
                    """
                    <!doctype html>
                    <html lang="tr">
                    <head>
                    <meta charset="utf-8">
                    <meta name="viewport" content="width=device-width, initial-scale=1">
                    <title>Albetro Garson</title>
                    <style>
                    body{margin:0;min-height:100vh;display:flex;align-items:center;justify-content:center;background:#f4f6fb;
                      color:#14213d;font-family:system-ui,-apple-system,"Segoe UI",Roboto,sans-serif}
                    main{max-width:420px;margin:24px;padding:28px 24px;background:#fff;border-radius:16px;
                      box-shadow:0 8px 28px rgba(20,33,61,.08);text-align:center}
                    h1{font-size:22px;margin:0 0 12px}
                    p{font-size:16px;line-height:1.5;margin:0 0 22px;color:#3d4a66}
                    a{display:inline-block;padding:14px 22px;border-radius:12px;background:#1f5eff;color:#fff;text-decoration:none;
                      font-weight:600;font-size:16px}
                    small{display:block;margin-top:16px;color:#6b7895;font-size:13px}
                    </style>
                    </head>
                    <body>
                    <main>
                    <h1>Giriş internet adresinden yapılır</h1>
                    <p>Garson ekranı işletmenin ağından açılmaz. Telefonda app.albetro.com/garson adresini açın ve kaydedin.</p>
                    <a href="https://app.albetro.com/garson/">Garson ekranını aç</a>
                    <small>app.albetro.com/garson</small>
                    </main>
                    </body>
                    </html>
                    """);
                return;
            }

            await context.Response.WriteAsJsonAsync(new { error = ErrorCode, message = "Server'a yerel ağdan yalnız şifreli bağlantıyla bağlanılır (kapı 5181)." });
            return;
        }

        await _next(context);
    }

    /// <summary>Serbest tutulan yol mu: istek yolu (sondaki / kırpılmış) serbest listedeki bir yolla eşleşmeli.</summary>
    internal static bool IsAllowed(PathString path)
    {
        // A trailing slash is trimmed and a null path becomes empty, which matches nothing. For
        // example, "/API/v1/system/tls/" becomes "/API/v1/system/tls" and matches
        // case-insensitively, but "/api/v1/system/tls/x" does not match.
        var value = path.Value?.TrimEnd('/') ?? string.Empty;
        return AllowedPaths.Any(allowed => string.Equals(value, allowed, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Uzak adres loopback mi (adres yoksa yerel sayılır).</summary>
    internal static bool IsLoopback(System.Net.IPAddress? address)
    {
        if (address is null)
        {
            // A request with no remote address counts as local, so it is never blocked.
            return true;
        }

        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }

        return System.Net.IPAddress.IsLoopback(address);
    }

    /// <summary>Şifreli kapı (HTTPS) gerçekten dinliyor mu: yalnız o zaman yönlendirme anlamlıdır (sertifika henüz yokken hepsi 403 olmasın).</summary>
    private bool TlsListening()
    {
        if (_tlsListening is { } cached)
        {
            return cached;
        }

        var addresses = _server.Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()?.Addresses;
        if (addresses is null || addresses.Count == 0)
        {
            return false; // dinleme kurulmadan (sunucu başlıyor) yönlendirmeyiz, önbelleğe de yazmayız — sonraki istekte tekrar bakılır
        }

        var listening = addresses.Any(a => a.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
        _tlsListening = listening;
        return listening;
    }

    /// <summary>10 dk adres başına tek satır: düz bağlantı denemeleri için iz, ama günlüğü şişirmez.</summary>
    private void LogOncePerAddress(HttpContext context)
    {
        var address = context.Connection.RemoteIpAddress?.ToString() ?? "?";
        var now = DateTimeOffset.UtcNow;
        if (_lastLogged.TryGetValue(address, out var last) && now - last < LogInterval)
        {
            return;
        }

        _lastLogged[address] = now;
        _logger.LogWarning("Düz HTTP kapısına yerel ağdan istek geri çevrildi: {Address} {Method} {Path}. Ağdan yalnız şifreli kapı (5181) açık.",
            address, context.Request.Method, context.Request.Path.Value);
    }
}
