/*
 * Immutable positional record carrying one check line's identity, quantities, prices and tax
 * settings.
 */
using System;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Contracts;

/// <summary>
/// The last three parameters have defaults, so callers may omit preparation status, submission time
/// and refunded quantity, which then become null, null and zero.
/// </summary>
public sealed record CheckItemResponse(
    Guid Id,
    Guid OrderId,
    Guid? ProductId,
    string Name,
    decimal Quantity,
    decimal VoidedQuantity,
    decimal CompedQuantity,
    long UnitPriceKurus,
    long LineTotalKurus,
    string? OptionSummary,
    string? Note,
    int TaxRateBasisPoints,
    bool IsAccommodation,
    int AccommodationTaxRateBasisPoints,
    PreparationTicketStatus? PreparationStatus = null,
    DateTimeOffset? SubmittedAt = null,
    // İade edilen miktar (iptal/ikram ile aynı desen).
    decimal RefundedQuantity = 0m);
