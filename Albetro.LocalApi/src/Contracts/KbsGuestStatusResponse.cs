/*
 * Status record per notification; Message, SentAt and RegisteredName may be null, and
 * RegisteredName defaults to null.
 */
using System.Diagnostics.CodeAnalysis;

namespace Albetro.LocalApi.Contracts;

[ExcludeFromCodeCoverage]
public sealed record KbsGuestStatusResponse(
    Guid NotificationId,
    string Kind,
    string Status,
    string? Message,
    DateTimeOffset? SentAt,
    string? RegisteredName = null);
