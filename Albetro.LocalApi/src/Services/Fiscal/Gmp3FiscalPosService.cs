/*
 * Drives a fiscal cash-register POS over GMP-3. Configure stores the device settings, starts or
 * tears down a local simulator when the catalog entry is a simulator, and refreshes the cached
 * status. TestConnectionAsync and SendPaymentAsync each open a fresh TCP client through
 * ConnectAsync, which resolves the endpoint to either the loopback simulator or the configured
 * host and port, then opens the secure channel before talking to the device. A single-slot
 * semaphore lets only one of these device conversations run at a time. Results land in _status,
 * which GetStatus returns, and payment failures surface as FiscalPosException flagged with whether
 * the charge may have gone through.
 */
using Albetro.LocalApi.Services.Gmp3;

namespace Albetro.LocalApi.Services.Fiscal;

/// <summary>
/// GMP-3 yazar kasa POS entegrasyonu.
/// </summary>
public sealed class Gmp3FiscalPosService(ILogger<Gmp3FiscalPosService> logger)
    : IFiscalPosService, IHostedService, IAsyncDisposable
{
    private readonly ILogger<Gmp3FiscalPosService> _logger = logger;
    /// <summary>
    /// Taken only by TestConnectionAsync and SendPaymentAsync; Configure and GetStatus run without
    /// it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Set by Configure only while the integration is enabled and the catalog entry is a simulator.
    /// </summary>
    private Gmp3DeviceSimulator? _simulator;
    private FiscalPosDeviceConfig _config = FiscalPosDeviceConfig.Empty;
    private FiscalPosStatus _status = FiscalPosStatus.Disabled();

    /// <summary>
    /// Nothing starts at host startup; the simulator is started by Configure instead.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// The semaphore stays alive here and is disposed only in DisposeAsync.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_simulator is not null)
        {
            await _simulator.DisposeAsync().ConfigureAwait(false);
            _simulator = null;
        }
    }

    public void Configure(FiscalPosDeviceConfig config)
    {
        _config = config;
        // A device id missing from the catalog becomes its own label and never selects the
        // simulator.
        var entry = FiscalPosCatalog.Find(config.DeviceId);
        var label = entry is null ? config.DeviceId : $"{entry.Brand} {entry.Model}";
        var wantSim = config.Enabled && entry?.IsSimulator == true;

        // Repeated Configure calls for a simulator device keep the running instance and its port.
        if (wantSim && _simulator is null)
        {
            _simulator = new Gmp3DeviceSimulator(new Gmp3SimulatorOptions
            {
                DeviceSerial = string.IsNullOrWhiteSpace(config.TerminalSerial) ? "SIM000000001" : config.TerminalSerial
            }, null);
            _simulator.Start();
            _logger.LogInformation("GMP-3 simülatörü başlatıldı (port {Port}).", _simulator.Port);
        }
        else if (!wantSim && _simulator is not null)
        {
            // Configure is synchronous, so the field is cleared first and the old simulator's
            // disposal is started without being awaited.
            var sim = _simulator;
            _simulator = null;
            _ = sim.DisposeAsync();
        }

        // The with-copy keeps DeviceReachable, SecureChannelOpen and LastError from the last test
        // or payment. Because it runs after the simulator start, the new port already appears in
        // Endpoint.
        _status = _status with
        {
            Enabled = config.Enabled,
            DeviceId = config.DeviceId,
            DeviceLabel = label,
            ConnectionType = config.ConnectionType,
            Endpoint = ResolveEndpointText(config),
            UpdatedAt = DateTimeOffset.Now
        };
    }

    public FiscalPosStatus GetStatus() => _status;

    public async Task<FiscalPosStatus> TestConnectionAsync(CancellationToken cancellationToken)
    {
        if (!_config.Enabled)
        {
            // Returns without taking the semaphore or contacting the device.
            return _status = FiscalPosStatus.Disabled();
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var client = await ConnectAsync(TimeSpan.FromSeconds(8), trace: null, cancellationToken).ConfigureAwait(false);
            await client.OpenSecureChannelAsync(cancellationToken).ConfigureAwait(false);
            var echo = await client.EchoAsync(cancellationToken).ConfigureAwait(false);
            // An unanswered echo still counts as reachable, with the error text recorded.
            return _status = BuildStatus(reachable: true, secure: client.IsSecureChannelOpen, error: echo ? null : "Echo cevabı alınamadı");
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "GMP-3 bağlantı testi başarısız.");
            // Exceptions inside the try, including cancellation of the caller's token, become an
            // unreachable status instead of being thrown.
            return _status = BuildStatus(reachable: false, secure: false, error: exception.Message);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<FiscalPosPaymentResult> SendPaymentAsync(long amountKurus, TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (!_config.Enabled)
        {
            throw new FiscalPosException("Yazarkasa POS entegrasyonu etkin değil.");
        }

        // The payment timeout starts only after the semaphore is obtained, because opCts is
        // created afterwards.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Set once the payment request may have reached the device; a failure after that leaves
        // the charge unknown.
        var paymentSent = false;
        try
        {
            // One budget covers connecting, the handshake and the payment exchange. With a
            // 30-second timeout, the connect step is additionally capped at 8 seconds.
            using var opCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            opCts.CancelAfter(timeout);
            var ct = opCts.Token;

            await using var client = await ConnectAsync(TimeSpan.FromSeconds(8), trace: null, ct).ConfigureAwait(false);
            await client.OpenSecureChannelAsync(ct).ConfigureAwait(false);
            // Set just before the request. A failure while connecting or opening the secure
            // channel therefore stays a known failure.
            paymentSent = true;
            var result = await client.SendPaymentAsync(amountKurus, _config.MerchantId, _config.TerminalId, ct).ConfigureAwait(false);
            // The device was reached even if the card was declined; the approval itself is carried
            // in result.Approved.
            _status = BuildStatus(reachable: true, secure: true, error: null);
            return new FiscalPosPaymentResult(
                result.Approved,
                result.ServerResponseCode,
                result.ResultMessage,
                result.AuthCode,
                result.Stan,
                result.BatchNo,
                result.MaskedPan,
                result.AmountKurus);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // POS zincir zaman aşımı: POS cevabı vermeden işlem belirsiz bir durumda kalır.
            _status = BuildStatus(reachable: true, secure: false, error: "Ödeme zaman aşımı (sonuç belirsiz)");
            // Reached only when the linked token fired but the caller's did not, meaning the
            // per-payment timeout elapsed. The terminal may already have charged the card, so the
            // result is reported as unknown with outcomeUnknown set rather than as a failure.
            throw new FiscalPosException("Yazarkasa POS ödeme cevabı zaman aşımına uğradı; sonuç belirsiz.", outcomeUnknown: true);
        }
        catch (FiscalPosException)
        {
            // Errors raised as FiscalPosException, such as the serial refusal or a missing
            // endpoint, pass through unchanged and leave _status untouched.
            throw;
        }
        catch (Exception exception)
        {
            // Caller cancellation also arrives here and is wrapped rather than rethrown as
            // cancellation.
            _status = BuildStatus(reachable: false, secure: false, error: exception.Message);
            throw new FiscalPosException("Yazarkasa POS ödemesi gönderilemedi: " + exception.Message, outcomeUnknown: paymentSent);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<Gmp3Client> ConnectAsync(TimeSpan timeout, IGmp3Trace? trace, CancellationToken ct)
    {
        // Serial connections are rejected before any endpoint is resolved.
        if (_config.ConnectionType == FiscalPosConnectionType.Serial)
        {
            throw new FiscalPosException("Seri/USB bağlantı bu sürümde henüz etkin değil; Ethernet kullanın veya simülatörü seçin.");
        }

        var (host, port) = ResolveEndpoint();
        var termSerial = string.IsNullOrWhiteSpace(_config.TerminalSerial) ? "SW-ALBETRO1" : _config.TerminalSerial;
        return await Gmp3Client.ConnectTcpAsync(host, port, termSerial, "Albetro POS", "0.5.90", timeout, trace, ct).ConfigureAwait(false);
    }

    private (string Host, int Port) ResolveEndpoint()
    {
        var entry = FiscalPosCatalog.Find(_config.DeviceId);
        if (entry?.IsSimulator == true)
        {
            // Throws when the device is a simulator but none is running.
            var sim = _simulator ?? throw new FiscalPosException("Simülatör başlatılmadı.");
            return ("127.0.0.1", sim.Port);
        }

        // A blank host or a port of zero or less is rejected.
        if (string.IsNullOrWhiteSpace(_config.Host) || _config.Port <= 0)
        {
            throw new FiscalPosException("Cihaz IP adresi/portu yapılandırılmamış.");
        }

        return (_config.Host, _config.Port);
    }

    private string? ResolveEndpointText(FiscalPosDeviceConfig config)
    {
        var entry = FiscalPosCatalog.Find(config.DeviceId);
        if (entry?.IsSimulator == true)
        {
            // Before the simulator starts, only the loopback label is shown, without a port.
            return _simulator is null ? "127.0.0.1 (simülatör)" : $"127.0.0.1:{_simulator.Port}";
        }

        if (config.ConnectionType == FiscalPosConnectionType.Serial)
        {
            return "Seri/USB";
        }

        // Returns null when no host is set; the port is shown as stored.
        return string.IsNullOrWhiteSpace(config.Host) ? null : $"{config.Host}:{config.Port}";
    }

    /// <summary>
    /// DeviceLabel is copied from the previous status because only Configure derives it from the
    /// catalog.
    /// </summary>
    private FiscalPosStatus BuildStatus(bool reachable, bool secure, string? error) => new(
        Enabled: _config.Enabled,
        DeviceId: _config.DeviceId,
        DeviceLabel: _status.DeviceLabel,
        ConnectionType: _config.ConnectionType,
        Endpoint: ResolveEndpointText(_config),
        DeviceReachable: reachable,
        SecureChannelOpen: secure,
        LastError: error,
        UpdatedAt: DateTimeOffset.Now);

    public async ValueTask DisposeAsync()
    {
        if (_simulator is not null)
        {
            await _simulator.DisposeAsync().ConfigureAwait(false);
            _simulator = null;
        }
        // Once the semaphore is disposed, no later test or payment can run.
        _gate.Dispose();
    }
}
