/*
 * Immutable records that carry a request to share a report with a recipient by email, and the
 * returned share id, expiry and Created flag.
 */
using System;

namespace Albetro.LocalApi.Contracts;

public sealed record CentralReportShareRequest(
    Guid ClientRequestId,
    string RecipientEmail,
    string Title,
    string FileName,
    string Format,
    string Content);

public sealed record CentralReportShareResponse(
    Guid ShareId,
    string RecipientEmail,
    DateTimeOffset ExpiresAt,
    bool Created);
