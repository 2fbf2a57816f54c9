/*
 * Shapes a menu response as two flat lists: each product points to its category through CategoryId
 * instead of sitting inside it, and carries its own option groups.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record RoomGuestMenuResponse(
    IReadOnlyList<RoomGuestMenuCategory> Categories,
    IReadOnlyList<RoomGuestMenuProduct> Products
);

public sealed record RoomGuestMenuCategory(
    Guid Id,
    string Name
);

public sealed record RoomGuestMenuProduct(
    Guid Id,
    Guid CategoryId,
    string Name,
    string? Description,
    long PriceKurus,
    string? ImageSha256,
    bool SoldOut,
    IReadOnlyList<RoomGuestMenuOptionGroup> OptionGroups
);

/// <summary>
/// The selection bounds and IsRequired are stored as plain values, and nothing in this record
/// checks them against each other.
/// </summary>
public sealed record RoomGuestMenuOptionGroup(
    Guid Id,
    string Name,
    bool IsRequired,
    int MinimumSelection,
    int MaximumSelection,
    IReadOnlyList<RoomGuestMenuOption> Options
);

public sealed record RoomGuestMenuOption(
    Guid Id,
    string Name,
    long PriceDeltaKurus
);
