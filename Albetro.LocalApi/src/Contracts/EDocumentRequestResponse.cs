using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Contracts;

/// <summary>Belge talebi cevap gövdesi — alıcı snapshot'ı ile arka plan gönderme alanları.</summary>
public sealed record EDocumentRequestResponse(
    Guid Id,
    Guid CheckId,
    long CheckNumber,
    CheckStatus CheckStatus,
    long CheckTotalKurus,
    DateTimeOffset? CheckClosedAt,
    EDocumentRequestStatus Status,
    string? BuyerName,
    string? BuyerMaskedTaxId,
    bool BuyerIsCompany,
    bool? BuyerIsEInvoiceUser,
    string? Kind,
    string? Number,
    string? Message,
    int Attempts,
    DateTimeOffset? NextAttemptAt,
    string? RequestedBy,
    DateTimeOffset CreatedAt,
    DateTimeOffset? IssuedAt,
    EDocumentBuyerInput? Buyer,
    long CheckRefundedKurus = 0);
