/*
 * Immutable record for one e-document; RequestId may be null.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record CentralEDocumentResponse(
    Guid Id,
    Guid? RequestId,
    string Kind,
    string Status,
    string Number,
    DateOnly IssueDate,
    string LastError);
