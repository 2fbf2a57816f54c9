/*
 * Wraps every call the local service makes to the central cloud API behind ICentralApiClient, with
 * one method per endpoint. Most methods hand a path, a body and a credential to one of three JSON
 * helpers (SendJsonAsync, GetJsonAsync, SendEDocumentAsync). The probe, the result posts, the
 * image and availability pushes, the backup transfers and the replication exchange build their
 * requests directly. Every path ends in SendRawAsync, which adds a per-call timeout linked to the
 * caller's token, turns timeouts and network failures into CentralApiException, and converts error
 * statuses through CreateExceptionAsync into user-facing messages. The shared state is the
 * injected HttpClient, timeouts read once at construction, and static serializer options; request
 * URIs are relative and resolve against the HttpClient's BaseAddress.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using Albetro.LocalApi.Contracts;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Each member maps to one cloud endpoint. In CentralApiClient, failures surface as
/// CentralApiException, except that a cancellation requested by the caller propagates as
/// OperationCanceledException, and ProbeReadyAsync reports readiness as a bool instead of throwing.
/// A credential parameter is sent as a bearer token.
/// </summary>
public interface ICentralApiClient
{
    Task<bool> ProbeReadyAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Pairing, activation and rotation take no credential, and CentralApiClient sends them without
    /// an Authorization header.
    /// </summary>
    Task<CentralPairTerminalResponse> PairAsync(CentralPairTerminalRequest request, CancellationToken cancellationToken);
    Task<CentralActivateBusinessResponse> ActivateBusinessAsync(CentralActivateBusinessRequest request, CancellationToken cancellationToken);
    Task<CentralPairTerminalResponse> RotateAsync(CentralRotateTerminalRequest request, CancellationToken cancellationToken);
    Task<CentralPairTerminalResponse> RegisterTerminalAsync(string credential, CentralRegisterTerminalRequest request, CancellationToken cancellationToken);
    Task<CentralTerminalHeartbeatResponse> HeartbeatTerminalAsync(string credential, CancellationToken cancellationToken);
    Task<CentralSyncBatchResponse> SyncAsync(string credential, CentralSyncBatchRequest request, CancellationToken cancellationToken);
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
    Task<CentralReplicationStatusResponse> GetReplicationStatusAsync(string credential, CancellationToken cancellationToken);
    /// <summary>
    /// The result pairs the parsed response body with the cloud mode read from a response header
    /// rather than from the body.
    /// </summary>
    Task<CentralReplicationExchangeResult> ExchangeReplicationAsync(
        string credential,
        ReplicationExchangeRequest request,
        CancellationToken cancellationToken);
    Task<CentralOwnerSummaryResponse> PutOwnerSummaryAsync(
        string credential,
        OwnerDailySummary summary,
        CancellationToken cancellationToken);
    Task<CentralMenuSnapshotResponse> PutMenuSnapshotAsync(string credential, MenuSnapshot snapshot, CancellationToken cancellationToken);
    /// <summary>
    /// The task has no result. Completing without an exception means the server returned a success
    /// status.
    /// </summary>
    Task PutMenuImageAsync(
        string credential,
        string sha256,
        string contentType,
        byte[] bytes,
        CancellationToken cancellationToken);
    Task<CentralMenuChangesResponse> GetPendingMenuChangesAsync(string credential, CancellationToken cancellationToken);
    /// <summary>
    /// The status and optional message travel as a JSON body, and any response body is ignored.
    /// </summary>
    Task PostMenuChangeResultAsync(string credential, Guid changeId, string status, string? message, CancellationToken cancellationToken);
    Task<CentralChannelBookingsResponse> GetPendingChannelBookingsAsync(string credential, CancellationToken cancellationToken);
    Task PostChannelBookingResultAsync(string credential, Guid bookingId, string status, string? message, CancellationToken cancellationToken);
    Task PutChannelAvailabilityAsync(string credential, CentralChannelAvailabilityRequest request, CancellationToken cancellationToken);
    Task<CentralSignedLicenseLeaseResponse> AcquireLicenseAsync(string credential, CancellationToken cancellationToken);
    Task<CentralBackupRegistrationResponse> RegisterBackupAsync(
        string credential,
        CentralBackupRegistrationRequest request,
        CancellationToken cancellationToken);
    /// <summary>
    /// The file at encryptedFilePath is streamed from disk, not loaded into memory.
    /// </summary>
    Task<CentralBackupUploadResponse> UploadBackupAsync(
        string credential,
        Guid backupId,
        string encryptedFilePath,
        CancellationToken cancellationToken);
    Task<IReadOnlyList<CentralBackupObjectResponse>> ListBackupsAsync(string credential, CancellationToken cancellationToken);
    /// <summary>
    /// The body is written to destinationPath only once it has been received in full.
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
    /// <summary>
    /// CentralApiClient clamps limit to 1..100 before sending it.
    /// </summary>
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
    /// <summary>
    /// No result is exposed, even though CentralApiClient parses a response body for this call.
    /// </summary>
    Task ReportAssistCaseOutcomeAsync(
        string credential,
        Guid proposalId,
        string outcome,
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
}

/// <summary>
/// Holds no per-request state, so one instance can serve concurrent calls over the shared
/// HttpClient. Every timeout is fixed when the instance is constructed.
/// </summary>
public sealed class CentralApiClient : ICentralApiClient
{
    /// <summary>
    /// Read only from the replication exchange response. The other calls ignore it.
    /// </summary>
    private const string CloudModeHeader = "X-Albetro-Cloud-Mode";

    /// <summary>
    /// Web defaults give camelCase property names on write and case-insensitive matching on read.
    /// There is no enum converter, so enums are written as numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Owner summaries are pre-serialized with enums written as strings. The shared options would
    /// write enums as numbers.
    /// </summary>
    private static readonly JsonSerializerOptions OwnerSummaryJsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Injected, used for every request and never disposed here.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Bounds the readiness probe only.
    /// </summary>
    private readonly TimeSpan _healthTimeout;
    /// <summary>
    /// Default for the JSON helpers, result posts, the menu image push and backup listing, and for
    /// e-document reads.
    /// </summary>
    private readonly TimeSpan _requestTimeout;
    /// <summary>
    /// Used only for assist chat, whose replies can take minutes.
    /// </summary>
    private readonly TimeSpan _assistTimeout;
    /// <summary>
    /// Used for backup upload and download.
    /// </summary>
    private readonly TimeSpan _transferTimeout;
    /// <summary>
    /// Used by the replication exchange, both in its own outer deadline and in SendRawAsync.
    /// </summary>
    private readonly TimeSpan _exchangeTimeout;

    /// <summary>
    /// Configuration is read once here, so later changes to these keys do not affect an existing
    /// instance. A value that cannot be converted to an integer makes GetValue throw, and
    /// construction fails.
    /// </summary>
    public CentralApiClient(HttpClient httpClient, IConfiguration configuration)
    {
        _httpClient = httpClient;
        // Each timeout is clamped to a range, so a bad configuration value cannot disable or
        // stretch it without limit. For example, a TimeoutSeconds of 1 becomes 5 seconds and 500
        // becomes 120. Note that the transfer timeout is in minutes while the others are in
        // seconds.
        _healthTimeout = TimeSpan.FromSeconds(Math.Clamp(configuration.GetValue("Cloud:HealthTimeoutSeconds", 3), 1, 15));
        _requestTimeout = TimeSpan.FromSeconds(Math.Clamp(configuration.GetValue("Cloud:TimeoutSeconds", 15), 5, 120));
        // For example, an AssistTimeoutSeconds of 10 is raised to 30, and the default of 180 is
        // kept as is.
        _assistTimeout = TimeSpan.FromSeconds(Math.Clamp(configuration.GetValue("Cloud:AssistTimeoutSeconds", 180), 30, 300));
        _transferTimeout = TimeSpan.FromMinutes(Math.Clamp(configuration.GetValue("CloudBackup:TransferTimeoutMinutes", 10), 1, 60));
        // For example, a Replication:ExchangeTimeoutSeconds of 0 becomes 1 second and the default
        // is 70 seconds.
        _exchangeTimeout = TimeSpan.FromSeconds(Math.Clamp(configuration.GetValue("Replication:ExchangeTimeoutSeconds", 70), 1, 300));
    }

    /// <summary>
    /// Used as a reachability check, so it only asks for a success status and reads no body.
    /// </summary>
    public async Task<bool> ProbeReadyAsync(CancellationToken cancellationToken)
    {
        // No Authorization header is set, so the probe works without a credential.
        using var request = new HttpRequestMessage(HttpMethod.Get, "/health/ready");
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        try
        {
            // Any success status counts as ready. Timeouts, network errors and error statuses all
            // report false, while a cancellation by the caller still throws.
            using var response = await SendRawAsync(request, cancellationToken, _healthTimeout);
            // The response is disposed unread when the using scope ends. Only its status mattered.
            return true;
        }
        catch (CentralApiException)
        {
            // SendRawAsync has already turned timeouts, network errors and error statuses into
            // CentralApiException.
            return false;
        }
    }

    /// <summary>
    /// A null credential sends the request without an Authorization header, and the default request
    /// timeout applies.
    /// </summary>
    public Task<CentralPairTerminalResponse> PairAsync(
        CentralPairTerminalRequest request,
        CancellationToken cancellationToken) =>
        SendJsonAsync<CentralPairTerminalResponse>(
            HttpMethod.Post,
            "/api/v1/terminals/pair",
            request,
            null,
            cancellationToken);

    public Task<CentralActivateBusinessResponse> ActivateBusinessAsync(
        CentralActivateBusinessRequest request,
        CancellationToken cancellationToken) =>
        SendJsonAsync<CentralActivateBusinessResponse>(
            HttpMethod.Post,
            "/api/v1/businesses/activate",
            request,
            null,
            cancellationToken);

    public Task<CentralPairTerminalResponse> RotateAsync(
        CentralRotateTerminalRequest request,
        CancellationToken cancellationToken) =>
        SendJsonAsync<CentralPairTerminalResponse>(
            HttpMethod.Post,
            "/api/v1/terminals/rotate",
            request,
            null,
            cancellationToken);

    public Task<CentralPairTerminalResponse> RegisterTerminalAsync(
        string credential,
        CentralRegisterTerminalRequest request,
        CancellationToken cancellationToken) =>
        SendJsonAsync<CentralPairTerminalResponse>(
            HttpMethod.Post,
            "/api/v1/terminals/register",
            request,
            credential,
            cancellationToken);

    /// <summary>
    /// SendJsonAsync always attaches a body, so the empty anonymous object goes out as {}.
    /// </summary>
    public Task<CentralTerminalHeartbeatResponse> HeartbeatTerminalAsync(
        string credential,
        CancellationToken cancellationToken) =>
        SendJsonAsync<CentralTerminalHeartbeatResponse>(
            HttpMethod.Post,
            "/api/v1/terminals/heartbeat",
            new { },
            credential,
            cancellationToken);

    public Task<CentralSyncBatchResponse> SyncAsync(
        string credential,
        CentralSyncBatchRequest request,
        CancellationToken cancellationToken) =>
        SendJsonAsync<CentralSyncBatchResponse>(
            HttpMethod.Post,
            "/api/v1/sync/events",
            request,
            credential,
            cancellationToken);

    /// <summary>
    /// The inventory goes out as a PUT, while device heartbeats below use POST on a sub-path.
    /// </summary>
    public Task<CentralDeviceInventoryResponse> ReportDeviceInventoryAsync(
        string credential,
        CentralDeviceInventoryBatchRequest request,
        CancellationToken cancellationToken) =>
        SendJsonAsync<CentralDeviceInventoryResponse>(
            HttpMethod.Put,
            "/api/v1/device-inventory",
            request,
            credential,
            cancellationToken);

    public Task<CentralDeviceHeartbeatResponse> ReportDeviceHeartbeatAsync(
        string credential,
        CentralDeviceHeartbeatBatchRequest request,
        CancellationToken cancellationToken) =>
        SendJsonAsync<CentralDeviceHeartbeatResponse>(
            HttpMethod.Post,
            "/api/v1/device-inventory/heartbeat",
            request,
            credential,
            cancellationToken);

    public Task<CentralTerminalLogUploadResponse> UploadTerminalLogsAsync(
        string credential,
        CentralTerminalLogBatchRequest request,
        CancellationToken cancellationToken) =>
        SendJsonAsync<CentralTerminalLogUploadResponse>(
            HttpMethod.Post,
            "/api/v1/terminal-logs",
            request,
            credential,
            cancellationToken);

    public Task<CentralWebPushResponse> SendWebPushAsync(
        string credential,
        CentralWebPushRequest request,
        CancellationToken cancellationToken) =>
        SendJsonAsync<CentralWebPushResponse>(
            HttpMethod.Post,
            "/api/v1/web-push",
            request,
            credential,
            cancellationToken);

    /// <summary>
    /// A plain GET through GetJsonAsync, so it always carries the Authorization header and uses the
    /// default request timeout.
    /// </summary>
    public Task<CentralReplicationStatusResponse> GetReplicationStatusAsync(
        string credential,
        CancellationToken cancellationToken) =>
        GetJsonAsync<CentralReplicationStatusResponse>(
            "/api/v1/replication/status",
            credential,
            cancellationToken);

    /// <summary>
    /// Unlike the other calls, the response is read with its headers kept, because the cloud mode
    /// travels in a header next to the body.
    /// </summary>
    public async Task<CentralReplicationExchangeResult> ExchangeReplicationAsync(
        string credential,
        ReplicationExchangeRequest request,
        CancellationToken cancellationToken)
    {
        // This method reads the body under its own linked timeout, unlike the shared helpers, so a
        // slow response body still ends with the timeout message rather than hanging. The same
        // exchange timeout also applies inside SendRawAsync to the header wait.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // This deadline starts before SendRawAsync's own, so it usually fires first. SendRawAsync
        // then sees a cancelled token and rethrows the OperationCanceledException unchanged, and
        // the filter below turns it into the timeout message.
        timeoutSource.CancelAfter(_exchangeTimeout);
        try
        {
            using var message = new HttpRequestMessage(HttpMethod.Post, "/api/v1/replication/exchange")
            {
                Content = JsonContent.Create(request, options: JsonOptions)
            };
            // Authorization is set on every exchange, whatever the credential value.
            message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            SetAuthorization(message, credential);
            using var response = await SendRawAsync(
                message,
                timeoutSource.Token,
                _exchangeTimeout);
            // A literal JSON null body is treated as invalid and throws, so callers never receive
            // a null response.
            var responseBody = await response.Content.ReadFromJsonAsync<ReplicationExchangeResponse>(JsonOptions, timeoutSource.Token)
                ?? throw new CentralApiException("Albetro bulut sunucusu geçersiz yanıt verdi.");
            // A missing cloud-mode header falls back to "Standby". Only the first header value is
            // used.
            var cloudMode = response.Headers.TryGetValues(CloudModeHeader, out var values)
                ? values.FirstOrDefault()
                : null;
            // Example: no cloud-mode header gives "Standby", and values "Active","Other" give
            // "Active".
            return new CentralReplicationExchangeResult(
                responseBody,
                cloudMode ?? "Standby");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new CentralApiException("Albetro bulut sunucusu zamanında yanıt vermedi.");
        }
        catch (Exception exception) when (
            exception is HttpRequestException or IOException)
        {
            throw new CentralApiException("İnternet bağlantısı veya Albetro bulut sunucusu kullanılamıyor.");
        }
    }

    /// <summary>
    /// The day is formatted with the invariant culture, so the path segment is the same on every
    /// machine locale. The summary is turned into a JsonElement first. SendJsonAsync then writes
    /// that element as it is, so the enum strings survive the second serialization.
    /// </summary>
    public Task<CentralOwnerSummaryResponse> PutOwnerSummaryAsync(
        string credential,
        OwnerDailySummary summary,
        CancellationToken cancellationToken) =>
        SendJsonAsync<CentralOwnerSummaryResponse>(
            HttpMethod.Put,
            "/api/v1/owner-summaries/" + summary.Day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            JsonSerializer.SerializeToElement(summary, OwnerSummaryJsonOptions),
            credential,
            cancellationToken);

    public Task<CentralMenuSnapshotResponse> PutMenuSnapshotAsync(
        string credential,
        MenuSnapshot snapshot,
        CancellationToken cancellationToken) =>
        SendJsonAsync<CentralMenuSnapshotResponse>(
            HttpMethod.Put,
            "/api/v1/menu-snapshot",
            snapshot,
            credential,
            cancellationToken);

    /// <summary>
    /// Sends raw bytes with no Accept header, and the response body is never read.
    /// </summary>
    public async Task PutMenuImageAsync(
        string credential,
        string sha256,
        string contentType,
        byte[] bytes,
        CancellationToken cancellationToken)
    {
        // sha256 is inserted into the path as given, so the caller must supply a value that is
        // valid as a URL segment.
        using var request = new HttpRequestMessage(HttpMethod.Put, $"/api/v1/menu-images/{sha256}")
        {
            Content = new ByteArrayContent(bytes)
        };
        // The content type comes from the caller. An invalid media type string makes the
        // MediaTypeHeaderValue constructor throw before anything is sent.
        request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        SetAuthorization(request, credential);
        // Disposed straight away. Reaching here means the server accepted the upload.
        using var response = await SendRawAsync(request, cancellationToken, _requestTimeout);
    }

    public Task<CentralMenuChangesResponse> GetPendingMenuChangesAsync(
        string credential,
        CancellationToken cancellationToken) =>
        GetJsonAsync<CentralMenuChangesResponse>("/api/v1/menu-changes", credential, cancellationToken);

    /// <summary>
    /// Same shape as the channel booking result post: a JSON body, no Accept header, and a response
    /// that is disposed unread.
    /// </summary>
    public async Task PostMenuChangeResultAsync(
        string credential,
        Guid changeId,
        string status,
        string? message,
        CancellationToken cancellationToken)
    {
        // A Guid in an interpolated string uses its default hyphenated format.
        using var request = new HttpRequestMessage(HttpMethod.Post, $"/api/v1/menu-changes/{changeId}/result")
        {
            Content = JsonContent.Create(new CentralMenuChangeResultRequest(status, message), options: JsonOptions)
        };
        SetAuthorization(request, credential);
        using var response = await SendRawAsync(request, cancellationToken, _requestTimeout);
    }

    public Task<CentralChannelBookingsResponse> GetPendingChannelBookingsAsync(
        string credential,
        CancellationToken cancellationToken) =>
        GetJsonAsync<CentralChannelBookingsResponse>(
            "/api/v1/channel-bookings",
            credential,
            cancellationToken);

    /// <summary>
    /// The booking id appears only in the path. The body holds just the status and message.
    /// </summary>
    public async Task PostChannelBookingResultAsync(
        string credential,
        Guid bookingId,
        string status,
        string? message,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            $"/api/v1/channel-bookings/{bookingId}/result")
        {
            Content = JsonContent.Create(
                new CentralChannelBookingResultRequest(status, message),
                options: JsonOptions)
        };
        SetAuthorization(request, credential);
        using var response = await SendRawAsync(request, cancellationToken, _requestTimeout);
    }

    /// <summary>
    /// Sends the availability as JSON and ignores any response body.
    /// </summary>
    public async Task PutChannelAvailabilityAsync(
        string credential,
        CentralChannelAvailabilityRequest request,
        CancellationToken cancellationToken)
    {
        using var message = new HttpRequestMessage(HttpMethod.Put, "/api/v1/channel-availability")
        {
            Content = JsonContent.Create(request, options: JsonOptions)
        };
        SetAuthorization(message, credential);
        // Availability pushes use a fixed 60-second timeout instead of the configured request
        // timeout.
        using var response = await SendRawAsync(message, cancellationToken, TimeSpan.FromSeconds(60));
    }

    /// <summary>
    /// The response is parsed and then discarded. A JSON null body still throws, because
    /// SendJsonAsync checks for null.
    /// </summary>
    public Task ReportAssistCaseOutcomeAsync(
        string credential,
        Guid proposalId,
        string outcome,
        CancellationToken cancellationToken) =>
        SendJsonAsync<CentralAssistCaseOutcomeResponse>(
            HttpMethod.Post,
            "/api/v1/assist-cases/outcome",
            new CentralAssistCaseOutcomeRequest(proposalId, outcome),
            credential,
            cancellationToken);

    /// <summary>
    /// The lease request carries only the bearer credential, and its body is the empty object {}.
    /// </summary>
    public Task<CentralSignedLicenseLeaseResponse> AcquireLicenseAsync(
        string credential,
        CancellationToken cancellationToken) =>
        SendJsonAsync<CentralSignedLicenseLeaseResponse>(
            HttpMethod.Post,
            "/api/v1/licenses/lease",
            new { },
            credential,
            cancellationToken);

    /// <summary>
    /// Registration is a separate call from the content upload that follows.
    /// </summary>
    public Task<CentralBackupRegistrationResponse> RegisterBackupAsync(
        string credential,
        CentralBackupRegistrationRequest request,
        CancellationToken cancellationToken) =>
        SendJsonAsync<CentralBackupRegistrationResponse>(
            HttpMethod.Post,
            "/api/v1/backups/registrations",
            request,
            credential,
            cancellationToken);

    /// <summary>
    /// The file is opened before any request is built, so a missing or locked file throws an IO
    /// exception and nothing is sent.
    /// </summary>
    public async Task<CentralBackupUploadResponse> UploadBackupAsync(
        string credential,
        Guid backupId,
        string encryptedFilePath,
        CancellationToken cancellationToken)
    {
        // FileShare.Read lets other readers open the backup during the upload but blocks writers.
        await using var stream = new FileStream(
            encryptedFilePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 128 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        // StreamContent reads the open file while the request is being sent, so the FileStream
        // must stay open until SendRawAsync returns. The await using scope covers that.
        using var request = new HttpRequestMessage(HttpMethod.Put, $"/api/v1/backups/{backupId}/content")
        {
            Content = new StreamContent(stream, bufferSize: 128 * 1024)
        };
        SetAuthorization(request, credential);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // The length is set from the open file so the upload is sent with a Content-Length rather
        // than chunked. The file must not grow while it is being sent.
        request.Content.Headers.ContentLength = stream.Length;
        // Because the request body is written inside SendAsync, the transfer timeout covers the
        // whole upload plus the wait for response headers.
        using var response = await SendRawAsync(request, cancellationToken, _transferTimeout);
        // The response JSON is read under the caller's token only. A null body throws with a
        // backup-specific message.
        return await response.Content.ReadFromJsonAsync<CentralBackupUploadResponse>(
                JsonOptions,
                cancellationToken)
            ?? throw new CentralApiException("Albetro bulut sunucusu geçersiz yedek yanıtı verdi.");
    }

    /// <summary>
    /// Builds its own GET so that a null body can become an empty list, which GetJsonAsync would
    /// reject.
    /// </summary>
    public async Task<IReadOnlyList<CentralBackupObjectResponse>> ListBackupsAsync(
        string credential,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "/api/v1/backups");
        SetAuthorization(request, credential);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // Uses the default request timeout, not the transfer timeout, since only metadata comes
        // back.
        using var response = await SendRawAsync(request, cancellationToken, _requestTimeout);
        // A literal JSON null body is treated as an empty list, not as an error.
        return await response.Content.ReadFromJsonAsync<CentralBackupObjectResponse[]>(
                JsonOptions,
                cancellationToken)
            ?? [];
    }

    /// <summary>
    /// Streams the backup to a temporary file next to the destination, then renames it into place.
    /// </summary>
    public async Task DownloadBackupAsync(
        string credential,
        Guid backupId,
        string destinationPath,
        CancellationToken cancellationToken)
    {
        // The id appears only in the path, and the Accept header asks for raw bytes rather than
        // JSON.
        using var request = new HttpRequestMessage(HttpMethod.Get, $"/api/v1/backups/{backupId}/content");
        SetAuthorization(request, credential);
        request.Headers.Accept.Add(
            new MediaTypeWithQualityHeaderValue("application/octet-stream"));
        // The status is checked before any file is created, so an error response leaves nothing on
        // disk.
        using var response = await SendRawAsync(request, cancellationToken, _transferTimeout);
        // A fixed ".partial" suffix means two downloads to the same destination at once would
        // share the temporary file. FileShare.None makes the second of them fail to open it.
        var partialPath = destinationPath + ".partial";
        try
        {
            // Both streams are closed when this block ends, before the move. The FileShare.None
            // handle on the partial file would otherwise still be open when it is renamed.
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var target = new FileStream(
                partialPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 128 * 1024,
                FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                // The copy is bounded only by the caller's token. No internal deadline applies to
                // the body.
                await source.CopyToAsync(target, bufferSize: 128 * 1024, cancellationToken);
                await target.FlushAsync(cancellationToken);
                // FlushAsync empties the stream's buffer into the OS, while flushToDisk forces the
                // OS cache onto the device before the rename.
                target.Flush(flushToDisk: true);
            }

            // The file reaches its final name only after the data has been flushed to disk. A
            // failed or cancelled download therefore never leaves a truncated file at
            // destinationPath, and any earlier file there is replaced only once the new one is
            // complete.
            File.Move(partialPath, destinationPath, overwrite: true);
        }
        catch
        {
            // Runs for every failure, including cancellation, a failed flush and a failed move, so
            // no partial file is left behind.
            TryDeleteQuietly(partialPath);
            // A bare throw rethrows the original exception with its stack trace intact.
            throw;
        }
    }

    /// <summary>
    /// Cleanup helper for failure paths. It must not throw over the exception that is already
    /// propagating.
    /// </summary>
    private static void TryDeleteQuietly(string path)
    {
        try
        {
            // Check before delete. A file removed between the check and the delete does not raise,
            // since File.Delete ignores a missing file.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            // Never hide the original transfer failure because temporary cleanup was blocked.
        }
    }

    /// <summary>
    /// Creates the request through SendJsonAsync with the default request timeout.
    /// </summary>
    public Task<CreateSupportRequestResponse> CreateSupportRequestAsync(
        string credential,
        CreateSupportRequestRequest request,
        CancellationToken cancellationToken) =>
        SendJsonAsync<CreateSupportRequestResponse>(
            HttpMethod.Post,
            "/api/v1/support/requests",
            request,
            credential,
            cancellationToken);

    /// <summary>
    /// The only call that passes the assist timeout (30 to 300 seconds, default 180), since chat
    /// replies can take far longer than ordinary requests.
    /// </summary>
    public Task<CustomerAssistChatResponse> ChatWithAssistAsync(
        string credential,
        CustomerAssistChatRequest request,
        CancellationToken cancellationToken) =>
        SendJsonAsync<CustomerAssistChatResponse>(
            HttpMethod.Post,
            "/api/v1/support/assist/chat",
            request,
            credential,
            cancellationToken,
            _assistTimeout);

    /// <summary>
    /// Example: a limit of 0 is sent as 1, 50 stays 50, and 500 is sent as 100.
    /// </summary>
    public Task<IReadOnlyList<SupportRequestSummary>> ListSupportRequestsAsync(
        string credential,
        int limit,
        CancellationToken cancellationToken) =>
        GetJsonAsync<IReadOnlyList<SupportRequestSummary>>(
            $"/api/v1/support/requests?limit={Math.Clamp(limit, 1, 100)}",
            credential,
            cancellationToken);

    /// <summary>
    /// The request id is sent as a path segment in the Guid's default format.
    /// </summary>
    public Task<SupportRequestDetail> GetSupportRequestAsync(
        string credential,
        Guid requestId,
        CancellationToken cancellationToken) =>
        GetJsonAsync<SupportRequestDetail>(
            $"/api/v1/support/requests/{requestId}",
            credential,
            cancellationToken);

    /// <summary>
    /// The message body is serialized from AppendSupportMessageRequest with the shared options.
    /// </summary>
    public Task<SupportMessageMutationResponse> AppendSupportMessageAsync(
        string credential,
        Guid requestId,
        AppendSupportMessageRequest request,
        CancellationToken cancellationToken) =>
        SendJsonAsync<SupportMessageMutationResponse>(
            HttpMethod.Post,
            $"/api/v1/support/requests/{requestId}/messages",
            request,
            credential,
            cancellationToken);

    /// <summary>
    /// Uses the same response type as appending a message. The two calls differ only in path and
    /// request body.
    /// </summary>
    public Task<SupportMessageMutationResponse> EscalateSupportRequestAsync(
        string credential,
        Guid requestId,
        EscalateSupportRequestRequest request,
        CancellationToken cancellationToken) =>
        SendJsonAsync<SupportMessageMutationResponse>(
            HttpMethod.Post,
            $"/api/v1/support/requests/{requestId}/escalate",
            request,
            credential,
            cancellationToken);

    /// <summary>
    /// The last argument overrides the configured request timeout with a fixed 60 seconds.
    /// </summary>
    public Task<CentralReportShareResponse> ShareReportAsync(
        string credential,
        CentralReportShareRequest request,
        CancellationToken cancellationToken) =>
        SendJsonAsync<CentralReportShareResponse>(
            HttpMethod.Post,
            "/api/v1/report-shares",
            request,
            credential,
            cancellationToken,
            TimeSpan.FromSeconds(60));

    /// <summary>
    /// Issuing, retrying and taxpayer lookups wait longer than status reads, which use the
    /// configured request timeout.
    /// </summary>
    private static readonly TimeSpan EDocumentTimeout = TimeSpan.FromSeconds(45);

    /// <summary>
    /// A GET with no body under the configured request timeout. As with every e-document call, the
    /// server's message can reach the user when its error code has no mapping.
    /// </summary>
    public Task<CentralEDocumentStatusResponse> GetEDocumentStatusAsync(
        string credential,
        CancellationToken cancellationToken) =>
        SendEDocumentAsync<CentralEDocumentStatusResponse>(
            HttpMethod.Get,
            "/api/v1/e-documents/status",
            null,
            credential,
            _requestTimeout,
            cancellationToken);

    /// <summary>
    /// The tax id travels in a POST body rather than in the URL.
    /// </summary>
    public Task<CentralEDocumentTaxpayerResponse> LookupEDocumentTaxpayerAsync(
        string credential,
        string taxId,
        CancellationToken cancellationToken) =>
        SendEDocumentAsync<CentralEDocumentTaxpayerResponse>(
            HttpMethod.Post,
            "/api/v1/e-documents/taxpayer",
            new CentralEDocumentTaxpayerRequest(taxId),
            credential,
            EDocumentTimeout,
            cancellationToken);

    /// <summary>
    /// Issuing uses the longer fixed 45-second timeout.
    /// </summary>
    public Task<CentralEDocumentResponse> IssueEDocumentAsync(
        string credential,
        CentralEDocumentIssueRequest request,
        CancellationToken cancellationToken) =>
        SendEDocumentAsync<CentralEDocumentResponse>(
            HttpMethod.Post,
            "/api/v1/e-documents",
            request,
            credential,
            EDocumentTimeout,
            cancellationToken);

    /// <summary>
    /// The document id is a path segment, and the call is a plain read under the configured
    /// timeout.
    /// </summary>
    public Task<CentralEDocumentResponse> GetEDocumentAsync(
        string credential,
        Guid documentId,
        CancellationToken cancellationToken) =>
        SendEDocumentAsync<CentralEDocumentResponse>(
            HttpMethod.Get,
            $"/api/v1/e-documents/{documentId}",
            null,
            credential,
            _requestTimeout,
            cancellationToken);

    /// <summary>
    /// Retry sends no body at all. SendEDocumentAsync skips the content when body is null, whereas
    /// SendJsonAsync would send {}.
    /// </summary>
    public Task<CentralEDocumentResponse> RetryEDocumentAsync(
        string credential,
        Guid documentId,
        CancellationToken cancellationToken) =>
        SendEDocumentAsync<CentralEDocumentResponse>(
            HttpMethod.Post,
            $"/api/v1/e-documents/{documentId}/retry",
            null,
            credential,
            EDocumentTimeout,
            cancellationToken);

    /// <summary>
    /// An array already implements IReadOnlyList and is returned as is. A JSON null body throws,
    /// unlike ListBackupsAsync, which returns an empty list.
    /// </summary>
    public async Task<IReadOnlyList<CentralCancelledEDocumentResponse>> GetCancelledEDocumentsAsync(
        string credential,
        CancellationToken cancellationToken)
    {
        return await SendEDocumentAsync<CentralCancelledEDocumentResponse[]>(
            HttpMethod.Get,
            "/api/v1/e-documents/cancelled",
            null,
            credential,
            _requestTimeout,
            cancellationToken);
    }

    /// <summary>
    /// Differs from SendJsonAsync in four ways: the body is optional, the caller chooses the
    /// timeout, Authorization is set for any credential including a blank one, and unmapped server
    /// messages are kept.
    /// </summary>
    private async Task<TResponse> SendEDocumentAsync<TResponse>(
        HttpMethod method,
        string path,
        object? body,
        string credential,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, path);
        if (body is not null)
        {
            // The runtime type is passed explicitly so the JSON holds the concrete request's
            // properties, not those of object.
            request.Content = JsonContent.Create(body, body.GetType(), options: JsonOptions);
        }

        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        SetAuthorization(request, credential);
        // keepMessage lets the server's own message text reach the user for e-document errors that
        // have no mapped code.
        using var response = await SendRawAsync(request, cancellationToken, timeout, keepMessage: true);
        // The body is read under the caller's token, so the timeout bounds only the wait for
        // headers.
        return await response.Content.ReadFromJsonAsync<TResponse>(JsonOptions, cancellationToken)
            ?? throw new CentralApiException("Albetro bulut sunucusu geçersiz yanıt verdi.");
    }

    /// <summary>
    /// Every GET made through here carries Authorization and uses the configured request timeout.
    /// </summary>
    private async Task<TResponse> GetJsonAsync<TResponse>(
        string path,
        string credential,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        SetAuthorization(request, credential);
        using var response = await SendRawAsync(request, cancellationToken, _requestTimeout);
        return await response.Content.ReadFromJsonAsync<TResponse>(JsonOptions, cancellationToken)
            ?? throw new CentralApiException("Albetro bulut sunucusu geçersiz yanıt verdi.");
    }

    /// <summary>
    /// timeout is optional and falls back to the configured request timeout. It is last in the
    /// parameter list so most callers can leave it out.
    /// </summary>
    private async Task<TResponse> SendJsonAsync<TResponse>(
        HttpMethod method,
        string path,
        object body,
        string? credential,
        CancellationToken cancellationToken,
        TimeSpan? timeout = null)
    {
        // body is declared as object, and System.Text.Json writes an object-typed value by its
        // runtime type, so anonymous objects and records serialize with their own properties.
        using var request = new HttpRequestMessage(method, path)
        {
            Content = JsonContent.Create(body, options: JsonOptions)
        };
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // Pairing, activation and rotation pass a null credential and go out without an
        // Authorization header. A blank credential is treated the same way.
        if (!string.IsNullOrWhiteSpace(credential))
        {
            SetAuthorization(request, credential);
        }

        using var response = await SendRawAsync(
            request,
            cancellationToken,
            timeout ?? _requestTimeout);
        // A literal JSON null body throws rather than returning null to the caller. A JSON body
        // that does not parse surfaces as a JsonException from ReadFromJsonAsync.
        return await response.Content.ReadFromJsonAsync<TResponse>(JsonOptions, cancellationToken)
            ?? throw new CentralApiException("Albetro bulut sunucusu geçersiz yanıt verdi.");
    }

    /// <summary>
    /// The single exit point to the network. It returns only success responses, and each returned
    /// response must be disposed by the caller.
    /// </summary>
    private async Task<HttpResponseMessage> SendRawAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken,
        TimeSpan timeout,
        bool keepMessage = false)
    {
        // Every call gets its own deadline by linking a timeout to the caller's token. The filter
        // below uses the caller's token to tell apart a cancellation the caller asked for, which
        // propagates unchanged, from our own timeout, which becomes a friendly timeout message.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The timer starts here, so the deadline covers connecting, sending the request body and
        // waiting for response headers.
        timeoutSource.CancelAfter(timeout);
        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead returns as soon as headers arrive, so the body is read later
            // under the caller's token rather than this timeout. For backup downloads this means
            // the transfer timeout bounds only the wait for headers, not the copy itself.
            response = await _httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                timeoutSource.Token);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only the internal deadline reaches this message. When the caller's own token is
            // cancelled, the filter fails and the original exception propagates.
            throw new CentralApiException("Albetro bulut sunucusu zamanında yanıt vermedi.");
        }
        catch (HttpRequestException)
        {
            // Covers DNS, connection and TLS failures, and connections closed before the headers
            // arrive.
            throw new CentralApiException("İnternet bağlantısı veya Albetro bulut sunucusu kullanılamıyor.");
        }

        // A failed response is disposed here, and a successful one is handed to the caller, who
        // owns it and must dispose it. The error body has to be read before the dispose, because
        // afterwards the content is gone.
        if (!response.IsSuccessStatusCode)
        {
            // The error body is read under the caller's token, not the timeout token.
            var exception = await CreateExceptionAsync(response, cancellationToken, keepMessage);
            response.Dispose();
            throw exception;
        }

        // Ownership passes to the caller here. No other path returns the response.
        return response;
    }

    /// <summary>
    /// Replaces any Authorization header already on the request, so calling it twice is harmless.
    /// </summary>
    private static void SetAuthorization(HttpRequestMessage request, string credential) =>
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential);

    /// <summary>
    /// Builds the exception for a non-success response. It always returns one, even when the body
    /// is empty or unreadable.
    /// </summary>
    private static async Task<CentralApiException> CreateExceptionAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken,
        bool keepMessage = false)
    {
        // Stays null when the body is empty, is a JSON null or fails to parse. The switch below
        // then uses its fallback cases.
        CentralApiError? error = null;
        try
        {
            // An empty or null body yields a null error, and the generic message path then handles
            // it.
            error = await response.Content.ReadFromJsonAsync<CentralApiError>(JsonOptions, cancellationToken);
        }
        catch (JsonException)
        {
            // A corrupt or non-Albetro error body still yields a safe user-facing message.
        }

        // Known error codes map to fixed Turkish texts. A 429 with no known code gets a rate-limit
        // text. Anything else falls back to the server message only when keepMessage is set, and
        // otherwise to a generic message.
        var message = error?.Error switch
        {
            "invalid_activation_request" => "Lisans anahtarı biçimi geçersiz.",
            "activation_failed" => "Lisans anahtarı geçersiz, süresi dolmuş veya daha önce kullanılmış.",
            "activation_conflict" => "Bu lisans anahtarı başka bir kurulumda kullanılıyor.",
            "invalid_pairing_request" or "terminal_pairing_failed" or "pairing_failed" =>
                "İşletme kodu veya tek kullanımlık eşleştirme kodu geçersiz.",
            "terminal_conflict" or "terminal_pairing_conflict" => "Bu terminal kodu başka bir cihazda kullanılıyor.",
            "invalid_rotation_request" => "Terminal kodu veya eşleştirme kodu biçimi geçersiz.",
            "credential_rotation_failed" => "Terminal anahtarı yenilenemedi. Eşleştirme kodunu kontrol edin.",
            "credential_rotation_conflict" => "Terminal anahtarı yenilenirken çakışma oluştu.",
            "terminal_limit_reached" =>
                $"Lisansınızdaki {error?.MaxTerminals ?? 0} kasa hakkı dolu.",
            "terminal_replace_target_not_found" => "Seçilen kasa artık kayıtlı değil.",
            "terminal_license_inactive" =>
                "Lisans etkin olmadığı için kasa eklenemiyor. Panelden lisansı denetleyin.",
            "terminal_register_conflict" => "Kasa eklenirken çakışma oluştu. Yeniden deneyin.",
            "invalid_terminal_register_request" => "Kasa bilgileri merkez tarafından kabul edilmedi.",
            "terminal_authentication_failed" => "Terminal anahtarı merkez tarafından kabul edilmedi.",
            "sync_sequence_gap" => "Bulut sıra numarası ile yerel sıra numarası uyuşmuyor.",
            "sync_sequence_conflict" => "Aynı bulut sıra numarasında farklı bir işlem bulundu.",
            "invalid_sync_batch" => "Buluta gönderilecek işlem paketi geçersiz.",
            "invalid_backup_registration" => "Şifreli yedek bilgileri sunucu tarafından kabul edilmedi.",
            "backup_registration_conflict" => "Aynı yedek kimliği için farklı bir kayıt bulundu.",
            "backup_storage_unavailable" => "Merkezi yedek dosya alanına şu anda erişilemiyor.",
            "backup_integrity_failed" => "Merkezi yedek bütünlük doğrulamasını geçemedi.",
            "verified_backup_not_found" => "Doğrulanmış merkezi yedek bulunamadı.",
            _ when response.StatusCode == System.Net.HttpStatusCode.TooManyRequests =>
                "Çok fazla istek yapıldı. Birkaç dakika sonra tekrar deneyin.",
            _ => (keepMessage ? Displayable(error?.Message) : null)
                ?? "Albetro bulut işlemi tamamlanamadı."
        };
        // ExpectedNextSequence and the raw code are passed through so callers can react to
        // sequence gaps and other codes without parsing the message.
        return new CentralApiException(
            message,
            response.StatusCode,
            error?.ExpectedNextSequence,
            error?.Error)
        {
            TerminalLimit = error?.Error == "terminal_limit_reached" && error.MaxTerminals is { } maximum
                ? new CentralTerminalLimit(maximum, error.Terminals ?? [])
                : null
        };
    }


    /// <summary>
    /// Server text is made displayable here. Control characters such as newlines become spaces, the
    /// result is trimmed, and it is cut to 300 characters; for example, a 450-character message
    /// keeps its first 300. A blank message yields null, so the generic text is used.
    /// </summary>
    private static string? Displayable(string? message)
    {
        // Blank input returns null, so the ?? in the switch falls through to the generic text.
        if (string.IsNullOrWhiteSpace(message))
            return null;
        // Each control character is replaced one for one, so the length does not change until the
        // trim.
        var cleaned = new string(message.Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();
        // The cut counts UTF-16 code units. A cleaned message of exactly 300 keeps every
        // character.
        return cleaned.Length <= 300 ? cleaned : cleaned[..300];
    }

    /// <summary>
    /// Error body shape. With the Web defaults, camelCase JSON names such as expectedNextSequence
    /// and maxTerminals bind to these properties, and any field left out stays null.
    /// </summary>
    private sealed record CentralApiError(
        string? Error,
        string? Detail,
        long? ExpectedNextSequence,
        string? Message = null,
        int? MaxTerminals = null,
        IReadOnlyList<CentralRegisteredTerminal>? Terminals = null);
}
