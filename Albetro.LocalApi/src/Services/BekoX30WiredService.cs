/*
 * Drives a Beko X30 TR payment device over USB through a native IntegrationHub library that is
 * loaded at run time, and exposes readiness status, reconnect and basket sales. As a hosted
 * service, StartAsync queues Initialize on the thread pool; Initialize loads the dependency DLLs
 * and exports, creates the native communication handle and registers two callbacks. Device-state
 * callbacks update the shared status record and start a fiscal-info read. Serial callbacks
 * complete or fail the sales waiting in pendingSales, which are keyed by basket id. Reconnect and
 * sendBasket calls pass through a one-slot semaphore, status is swapped under a lock, and Dispose
 * fails pending sales, deletes the handle and frees the libraries.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Services;

public sealed class BekoX30WiredService(
  ILogger<BekoX30WiredService> logger,
  IConfiguration configuration) : IBekoX30Service, IHostedService, IDisposable {
  /// <summary>
  /// Passed to createCommunication as a UTF-16 string when the native handle is created.
  /// </summary>
  private const string CompanyName = "ALBETRO";
  /// <summary>
  /// Guards every read and write of status; the record is replaced as a whole, never mutated in
  /// place.
  /// </summary>
  private readonly object stateLock = new();
  /// <summary>
  /// A single permit lets at most one reconnect, re-initialize or sendBasket native call run at a
  /// time.
  /// </summary>
  private readonly SemaphoreSlim nativeGate = new(1, 1);
  /// <summary>
  /// Case-insensitive keys: a serial result carrying basketID "ABC" completes a sale registered as
  /// "abc".
  /// </summary>
  private readonly ConcurrentDictionary<string, TaskCompletionSource<BekoX30SaleResult>> pendingSales = new(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Handles are kept in load order, dependencies first and IntegrationHubCpp.dll last, so Dispose
  /// can free them in reverse.
  /// </summary>
  private readonly List<nint> nativeLibraries = [];
  /// <summary>
  /// Native communication handle; 0 means it was never created or has already been deleted.
  /// </summary>
  private nint communication;
  private CreateCommunicationDelegate? createCommunication;
  private DeleteCommunicationDelegate? deleteCommunication;
  private ReconnectDelegate? reconnect;
  private GetActiveDeviceIndexDelegate? getActiveDeviceIndex;
  private SendBasketDelegate? sendBasket;
  private GetFiscalInfoDelegate? getFiscalInfo;
  private SetSerialInCallbackDelegate? setSerialInCallback;
  private SetDeviceStateCallbackDelegate? setDeviceStateCallback;
  /// <summary>
  /// Holding the marshalled callback delegates in fields keeps the garbage collector from
  /// collecting them while native code still holds their function pointers.
  /// </summary>
  private SerialInCallbackDelegate? serialCallback;
  private DeviceStateCallbackDelegate? deviceStateCallback;
  private bool disposed;
  private BekoX30Status status = new(
    false, false, false, null, null, null,
    "IntegrationHub henüz başlatılmadı.",
    [],
    DateTimeOffset.UtcNow
  );

  public Task StartAsync(CancellationToken cancellationToken) {
    // The worker is enabled when the key is missing.
    if (!configuration.GetValue("BekoX30:WorkerEnabled", true)) {
      SetStatus(status with {
        LastError = "Beko X30 hizmeti yapılandırmadan kapatılmış.",
        UpdatedAt = DateTimeOffset.UtcNow
      });
      return Task.CompletedTask;
    }
    // Fire-and-forget, so host startup does not wait for DLL loading; Initialize catches its own
    // failures and records them in status.
    _ = Task.Run(Initialize, CancellationToken.None);
    return Task.CompletedTask;
  }

  public Task StopAsync(CancellationToken cancellationToken) {
    Dispose();
    return Task.CompletedTask;
  }

  public BekoX30Status GetStatus() {
    // Sections is copied into a new collection, so callers never share the list held in the stored
    // status.
    lock (stateLock)
      return status with { Sections = [.. status.Sections] };
  }

  public async Task ReconnectAsync(CancellationToken cancellationToken) {
    await nativeGate.WaitAsync(cancellationToken);
    try {
      // If the handle was never created, for example after a failed start, initialization is
      // retried in full while the gate is held.
      if (communication == 0 || reconnect is null) {
        Initialize();
        return;
      }

      reconnect(communication);
      // After a reconnect the device counts as disconnected until the device-state callback
      // reports a connection again.
      SetStatus(GetStatus() with {
        DeviceConnected = false,
        FiscalReady = false,
        Sections = [],
        LastError = "USB bağlantısı yenilendi; X30TR TokenX Connect uygulamasından bağlantı bekleniyor.",
        UpdatedAt = DateTimeOffset.UtcNow
      });
    }
    finally {
      nativeGate.Release();
    }
  }

  public async Task<BekoX30SaleResult> SendBasketAsync(
    string basketId,
    string basketJson,
    TimeSpan timeout,
    CancellationToken cancellationToken
  ) {
    var current = GetStatus();
    // These checks run before anything is registered, so rejections here leave pendingSales
    // untouched.
    if (!current.IsReady)
      throw new BekoX30Exception(current.LastError ?? "Beko X30 TR satışa hazır değil. Ayarlar bölümünden bağlantıyı kontrol edin.", false);
    if (communication == 0 || sendBasket is null)
      throw new BekoX30Exception("IntegrationHub iletişim nesnesi hazır değil.", false);

    // Continuations run asynchronously, so a TrySetResult from the native callback thread does not
    // run the awaiting caller's code on that thread.
    var completion = new TaskCompletionSource<BekoX30SaleResult>(
      TaskCreationOptions.RunContinuationsAsynchronously
    );
    // A second send with the same basket id is refused while the first is still pending.
    if (!pendingSales.TryAdd(basketId, completion))
      throw new BekoX30Exception("Bu Beko sepeti zaten işleniyor.", false);

    try {
      // The completion is registered before the send, so a fast serial callback can already find
      // it.
      await nativeGate.WaitAsync(cancellationToken);
      int nativeResult;
      try {
        nativeResult = sendBasket(communication, basketJson);
        // The native call returns 1 on acceptance; any other value throws with the second argument
        // false, as used for a known outcome.
        if (nativeResult != 1)
          throw new BekoX30Exception("Beko X30 TR sepeti kabul etmedi. Cihazda TokenX Connect (Kablolu) ekranının açık olduğunu kontrol edin.", false);
      }
      finally {
        nativeGate.Release();
      }

      // The wait runs outside the gate, so a reconnect can proceed meanwhile; an expired timeout
      // raises TimeoutException, while cancellation propagates unchanged.
      return await completion.Task
        .WaitAsync(timeout, cancellationToken);
    }
    catch (TimeoutException) {
      // A timeout is flagged as outcome-unknown, because the device may still have completed the
      // payment.
      throw new BekoX30Exception("Beko X30 TR ödeme sonucu zamanında alınamadı. İşlemi tekrar göndermeden önce cihaz fişini ve banka hareketini kontrol edin.", true);
    }
    finally {
      // Unregisters the basket on success, failure, timeout and cancellation alike.
      pendingSales.TryRemove(basketId, out _);
    }
  }

  private void Initialize() {
    // Off Windows, initialization goes on only when a library directory is configured; after
    // Dispose, or once a handle exists, the call does nothing.
    if (disposed || !OperatingSystem.IsWindows() && string.IsNullOrWhiteSpace(configuration["BekoX30:NativeLibraryDirectory"])) return;
    if (communication != 0) return;

    try {
      var configured = configuration["BekoX30:NativeLibraryDirectory"];
      // Without configuration, the TokenIntegrationHub folder next to the application is used.
      var directory = string.IsNullOrWhiteSpace(configured)
        ? Path.Combine(AppContext.BaseDirectory, "TokenIntegrationHub")
        : Path.GetFullPath(configured);
      var dll = Path.Combine(directory, "IntegrationHubCpp.dll");
      if (!File.Exists(dll))
        throw new FileNotFoundException("IntegrationHubCpp.dll bulunamadı.", dll);

      // The three dependencies are loaded ahead of IntegrationHubCpp.dll; any missing file throws
      // and is caught below.
      LoadDependency(directory, "libcrypto-3.dll");
      LoadDependency(directory, "libusb-1.0.dll");
      LoadDependency(directory, "zlib1.dll");
      var library = NativeLibrary.Load(dll);
      nativeLibraries.Add(library);

      // NativeLibrary.GetExport throws when an export is absent, which ends initialization through
      // the catch; libraries already loaded stay listed for Dispose.
      createCommunication = Load<CreateCommunicationDelegate>(library, "createCommunication");
      deleteCommunication = Load<DeleteCommunicationDelegate>(library, "deleteCommunication");
      reconnect = Load<ReconnectDelegate>(library, "reconnect");
      getActiveDeviceIndex = Load<GetActiveDeviceIndexDelegate>(library, "getActiveDeviceIndex");
      sendBasket = Load<SendBasketDelegate>(library, "sendBasket");
      getFiscalInfo = Load<GetFiscalInfoDelegate>(library, "getFiscalInfo");
      setSerialInCallback = Load<SetSerialInCallbackDelegate>(library, "setSerialInCallback");
      setDeviceStateCallback = Load<SetDeviceStateCallbackDelegate>(library, "setDeviceStateCallback");

      // The callbacks are assigned to fields before they are registered, which keeps them alive.
      serialCallback = OnSerialData;
      deviceStateCallback = OnDeviceStateChanged;
      // A zero handle means creation failed.
      communication = createCommunication(CompanyName);
      if (communication == 0)
        throw new BekoX30Exception("IntegrationHub iletişim nesnesi oluşturulamadı.", false);

      setSerialInCallback(communication, serialCallback);
      setDeviceStateCallback(communication, deviceStateCallback);

      // The DLL's file version is preferred; this assembly's version is the fallback.
      var version = FileVersionInfo.GetVersionInfo(dll).FileVersion
        ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString();
      // The library is ready but the device is not yet connected; the connection arrives later
      // through OnDeviceStateChanged.
      SetStatus(new BekoX30Status(
        true, false, false, null, null, version,
        "USB üzerinden Beko X30 TR bağlantısı bekleniyor.",
        [],
        DateTimeOffset.UtcNow
      ));
      logger.LogInformation("Beko X30 IntegrationHub {Version} başlatıldı.", version);
    }
    catch (Exception e) {
      logger.LogError(e, "Beko X30 IntegrationHub başlatılamadı.");
      // Any failure is reduced to status text; ReconnectAsync can retry when no handle was
      // created.
      SetStatus(new BekoX30Status(
        false, false, false, null, null, null,
        "IntegrationHub başlatılamadı: " + e.Message,
        [],
        DateTimeOffset.UtcNow
      ));
    }
  }

  private void OnDeviceStateChanged(
    [MarshalAs(UnmanagedType.I1)] bool isConnected,
    nint fiscalIdPointer
  ) {
    var fiscalId = ReadBstr(fiscalIdPointer);
    // On disconnect the device fields are cleared and every waiting sale fails as outcome-unknown.
    if (!isConnected) {
      SetStatus(GetStatus() with {
        DeviceConnected = false,
        FiscalReady = false,
        FiscalId = null,
        DeviceModel = null,
        Sections = [],
        LastError = "Beko X30 TR USB bağlantısı kesildi.",
        UpdatedAt = DateTimeOffset.UtcNow
      });
      FailAllPending("Ödeme sırasında Beko X30 TR bağlantısı kesildi.", true);
      return;
    }

    SetStatus(GetStatus() with {
      DeviceConnected = true,
      FiscalReady = false,
      FiscalId = fiscalId,
      LastError = "Mali kısım ve KDV bilgileri okunuyor.",
      UpdatedAt = DateTimeOffset.UtcNow
    });
    // The fiscal read runs off the callback thread, so the native callback returns promptly.
    _ = Task.Run(RefreshFiscalInfo);
  }

  private void RefreshFiscalInfo() {
    try {
      if (communication == 0 || getFiscalInfo is null || getActiveDeviceIndex is null)
        return;

      // Index 0 labels the model X30 TR; any other value labels it 300 TR and leaves a warning in
      // LastError.
      var deviceIndex = getActiveDeviceIndex(communication);
      var resultPointer = getFiscalInfo(communication);
      // The returned BSTR is freed after it is read.
      var json = ReadBstrAndFree(resultPointer);
      if (string.IsNullOrWhiteSpace(json))
        throw new BekoX30Exception("Cihazdan mali kısım bilgisi alınamadı.", false);

      var sections = ParseFiscalSections(json);
      // An empty section list is thrown as an error, which leaves FiscalReady false through the
      // catch.
      if (sections.Count == 0)
        throw new BekoX30Exception("Cihazda tanımlı mali kısım bulunamadı.", false);

      SetStatus(GetStatus() with {
        DeviceConnected = true,
        FiscalReady = true,
        DeviceModel = deviceIndex == 0 ? "Beko X30 TR" : "Beko 300 TR",
        Sections = sections,
        LastError = deviceIndex == 0 ? null : "Bağlı cihaz X30 TR olarak tanınmadı.",
        UpdatedAt = DateTimeOffset.UtcNow
      });
      logger.LogInformation(
        "Beko cihazı hazır. Model={Model}, FiscalId={FiscalId}, SectionCount={SectionCount}",
        deviceIndex == 0 ? "X30 TR" : "300 TR",
        GetStatus().FiscalId,
        sections.Count
      );
    }
    catch (Exception e) {
      logger.LogWarning(e, "Beko X30 mali bilgiler okunamadı.");
      SetStatus(GetStatus() with {
        FiscalReady = false,
        Sections = [],
        LastError = "Mali bilgiler okunamadı: " + e.Message,
        UpdatedAt = DateTimeOffset.UtcNow
      });
    }
  }

  /// <summary>
  /// Type 9 means the device could not process a basket, and type 3 carries a sale-result JSON;
  /// other types are only logged.
  /// </summary>
  private void OnSerialData(int type, nint valuePointer) {
    var value = ReadBstr(valuePointer);
    logger.LogInformation(
      "Beko X30 yanıtı alındı. Type={Type}, Payload={Payload}",
      type,
      value
    );

    if (type == 9) {
      SetStatus(GetStatus() with {
        LastError = "Cihaz sepeti işleyemedi. TokenX Connect (Kablolu) ekranını açık tutun.",
        UpdatedAt = DateTimeOffset.UtcNow
      });
      // Type 9 names no basket, so every pending sale fails, flagged as a known outcome by the
      // default.
      FailAllPending("Beko X30 TR sepeti işleyemedi. TokenX Connect (Kablolu) ekranını açık tutun.");
      return;
    }

    if (type != 3 || string.IsNullOrWhiteSpace(value)) return;

    try {
      var result = ParseSaleResult(value);
      // A result for an unknown or already finished basket is ignored.
      if (pendingSales.TryGetValue(result.BasketId, out var completion))
        completion.TrySetResult(result);
    }
    catch (Exception e) {
      logger.LogError(e, "Beko X30 satış yanıtı ayrıştırılamadı.");
      // An unreadable result cannot be matched to a basket, so all pending sales fail as
      // outcome-unknown.
      FailAllPending("Beko X30 TR satış sonucu okunamadı. İşlemi tekrar göndermeden önce cihaz fişini kontrol edin.", true);
    }
  }

  /// <summary>
  /// Keys match case-insensitively; a missing or non-integer status becomes -1, an absent receiptNo
  /// or zNo stays null, and the raw JSON is kept.
  /// </summary>
  private static BekoX30SaleResult ParseSaleResult(string json) {
    using var document = JsonDocument.Parse(json);
    var root = document.RootElement;
    var basketId = GetString(root, "basketID") ?? GetString(root, "basketId")
      ?? throw new JsonException("basketID bulunamadı.");
    return new BekoX30SaleResult(
      basketId,
      GetInt(root, "status") ?? -1,
      GetString(root, "message"),
      GetString(root, "UUID") ?? GetString(root, "uuid"),
      GetInt(root, "receiptNo"),
      GetInt(root, "zNo"),
      json
    );
  }

  /// <summary>
  /// Example: sectionNo values 2, 0 and 1 yield sections 1 and 2; a missing name becomes "Kısım"
  /// and a missing taxPercent becomes 0.
  /// </summary>
  private static IReadOnlyList<BekoX30Section> ParseFiscalSections(string json) {
    using var document = JsonDocument.Parse(json);
    if (!TryGetProperty(document.RootElement, "sections", out var sectionsElement) || sectionsElement.ValueKind != JsonValueKind.Array)
      return [];

    return sectionsElement.EnumerateArray()
      .Select(section => new BekoX30Section(
        GetInt(section, "sectionNo") ?? 0,
        GetString(section, "name") ?? "Kısım",
        GetInt(section, "taxPercent") ?? 0
      ))
      .Where(section => section.SectionNo > 0)
      .OrderBy(section => section.SectionNo)
      .ToArray();
  }

  /// <summary>
  /// The first property matching case-insensitively wins; JsonElement.EnumerateObject throws when
  /// the element is not an object.
  /// </summary>
  private static bool TryGetProperty(
    JsonElement element,
    string name,
    out JsonElement value
  ) {
    foreach (var property in element.EnumerateObject())
      if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase)) {
        value = property.Value;
        return true;
      }

    value = default;
    return false;
  }

  private static string? GetString(JsonElement element, string name) =>
    TryGetProperty(element, name, out var value) && value.ValueKind == JsonValueKind.String
      ? value.GetString()
      : null;

  /// <summary>
  /// JsonElement.TryGetInt32 throws when the value is not a JSON number, so a quoted "5" throws,
  /// while 3.5 gives null.
  /// </summary>
  private static int? GetInt(JsonElement element, string name) =>
    TryGetProperty(element, name, out var value) && value.TryGetInt32(out var result)
      ? result
      : null;

  /// <summary>
  /// TrySetException leaves completions that have already finished unchanged; entries are removed
  /// by SendBasketAsync.
  /// </summary>
  private void FailAllPending(string message, bool outcomeUnknown = false) {
    foreach (var completion in pendingSales.Values)
      completion.TrySetException(new BekoX30Exception(message, outcomeUnknown));
  }

  private void LoadDependency(string directory, string name) {
    var path = Path.Combine(directory, name);
    if (!File.Exists(path))
      throw new FileNotFoundException(name + " bulunamadı.", path);

    nativeLibraries.Add(NativeLibrary.Load(path));
  }

  /// <summary>
  /// NativeLibrary.GetExport throws EntryPointNotFoundException when the export is missing.
  /// </summary>
  private static TDelegate Load<TDelegate>(nint library, string export)
    where TDelegate : Delegate {
    var address = NativeLibrary.GetExport(library, export);
    return Marshal.GetDelegateForFunctionPointer<TDelegate>(address);
  }

  private void SetStatus(BekoX30Status value) {
    lock (stateLock)
      status = value;
  }

  private static string? ReadBstr(nint pointer) =>
    pointer == 0 ? null : Marshal.PtrToStringBSTR(pointer);

  /// <summary>
  /// The BSTR is freed even if reading it throws.
  /// </summary>
  private static string? ReadBstrAndFree(nint pointer) {
    if (pointer == 0) return null;
    try {
      return Marshal.PtrToStringBSTR(pointer);
    }
    finally {
      Marshal.FreeBSTR(pointer);
    }
  }

  public void Dispose() {
    // The flag makes a second call a no-op, since both StopAsync and host disposal can reach
    // Dispose.
    if (disposed) return;
    disposed = true;
    // Waiting sales are failed before the handle is deleted.
    FailAllPending("Albetro yerel servisi kapatılıyor.", true);
    try {
      if (communication != 0 && deleteCommunication is not null)
        deleteCommunication(communication);
    }
    catch (Exception e) {
      logger.LogWarning(e, "Beko X30 iletişimi kapatılamadı.");
    }
    finally {
      communication = 0;
    }

    // Frees in reverse order, main DLL before its dependencies; failures are ignored.
    for (var i = nativeLibraries.Count - 1; i >= 0; i--)
      try {
        NativeLibrary.Free(nativeLibraries[i]);
      }
      catch { }
    nativeLibraries.Clear();
    nativeGate.Dispose();
  }

  /// <summary>
  /// The native exports use Cdecl and take strings as UTF-16.
  /// </summary>
  [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
  private delegate nint CreateCommunicationDelegate(
    [MarshalAs(UnmanagedType.LPWStr)] string companyName
  );

  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  private delegate void DeleteCommunicationDelegate(nint communication);

  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  private delegate void ReconnectDelegate(nint communication);

  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  private delegate int GetActiveDeviceIndexDelegate(nint communication);

  [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
  private delegate int SendBasketDelegate(
    nint communication,
    [MarshalAs(UnmanagedType.LPWStr)] string basketJson
  );

  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  private delegate nint GetFiscalInfoDelegate(nint communication);

  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  private delegate void SetSerialInCallbackDelegate(
    nint communication,
    SerialInCallbackDelegate callback
  );

  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  private delegate void SetDeviceStateCallbackDelegate(
    nint communication,
    DeviceStateCallbackDelegate callback
  );

  /// <summary>
  /// The callbacks use StdCall, unlike the exports, and receive their string values as BSTR
  /// pointers.
  /// </summary>
  [UnmanagedFunctionPointer(CallingConvention.StdCall)]
  private delegate void SerialInCallbackDelegate(int type, nint value);

  [UnmanagedFunctionPointer(CallingConvention.StdCall)]
  private delegate void DeviceStateCallbackDelegate(
    [MarshalAs(UnmanagedType.I1)] bool isConnected,
    nint fiscalId
  );
}
