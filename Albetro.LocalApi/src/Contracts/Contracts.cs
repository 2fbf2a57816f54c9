/*
 * Immutable request and response records for reading and updating a reservation's guest list,
 * recording a guest departure and looking up a guest document.
 */
namespace Albetro.LocalApi.Contracts;

/// <summary>
/// The update sends the guests together with a command identifier and the version the caller
/// expects.
/// </summary>
public sealed record UpdateReservationGuestsRequest(
    Guid CommandId,
    int ExpectedVersion,
    IReadOnlyList<ReservationGuestRequest> Guests);

/// <summary>
/// Kbs and DepartedAt default to null, so positional construction may omit them.
/// </summary>
public sealed record ReservationGuestResponse(
    int SortOrder,
    string FirstName,
    string LastName,
    string DocumentType,
    string Nationality,
    string DocumentNumber,
    string FatherName,
    string MotherName,
    DateOnly? BirthDate,
    string BirthPlace,
    string Gender,
    bool Complete,
    bool Purged,
    KbsGuestStatusResponse? Kbs = null,
    DateTimeOffset? DepartedAt = null);

public sealed record GuestDepartureRequest(Guid CommandId);

/// <summary>
/// ReservationId is optional and defaults to null when omitted.
/// </summary>
public sealed record GuestDocumentCheckRequest(
    string DocumentType,
    string DocumentNumber,
    Guid? ReservationId = null);

public sealed record GuestDocumentCheckResponse(
    string RoomNumber);

public sealed record ReservationGuestsResponse(
    Guid ReservationId,
    int ReservationVersion,
    int Expected,
    IReadOnlyList<ReservationGuestResponse> Guests);
