/*
 * Immutable request and response records for escalating support requests and for customer-assist
 * chat. A chat request carries the full message list and optional app, device and user context.
 * The reply echoes the conversation ID with an outcome and reply text.
 */
using System.ComponentModel.DataAnnotations;

namespace Albetro.LocalApi.Contracts;

public sealed record EscalateSupportRequestRequest(
    [property: Required] Guid ClientActionId,
    string? Message);

public sealed record CustomerAssistMessageRequest(
    [property: Required] string SenderType,
    [property: Required] string Body,
    DateTimeOffset? SentAt = null);

public sealed record CustomerAssistUserContext(
    string DisplayName,
    string Role,
    bool CanManage,
    IReadOnlyList<string> Permissions);

public sealed record CustomerAssistContext(
    string AppVersion,
    string DeviceMode,
    CustomerAssistUserContext User);

public sealed record CustomerAssistChatRequest(
    [property: Required] Guid ConversationId,
    [property: Required] Guid ClientRequestId,
    [property: Required] IReadOnlyList<CustomerAssistMessageRequest> Messages,
    CustomerAssistContext? Context = null);

public sealed record CustomerAssistChatResponse(
    Guid ConversationId,
    string Outcome,
    string Reply,
    SupportRequestDetail? SupportRequest,
    SupportRepairSuggestion? RepairSuggestion);
