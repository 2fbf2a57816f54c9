/*
 * Immutable records carry accommodation data: a summary with room blocks and counters, late-charge
 * entries with their line items, and a request and reply for acknowledging a late charge.
 */
using System.ComponentModel.DataAnnotations;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Contracts;

/// <summary>
/// Every parameter after Blocks has a default, so a caller can pass only Today and Blocks;
/// CheckOutHour then reads 12, and every flag and counter reads false or zero.
/// </summary>
public sealed record AccommodationResponse(
    DateOnly Today,
    IReadOnlyList<RoomBlockResponse> Blocks,
    bool NightChargesEnabled = false,
    int CheckOutHour = 12,
    bool GuestIdentityRequired = false,
    bool KbsEnabled = false,
    int KbsFailedCount = 0,
    int DepositsToSettleCount = 0,
    int OpenDepositsCount = 0,
    int ChannelIssueCount = 0,
    int RoomsToClean = 0,
    int RoomsInMaintenance = 0,
    int LateChargesCount = 0,
    long LateChargesKurus = 0);

public sealed record LateChargeResponse(
    Guid ReservationId,
    Guid CheckId,
    long CheckNumber,
    string RoomNumber,
    string GuestName,
    DateTimeOffset? CheckedOutAt,
    long UnpaidKurus,
    IReadOnlyList<LateChargeItemResponse> Items);

public sealed record LateChargeItemResponse(
    string Name,
    decimal Quantity,
    long LineTotalKurus,
    DateTimeOffset OrderedAt);

public sealed record LateChargeAcknowledgeRequest(Guid CommandId);

public sealed record LateChargeAcknowledgeResponse(Guid CheckId, long UnpaidKurus);
