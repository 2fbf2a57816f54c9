/*
 * Positional records for terminal activation; the request's replacement and PIN fields are
 * optional and default to false or null.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record TerminalActivationRequest(
    string BusinessId,
    string TerminalId,
    string TerminalName,
    string TerminalCode,
    string PairingCode,
    bool ReplaceExistingTerminal = false,
    string? AuthorizerPin = null,
    string? ReplaceTerminalCode = null);

/// <summary>
/// CentralTerminalId defaults to null and CanAddWithPin to true when the caller omits them.
/// </summary>
public sealed record TerminalActivationResponse(
    bool IsActivated,
    string State,
    string? BusinessName,
    string? TerminalName,
    string? TerminalCode,
    string? DeviceToken,
    DateTimeOffset? PairedAt,
    DateTimeOffset? LastValidatedAt,
    string Message,
    Guid? CentralTerminalId = null,
    bool CanAddWithPin = true);
