/*
 * Declares the client contract the local API uses to reach the central service. Four calls take no
 * credential: a readiness probe, business activation, terminal pairing and credential rotation.
 * Every other call takes a credential string first. Those calls cover heartbeats, event sync,
 * device reports, logs, web push, owner summaries, menus, channel bookings, licensing, backups,
 * support requests, report sharing, e-documents and replication. Every method accepts a
 * CancellationToken, and the two replication members carry default bodies.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Albetro.LocalApi.Contracts;

namespace Albetro.LocalApi.Services;

public interface ICentralApiClient
{
    /// <summary>
    /// Returns only a bool, with no error detail.
    /// </summary>
    Task<bool> ProbeReadyAsync(CancellationToken cancellationToken);
    Task<CentralActivateBusinessResponse> ActivateBusinessAsync(
        CentralActivateBusinessRequest request,
        CancellationToken cancellationToken);
    Task<CentralPairTerminalResponse> PairAsync(
        CentralPairTerminalRequest request,
        CancellationToken cancellationToken);
    /// <summary>
    /// Rotation sends the terminal's current RevocationCredential and gets back the same response
    /// shape as pairing, so one code path can handle both results.
    /// </summary>
    Task<CentralPairTerminalResponse> RotateAsync(
        CentralRotateTerminalRequest request,
        CancellationToken cancellationToken);
    /// <summary>
    /// Unlike PairAsync, registration needs an existing credential, yet it returns the same
    /// CentralPairTerminalResponse shape.
    /// </summary>
    Task<CentralPairTerminalResponse> RegisterTerminalAsync(
        string credential,
        CentralRegisterTerminalRequest request,
        CancellationToken cancellationToken);
    Task<CentralTerminalHeartbeatResponse> HeartbeatTerminalAsync(
        string credential,
        CancellationToken cancellationToken);
    Task<CentralSyncBatchResponse> SyncAsync(
        string credential,
        CentralSyncBatchRequest request,
        CancellationToken cancellationToken);
    Task<CentralDeviceInventoryResponse> ReportDeviceInventoryAsync(
        string credential,
        CentralDeviceInventoryBatchRequest request,
        CancellationToken cancellationToken);
    Task<CentralDeviceHeartbeatResponse> ReportDeviceHeartbeatAsync(
        string credential,
        CentralDeviceHeartbeatBatchRequest request,
        CancellationToken cancellationToken);
    Task<CentralTerminalLogUploadResponse> UploadTerminalLogsAsync(
        string credential,
        CentralTerminalLogBatchRequest request,
        CancellationToken cancellationToken);
    Task<CentralWebPushResponse> SendWebPushAsync(
        string credential,
        CentralWebPushRequest request,
        CancellationToken cancellationToken);
    Task<CentralOwnerSummaryResponse> PutOwnerSummaryAsync(
        string credential,
        OwnerDailySummary summary,
        CancellationToken cancellationToken);
    Task<CentralMenuSnapshotResponse> PutMenuSnapshotAsync(
        string credential,
        MenuSnapshot snapshot,
        CancellationToken cancellationToken);
    /// <summary>
    /// Sends raw image bytes keyed by a SHA-256 string and a content type.
    /// CentralMenuSnapshotResponse reports missing images as hashes in MissingImageHashes.
    /// </summary>
    Task PutMenuImageAsync(
        string credential,
        string sha256,
        string contentType,
        byte[] bytes,
        CancellationToken cancellationToken);
    Task<CentralMenuChangesResponse> GetPendingMenuChangesAsync(
        string credential,
        CancellationToken cancellationToken);
    /// <summary>
    /// Reports a status and an optional message for one change, identified by a ChangeId from
    /// GetPendingMenuChangesAsync. The status is a plain string, and this contract defines no set
    /// of allowed values.
    /// </summary>
    Task PostMenuChangeResultAsync(
        string credential,
        Guid changeId,
        string status,
        string? message,
        CancellationToken cancellationToken);
    Task<CentralChannelBookingsResponse> GetPendingChannelBookingsAsync(
        string credential,
        CancellationToken cancellationToken);
    /// <summary>
    /// Follows the same pattern as PostMenuChangeResultAsync, for a BookingId from
    /// GetPendingChannelBookingsAsync.
    /// </summary>
    Task PostChannelBookingResultAsync(
        string credential,
        Guid bookingId,
        string status,
        string? message,
        CancellationToken cancellationToken);
    Task PutChannelAvailabilityAsync(
        string credential,
        CentralChannelAvailabilityRequest request,
        CancellationToken cancellationToken);
    Task ReportAssistCaseOutcomeAsync(
        string credential,
        Guid proposalId,
        string outcome,
        CancellationToken cancellationToken);
    /// <summary>
    /// The lease's PayloadJson and SignatureBase64 travel together. The Nonce and LeaseExpiresAt
    /// come only in the response, since no request is sent here beyond the credential.
    /// </summary>
    Task<CentralSignedLicenseLeaseResponse> AcquireLicenseAsync(
        string credential,
        CancellationToken cancellationToken);
    /// <summary>
    /// Yields a BackupId of the kind that UploadBackupAsync and DownloadBackupAsync take, along
    /// with its own Credential and AcceptedAt.
    /// </summary>
    Task<CentralBackupRegistrationResponse> RegisterBackupAsync(
        string credential,
        CentralBackupRegistrationRequest request,
        CancellationToken cancellationToken);
    /// <summary>
    /// Works from a file path rather than a stream or bytes, so the encrypted backup must already
    /// be written to disk. The response returns the StorageId and the EncryptedSha256 the service
    /// reports.
    /// </summary>
    Task<CentralBackupUploadResponse> UploadBackupAsync(
        string credential,
        Guid backupId,
        string encryptedFilePath,
        CancellationToken cancellationToken);
    Task<IReadOnlyList<CentralBackupObjectResponse>> ListBackupsAsync(
        string credential,
        CancellationToken cancellationToken);
    /// <summary>
    /// Writes to destinationPath instead of returning content, and returns no hash. Any check of
    /// the file against the EncryptedSha256 from ListBackupsAsync is left to the caller.
    /// </summary>
    Task DownloadBackupAsync(
        string credential,
        Guid backupId,
        string destinationPath,
        CancellationToken cancellationToken);
    Task<CreateSupportRequestResponse> CreateSupportRequestAsync(
        string credential,
        CreateSupportRequestRequest request,
        CancellationToken cancellationToken);
    Task<CustomerAssistChatResponse> ChatWithAssistAsync(
        string credential,
        CustomerAssistChatRequest request,
        CancellationToken cancellationToken);
    Task<IReadOnlyList<SupportRequestSummary>> ListSupportRequestsAsync(
        string credential,
        int limit,
        CancellationToken cancellationToken);
    Task<SupportRequestDetail> GetSupportRequestAsync(
        string credential,
        Guid requestId,
        CancellationToken cancellationToken);
    Task<SupportMessageMutationResponse> AppendSupportMessageAsync(
        string credential,
        Guid requestId,
        AppendSupportMessageRequest request,
        CancellationToken cancellationToken);
    Task<SupportMessageMutationResponse> EscalateSupportRequestAsync(
        string credential,
        Guid requestId,
        EscalateSupportRequestRequest request,
        CancellationToken cancellationToken);
    Task<CentralReportShareResponse> ShareReportAsync(
        string credential,
        CentralReportShareRequest request,
        CancellationToken cancellationToken);
    Task<CentralEDocumentStatusResponse> GetEDocumentStatusAsync(
        string credential,
        CancellationToken cancellationToken);
    Task<CentralEDocumentTaxpayerResponse> LookupEDocumentTaxpayerAsync(
        string credential,
        string taxId,
        CancellationToken cancellationToken);
    Task<CentralEDocumentResponse> IssueEDocumentAsync(
        string credential,
        CentralEDocumentIssueRequest request,
        CancellationToken cancellationToken);
    Task<CentralEDocumentResponse> GetEDocumentAsync(
        string credential,
        Guid documentId,
        CancellationToken cancellationToken);
    Task<CentralEDocumentResponse> RetryEDocumentAsync(
        string credential,
        Guid documentId,
        CancellationToken cancellationToken);
    Task<IReadOnlyList<CentralCancelledEDocumentResponse>> GetCancelledEDocumentsAsync(
        string credential,
        CancellationToken cancellationToken);

    /// <summary>
    /// This is a default interface implementation. An implementer that does not override it
    /// inherits a body that throws NotSupportedException, so callers must be ready for that
    /// exception.
    /// </summary>
    Task<CentralReplicationStatusResponse> GetReplicationStatusAsync(
        string credential,
        CancellationToken cancellationToken)
        => throw new NotSupportedException();

    /// <summary>
    /// Behaves the same way as GetReplicationStatusAsync: the default body throws
    /// NotSupportedException without using request.
    /// </summary>
    Task<CentralReplicationExchangeResult> ExchangeReplicationAsync(
        string credential,
        ReplicationExchangeRequest request,
        CancellationToken cancellationToken)
        => throw new NotSupportedException();
}
