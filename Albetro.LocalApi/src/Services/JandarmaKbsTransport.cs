using System.Text;
using System.Xml.Linq;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Jandarma's KBS over SOAP 1.1: <see cref="JandarmaKbs"/> builds the envelope and reads the reply,
/// this class posts it through the "KbsJandarma" HttpClient. The service address is
/// <see cref="JandarmaKbs.DefaultEndpoint"/> unless Kbs:JandarmaEndpoint names another.
/// </summary>
public sealed class JandarmaKbsTransport(
    IHttpClientFactory httpClients,
    IConfiguration configuration,
    ILogger<JandarmaKbsTransport> logger) : IKbsTransport
{
    private readonly Uri _endpoint = new(configuration["Kbs:JandarmaEndpoint"] ?? JandarmaKbs.DefaultEndpoint);

    public bool Supports(KbsSystem system) => system == KbsSystem.Jandarma;

    public Task<KbsSendResult> TestAsync(KbsCredentials credentials, CancellationToken cancellationToken) =>
        PostAsync(JandarmaKbs.TestOperation, JandarmaKbs.TestRequest(credentials), null, cancellationToken);

    public Task<KbsSendResult> SendAsync(KbsCredentials credentials, KbsGuestNotice notice, CancellationToken cancellationToken)
    {
        var request = JandarmaKbs.Build(credentials, notice);
        // A notice that cannot be worded for the service never leaves this machine.
        return request.Document is null
            ? Task.FromResult(KbsSendResult.Rejected(request.Problem ?? "Kolluk bildirimi hazırlanamadı."))
            : PostAsync(request.Operation, request.Document, notice.Guest.DocumentNumber, cancellationToken);
    }

    private async Task<KbsSendResult> PostAsync(
        string operation, XDocument envelope, string? documentNumber, CancellationToken cancellationToken)
    {
        var client = httpClients.CreateClient("KbsJandarma");
        using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint)
        {
            Content = new StringContent(envelope.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml")
        };
        request.Headers.TryAddWithoutValidation("SOAPAction", JandarmaKbs.Action(operation));
        using var response = await client.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        var (result, code) = JandarmaKbs.Parse(operation, response.StatusCode, body, documentNumber);
        if (result.Outcome != KbsSendOutcome.Sent)
        {
            logger.LogInformation("Kolluk servisi {Operation} isteğini kabul etmedi ({Code}).", operation, code);
        }
        return result;
    }
}

/// <summary>
/// A built SOAP call: the operation and its envelope, or, when the notice cannot be sent as it
/// stands, no document and the Problem to show the user.
/// </summary>
public sealed record JandarmaRequest(string Operation, XDocument? Document, string? Problem);
