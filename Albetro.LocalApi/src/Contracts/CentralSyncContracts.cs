/*
 * Immutable records carrying batches of sequenced events, each holding a JSON payload beside a
 * SHA-256 text, plus the per-batch reply counts and a batch wrapper for device inventory entries.
 */
using System.Text.Json;

namespace Albetro.LocalApi.Contracts;

public sealed record CentralSyncEventRequest(
    Guid EventId,
    long TerminalSequence,
    string EventType,
    string AggregateType,
    Guid AggregateId,
    int SchemaVersion,
    DateTimeOffset OccurredAt,
    JsonElement Payload,
    string PayloadSha256);

public sealed record CentralSyncBatchRequest(IReadOnlyList<CentralSyncEventRequest> Events);

/// <summary>
/// Accepted and duplicate events are counted separately, with the highest accepted terminal
/// sequence.
/// </summary>
public sealed record CentralSyncBatchResponse(
    int AcceptedCount,
    int DuplicateCount,
    long LastAcceptedSequence);

public sealed record CentralDeviceInventoryBatchRequest(IReadOnlyList<CentralDeviceInventoryRequest> Devices);
