/*
 * Immutable records for an e-document API: a status snapshot, a request that pairs a command id
 * with buyer fields that may each be null, and a taxpayer lookup request and response.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record EDocumentStatusResponse(
    bool Available,
    string? Message,
    DateTimeOffset? CheckedAt,
    bool CanIssue,
    int WaitingCount,
    int RejectedCount);

/// <summary>
/// Callers may omit the last two arguments, which leaves SaveBuyer false and BuyerIsEInvoiceUser
/// null.
/// </summary>
public sealed record SetEDocumentRequestRequest(
    Guid CommandId,
    EDocumentBuyerInput Buyer,
    bool SaveBuyer = false,
    bool? BuyerIsEInvoiceUser = null);

public sealed record EDocumentBuyerInput(
    string? TaxId,
    string? Name,
    string? FamilyName,
    string? TaxOffice,
    string? AddressLine,
    string? District,
    string? City,
    string? Email);

/// <summary>
/// Quick is false unless given.
/// </summary>
public sealed record EDocumentTaxpayerRequest(
    string? TaxId,
    bool Quick = false);

public sealed record EDocumentTaxpayerResponse(
    string TaxId,
    bool IsEInvoiceUser,
    string? Title);
