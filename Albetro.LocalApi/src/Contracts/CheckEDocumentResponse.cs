/*
 * Immutable record with an e-document request's id, status, buyer name and optional document
 * details.
 */
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Contracts;

public sealed record CheckEDocumentResponse(
    Guid Id,
    EDocumentRequestStatus Status,
    string BuyerName,
    bool? BuyerIsEInvoiceUser,
    string? Kind,
    string? Number,
    string? Message);
