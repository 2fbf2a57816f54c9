/*
 * Wraps the failed notification records in one response object holding a read-only Items list.
 */
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;

namespace Albetro.LocalApi.Contracts;

[ExcludeFromCodeCoverage]
public sealed record KbsFailedNotificationsResponse(IReadOnlyList<KbsFailedNotificationResponse> Items);
