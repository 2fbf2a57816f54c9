/*
 * Records carrying the start and confirm requests for a bank transfer and its response, using
 * data-annotation attributes to bound string lengths and numeric ranges.
 */
using System.ComponentModel.DataAnnotations;

namespace Albetro.LocalApi.Contracts;

/// <summary>
/// Required on CommandId never fails, since a non-nullable Guid cannot be null; an empty Guid
/// passes.
/// </summary>
public sealed record StartBankTransferRequest(
    [Required]
    Guid CommandId,

    [Range(0, int.MaxValue)]
    int ExpectedCheckVersion,

    [Range(0.01, 999999999.99)]
    long AmountKurus,

    [Required]
    [StringLength(120)]
    string ActorLabel,

    IReadOnlyList<PaymentItemAllocationRequest>? ItemAllocations = null,
    Guid? ApproverUserId = null,
    [StringLength(32)]
    string? ApproverPin = null);

public sealed record ConfirmBankTransferRequest(
    [Required]
    Guid CommandId,

    [Required]
    [StringLength(120)]
    string ActorLabel,

    Guid? ApproverUserId = null,
    [StringLength(32)]
    string? ApproverPin = null);

/// <summary>
/// The bank details and Reference may be null, while QrPayload is declared non-nullable.
/// </summary>
public sealed record BankTransferResponse(
    Guid PaymentId,
    Guid CheckId,
    int CheckVersion,
    string Status,
    long AmountKurus,
    string? Iban,
    string? AccountHolder,
    string? BankName,
    string? Reference,
    string QrPayload);
