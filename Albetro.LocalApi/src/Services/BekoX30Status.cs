/*
 * Plain data records carry a fiscal device's readiness and a sale's result, and an exception can
 * mark whether an operation's outcome is unknown.
 */
namespace Albetro.LocalApi.Services;

public sealed record BekoX30Section(int SectionNo, string Name, int TaxPercent);

public sealed record BekoX30Status(
    bool LibraryAvailable,
    bool DeviceConnected,
    bool FiscalReady,
    string? FiscalId,
    string? DeviceModel,
    string? LibraryVersion,
    string? LastError,
    IReadOnlyList<BekoX30Section> Sections,
    DateTimeOffset UpdatedAt)
{
    /// <summary>
    /// All three flags must be true and at least one section must be present, so an empty section
    /// list alone makes this false.
    /// </summary>
    public bool IsReady => LibraryAvailable && DeviceConnected && FiscalReady && Sections.Count > 0;
}

public sealed record BekoX30SaleResult(
    string BasketId,
    int Status,
    string? Message,
    string? ReceiptUuid,
    int? ReceiptNo,
    int? ZNo,
    string RawJson)
{
    /// <summary>
    /// Only status zero counts as success; every other value is failure.
    /// </summary>
    public bool Succeeded => Status == 0;
}

public sealed class BekoX30Exception : Exception
{
    public BekoX30Exception(string message, bool outcomeUnknown = false) : base(message)
    {
        OutcomeUnknown = outcomeUnknown;
    }

    /// <summary>
    /// False unless the constructor caller passes true.
    /// </summary>
    public bool OutcomeUnknown { get; }
}
