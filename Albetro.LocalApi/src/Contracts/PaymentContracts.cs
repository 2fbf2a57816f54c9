/*
 * Records that carry payment commands and their results, with money held as long integers and
 * approver fields optional, defaulting to null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Contracts;

public sealed record CashPaymentAndCloseRequest(
    Guid CommandId,
    int ExpectedCheckVersion,
    long TenderedAmountKurus,
    string ActorLabel,
    Guid? ApproverUserId = null,
    string? ApproverPin = null);

/// <summary>
/// Returns applied, tendered and change amounts side by side, plus the check's version and status
/// after closing.
/// </summary>
public sealed record CashPaymentAndCloseResponse(
    Guid PaymentId,
    Guid CheckId,
    int CheckVersion,
    CheckStatus CheckStatus,
    long AppliedAmountKurus,
    long TenderedAmountKurus,
    long ChangeAmountKurus,
    DateTimeOffset ClosedAt);

/// <summary>
/// Holds only the two approver fields, and both may be null.
/// </summary>
public sealed record PaymentApprovalCheckRequest(
    Guid? ApproverUserId,
    string? ApproverPin);
/// <summary>
/// Unlike the cash request, this one names a method and keeps the amount apart from the tendered
/// amount. Allocations, external reference and approver fields default to null, and the tip
/// defaults to zero.
/// </summary>
public sealed record CreatePaymentRequest(
    Guid CommandId,
    int ExpectedCheckVersion,
    PaymentMethod Method,
    long AmountKurus,
    long TenderedAmountKurus,
    string ActorLabel,
    string? ExternalReference = null,
    IReadOnlyList<PaymentItemAllocationRequest>? ItemAllocations = null,
    Guid? ApproverUserId = null,
    string? ApproverPin = null,
    long TipKurus = 0);
