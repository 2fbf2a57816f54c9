/*
 * Immutable positional records for the local API's sign-in and heartbeat payloads; the four
 * sign-in requests share optional terminal identifiers, and a session response pairs a token with
 * its expiry and user.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record BootstrapOwnerRequest(
    string DisplayName,
    string Pin,
    string? TerminalId = null,
    string? TerminalName = null);

public sealed record LoginRequest(
    Guid UserId,
    string Pin,
    string? TerminalId = null,
    string? TerminalName = null);

public sealed record VerifyManagerRequest(
    Guid UserId,
    string Pin,
    string? TerminalId = null,
    string? TerminalName = null);

public sealed record AdminLoginRequest(
    string Username,
    string Password,
    string? TerminalId = null,
    string? TerminalName = null);

public sealed record SessionResponse(
    string Token,
    DateTimeOffset ExpiresAt,
    LoginUserResponse User);

/// <summary>
/// Every member has a default, so an empty heartbeat yields null mode and kind, false display flags
/// and no inventory.
/// </summary>
public sealed record HeartbeatRequest(
    string? DeviceMode = null,
    bool CustomerDisplayExpected = false,
    bool CustomerDisplayRunning = false,
    HeartbeatDeviceInventory? DeviceInventory = null,
    string? DeviceKind = null,
    string? WebApp = null,
    bool CustomerDisplayNoSecondScreen = false);

public sealed record HeartbeatResponse(
    string? CatalogRevision);
