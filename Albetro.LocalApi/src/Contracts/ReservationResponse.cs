/*
 * Immutable positional record that returns one reservation's room, guest, stay, status, account,
 * channel and e-document details to API callers, using the domain's ReservationStatus enum.
 */
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Contracts;

/// <summary>
/// Parameters from SpecialNightlyPriceKurus onward have defaults, so constructors may stop after
/// Version. Amounts ending in Kurus are long integers. Record equality compares NightPrices and
/// EDocument by reference, not by content.
/// </summary>
public sealed record ReservationResponse(Guid Id, Guid RoomId, string? RoomNumber, string? BlockName, string GuestName, string? GuestPhone, int Adults, int Children, DateOnly ArrivalDate, DateOnly DepartureDate, int Nights, ReservationStatus Status, string? Note, Guid? RoomAccountCheckId, long? RoomAccountNumber, long? RoomAccountBalanceKurus, DateTimeOffset? CheckedInAt, DateTimeOffset? CheckedOutAt, int Version, long? SpecialNightlyPriceKurus = null, bool NightChargesActive = false, IReadOnlyList<ReservationNightResponse>? NightPrices = null, long? StayTotalKurus = null, int PostedNights = 0, int IdentityCount = 0, int KbsPendingCount = 0, int KbsFailedCount = 0, int KbsSentCount = 0, long DepositReceivedKurus = 0, long DepositRemainingKurus = 0, string? ChannelName = null, string? ChannelBookingId = null, bool ChannelPrepaid = false, string? GuestEmail = null, CheckEDocumentResponse? EDocument = null);
