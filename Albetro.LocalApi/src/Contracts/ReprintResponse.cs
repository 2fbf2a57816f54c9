using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Contracts;

/// <summary>Result of a Reprint current; includes reroute delta for UI.</summary>
public sealed record ReprintResponse(
    Guid Id,
    PrintJobType Type,
    PrintJobStatus Status,
    int AttemptCount,
    string? WindowsJobId,
    string? ErrorCode,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    IReadOnlyList<string> PrinterNames,
    /// <summary>True when the just-submitted snapshot yields a different printer set than last attempt.</summary>
    bool Rerouted);
