/*
 * Translates the status code of a failed upstream call into the status this API returns and the
 * message to show. A null code (no response) yields 503, and 401 or 403 yields 502 with a fixed
 * message about renewing the terminal's key.
 */
using System.Net;
using Microsoft.AspNetCore.Http;

namespace Albetro.LocalApi.Endpoints;

internal static class CentralGatewayStatus
{
    /// <summary>
    /// 400, 404, 409 and 429 pass through unchanged, while any other code, such as 500, becomes
    /// 502.
    /// </summary>
    public static int From(HttpStatusCode? statusCode) => statusCode switch
    {
        HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => StatusCodes.Status502BadGateway,
        HttpStatusCode.BadRequest => StatusCodes.Status400BadRequest,
        HttpStatusCode.NotFound => StatusCodes.Status404NotFound,
        HttpStatusCode.Conflict => StatusCodes.Status409Conflict,
        HttpStatusCode.TooManyRequests => StatusCodes.Status429TooManyRequests,
        null => StatusCodes.Status503ServiceUnavailable,
        _ => StatusCodes.Status502BadGateway,
    };

    /// <summary>
    /// Only 401 and 403 replace the fallback text. Null and every other code keep the fallback.
    /// </summary>
    public static string Message(HttpStatusCode? statusCode, string fallback) =>
        statusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
            ? "Albetro bulutu bu terminali tanımıyor. Ayarlar > Sistem bölümünden panelden aldığınız kodla \"Anahtarı Yenile\" yapın; satış ve yerel kullanım etkilenmez."
            : fallback;
}
