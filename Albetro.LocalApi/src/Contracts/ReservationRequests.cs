/*
 * Immutable request and response records for reservation operations; the property target puts the
 * DataAnnotations attributes on the generated properties, so model validation checks them, while
 * unannotated parameters go unchecked.
 */
using System.ComponentModel.DataAnnotations;

namespace Albetro.LocalApi.Contracts;

/// <summary>
/// Only Note carries a validation attribute here; counts, dates and names are not range-checked.
/// </summary>
public sealed record UpdateReservationRequest(
    Guid CommandId,
    int ExpectedVersion,
    Guid RoomId,
    string GuestName,
    string GuestPhone,
    int Adults,
    int Children,
    DateOnly ArrivalDate,
    DateOnly DepartureDate,
    [property: StringLength(500)] string? Note = null);

public sealed record ReservationCommandRequest(
    [property: Required]
    Guid CommandId,
    int ExpectedVersion);

/// <summary>
/// Defaults let a walk-in omit most fields; Range rules apply only when a value is present, so a
/// null SpecialNightlyPriceKurus passes validation.
/// </summary>
public sealed record WalkInRequest(
    [property: Required]
    Guid CommandId,
    [property: Required, StringLength(200, MinimumLength = 1)]
    string GuestName,
    [property: StringLength(40)]
    string? GuestPhone = null,
    [property: Range(1, 20)]
    int Adults = 1,
    [property: Range(0, 20)]
    int Children = 0,
    DateOnly? DepartureDate = null,
    [property: StringLength(500)]
    string? Note = null,
    [property: Range(0, 1_000_000_000)]
    long? SpecialNightlyPriceKurus = null,
    IReadOnlyList<ReservationGuestRequest>? Guests = null);

public sealed record ReservationNightResponse(
    DateOnly Date,
    long? PriceKurus,
    string Source,
    bool Posted);
