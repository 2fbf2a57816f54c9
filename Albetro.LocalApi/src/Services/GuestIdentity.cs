/*
 * Validates and normalises guest identity entries sent with a reservation, reports their
 * completeness, and erases identity details once the retention period has passed. Normalize runs
 * every request entry through the private helpers below and collects per-field messages in a
 * caller-supplied dictionary keyed like "guests[0].lastName". DocumentKey and Normalize share
 * DocumentNumberFor, so a number looked up later matches the stored form. PurgeExpiredAsync runs
 * two set-based database updates in order: it clears guest fields first, then clears keys on
 * notification rows whose guest is already marked purged.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using static Albetro.LocalApi.Endpoints.CafeEndpoints;

namespace Albetro.LocalApi.Services;

public static class GuestIdentity
{
    public const int RetentionDays = 365; internal const int MaxGuests = 100;
    const int NameLength = 60;
    static readonly DateOnly EarliestBirthDate = new(1900, 1, 1);
    /// <summary>
    /// The 100 ms match timeout makes IsMatch throw RegexMatchTimeoutException rather than run
    /// unbounded. The pattern accepts only uppercase, so callers uppercase their input first.
    /// </summary>
    static readonly Regex Country = new("^[A-Z]{2}$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    static readonly Regex Document = new("^[A-Z0-9/-]{1,30}$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    /// <summary>True only when the value is structurally valid and its check digits match.</summary>
    public static bool IsValidTurkishId(string? value)
    {
        // Rejects a leading zero and any non-ASCII digit before any arithmetic runs.
        if (value is null || value.Length != 11 || value[0] == '0' || !value.All(char.IsAsciiDigit))
            return false;
        var digits = value.Select(c => c - '0').ToArray();
        int oddSum = digits[0] + digits[2] + digits[4] + digits[6] + digits[8];
        int evenSum = digits[1] + digits[3] + digits[5] + digits[7];
        // C# % keeps the dividend's sign, so a negative result is shifted into 0–9. For example,
        // oddSum 1 and evenSum 36 give (7 - 36) % 10 = -9, which becomes 1.
        int tenth = (oddSum * 7 - evenSum) % 10;
        if (tenth < 0)
            tenth += 10;

        // Traced with "12345678950": oddSum is 25 and evenSum is 20, so the tenth digit is (175 -
        // 20) % 10 = 5. The first ten digits then sum to 50, so the last digit must be 0.
        return digits[9] == tenth && digits[10] == digits.Take(10).Sum() % 10;
    }

    /// <summary>
    /// A guest counts as identified when the identity has not been purged, both names and the
    /// document number are filled in, and, for a document other than a Turkish ID, the birth date
    /// and gender are known too.
    /// </summary>
    public static bool IsComplete(ReservationGuest guest) =>
        guest.IdentityPurgedAt is null
        && !string.IsNullOrEmpty(guest.FirstName)
        && !string.IsNullOrEmpty(guest.LastName)
        && !string.IsNullOrEmpty(guest.DocumentNumber)
        && (guest.DocumentType == GuestDocumentType.TurkishId || guest.BirthDate is not null && guest.Gender is not null);

    /// <summary>
    /// Maps a stored guest to its API shape. Null optional text becomes an empty string, and Gender
    /// is sent as its enum name.
    /// </summary>
    public static ReservationGuestResponse ToResponse(ReservationGuest guest) => new(
        guest.SortOrder,
        guest.FirstName,
        guest.LastName,
        guest.DocumentType.ToString(),
        guest.Nationality,
        guest.DocumentNumber ?? string.Empty,
        guest.FatherName ?? string.Empty,
        guest.MotherName ?? string.Empty,
        guest.BirthDate,
        guest.BirthPlace ?? string.Empty,
        guest.Gender?.ToString() ?? string.Empty,
        IsComplete(guest),
        guest.IdentityPurgedAt is not null,
        DepartedAt: guest.DepartedAt);

    /// <summary>
    /// Validates and normalises a guest list. Returns <c>null</c> when the list is
    /// missing, too long, or any error has been recorded.
    /// </summary>
    public static List<ReservationGuest>? Normalize(
        IReadOnlyList<ReservationGuestRequest>? requests, DateOnly today,
        Dictionary<string, string[]> errors)
    {
        // The errors dictionary may already hold entries from the caller. Because the final check
        // is on the whole dictionary, those entries also make the result null.
        if (requests is null) { errors["guests"] = ["Konaklayan listesi zorunludur."]; return null; }
        if (requests.Count > MaxGuests) { errors["guests"] = [$"En çok {MaxGuests} konaklayan yazılabilir."]; return null; }

        var guests = new List<ReservationGuest>(requests.Count);
        for (var i = 0; i < requests.Count; i++)
        {
            var r = requests[i];
            var key = $"guests[{i}]";
            var who = $"{i + 1}. kişinin";

            var firstName = Name(r.FirstName);
            // A later write to the same key replaces the earlier message, so each field keeps only
            // its last error.
            if (firstName is null) errors[key + ".firstName"] = [$"{who} adı 1-{NameLength} karakter olmalıdır."];
            var lastName = Name(r.LastName);
            if (lastName is null) errors[key + ".lastName"] = [$"{who} soyadı 1-{NameLength} karakter olmalıdır."];

            if (Parse<GuestDocumentType>(r.DocumentType) is not { } type)
            {
                errors[key + ".documentType"] = [who + " belge türü geçersiz."];
                // An entry with an unknown document type is skipped entirely. Its recorded error
                // still makes the method return null.
                continue;
            }

            string? nationality;
            string? number = DocumentNumberFor(type, r.DocumentNumber);
            if (type == GuestDocumentType.TurkishId)
            {
                // A Turkish ID fixes the nationality, so any nationality in the request is
                // ignored.
                nationality = "TR";
                if (!IsValidTurkishId(number)) errors[key + ".documentNumber"] = [who + " T.C. kimlik numarası geçersiz."];
            }
            else
            {
                nationality = r.Nationality?.Trim().ToUpperInvariant() ?? string.Empty;
                if (!Country.IsMatch(nationality)) errors[key + ".nationality"] = [who + " uyruğunu seçin."];
                else if (nationality == "TR") errors[key + ".nationality"] = [who + " uyruğu T.C. ise T.C. kimlik numarasını yazın."];
                if (number is null || !Document.IsMatch(number))
                    errors[key + ".documentNumber"] = [who + " belge numarası 1-30 karakter olmalı; harf, rakam, '-' ve '/'."];
            }

            // Birth date is optional; when supplied it must not lie in the future
            // or before the earliest accepted date.
            if (r.BirthDate is { } birth && (birth > today || birth < EarliestBirthDate))
                errors[key + ".birthDate"] = [who + " doğum tarihi geçersiz."];

            // Gender is optional, but a supplied value must name a known gender.
            var gender = Parse<GuestGender>(r.Gender);
            // Parse yields null both for a missing value and for an unknown one. Checking the raw
            // request tells the two cases apart.
            if (r.Gender is not null && gender is null)
                errors[key + ".gender"] = [who + " cinsiyeti geçersiz."];

            var fatherName = OptionalName(r.FatherName, key + ".fatherName", who + " baba adı", errors);
            var motherName = OptionalName(r.MotherName, key + ".motherName", who + " anne adı", errors);
            var birthPlace = OptionalName(r.BirthPlace, key + ".birthPlace", who + " doğum yeri", errors);

            // The comparison uses numbers that have already been compacted and uppercased, so "ab
            // 12" and "AB12" count as the same document. Only guests added earlier in the list are
            // compared, so the error lands on the second occurrence.
            if (number is not null && guests.Any(x => x.DocumentType == type && x.DocumentNumber == number))
                errors[key + ".documentNumber"] = [who + " belge numarası listede iki kez yazılmış."];

            guests.Add(new ReservationGuest
            {
                SortOrder = i,
                FirstName = firstName ?? string.Empty,
                LastName = lastName ?? string.Empty,
                DocumentType = type,
                Nationality = nationality,
                DocumentNumber = number,
                FatherName = fatherName,
                MotherName = motherName,
                BirthDate = r.BirthDate,
                BirthPlace = birthPlace,
                Gender = gender
            });
        }
        // Guests are built even when errors exist so that every entry gets validated. The list is
        // discarded unless the dictionary is empty.
        return errors.Count == 0 ? guests : null;
    }

    /// <summary>
    /// Erases guest identity details <see cref="RetentionDays"/> days after checkout
    /// (or after departure when no checkout was recorded) as one set update. Notification
    /// records of purged guests keep their row but lose the person-identifying key,
    /// fingerprint and registered name.
    /// </summary>
    public static async Task<int> PurgeExpiredAsync(
        AlbetroDbContext db, DateTimeOffset now, CancellationToken cancellationToken)
    {
        var cutoff = now.AddDays(-RetentionDays);
        // The date cutoff uses the UTC calendar day of the timestamp cutoff. Comparisons are
        // inclusive, so a reservation that checked out exactly RetentionDays before now qualifies.
        var cutoffDay = DateOnly.FromDateTime(cutoff.UtcDateTime);
        // Only checked-out, no-show and cancelled reservations qualify. CheckedOutAt takes
        // precedence over DepartureDate whenever it is set. Names, document type, nationality and
        // gender are kept.
        int erased = await db.ReservationGuests
            .Where(guest => guest.IdentityPurgedAt == null &&
                db.Reservations.Any(reservation => reservation.Id == guest.ReservationId &&
                    (reservation.Status == ReservationStatus.CheckedOut || reservation.Status == ReservationStatus.NoShow || reservation.Status == ReservationStatus.Cancelled) &&
                    (reservation.CheckedOutAt != null ? reservation.CheckedOutAt <= cutoff :
                    reservation.DepartureDate <= cutoffDay)))
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(x => x.DocumentNumber, (string?)null)
                .SetProperty(x => x.FatherName, (string?)null)
                .SetProperty(x => x.MotherName, (string?)null)
                .SetProperty(x => x.BirthDate, default(DateOnly?))
                .SetProperty(x => x.BirthPlace, (string?)null)
                .SetProperty(x => x.IdentityPurgedAt, (DateTimeOffset?)now)
                .SetProperty(x => x.UpdatedAt, now), cancellationToken);
        // This update matches any purged guest, including guests purged on earlier runs. A rerun
        // therefore finishes notification rows that an interrupted run left behind. Rows whose key
        // and name are already null are skipped.
        await db.KbsNotifications
            .Where(x => (x.RecordKey != null || x.RegisteredName != null) &&
                db.ReservationGuests.Any(guest => guest.Id == x.ReservationGuestId && guest.IdentityPurgedAt != null))
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(x => x.RecordKey, (string?)null)
                .SetProperty(x => x.RecordFingerprint, (string?)null)
                .SetProperty(x => x.RegisteredName, (string?)null)
                .SetProperty(x => x.UpdatedAt, now), cancellationToken);
        // The returned count covers guest rows only, not notification rows.
        return erased;
    }

    public static (GuestDocumentType Type, string Number)? DocumentKey(string? documentType, string? documentNumber)
    {
        // Returns null for an unknown type or an empty or whitespace-only number.
        if (Parse<GuestDocumentType>(documentType) is not { } type || DocumentNumberFor(type, documentNumber) is not { } number)
            return null;
        return (type, number);
    }

    /// <summary>
    /// Turkish IDs are digits only, so only other documents are uppercased to fit the Document
    /// pattern.
    /// </summary>
    static string? DocumentNumberFor(GuestDocumentType type, string? value) =>
        type == GuestDocumentType.TurkishId ? Compact(value) : Compact(value)?.ToUpperInvariant();

    /// <summary>
    /// The exact, case-sensitive name check stops Enum.Parse from accepting numeric strings such as
    /// "1" or other casings.
    /// </summary>
    static T? Parse<T>(string? value) where T : struct, Enum =>
        value is not null && Enum.GetNames<T>().Contains(value) ? Enum.Parse<T>(value) : null;

    static string? Name(string? value)
    {
        var text = CollapseWhitespace(value?.Trim());
        return string.IsNullOrEmpty(text) || text.Length > NameLength ? null : text;
    }

    /// <summary>
    /// A supplementary person-identifying detail: absent stays absent, a present
    /// value must fit the bounded name length, and whitespace is collapsed like
    /// every other operator-entered name.
    /// </summary>
    static string? OptionalName(string? value, string key, string label, Dictionary<string, string[]> errors)
    {
        var text = CollapseWhitespace(value?.Trim());
        if (string.IsNullOrEmpty(text))
            return null;
        // The value is still returned after a length error. Normalize then discards the whole list
        // because an error has been recorded.
        if (text.Length > NameLength)
            errors[key] = [$"{label} en fazla {NameLength} karakter olabilir."];
        return text;
    }

    // Travel-document numbers are commonly copied with spaces. All whitespace is
    // removed so duplicate detection sees one document identity.
    static string? Compact(string? value)
    {
        var text = value is null ? null : string.Concat(value.Where(c => !char.IsWhiteSpace(c)));
        // Input made only of whitespace becomes null, which counts as an absent number.
        return string.IsNullOrEmpty(text) ? null : text;
    }
}
