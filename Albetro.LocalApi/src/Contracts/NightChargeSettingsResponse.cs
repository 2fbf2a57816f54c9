/*
 * Defines the night charge settings sent back to callers and an update request that carries the
 * same four values plus a CommandId Guid.
 */
using System.Diagnostics.CodeAnalysis;

namespace Albetro.LocalApi.Contracts;

[ExcludeFromCodeCoverage]
public sealed record NightChargeSettingsResponse(
    bool Enabled,
    int CheckOutHour,
    int VatBasisPoints,
    int AccommodationTaxBasisPoints);

[ExcludeFromCodeCoverage]
public sealed record UpdateNightChargeSettingsRequest(
    Guid CommandId,
    bool Enabled,
    int CheckOutHour,
    int VatBasisPoints,
    int AccommodationTaxBasisPoints);
