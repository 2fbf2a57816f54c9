/*
 * Immutable payment summary with method, status, long amounts, optional reference, completion time
 * and reversal link, plus item allocations.
 */
using System;
using System.Collections.Generic;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Contracts;

/// <summary>
/// Omitted trailing arguments give TipKurus 0 and Kind "Payment".
/// </summary>
public sealed record PaymentSummaryResponse(
    Guid Id,
    PaymentMethod Method,
    PaymentStatus Status,
    long AmountKurus,
    long TenderedAmountKurus,
    long ChangeAmountKurus,
    string? ExternalReference,
    DateTimeOffset? CompletedAt,
    Guid? ReversalOfPaymentId,
    bool IsReversed,
    IReadOnlyList<PaymentItemAllocationResponse> ItemAllocations,
    long TipKurus = 0,
    string Kind = "Payment");
