namespace Albetro.LocalApi.Security;

/// <summary>
/// İletilmiş isteğin oda misafiri kimliği: merkezin doğrulayıp eklediği künye.
/// Bu kimlik yerel Server'da oturum, kullanıcı veya JWT üretmez.
/// </summary>
public sealed record RelayRoomGuestIdentity(string RoomCode, Guid? ReservationId, Guid BusinessId, Guid? GuestId = null)
{
    /// <summary>
    /// Kept separate from the web identity key so a request carries at most one kind of identity
    /// from this middleware.
    /// </summary>
    private const string ItemKey = "Albetro.RelayRoomGuestIdentity";

    /// <summary>
    /// Returns null unless the relay middleware attached a guest identity to this request.
    /// </summary>
    public static RelayRoomGuestIdentity? From(HttpContext context) =>
        context.Items.TryGetValue(ItemKey, out var value) ? value as RelayRoomGuestIdentity : null;

    internal static void Set(HttpContext context, RelayRoomGuestIdentity identity) => context.Items[ItemKey] = identity;
}
