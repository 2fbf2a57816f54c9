/*
 * Immutable request and response records for update status, release details, install outcomes,
 * reminder snoozing and starting an update; a status response nests the offered release and the
 * last install result, each nullable when absent.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record UpdateReleaseResponse(
    string Version,
    string Channel,
    string PackageType,
    string ReleaseNotes,
    DateTimeOffset PublishedAt,
    long SizeBytes,
    bool Mandatory);

/// <summary>
/// LastAttemptAt and LastInstallResult default to null, so positional construction may omit them.
/// </summary>
public sealed record UpdateStatusResponse(
    string CurrentVersion,
    bool AutomaticChecksEnabled,
    string Channel,
    string State,
    string Message,
    DateTimeOffset? LastCheckedAt,
    DateTimeOffset? ReminderSnoozedUntil,
    UpdateReleaseResponse? Release,
    DateTimeOffset? LastAttemptAt = null,
    UpdateInstallResultResponse? LastInstallResult = null);

public sealed record UpdateInstallResultResponse(
    string TargetVersion,
    string PreviousVersion,
    bool Succeeded,
    bool RolledBack,
    string Message,
    DateTimeOffset CompletedAt);

public sealed record SnoozeUpdateReminderRequest(string Version);

public sealed record StartUpdateRequest(int ApplicationProcessId);

public sealed record StartUpdateResponse(bool Started, string Message);
