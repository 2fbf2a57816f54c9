/*
 * Records for a central e-document service: readiness status, taxpayer lookup by tax id, and buyer
 * data.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record CentralEDocumentStatusResponse(
    bool Ready,
    string Message);

public sealed record CentralEDocumentTaxpayerRequest(string TaxId);

public sealed record CentralEDocumentTaxpayerResponse(
    string TaxId,
    bool IsEInvoiceUser,
    string Title);

/// <summary>
/// District and City are non-nullable here, unlike in the local buyer response.
/// </summary>
public sealed record CentralEDocumentBuyer(
    string TaxId,
    string Name,
    string? FamilyName,
    string? TaxOffice,
    string? AddressLine,
    string District,
    string City,
    string? Email);
