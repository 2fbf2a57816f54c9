/*
 * Declares a private record that bundles a room with an optional reservation, two feature flags,
 * an optional label and an optional guest id.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Endpoints;

/// <summary>
/// Accommodation (Konaklama): room types, rooms and reservations.
/// </summary>
public static partial class AccommodationEndpoints
{

    /// <summary>
    /// Being positional, the record compares all six values for equality and deconstructs them in
    /// this parameter order.
    /// </summary>
    private sealed record RoomGuestScope(
        Room Room,
        Reservation? Stay,
        bool CleaningEnabled,
        bool OrdersEnabled,
        string? Label,
        Guid? GuestId);
}
