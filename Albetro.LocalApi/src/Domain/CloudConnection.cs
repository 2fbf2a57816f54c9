namespace Albetro.LocalApi.Domain;

/// <summary>
/// The configured link from this Business's LocalApi to Albetro Central.
///
/// <c>LastAssignedSequence</c> is Central's counter for this terminal's
/// envelope stream. Local version counters remain record ordinals, never
/// cloud cursors.
/// </summary>
public sealed class CloudConnection : Entity
{
    public Guid BusinessId { get; set; }
    public Guid CentralBusinessId { get; set; }
    public Guid CentralTerminalId { get; set; }
    public string BusinessCode { get; set; } = string.Empty;
    public string TerminalCode { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// Only the value assigned by Central is stored here, never a local version counter.
    /// </summary>
    public long LastAssignedSequence { get; set; }
    public DateTimeOffset PairedAt { get; set; }
    public DateTimeOffset? LastSyncAttemptAt { get; set; }
    public DateTimeOffset? LastSyncSucceededAt { get; set; }
    public string? LastSyncError { get; set; }
    /// <summary>
    /// Readiness for e-documents as last checked, with the time of that check.
    /// </summary>
    public bool EDocumentsReady { get; set; }
    public string? EDocumentsMessage { get; set; }
    public DateTimeOffset? EDocumentsCheckedAt { get; set; }
    public bool IsEnabled { get; set; } = true;
}
