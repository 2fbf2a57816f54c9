/*
 * Immutable records map terminal pairing, rotation, registration, listing and heartbeat data to
 * camelCase JSON names through JsonPropertyName on each generated property. Records named as
 * requests carry codes and display names, while those named as responses carry Guid identifiers, a
 * credential string and timestamps.
 */
using System.Text.Json.Serialization;

namespace Albetro.LocalApi.Contracts;

public sealed record CentralPairTerminalRequest(
    [property: JsonPropertyName("businessCode")] string BusinessCode,
    [property: JsonPropertyName("pairingCode")] string PairingCode,
    [property: JsonPropertyName("terminalCode")] string TerminalCode,
    [property: JsonPropertyName("displayName")] string DisplayName);

public sealed record CentralRotateTerminalRequest(
    [property: JsonPropertyName("businessCode")] string BusinessCode,
    [property: JsonPropertyName("pairingCode")] string PairingCode,
    [property: JsonPropertyName("terminalCode")] string TerminalCode);

/// <summary>
/// ReplaceTerminalCode is optional and becomes null whenever the constructor is called without it,
/// so only DisplayName must be supplied.
/// </summary>
public sealed record CentralRegisterTerminalRequest(
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("replaceTerminalCode")] string? ReplaceTerminalCode = null);

/// <summary>
/// LastSeenAt is nullable, so a terminal may be listed without any last-seen time.
/// </summary>
public sealed record CentralRegisteredTerminal(
    [property: JsonPropertyName("terminalCode")] string TerminalCode,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("lastSeenAt")] DateTimeOffset? LastSeenAt);

public sealed record CentralTerminalLimit(
    [property: JsonPropertyName("maxTerminals")] int MaxTerminals,
    [property: JsonPropertyName("terminals")] IReadOnlyList<CentralRegisteredTerminal> Terminals);

/// <summary>
/// The compiler-generated ToString and equality of this record include every positional property,
/// Credential among them.
/// </summary>
public sealed record CentralPairTerminalResponse(
    [property: JsonPropertyName("businessId")] Guid BusinessId,
    [property: JsonPropertyName("terminalId")] Guid TerminalId,
    [property: JsonPropertyName("terminalCode")] string TerminalCode,
    [property: JsonPropertyName("credential")] string Credential,
    [property: JsonPropertyName("pairedAt")] DateTimeOffset PairedAt);

public sealed record CentralTerminalHeartbeatResponse(
    [property: JsonPropertyName("businessId")] Guid BusinessId,
    [property: JsonPropertyName("terminalId")] Guid TerminalId,
    [property: JsonPropertyName("terminalCode")] string TerminalCode,
    [property: JsonPropertyName("serverUtc")] DateTimeOffset ServerUtc);
