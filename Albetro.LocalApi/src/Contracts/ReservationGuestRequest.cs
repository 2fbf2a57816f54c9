/*
 * Immutable guest record for a reservation; only first name, last name and document type must be
 * given, and every other field defaults to null.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record ReservationGuestRequest(
    string FirstName,
    string LastName,
    string DocumentType,
    string? Nationality = null,
    string? DocumentNumber = null,
    string? FatherName = null,
    string? MotherName = null,
    DateOnly? BirthDate = null,
    string? BirthPlace = null,
    string? Gender = null);
