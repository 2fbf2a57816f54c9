using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Printing;

/// <summary>Representation of an installed Windows printer queue.</summary>
public sealed record InstalledPrinter(
    string Name,
    string DriverName,
    string PortName,
    uint Status,
    bool IsOffline,
    string? NetworkHost = null,
    int? NetworkPort = null);
