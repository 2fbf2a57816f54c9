using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Contracts;

/// <summary>One failed, non-voided job (header + optional voided-lines indicator only — no item bodies).</summary>
public sealed record FailedPrintJobResponse(
    Guid Id,
    PrintJobType Type,
    string PrinterName,
    string? PlaceName,
    long? CheckNumber,
    string? Summary,
    string? ErrorCode,
    /// <summary>True if the snapshot contains any void lines. Yellow pill + diff popup when set.</summary>
    bool HasVoidedItems,
    DateTimeOffset CreatedAt,
    /// <summary>
    /// True when the snapshot carries items but every one is a void. The header counts those as 0,
    /// so the row reads "Kitchen · 0 items" — accurate but unhelpful when the operator hits the red
    /// Bypass and can't tell what got removed. The client uses this flag + HasVoidedItems to drive a
    /// dedicated red "Voided items only" pill so the bypass is informed.
    /// </summary>
    bool AllItemsVoided = false);
