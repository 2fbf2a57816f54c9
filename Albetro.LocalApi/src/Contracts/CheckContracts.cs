/*
 * Request bodies for opening a check and for asking for or cancelling its bill, with Cancel
 * defaulting to false.
 */
namespace Albetro.LocalApi.Contracts;

using Albetro.LocalApi.Domain;

public sealed record OpenCheckRequest(Guid CommandId);

public sealed record BillRequestRequest(Guid CommandId, bool Cancel = false);
