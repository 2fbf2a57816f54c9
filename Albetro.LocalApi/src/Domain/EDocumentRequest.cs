namespace Albetro.LocalApi.Domain;

/// <summary>
/// One e-document (fatura or satış) a hotel asked to be issued.
///
/// <para>The submission token is the idempotency boundary: every retry carries
/// the same one.</para>
///
/// <para>The buyer fields are kept as columns so that who a particular invoice
/// went to is answerable without parsing a payload.</para>
/// </summary>
public sealed class EDocumentRequest : Entity
{
    public Guid BusinessId { get; set; }

    /// <summary>The check being invoiced, if any.</summary>
    public Guid? CheckId { get; set; }

    /// <summary>
    /// The stay being invoiced. Set for a lodging document; absent for one
    /// raised out of a paid check.
    /// </summary>
    public Guid? ReservationId { get; set; }

    public EDocumentRequestStatus Status { get; set; }

    /// <summary>The submission token: the idempotency boundary. Never rewritten.</summary>
    public Guid SubmissionId { get; set; } = Guid.CreateVersion7();
    public string BuyerName { get; set; } = string.Empty;
    public string? BuyerTaxId { get; set; }

    /// <summary>
    /// The buyer's family name, which tells a person apart from a company.
    /// Optional, because older requests did not carry it.
    /// </summary>
    public string? BuyerFamilyName { get; set; }
    public string? BuyerTaxOffice { get; set; }
    public string? BuyerAddressLine { get; set; }
    public string? BuyerDistrict { get; set; }
    public string? BuyerCity { get; set; }
    public string? BuyerEmail { get; set; }
    /// <summary>
    /// Whether the buyer is a registered e-invoice user, when known.
    /// </summary>
    public bool? BuyerIsEInvoiceUser { get; set; }
    /// <summary>
    /// A masked copy of the tax identifier, kept for display.
    /// </summary>
    public string BuyerMaskedTaxId { get; set; } = string.Empty;
    /// <summary>Filled in once the document has been issued. Null until then.</summary>
    public Guid? CentralDocumentId { get; set; }

    /// <summary>Which kind of document was issued, for display.</summary>
    public string? Kind { get; set; }
    public string? Number { get; set; }
    public string? Message { get; set; }
    public string RequestedBy { get; set; } = string.Empty;
    /// <summary>
    /// Attempts and NextAttemptAt drive retries; the first attempt is due as soon as the request is
    /// created.
    /// </summary>
    public int Attempts { get; set; }
    public DateTimeOffset NextAttemptAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Null until the document has been issued.
    /// </summary>
    public DateTimeOffset? IssuedAt { get; set; }
    public Guid? RequestedByUserId { get; set; }
}
