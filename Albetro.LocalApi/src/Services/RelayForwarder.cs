using System.Net.Http.Headers;
using Microsoft.AspNetCore.Http;
using Albetro.LocalApi.Security;
using Albetro.Relay;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Relay tarafından gelen paketi istemcinin yaşadığı localhost Server'a iletir.
/// Yol yalnız localhost'a bu Server'ın açık köküyle birleştirilir; Host ve
/// yönlendiren başlıkları istek nesnesinden iletilmez.
/// </summary>
public sealed class RelayForwarder(IHttpClientFactory httpClientFactory)
{
    public const string HttpClientName = "AlbetroRelayLoopback";
    internal static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan MaxTimeout = TimeSpan.FromSeconds(60);

    public async Task<RelayFrame> ForwardAsync(
        RelayHeader request,
        ReadOnlyMemory<byte> body,
        CancellationToken cancellationToken,
        Guid? businessId = null)
    {
        if (!RelayEndpoint.IsListening)
            return RelayFrame.ErrorResponse(request.Id, StatusCodes.Status503ServiceUnavailable, "relay_unavailable",
                "Server iletimi şu an kapalı.");

        // Genel Web sınırı: yalnız Web'e açık REST uçları, paylaşılan Server portunun tamamı değil.
        if (!RelayPolicy.IsAllowedMethod(request.Method) || !RelayPolicy.IsAllowedPath(request.Path)
            || !RelayPolicy.IsAllowedQuery(request.Query))
            return RelayFrame.ErrorResponse(request.Id, StatusCodes.Status400BadRequest, "relay_request_rejected",
                "Bu istek Server'a iletilemez.");

        // Replication requests skip this request body limit, and their responses are also read
        // with RelayFrame.Unbounded.
        if (request.Replication != true && body.Length > RelayFrame.MaxRequestBodyBytes)
            return RelayFrame.ErrorResponse(request.Id, StatusCodes.Status413PayloadTooLarge, "relay_request_too_large",
                "İstek çok büyük.");

        // Oda konuk yüzeyi yalnız oda karekoduyla ve onu zaten taşıyan GUID yoluyla yapılır;
        // oturum ya da yazma isteği aynı zarfta kabul edilmez.
        if (request.RoomGuest is not null &&
            (request.WebUser is not null || request.Replication == true
             || businessId is not { } roomBusinessId
             || !RelayPolicy.IsRoomCode(request.RoomGuest.RoomCode)
             || !RelayPolicy.IsRoomGuestPath(RelayPolicy.BusinessPath(request.Path, roomBusinessId))))
            return RelayFrame.ErrorResponse(request.Id, StatusCodes.Status403Forbidden, "relay_room_guest_rejected",
                "Bu istek oda karekodundan yapılamaz.");

        // Web kullanıcı yüzeyi yalnız özel businessId yoluyla ve yalnız bilerek genişletilmiş REST uçlarıyla.
        if (request.WebUser is not null &&
            (!RelayPolicy.IsValidWebUser(request.WebUser)
             || businessId is not { } webBusinessId
             || (request.WebUser.Surface is null
                 && !HttpMethods.IsGet(request.Method)
                 && !RelayPolicy.IsWebWriteAllowed(
                     request.Method, RelayPolicy.BusinessPath(request.Path, webBusinessId)))))
            return RelayFrame.ErrorResponse(request.Id, StatusCodes.Status403Forbidden, "relay_web_user_rejected",
                "Bu istek web'den yapılamaz.");

        using var message = new HttpRequestMessage(
            new HttpMethod(request.Method),
            new Uri($"http://127.0.0.1:{RelayEndpoint.Port}{request.Path}{request.Query}"));

        // With an empty body Content stays null, so a forwarded Content-Type header is silently
        // dropped through the null-conditional below.
        if (body.Length > 0)
            message.Content = new ReadOnlyMemoryContent(body);

        // A null header map is treated as empty.
        foreach (var (name, value) in request.Headers ?? new Dictionary<string, string>())
        {
            if (!RelayPolicy.IsForwardedRequestHeader(name)) continue;
            // Content-Type belongs on the content headers, because the request header collection
            // does not accept content headers.
            if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                message.Content?.Headers.TryAddWithoutValidation(name, value);
            else
                message.Headers.TryAddWithoutValidation(name, value);
        }

        // İstemci IP'si yetkilendirme sınırı değil.
        var clientIp = RelayPolicy.PublicClientAddress(request.ClientIp);
        // When the policy returns null for the client address, no client IP header is sent.
        if (clientIp is not null)
            message.Headers.TryAddWithoutValidation("X-Albetro-Relay-Client-Ip",
                clientIp.ToString());
        // The gate token is attached to every forwarded request, whatever its surface.
        message.Headers.TryAddWithoutValidation("X-Albetro-Relay-Gate",
            RelayEndpoint.GateToken);
        if (request.Replication == true)
            message.Headers.TryAddWithoutValidation("X-Albetro-Relay-Replication", "1");
        if (request.WebUser is { } webUser)
        {
            message.Headers.TryAddWithoutValidation("X-Albetro-Relay-Web-User",
                RelayPolicy.EncodeWebUser(webUser));
            message.Headers.TryAddWithoutValidation("X-Albetro-Relay-Business", businessId!.Value.ToString());
        }
        // The room-guest check rejects envelopes that also carry a WebUser, so the business header
        // is added only once.
        if (request.RoomGuest is { } roomGuest)
        {
            message.Headers.TryAddWithoutValidation("X-Albetro-Relay-Room-Guest",
                RelayPolicy.EncodeRoomGuest(roomGuest));
            message.Headers.TryAddWithoutValidation("X-Albetro-Relay-Business", businessId!.Value.ToString());
        }

        // A positive TimeoutMs is capped at MaxTimeout, so 90000 becomes 60 s and 5000 stays 5 s.
        // A null, zero or negative value falls back to DefaultTimeout, which is 30 s.
        var timeout = request.TimeoutMs is > 0
            ? TimeSpan.FromMilliseconds(Math.Min(request.TimeoutMs.Value, MaxTimeout.TotalMilliseconds))
            : DefaultTimeout;
        // The linked source fires on either the caller's token or the timeout. The catch filter
        // below uses that to tell the two apart.
        using var timeoutCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutCancellation.CancelAfter(timeout);

        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed through
            // ReadLimitedAsync instead of being buffered whole by HttpClient.
            using var response = await httpClientFactory.CreateClient(HttpClientName).SendAsync(
                message, HttpCompletionOption.ResponseHeadersRead, timeoutCancellation.Token);
            var responseBody = await ReadLimitedAsync(response.Content,
                request.Replication == true ? RelayFrame.Unbounded : RelayFrame.MaxResponseBodyBytes, timeoutCancellation.Token);
            // A null body means the declared or actual length went over the limit.
            if (responseBody is null)
                return RelayFrame.ErrorResponse(request.Id, StatusCodes.Status502BadGateway, "relay_response_too_large",
                    "Server'ın yanıtı iletilemeyecek kadar büyük.");

            // Keys compare case-insensitively, and content headers are copied after message
            // headers, so a same-named content header replaces the earlier value.
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            CopyHeaders(response.Headers, headers);
            CopyHeaders(response.Content.Headers, headers);
            return new RelayFrame(new RelayHeader
            {
                Type = "response",
                Id = request.Id,
                Status = (int)response.StatusCode,
                Headers = headers,
            }, responseBody);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // This path is reached only when the timeout fired; if the caller's own token was
            // cancelled, the exception propagates unchanged.
            return RelayFrame.ErrorResponse(request.Id, StatusCodes.Status504GatewayTimeout, "relay_timeout",
                "Server isteği zamanında yanıtlayamadı.");
        }
        catch (HttpRequestException)
        {
            // Only HttpRequestException, for example a refused connection, maps to 502; any other
            // exception propagates.
            return RelayFrame.ErrorResponse(request.Id, StatusCodes.Status502BadGateway, "relay_local_unreachable",
                "Server isteği işleyemedi.");
        }
    }

    private static void CopyHeaders(HttpHeaders source, Dictionary<string, string> target)
    {
        foreach (var (name, values) in source)
        {
            if (!RelayPolicy.IsForwardedResponseHeader(name)) continue;
            // Multiple values are joined, so the two values "Accept" and "Origin" become "Accept,
            // Origin".
            target[name] = string.Join(", ", values);
        }
    }

    /// <summary>
    /// Returns null when either the declared Content-Length or the bytes actually read exceed
    /// maxBytes; a body of exactly maxBytes is accepted.
    /// </summary>
    private static async Task<byte[]?> ReadLimitedAsync(
        HttpContent content, int maxBytes, CancellationToken cancellationToken)
    {
        // Yanıt gövdesini hiçbir durumda yalnız bildirilen uzunluğa güvenerek
        // okuma: okunan baytlar da sayılır, bellek sınırlı kalır.
        if (content.Headers.ContentLength is { } declaredLength && declaredLength > maxBytes)
            return null;

        await using var stream = await content.ReadAsStreamAsync(cancellationToken);
        using var buffer = new MemoryStream();
        var chunk = new byte[16 * 1024];
        for (int n; (n = await stream.ReadAsync(chunk, cancellationToken)) > 0;)
        {
            // The limit is checked before each write, so the buffer never grows past maxBytes.
            // With maxBytes 20000, a first 16384-byte chunk is kept, and a second one makes 32768,
            // which returns null.
            if (buffer.Length + n > maxBytes) return null;
            buffer.Write(chunk, 0, n);
        }
        // ToArray copies the buffer into an exact-length array for the frame.
        return buffer.ToArray();
    }
}
