/*
 * Immutable response record for a check, carrying its items, payment summaries and totals, plus
 * optional links to a service point, room, reservation, merge target, equal split and e-document.
 */
using System;
using System.Collections.Generic;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Contracts;

/// <summary>
/// Every parameter after Payments has a default, so callers can stop at Payments; the Kurus amounts
/// are whole long values, and DepositAvailableKurus defaults to zero rather than null.
/// </summary>
public sealed record CheckResponse(
Guid Id,
Guid BusinessId,
Guid? ServicePointId,
string? ServicePointName,
SalesChannel Channel,
string? CustomerName,
string? CustomerPhone,
long Number,
int Version,
CheckStatus Status,
long SubtotalKurus,
long DiscountKurus,
long GrandTotalKurus,
long SucceededPaymentTotalKurus,
long BalanceKurus,
long RefundedTotalKurus,
DateTimeOffset? ClosedAt,
IReadOnlyList<CheckItemResponse> Items,
IReadOnlyList<PaymentSummaryResponse> Payments,
CheckMergeTargetResponse? MergedInto = null,
DateTimeOffset? FirstClosedAt = null,
Guid? RoomId = null,
string? RoomNumber = null,
Guid? ReservationId = null,
DateTimeOffset? OpenedAt = null,
string? OpenedByName = null,
DateTimeOffset? BillRequestedAt = null,
string? BillRequestedBy = null,
int? GuestCount = null,
CheckEqualSplitResponse? EqualSplit = null,
long DepositAvailableKurus = 0,
CheckEDocumentResponse? EDocument = null);
