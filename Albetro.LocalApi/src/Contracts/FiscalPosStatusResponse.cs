/*
 * Immutable snapshot of a fiscal POS device's settings, reachability and readiness, stamped with
 * UpdatedAt; device fields may be null.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record FiscalPosStatusResponse(
    bool Enabled,
    string? DeviceId,
    string? DeviceLabel,
    string ConnectionType,
    string? Endpoint,
    bool DeviceReachable,
    bool SecureChannelOpen,
    bool IsReady,
    string? LastError,
    DateTimeOffset UpdatedAt);
