using System.Net;
using System.Net.Sockets;

namespace Albetro.LocalApi.Services.Gmp3;

public sealed class Gmp3SimulatorOptions
{
    /// <summary>Serial the simulated device writes into the header of every answer.</summary>
    public string DeviceSerial { get; init; } = "SIM000000001";
}

/// <summary>
/// The built-in EFT-POS simulator (catalogue device "albetro-sim"): a GMP-3 device on
/// 127.0.0.1 at a free port. It speaks the same framing, pairing and financial messages as a
/// device, so a payment goes through the real <see cref="Gmp3Client"/>; every sale is approved.
/// </summary>
public sealed class Gmp3DeviceSimulator(Gmp3SimulatorOptions options, ILogger? logger) : IAsyncDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();
    private Task? _acceptLoop;
    private int _stan;

    public int Port { get; private set; }

    public void Start()
    {
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _acceptLoop = AcceptLoopAsync(_stop.Token);
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                return;
            }

            _ = ServeAsync(client, ct);
        }
    }

    /// <summary>
    /// Answers one connection until the client closes it. Pairing state belongs to the
    /// connection: INIT starts a new key agreement, CLOSE derives the session keys.
    /// </summary>
    private async Task ServeAsync(TcpClient client, CancellationToken ct)
    {
        using var connection = client;
        var transport = new Gmp3Transport(connection.GetStream());
        var serial = options.DeviceSerial;
        Gmp3KeyAgreement? keys = null;
        byte[] clientPublic = [];
        byte[] clientRandom = [];
        var security = Gmp3SecurityContext.Unestablished();
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var request = await transport.ReadFrameAsync(ct).ConfigureAwait(false);
                Gmp3Frame reply;
                if (request.IsType(Gmp3Protocol.MessageType.InitRequest))
                {
                    keys?.Dispose();
                    keys = new Gmp3KeyAgreement();
                    (clientPublic, clientRandom) = Gmp3Messages.ReadPairingKeyMaterial(request);
                    security = Gmp3SecurityContext.Unestablished();
                    reply = Gmp3Messages.BuildKeyExchangeResponse(serial, Gmp3Protocol.MessageType.InitResponse, keys.PublicKey, keys.Random);
                }
                else if (request.IsType(Gmp3Protocol.MessageType.KeyReqRequest))
                {
                    var pairing = keys ?? throw new InvalidDataException("INIT olmadan KEYREQ alındı.");
                    reply = Gmp3Messages.BuildKeyExchangeResponse(serial, Gmp3Protocol.MessageType.KeyReqResponse, pairing.PublicKey, pairing.Random);
                }
                else if (request.IsType(Gmp3Protocol.MessageType.CloseRequest))
                {
                    var pairing = keys ?? throw new InvalidDataException("INIT olmadan CLOSE alındı.");
                    security = Gmp3SecurityContext.Derive(pairing.DeriveSharedSecret(clientPublic), clientRandom, pairing.Random);
                    reply = Gmp3Messages.BuildSimpleFrame(serial, Gmp3Protocol.MessageType.CloseResponse);
                }
                else if (request.IsType(Gmp3Protocol.MessageType.EchoRequest))
                {
                    reply = Gmp3Messages.BuildSimpleFrame(serial, Gmp3Protocol.MessageType.EchoResponse);
                }
                else if (request.IsType(Gmp3Protocol.MessageType.PaymentRequest))
                {
                    var (sequenceNo, amountKurus, _) = Gmp3Messages.ParsePaymentRequest(request, security);
                    var stan = Interlocked.Increment(ref _stan).ToString("D6");
                    reply = Gmp3Messages.BuildPaymentResponse(
                        serial, sequenceNo, amountKurus, approve: true, "00", "ONAYLANDI", stan, stan, "000001", "400000******0002", security);
                }
                else
                {
                    logger?.LogWarning("GMP-3 simülatörü desteklemediği mesajı aldı: {Type}", Gmp3Protocol.MessageType.Describe(request.MessageType));
                    return;
                }

                await transport.WriteFrameAsync(reply, ct).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is EndOfStreamException or OperationCanceledException or IOException)
        {
            // The client closed the connection or the simulator is stopping.
        }
        catch (Exception exception)
        {
            logger?.LogWarning(exception, "GMP-3 simülatörü bağlantıyı kapattı.");
        }
        finally
        {
            keys?.Dispose();
        }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Stop();
        if (_acceptLoop is not null) await _acceptLoop.ConfigureAwait(false);
        _stop.Dispose();
    }
}
