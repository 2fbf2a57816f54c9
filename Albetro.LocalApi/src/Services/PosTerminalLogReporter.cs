using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Uploads the buffered log entries to the central, under every paired business of this server.
/// Entries leave the buffer only after every upload went through.
/// </summary>
public sealed class PosTerminalLogReporter(
    AlbetroDbContext db,
    ICentralApiClient centralApi,
    ITerminalCredentialStore credentialStore,
    PosLogBuffer buffer)
{
    internal const int BatchSize = 200;

    /// <summary>Returns how many entries were uploaded.</summary>
    public async Task<int> UploadAsync(CancellationToken cancellationToken)
    {
        var (entries, through) = buffer.Peek(BatchSize);
        if (entries.Count == 0)
            return 0;

        var businessIds = await db.CloudConnections.AsNoTracking()
            .Where(x => x.IsEnabled)
            .Select(x => x.BusinessId)
            .ToListAsync(cancellationToken);
        var uploaded = false;
        foreach (var businessId in businessIds)
        {
            var credential = await credentialStore.ReadAsync(businessId, cancellationToken);
            if (string.IsNullOrWhiteSpace(credential))
                continue;
            await centralApi.UploadTerminalLogsAsync(credential, new CentralTerminalLogBatchRequest(entries), cancellationToken);
            uploaded = true;
        }

        if (!uploaded)
            return 0;
        buffer.RemoveThrough(through);
        return entries.Count;
    }
}
