/*
 * Immutable record of one terminal's health state; its JSON form leaves out Inventory, because
 * JsonIgnore targets the generated property.
 */
using System.Text.Json.Serialization;
using Albetro.LocalApi.Contracts;

namespace Albetro.LocalApi.Services;

/// <summary>
/// The trailing four parameters default to null or false, so callers may omit them.
/// </summary>
public sealed record DeviceHealthSnapshot(
    string TerminalId,
    string TerminalName,
    string DeviceMode,
    bool CustomerDisplayExpected,
    bool CustomerDisplayRunning,
    DateTimeOffset LastSeenAt,
    bool IsOnline,
    bool SignedOut,
    [property: JsonIgnore] HeartbeatDeviceInventory? Inventory,
    string? DeviceKind = null,
    string? WebApp = null,
    string? LastUserName = null,
    bool CustomerDisplayNoSecondScreen = false);
