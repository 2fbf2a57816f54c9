/*
 * Immutable quote result holding per-night entries, a nullable total and a missing-price flag.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record ReservationQuoteResponse(
    IReadOnlyList<ReservationNightResponse> Nights,
    long? TotalKurus,
    bool MissingPrice);
