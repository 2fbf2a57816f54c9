/*
 * Immutable request where People may be null and Restart defaults to false when omitted.
 */
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Contracts;

public sealed record SetEqualSplitRequest(int? People, bool Restart = false);
