/*
 * Carries the QR feature switches and the list of rooms for a settings response.
 */
using System.Collections.Generic;

namespace Albetro.LocalApi.Contracts;

public sealed record RoomQrSettingsResponse(
    bool Enabled,
    bool CleaningEnabled,
    bool OrdersEnabled,
    bool GuestIdentityRequired,
    IReadOnlyList<RoomQrRoomResponse> Rooms
);
