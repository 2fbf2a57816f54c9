/*
 * Declares immutable positional records for replication monitoring, replication status, exchange
 * results and report email requests and replies. They only carry values, with no behavior or
 * required call order.
 */
using System.Text.Json.Serialization;

namespace Albetro.LocalApi.Contracts;

/// <summary>
/// ServerAttached is optional and defaults to true, so any caller that leaves it out gets a
/// response marked as attached.
/// </summary>
public sealed record ReplicationMonitorResponse(
    string Phase,
    DateTimeOffset? LastExchangeAt,
    long Pending,
    DateTimeOffset? OldestPendingAt,
    long Conflicts,
    bool BackupMonitored,
    DateTimeOffset? LastBackupAt,
    long? LastBackupBytes,
    bool ServerAttached = true);

public sealed record CentralReplicationStatusResponse(
    bool Enabled,
    string Mode,
    Guid? LocalBusinessId = null,
    string? Origin = null);

public sealed record CentralReplicationExchangeResult(
    ReplicationExchangeResponse Response,
    string Mode);

public sealed record ReportEmailRequest(
    Guid CommandId,
    string Source,
    string RecipientEmail,
    string Title,
    string FileName,
    string Format,
    string Content);

public sealed record ReportEmailResponse(
    string RecipientEmail,
    DateTimeOffset ExpiresAt);
