/*
 * Immutable records carry data for a customer-facing display, for setup progress reporting and for
 * catalog import requests, and hold no logic beyond what records generate.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record CustomerDisplayState(
    Guid BusinessId,
    string BusinessName,
    string? CheckLabel,
    IReadOnlyList<CustomerDisplayItem> Items,
    long TotalKurus,
    string Mode,
    string? Message,
    string? Iban,
    string? AccountHolder,
    string? TransferReference,
    string? QrPayload,
    DateTimeOffset UpdatedAt);
public sealed record SetupStepResponse(string Code, string Title, string State, string Message, bool Required);
/// <summary>
/// Nothing in this record links IsCompleted to CompletedAt or to the states of the steps.
/// </summary>
public sealed record SetupStatusResponse(bool IsCompleted, DateTimeOffset? CompletedAt, IReadOnlyList<SetupStepResponse> Steps);
public sealed record CatalogImportRequest(Guid CommandId, string FileName, string ContentBase64, bool Apply);
