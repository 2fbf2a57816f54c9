namespace Albetro.LocalApi.Contracts;

/// <summary>
/// A single line on the merchant's own Customer Display screen. Each line's
/// <see cref="OptionSummary"/> (e.g. "Büyük +15,00 ₺") carries the chosen
/// product option.
/// </summary>
public sealed record CustomerDisplayItem(
    string Name,
    decimal Quantity,
    long LineTotalKurus,
    string? OptionSummary,
    Guid? ProductId = null,
    bool HasImage = false,
    DateTimeOffset? ImageUpdatedAt = null);
