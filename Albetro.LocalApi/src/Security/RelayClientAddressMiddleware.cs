/*
 * Reads and removes the relay headers on every request, so later code never sees values a client
 * supplied directly. Only when RelayEndpoint.IsRelayed says the request came in on the relay port
 * does it check the gate token. It then replaces the remote address, marks replication, and
 * attaches a web or room-guest identity to the request's Items. Other requests continue with the
 * headers removed and nothing else changed.
 */
using Albetro.Relay;

namespace Albetro.LocalApi.Security;

/// <summary>
/// İletim başlıklarını her istekte okur ve siler; yalnız iletim loopback portundaki isteklerde kullanır.
/// <para>
/// İletilmiş istekte uzak adresi <c>X-Albetro-Relay-Client-Ip</c> başlığından alır; web kimliği
/// (<c>X-Albetro-Relay-Web-User</c>) ya da oda misafiri (<c>X-Albetro-Relay-Room-Guest</c>) başlığını,
/// <c>X-Albetro-Relay-Business</c> ile birlikte künyeye çevirir.
/// Tümü kapı token'ı (<c>X-Albetro-Relay-Gate</c>) ile korunur.
/// </para>
/// </summary>
public sealed class RelayClientAddressMiddleware(RequestDelegate next)
{
    public async Task InvokeAsync(HttpContext context)
    {
        var forwarded = context.Request.Headers["X-Albetro-Relay-Client-Ip"].ToString();
        var web = context.Request.Headers["X-Albetro-Relay-Web-User"].ToString();
        var roomGuest = context.Request.Headers["X-Albetro-Relay-Room-Guest"].ToString();
        var business = context.Request.Headers["X-Albetro-Relay-Business"].ToString();
        var gate = context.Request.Headers["X-Albetro-Relay-Gate"].ToString();
        var replication = context.Request.Headers.ContainsKey("X-Albetro-Relay-Replication");
        // Removal happens before the relay check, so these headers are also dropped from requests
        // sent to the plain or TLS ports.
        context.Request.Headers.Remove("X-Albetro-Relay-Replication");
        context.Request.Headers.Remove("X-Albetro-Relay-Client-Ip");
        context.Request.Headers.Remove("X-Albetro-Relay-Web-User");
        context.Request.Headers.Remove("X-Albetro-Relay-Room-Guest");
        context.Request.Headers.Remove("X-Albetro-Relay-Business");
        context.Request.Headers.Remove("X-Albetro-Relay-Gate");

        if (RelayEndpoint.IsRelayed(context))
        {
            // A missing or wrong gate token ends the request with 403. Nothing from the headers is
            // applied in that case.
            if (!RelayEndpoint.IsGateTokenValid(gate))
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                await context.Response.WriteAsJsonAsync(new { message = "İletim kapısı yalnız Server'ın iletim işçisine açıktır." }, context.RequestAborted);
                return;
            }

            var resolved = RelayPolicy.PublicClientAddress(forwarded);
            // When no public address is resolved, UnknownClientAddress is used, so the relay
            // connection's loopback address is never left as the client address.
            context.Connection.RemoteIpAddress = resolved ?? RelayPolicy.UnknownClientAddress;
            if (replication)
            {
                RelayEndpoint.MarkReplication(context);
            }

            var webUser = RelayPolicy.DecodeWebUser(web);
            // The web identity takes priority, and the room guest is tried only when it is absent
            // or the business is invalid. The business must parse as a non-empty GUID, so an
            // all-zero GUID attaches no identity.
            if (webUser is not null && Guid.TryParse(business, out var webBusiness) && webBusiness != Guid.Empty)
            {
                RelayWebIdentity.Set(context, new RelayWebIdentity(webUser.Email, webUser.Role, webBusiness, webUser.Name, webUser.Surface));
            }
            else
            {
                var guest = RelayPolicy.DecodeRoomGuest(roomGuest);
                if (guest is not null && Guid.TryParse(business, out var guestBusiness) && guestBusiness != Guid.Empty)
                {
                    RelayRoomGuestIdentity.Set(context, new RelayRoomGuestIdentity(guest.RoomCode, guest.ReservationId, guestBusiness, guest.GuestId));
                }
            }
        }

        // Relayed requests without an identity header still continue, with only the address
        // replaced.
        await next(context);
    }
}
