/*
 * Immutable record shapes for e-document buyers: a read response with optional fields and a
 * last-used time, and a save request.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record EDocumentBuyerResponse(
    Guid Id,
    string TaxId,
    string Name,
    string? FamilyName,
    string? TaxOffice,
    string? AddressLine,
    string? District,
    string? City,
    string? Email,
    DateTimeOffset? LastUsedAt);

public sealed record SaveEDocumentBuyerRequest(
    Guid CommandId,
    EDocumentBuyerInput Buyer);
