/*
 * Immutable records for a replication exchange: a request with a protocol number, phase,
 * acknowledged sequence numbers and changes, a response with counts, changes and a more flag, plus
 * a health report.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Albetro.LocalApi.Contracts;

/// <summary>
/// Data is nullable, so a change may carry no JSON payload.
/// </summary>
public sealed record ReplicationChange(
    long Seq,
    string Table,
    Guid Id,
    string Op,
    JsonElement? Data);

public sealed record ReplicationTotals(
    IReadOnlyDictionary<string, long> Rows,
    IReadOnlyDictionary<string, decimal> Sums);

/// <summary>
/// Totals, Table and AfterId default to null and may be omitted.
/// </summary>
public sealed record ReplicationExchangeRequest(
    int Protocol,
    string Phase,
    IReadOnlyList<long> Ack,
    IReadOnlyList<ReplicationChange> Changes,
    ReplicationTotals? Totals = null,
    string? Table = null,
    Guid? AfterId = null);

/// <summary>
/// Error and Totals default to null when not supplied.
/// </summary>
public sealed record ReplicationExchangeResponse(
    int Applied,
    int Conflicts,
    IReadOnlyList<ReplicationChange> Changes,
    bool More,
    string? Error = null,
    ReplicationTotals? Totals = null);

public sealed record ReplicationHealthResponse(
    bool Enabled,
    string Phase,
    DateTimeOffset? LastExchangeAt,
    bool HasError,
    long Pending,
    long Conflicts);
