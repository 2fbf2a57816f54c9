/*
 * Request body with one flag, Enabled, for the accommodation module.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record AccommodationModuleRequest(bool Enabled);
