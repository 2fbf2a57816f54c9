/*
 * Answers requests to the /garson path and everything below it with one fixed HTML page, which
 * tells the user to open the waiter screen from an internet address and not from the business
 * network. MapGarsonWeb registers the routes. MovedPage adds restrictive response headers through
 * ApplyPageHeaders and then returns the page. IsGarsonPath gives other code a case-insensitive
 * check on whole path segments.
 */
namespace Albetro.LocalApi.Endpoints;

/// <summary>
/// Yerel ağdaki eski garson sayfası yolları; garson ekranının internet adresinden
/// açılması gerektiğini bildiren sayfayı döner.
/// </summary>
internal static class GarsonWebEndpoints
{
    internal const string PathPrefix = "/garson";
    internal const string NewAddress = "https://app.albetro.example/garson/";

    /// <summary>
    /// Allows nothing but inline styles, which is all the page needs: its only styling is the style
    /// block, and it loads no scripts, images, forms or frames.
    /// </summary>
    private const string ContentSecurityPolicy =
        "default-src 'none'; style-src 'unsafe-inline'; base-uri 'none'; frame-ancestors 'none'; form-action 'none'";

    internal const string Page = """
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
<p>Garson ekranı işletmenin ağından açılmaz. Telefonda app.albetro.example/garson adresini açın ve kaydedin.</p>
<a href="https://app.albetro.example/garson/">Garson ekranını aç</a>
<small>app.albetro.example/garson</small>
</main>
</body>
</html>
""";

    internal static void MapGarsonWeb(this WebApplication app)
    {
        app.MapGet(PathPrefix, MovedPage);
        // The catch-all route gives deeper paths, such as /garson/masa/3, the same page, and the
        // captured yol value is not read.
        app.MapGet(PathPrefix + "/{**yol}", MovedPage);
    }

    private static IResult MovedPage(HttpContext context)
    {
        // The headers are set on the response here, before the content result writes the body.
        ApplyPageHeaders(context.Response);
        return Results.Content(Page, "text/html; charset=utf-8");
    }

    /// <summary>Garson sayfa yolunda mıyız?</summary>
    internal static bool IsGarsonPath(PathString path) =>
        path.StartsWithSegments(PathPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>Güvenlik başlıkları.</summary>
    internal static void ApplyPageHeaders(HttpResponse response)
    {
        var headers = response.Headers;
        headers.ContentSecurityPolicy = ContentSecurityPolicy;
        // nosniff tells browsers to use the declared text/html type and not to guess another one
        // from the body.
        headers.XContentTypeOptions = "nosniff";
        // DENY refuses framing by any site, in line with frame-ancestors 'none' in the policy
        // above.
        headers.XFrameOptions = "DENY";
        headers["Referrer-Policy"] = "no-referrer";
        // no-cache lets browsers store the page but makes them revalidate it before each reuse.
        headers.CacheControl = "no-cache";
    }

}
