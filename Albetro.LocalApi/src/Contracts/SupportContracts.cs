/*
 * Request bodies for opening a support request and for adding a message to one.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record CreateSupportRequestRequest(
    Guid ClientRequestId,
    string Category,
    string Severity,
    string Subject,
    string Message);

public sealed record AppendSupportMessageRequest(
    Guid ClientMessageId,
    string Message);
