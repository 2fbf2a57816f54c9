/*
 * Reply carrying the accommodation module's state as a single Enabled flag.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record AccommodationModuleResponse(bool Enabled);
