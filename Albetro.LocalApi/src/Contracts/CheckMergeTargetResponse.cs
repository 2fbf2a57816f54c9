/*
 * Immutable descriptor of a merge target check; Channel may be omitted and then is null.
 */
using System;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Contracts;

public sealed record CheckMergeTargetResponse(Guid CheckId, long Number, Guid? ServicePointId, string Name, SalesChannel? Channel = null);
