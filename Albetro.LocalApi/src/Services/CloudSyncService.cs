using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Sends a business's outbox to the central's event stream. An event gets the next terminal
/// sequence when it is first sent and keeps it until the central has taken it; the central takes
/// events only in sequence order, reports resent ones as duplicates, and answers a gap with the
/// sequence it expects next.
/// </summary>
public sealed class CloudSyncService(
    AlbetroDbContext db,
    ICentralApiClient centralApi,
    ITerminalCredentialStore credentialStore,
    CloudSyncGate gate)
{
    internal const int BatchSize = 100;
    internal const int SchemaVersion = 1;
    private const int MaxErrorLength = 500;

    public async Task SyncAllAsync(CancellationToken cancellationToken)
    {
        var businessIds = await db.CloudConnections.AsNoTracking()
            .Where(x => x.IsEnabled)
            .Select(x => x.BusinessId)
            .ToListAsync(cancellationToken);
        // One business after another; a failure stops the rest of this pass.
        foreach (var businessId in businessIds)
            await SyncAsync(businessId, cancellationToken);
    }

    /// <summary>
    /// Sends every unpublished event in batches. A refusal from the central is recorded on the
    /// connection and thrown; events the central did not take stay unpublished for the next pass.
    /// </summary>
    public async Task<CloudSyncResult> SyncAsync(Guid businessId, CancellationToken cancellationToken)
    {
        await gate.Semaphore.WaitAsync(cancellationToken);
        try
        {
            return await SyncCoreAsync(businessId, cancellationToken);
        }
        finally
        {
            gate.Semaphore.Release();
        }
    }

    private async Task<CloudSyncResult> SyncCoreAsync(Guid businessId, CancellationToken cancellationToken)
    {
        var connection = await db.CloudConnections
            .SingleOrDefaultAsync(x => x.BusinessId == businessId && x.IsEnabled, cancellationToken)
            ?? throw new InvalidOperationException("Albetro bulut bağlantısı henüz yapılandırılmadı.");
        var credential = await credentialStore.ReadAsync(businessId, cancellationToken);
        if (string.IsNullOrWhiteSpace(credential))
            throw new InvalidOperationException("Korunan terminal anahtarı bulunamadı. Terminali yeniden eşleştirin.");

        var accepted = 0;
        var duplicates = 0;
        while (true)
        {
            var batch = await db.OutboxEvents
                .Where(x => x.BusinessId == businessId && x.PublishedAt == null && x.TerminalSequence != null)
                .OrderBy(x => x.TerminalSequence)
                .Take(BatchSize)
                .ToListAsync(cancellationToken);
            if (batch.Count < BatchSize)
                batch.AddRange(await AssignSequencesAsync(connection, batch, BatchSize - batch.Count, cancellationToken));
            if (batch.Count == 0)
                break;

            var now = DateTimeOffset.UtcNow;
            connection.LastSyncAttemptAt = now;
            foreach (var item in batch)
                item.AttemptCount++;

            CentralSyncBatchResponse response;
            try
            {
                response = await centralApi.SyncAsync(
                    credential, new CentralSyncBatchRequest([.. batch.Select(ToRequest)]), cancellationToken);
            }
            catch (CentralApiException exception)
            {
                connection.LastSyncError = exception.Message.Length > MaxErrorLength
                    ? exception.Message[..MaxErrorLength]
                    : exception.Message;
                if (exception.ErrorCode == "sync_sequence_gap" && exception.ExpectedNextSequence is { } expected)
                    await RealignAsync(connection, expected, now, cancellationToken);
                // Saved even when the caller gave up, so the attempt and the error are not lost.
                await db.SaveChangesAsync(CancellationToken.None);
                throw;
            }

            foreach (var item in batch.Where(x => x.TerminalSequence <= response.LastAcceptedSequence))
                item.PublishedAt = now;
            connection.LastAssignedSequence = Math.Max(connection.LastAssignedSequence, response.LastAcceptedSequence);
            connection.LastSyncSucceededAt = now;
            connection.LastSyncError = null;
            await db.SaveChangesAsync(cancellationToken);
            accepted += response.AcceptedCount;
            duplicates += response.DuplicateCount;

            // A batch the central took only in part is not sent again at once.
            if (batch.Any(x => x.PublishedAt is null))
                break;
        }

        var pending = await db.OutboxEvents.LongCountAsync(
            x => x.BusinessId == businessId && x.PublishedAt == null, cancellationToken);
        return new CloudSyncResult(accepted, duplicates, pending, connection.LastAssignedSequence, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Numbers the oldest events that have no sequence yet, after the highest sequence in use, and
    /// saves the numbers before anything is sent, so a resend carries the same sequence.
    /// </summary>
    private async Task<List<OutboxEvent>> AssignSequencesAsync(
        CloudConnection connection, List<OutboxEvent> sequenced, int count, CancellationToken cancellationToken)
    {
        var fresh = await db.OutboxEvents
            .Where(x => x.BusinessId == connection.BusinessId && x.PublishedAt == null && x.TerminalSequence == null)
            .OrderBy(x => x.OccurredAt).ThenBy(x => x.Id)
            .Take(count)
            .ToListAsync(cancellationToken);
        if (fresh.Count == 0)
            return fresh;
        var next = Math.Max(connection.LastAssignedSequence, sequenced.Max(x => x.TerminalSequence) ?? 0) + 1;
        foreach (var item in fresh)
            item.TerminalSequence = next++;
        await db.SaveChangesAsync(cancellationToken);
        return fresh;
    }

    /// <summary>
    /// The central holds every sequence below the one it expects: unsent events numbered below it
    /// are taken as delivered, and the rest are numbered again from it on the next pass.
    /// </summary>
    private async Task RealignAsync(
        CloudConnection connection, long expected, DateTimeOffset now, CancellationToken cancellationToken)
    {
        var unsent = await db.OutboxEvents
            .Where(x => x.BusinessId == connection.BusinessId && x.PublishedAt == null && x.TerminalSequence != null)
            .ToListAsync(cancellationToken);
        foreach (var item in unsent)
        {
            if (item.TerminalSequence < expected)
                item.PublishedAt = now;
            else
                item.TerminalSequence = null;
        }
        connection.LastAssignedSequence = expected - 1;
    }

    private static CentralSyncEventRequest ToRequest(OutboxEvent item)
    {
        using var document = JsonDocument.Parse(item.PayloadJson);
        var payload = document.RootElement.Clone();
        // The hash covers the payload exactly as it goes on the wire.
        var sha256 = Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(payload)));
        return new CentralSyncEventRequest(
            item.Id, item.TerminalSequence!.Value, item.EventType, item.AggregateType, item.AggregateId,
            SchemaVersion, item.OccurredAt, payload, sha256);
    }
}
