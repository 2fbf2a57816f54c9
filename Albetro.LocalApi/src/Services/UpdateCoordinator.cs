/*
 * Runs the application's self-update flow. It reads a JSON manifest from a local file or an HTTPS
 * address and picks the newest release for the configured channel. It checks that release's shape,
 * target profile and signature, downloads the package and verifies its hash, then launches a
 * PowerShell updater script or leaves that step to a launcher. Preferences and state live in JSON
 * files under one data directory, and every write goes through a temp-file-then-move step. All six
 * public async operations take a single semaphore. The expected order is CheckAsync (Available),
 * then PrepareAsync (ReadyToInstall), then StartInstallerAsync (Installing).
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Albetro.LocalApi.Contracts;

namespace Albetro.LocalApi.Services;

public sealed class UpdateCoordinator
{
    /// <summary>
    /// ReadManifestAsync rejects a manifest whose SchemaVersion is anything other than this value.
    /// </summary>
    private const int SupportedManifestSchema = 1;
    /// <summary>
    /// SnoozeReminderAsync adds this to the current UTC time and stores the result as
    /// ReminderSnoozedUntil on the state.
    /// </summary>
    private static readonly TimeSpan ReminderSnoozeDuration = TimeSpan.FromDays(3);
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading. These options
    /// serialize and deserialize the preferences, state and manifest files.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// Used only to read the last install result file, which this class never writes itself.
    /// </summary>
    private static readonly JsonSerializerOptions InstallResultJsonOptions = new(JsonSerializerDefaults.Web);

    private readonly IConfiguration _configuration;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<UpdateCoordinator> _logger;
    private readonly string _dataDirectory;
    private readonly string _preferencesPath;
    private readonly string _statePath;
    private readonly string _lastInstallResultPath;
    private readonly string _packagesDirectory;
    private readonly UpdateSignatureVerifier _signatureVerifier;
    /// <summary>
    /// A single-slot gate. Each public async method waits on it before touching the data files, and
    /// the private helpers assume the caller already holds it. SemaphoreSlim is not reentrant, so a
    /// public method must never call another public method while holding the gate.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public UpdateCoordinator(
        IConfiguration configuration,
        IHttpClientFactory httpClientFactory,
        ILogger<UpdateCoordinator> logger,
        UpdateSignatureVerifier signatureVerifier)
    {
        _configuration = configuration;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        _signatureVerifier = signatureVerifier;
        // A configured directory takes precedence. Otherwise the files go under a fixed subfolder
        // of the machine-wide application data folder.
        _dataDirectory = configuration["Update:DataDirectory"]
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Albetro", "Updates");
        _preferencesPath = Path.Combine(_dataDirectory, "preferences.json");
        _statePath = Path.Combine(_dataDirectory, "state.json");
        _lastInstallResultPath = Path.Combine(_dataDirectory, "last-update-result.json");
        _packagesDirectory = Path.Combine(_dataDirectory, "packages");
    }

    /// <summary>
    /// Resolution order is configuration, then the informational version, then the assembly
    /// version, then "0.0.0". The result is evaluated on every access, and NormalizeVersion strips
    /// suffixes, so "1.4.0-beta+abc" becomes "1.4.0".
    /// </summary>
    public string CurrentVersion => NormalizeVersion(
        _configuration["Update:CurrentVersion"]
        ?? Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString()
        ?? "0.0.0");

    /// <summary>
    /// An unrecognised configured profile makes NormalizeTargetProfile throw InvalidDataException,
    /// so every caller of this property fails on bad configuration.
    /// </summary>
    public string TargetProfile => NormalizeTargetProfile(_configuration["Update:TargetProfile"] ?? "PosServer");

    public async Task<UpdateStatusResponse> GetStatusAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try { return await BuildStatusAsync(cancellationToken); }
        finally { _gate.Release(); }
    }

    public async Task<UpdateStatusResponse> SavePreferencesAsync(
        bool automaticChecksEnabled,
        string channel,
        CancellationToken cancellationToken)
    {
        // Normalising before taking the gate means an invalid channel throws without waiting and
        // without touching any file.
        string normalizedChannel = NormalizeChannel(channel);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            Directory.CreateDirectory(_dataDirectory);
            // The old preferences are read before they are overwritten, so a channel change can be
            // detected below.
            StoredUpdatePreferences stored = await ReadPreferencesAsync(cancellationToken);
            await WriteAtomicJsonAsync(
                _preferencesPath,
                new StoredUpdatePreferences(automaticChecksEnabled, normalizedChannel),
                cancellationToken);
            // A channel switch swaps state. Example: on Stable with Available 1.5.0, switching to
            // Test writes NotChecked and parks the Available state under OtherChannel "Stable".
            // Switching back restores that parked state as is.
            if (!string.Equals(stored.Channel, normalizedChannel, StringComparison.Ordinal))
            {
                StoredUpdateState? state = await ReadStateAsync(cancellationToken);
                StoredUpdateState? otherChannelState = state?.OtherChannelState;
                // The restored snapshot carries no parked state of its own, because its
                // OtherChannel fields were cleared when it was parked. A fresh NotChecked state
                // keeps the previous LastCheckedAt. It parks the current state only if one existed
                // and it was not itself NotChecked.
                StoredUpdateState nextState = otherChannelState is not null
                    && string.Equals(state!.OtherChannel, normalizedChannel, StringComparison.Ordinal)
                    ? otherChannelState
                    : new StoredUpdateState(
                        "NotChecked",
                        "Güncelleme kanalı değişti. Yeniden denetleyin.",
                        state?.LastCheckedAt,
                        null,
                        null)
                    {
                        OtherChannel = stored.Channel,
                        OtherChannelState = state is null || state.State == "NotChecked"
                            ? null
                            : state with { OtherChannel = null, OtherChannelState = null },
                    };
                await WriteAtomicJsonAsync(_statePath, nextState, cancellationToken);
            }
            // The status is rebuilt from the files just written, so the response matches what is
            // on disk.
            return await BuildStatusAsync(cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<UpdateStatusResponse> CheckAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // This read sits outside the inner try. An invalid stored channel therefore throws to
            // the caller and writes no Error state.
            StoredUpdatePreferences preferences = await ReadPreferencesAsync(cancellationToken);
            // A single timestamp stamps whichever state this check produces, including the failure
            // timestamp in LastAttemptAt.
            DateTimeOffset checkedAt = DateTimeOffset.UtcNow;
            StoredUpdateState? previousState;
            StoredUpdateState state;
            try
            {
                previousState = await ReadStateAsync(cancellationToken);
                StoredManifest manifest = await ReadManifestAsync(cancellationToken);
                UpdateManifestRelease? release = SelectRelease(manifest, preferences.Channel);
                // When no release is eligible, or none is newer than the current version, the
                // result is UpToDate and the release is never validated.
                if (release is null || CompareVersions(release.Version, CurrentVersion) <= 0)
                {
                    state = new StoredUpdateState("UpToDate", "Albetro güncel.", checkedAt, null, null);
                }
                else
                {
                    // Validation failures, including signature checks, fall through to the generic
                    // catch and become an Error state.
                    ValidateRelease(release);
                    bool sameVersion = string.Equals(previousState?.Release?.Version, release.Version, StringComparison.OrdinalIgnoreCase);
                    // The comparison is case-insensitive. A package already prepared for the same
                    // version is reused only while it still exists and matches the manifest size.
                    // Its hash is checked again later, in StartInstallerAsync.
                    if (sameVersion && IsPreparedStateValid(previousState!, release))
                    {
                        // Keeps ReadyToInstall, the package path and any snooze; only the message
                        // and the check time are refreshed.
                        state = previousState! with
                        {
                            Message = $"{release.Version} sürümü doğrulandı ve kuruluma hazır.",
                            LastCheckedAt = checkedAt,
                        };
                    }
                    else
                    {
                        // A snooze carries over only for the same version, so a newer release
                        // resets the reminder.
                        state = new StoredUpdateState(
                            "Available",
                            $"{release.Version} sürümü kullanılabilir.",
                            checkedAt,
                            release,
                            null,
                            ReminderSnoozedUntil: sameVersion ? previousState?.ReminderSnoozedUntil : null);
                    }
                }
                // The states built above have no parked snapshot, so the one from the previous
                // state is copied in; otherwise it would be lost.
                state = state with { OtherChannel = previousState?.OtherChannel, OtherChannelState = previousState?.OtherChannelState };
                Directory.CreateDirectory(_dataDirectory);
                await WriteAtomicJsonAsync(_statePath, state, cancellationToken);
                return ToResponse(preferences, state);
            }
            catch (FileNotFoundException)
            {
                state = new StoredUpdateState(
                    "NotConfigured",
                    "Yerel güncelleme kaynağı henüz yapılandırılmadı.",
                    checkedAt,
                    null,
                    null);
                Directory.CreateDirectory(_dataDirectory);
                await WriteAtomicJsonAsync(_statePath, state, cancellationToken);
                return ToResponse(preferences, state);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Albetro güncelleme denetimi başarısız oldu.");
                StoredUpdateState? current = null;
                // The existing state is read only to keep its LastCheckedAt and the parked channel.
                // A corrupt or unreadable file must not hide the original exception, so those
                // errors are swallowed here.
                try { current = await ReadStateAsync(cancellationToken); } catch (JsonException) { } catch (IOException) { }
                // LastCheckedAt stays at the last successful check, and LastAttemptAt records this
                // failed attempt. SafeMessage decides which exception text reaches the stored
                // state and the response.
                var errorState = new StoredUpdateState("Error", SafeMessage(exception), current?.LastCheckedAt, null, null)
                {
                    LastAttemptAt = checkedAt,
                    OtherChannel = current?.OtherChannel,
                    OtherChannelState = current?.OtherChannelState,
                };
                Directory.CreateDirectory(_dataDirectory);
                await WriteAtomicJsonAsync(_statePath, errorState, cancellationToken);
                return ToResponse(preferences, errorState);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<UpdateStatusResponse> PrepareAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            StoredUpdatePreferences preferences = await ReadPreferencesAsync(cancellationToken);
            // The manifest is read again instead of reusing the stored release. The prepared
            // package therefore always matches the manifest as it is now.
            StoredManifest manifest = await ReadManifestAsync(cancellationToken);
            UpdateManifestRelease release = SelectRelease(manifest, preferences.Channel)
                ?? throw new InvalidOperationException("Seçilen kanalda indirilebilecek sürüm bulunamadı.");
            ValidateRelease(release);
            if (CompareVersions(release.Version, CurrentVersion) <= 0)
            {
                throw new InvalidOperationException("Albetro zaten güncel.");
            }

            Directory.CreateDirectory(_packagesDirectory);
            // The last path segment is the file name. ValidateRelease has already required it to
            // equal the expected patch name, so the final path stays inside the packages folder.
            string fileName = release.Package.Replace('\\', '/').Split('/').Last();
            string finalPath = Path.Combine(_packagesDirectory, fileName);
            // Downloading to a side file keeps a partial or unverified download from ever sitting
            // at the final path.
            string temporaryPath = finalPath + ".download";
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            try
            {
                await CopyPackageAsync(manifest.Source, release.Package, temporaryPath, cancellationToken);
                var info = new FileInfo(temporaryPath);
                // A SizeBytes of zero means the size is not checked; any positive value must match
                // exactly.
                if (release.SizeBytes > 0 && info.Length != release.SizeBytes)
                {
                    throw new InvalidDataException("Güncelleme paketinin boyutu manifest ile uyuşmuyor.");
                }
                // The computed hash is uppercase hex, and the manifest value may use either case,
                // hence the case-insensitive comparison.
                string actual = await CalculateSha256Async(temporaryPath, cancellationToken);
                if (!actual.Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Güncelleme paketinin SHA-256 doğrulaması başarısız.");
                }

                // Overwriting replaces any copy left by an earlier preparation of the same
                // version.
                File.Move(temporaryPath, finalPath, overwrite: true);
                // The state is replaced as a whole: only the fields passed here are set, so any
                // earlier snooze or parked-channel values are not carried over. If any step above
                // throws, the state file is left as it was.
                var state = new StoredUpdateState(
                    "ReadyToInstall",
                    $"{release.Version} sürümü doğrulandı ve kuruluma hazır.",
                    DateTimeOffset.UtcNow,
                    release,
                    finalPath);
                await WriteAtomicJsonAsync(_statePath, state, cancellationToken);
                return ToResponse(preferences, state);
            }
            finally
            {
                // This runs on success too. After the move the temp file no longer exists, so the
                // cleanup only matters when a step failed.
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<StartUpdateResponse> StartInstallerAsync(int applicationProcessId, CancellationToken cancellationToken)
    {
        // The argument is checked before the gate is taken, so bad input never waits on another
        // operation.
        if (applicationProcessId <= 0)
        {
            throw new InvalidOperationException("Uygulama işlem kimliği geçersiz.");
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            StoredUpdateState? state = await ReadStateAsync(cancellationToken);
            // Installation requires a prior successful PrepareAsync. An Available state, or a
            // state with no path, is refused.
            if (state?.State != "ReadyToInstall" || state.Release is null || string.IsNullOrWhiteSpace(state.PreparedPackagePath))
            {
                throw new InvalidOperationException("Önce güncelleme paketini indirip doğrulayın.");
            }
            // The release is validated again against the current profile and signature
            // configuration, because the stored release came from a file on disk.
            ValidateRelease(state.Release);
            if (!File.Exists(state.PreparedPackagePath))
            {
                throw new FileNotFoundException("Hazırlanan güncelleme paketi bulunamadı.", state.PreparedPackagePath);
            }

            // A full hash is computed here because the package sat on disk between preparation and
            // installation, and CheckAsync compared only its size.
            string actual = await CalculateSha256Async(state.PreparedPackagePath, cancellationToken);
            if (!actual.Equals(state.Release.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Hazırlanan güncelleme paketi değiştirilmiş.");
            }

            string updaterScriptPath = ResolveSupportPath("Update:UpdaterScriptPath", "Update-AlbetroInstalled.ps1");
            string startScriptPath = ResolveSupportPath("Update:StartScriptPath", "Start-AlbetroInstalled.ps1");
            if (!File.Exists(updaterScriptPath))
            {
                throw new FileNotFoundException("Albetro Güncelleyici betiği bulunamadı.", updaterScriptPath);
            }
            if (!File.Exists(startScriptPath))
            {
                throw new FileNotFoundException("Albetro başlatma betiği bulunamadı.", startScriptPath);
            }

            // GetProcessById throws when no process has that id. The result is discarded; the call
            // only confirms that the application process is running.
            _ = Process.GetProcessById(applicationProcessId);
            // In launcher mode this method starts nothing. It only writes Installing, so the state
            // file records that installation should happen when the application closes.
            if (_configuration.GetValue<bool>("Update:InstallViaLauncher", false))
            {
                await WriteAtomicJsonAsync(
                    _statePath,
                    state with { State = "Installing", Message = "Albetro kapanınca güncelleme kurulacak ve yeniden açılacak." },
                    cancellationToken);
                return new StartUpdateResponse(true, "Albetro kapanınca güncelleme kurulacak.");
            }

            // UseShellExecute must be false for ArgumentList to be used and for CreateNoWindow to
            // take effect.
            var startInfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // ArgumentList passes each entry as a separate argument, so paths containing spaces
            // arrive intact. The script receives both the application's and this process's ids,
            // along with the expected hash and both versions.
            foreach (string argument in new[]
            {
                "-NoProfile",
                "-WindowStyle", "Hidden",
                "-ExecutionPolicy", "Bypass",
                "-File", updaterScriptPath,
                "-PackagePath", state.PreparedPackagePath,
                "-ExpectedSha256", state.Release.Sha256,
                "-TargetVersion", state.Release.Version,
                "-CurrentVersion", CurrentVersion,
                "-ApplicationProcessId", applicationProcessId.ToString(),
                "-ApiProcessId", Environment.ProcessId.ToString(),
                "-StartScriptPath", startScriptPath,
            })
            {
                startInfo.ArgumentList.Add(argument);
            }

            // Process.Start may return null instead of throwing, which is why the explicit check
            // follows.
            Process? process = Process.Start(startInfo);
            if (process is null)
            {
                throw new InvalidOperationException("Albetro Güncelleyici başlatılamadı.");
            }

            // Installing is written only after the updater has started, so a failed launch leaves
            // the state at ReadyToInstall.
            StoredUpdateState installing = state with { State = "Installing", Message = "Güncelleyici başlatıldı. Albetro yeniden açılacak." };
            await WriteAtomicJsonAsync(_statePath, installing, cancellationToken);
            return new StartUpdateResponse(true, "Güncelleyici başlatıldı. Uygulama güvenli biçimde yeniden açılacak.");
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<UpdateStatusResponse> SnoozeReminderAsync(string version, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            StoredUpdateState? state = await ReadStateAsync(cancellationToken);
            // Both versions are normalised, so "1.5.0+build" matches a stored "1.5.0". Only an
            // Available or ReadyToInstall state can be snoozed.
            if (state?.Release is null
                || state.State is not ("Available" or "ReadyToInstall")
                || !string.Equals(NormalizeVersion(version), NormalizeVersion(state.Release.Version), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Ertelenecek güncelleme sürümü artık geçerli değil.");
            }
            StoredUpdateState snoozed = state with { ReminderSnoozedUntil = DateTimeOffset.UtcNow.Add(ReminderSnoozeDuration) };
            await WriteAtomicJsonAsync(_statePath, snoozed, cancellationToken);
            // Preferences are read only so the response can be built; they are not changed.
            StoredUpdatePreferences preferences = await ReadPreferencesAsync(cancellationToken);
            return ToResponse(preferences, snoozed);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<UpdateStatusResponse> BuildStatusAsync(CancellationToken cancellationToken)
    {
        StoredUpdatePreferences preferences = await ReadPreferencesAsync(cancellationToken);
        // For a nullable DateTimeOffset, default is null, so a missing or unreadable state file
        // reports no last-check time.
        StoredUpdateState state = await ReadStateAsync(cancellationToken) ?? new StoredUpdateState(
            "NotChecked",
            "Henüz güncelleme denetimi yapılmadı.",
            default,
            null,
            null);
        // A stored release that is no longer newer than the running version, for example after an
        // install, is reported as UpToDate. The file is not rewritten here. CompareVersions throws
        // if the stored version cannot be parsed.
        if (state.Release is not null && CompareVersions(state.Release.Version, CurrentVersion) <= 0)
        {
            state = new StoredUpdateState("UpToDate", "Albetro güncel.", state.LastCheckedAt, null, null);
        }
        return ToResponse(preferences, state);
    }

    /// <summary>
    /// Each response also reads the last install result from disk, so it reflects the latest
    /// updater outcome without any write from this class.
    /// </summary>
    private UpdateStatusResponse ToResponse(
        StoredUpdatePreferences preferences,
        StoredUpdateState state) => new(
            CurrentVersion,
            preferences.AutomaticChecksEnabled,
            preferences.Channel,
            state.State,
            state.Message,
            state.LastCheckedAt,
            state.ReminderSnoozedUntil,
            state.Release is null ? null : new UpdateReleaseResponse(
                state.Release.Version,
                state.Release.Channel,
                state.Release.PackageType,
                state.Release.ReleaseNotes,
                state.Release.PublishedAt,
                state.Release.SizeBytes,
                state.Release.Mandatory),
            state.LastAttemptAt,
            ReadLastInstallResult());

    /// <summary>
    /// File, JSON and permission errors are logged and reported as no result, so a bad result file
    /// never blocks a status response.
    /// </summary>
    private UpdateInstallResultResponse? ReadLastInstallResult()
    {
        try { return ReadLastInstallResultCore(); }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            _logger.LogWarning(exception, "Son güncelleme sonucu okunamadı.");
            return null;
        }
    }

    private UpdateInstallResultResponse? ReadLastInstallResultCore()
    {
        if (!File.Exists(_lastInstallResultPath)) return null;
        var stored = JsonSerializer.Deserialize<StoredInstallResult>(
            File.ReadAllText(_lastInstallResultPath),
            InstallResultJsonOptions);
        // A result counts only if it has a TargetVersion and a CompletedAt. Missing text fields
        // become empty strings, because the JSON may leave them null despite the record's types.
        return stored is not null && !string.IsNullOrWhiteSpace(stored.TargetVersion) && stored.CompletedAt.HasValue
            ? new UpdateInstallResultResponse(
                stored.TargetVersion,
                stored.PreviousVersion ?? string.Empty,
                stored.Succeeded,
                stored.RolledBack,
                stored.Message ?? string.Empty,
                stored.CompletedAt.Value)
            : null;
    }

    private async Task<StoredUpdatePreferences> ReadPreferencesAsync(CancellationToken cancellationToken)
    {
        // A missing or corrupt file gives the defaults of automatic checks on and Stable. A stored
        // but unknown channel throws, through NormalizeChannel, instead of falling back to a
        // default.
        if (!File.Exists(_preferencesPath)) return new StoredUpdatePreferences(true, "Stable");
        StoredUpdatePreferences? stored = await ReadJsonOrNullAsync<StoredUpdatePreferences>(_preferencesPath, cancellationToken);
        return stored is null ? new StoredUpdatePreferences(true, "Stable") : stored with
        {
            Channel = NormalizeChannel(stored.Channel),
        };
    }

    private async Task<StoredUpdateState?> ReadStateAsync(CancellationToken cancellationToken)
    {
        // Returns null both when the file is missing and when its JSON is corrupt.
        if (!File.Exists(_statePath)) return null;
        return await ReadJsonOrNullAsync<StoredUpdateState>(_statePath, cancellationToken);
    }

    private async Task<T?> ReadJsonOrNullAsync<T>(string path, CancellationToken cancellationToken) where T : class
    {
        // Only JsonException is absorbed. I/O and permission errors reach the caller, and a file
        // holding the JSON literal null also returns null.
        try
        {
            await using FileStream stream = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync<T>(stream, JsonOptions, cancellationToken);
        }
        catch (JsonException exception)
        {
            _logger.LogWarning(exception, "Güncelleme dosyası bozuk, yok sayıldı: {File}", Path.GetFileName(path));
            return null;
        }
    }

    private async Task<StoredManifest> ReadManifestAsync(CancellationToken cancellationToken)
    {
        // Without configuration, the manifest is the manifest.json file in the data directory.
        string source = _configuration["Update:ManifestSource"]
            ?? Path.Combine(_dataDirectory, "manifest.json");
        string json;
        Uri? uri;
        // TryGetWebUri throws for plain HTTP to a non-loopback host instead of returning false, so
        // such a source never falls through to the file branch.
        if (TryGetWebUri(source, out uri))
        {
            using HttpResponseMessage response = await _httpClientFactory
                .CreateClient("AlbetroUpdates")
                .GetAsync(uri, cancellationToken);
            response.EnsureSuccessStatusCode();
            json = await response.Content.ReadAsStringAsync(cancellationToken);
        }
        else
        {
            // A relative local source is resolved against the process's current working directory.
            string fullPath = Path.GetFullPath(source);
            if (!File.Exists(fullPath)) throw new FileNotFoundException("Güncelleme manifesti bulunamadı.", fullPath);
            json = await File.ReadAllTextAsync(fullPath, cancellationToken);
            // The source is stored as a full path so that ResolvePackageSource can use its folder
            // as the base for relative package paths.
            source = fullPath;
        }

        var document = JsonSerializer.Deserialize<UpdateManifestDocument>(json, JsonOptions)
            ?? throw new InvalidDataException("Güncelleme manifesti çözümlenemedi.");
        if (document.SchemaVersion != SupportedManifestSchema)
        {
            throw new InvalidDataException($"Desteklenmeyen güncelleme manifesti: {document.SchemaVersion}.");
        }
        // A manifest without a releases array produces an empty list, which SelectRelease turns
        // into no release.
        return new StoredManifest(source, document.Releases ?? []);
    }

    private void VerifyReleaseSignature(UpdateManifestRelease release)
    {
        // A missing signature block passes nulls for the algorithm, key id and value. How they are
        // handled is up to the verifier.
        _signatureVerifier.Verify(
            release.Version,
            release.Package,
            release.Sha256,
            release.SizeBytes,
            release.TargetProfile,
            release.Signature?.Algorithm,
            release.Signature?.KeyId,
            release.Signature?.Value);
    }

    private static UpdateManifestRelease? SelectRelease(StoredManifest manifest, string channel)
    {
        // The Test channel sees both Stable and Test releases, while Stable sees only Stable.
        // Example: with Stable 1.4.0 and Test 1.5.0 in the manifest, Test selects 1.5.0 and Stable
        // selects 1.4.0.
        HashSet<string> allowed = channel == "Test"
            ? new(["Stable", "Test"], StringComparer.OrdinalIgnoreCase)
            : new(["Stable"], StringComparer.OrdinalIgnoreCase);
        // Releases with unparseable versions are skipped, but an unknown channel value on any
        // release throws, because NormalizeChannel runs first. OrderByDescending is a stable sort,
        // so equal versions keep manifest order.
        return manifest.Releases
            .Where(x => allowed.Contains(NormalizeChannel(x.Channel)))
            .Where(x => TryParseVersion(x.Version, out _))
            .OrderByDescending(x => ParseVersion(x.Version))
            .FirstOrDefault();
    }

    private void ValidateRelease(UpdateManifestRelease release)
    {
        // These two calls are made only for their exceptions: they throw on a malformed version or
        // channel.
        _ = ParseVersion(release.Version);
        _ = NormalizeChannel(release.Channel);
        if (string.IsNullOrWhiteSpace(release.Package)) throw new InvalidDataException("Güncelleme paket adresi zorunludur.");

        // A release with no PackageType in the manifest defaults to Patch through the record's
        // parameter default.
        if (!string.Equals(release.PackageType, "Patch", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Uygulama içinden yalnızca doğrulanmış Patch paketi kurulabilir.");
        }

        string releaseTargetProfile = NormalizeTargetProfile(release.TargetProfile);
        if (!releaseTargetProfile.Equals(TargetProfile, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Patch paketi bu Albetro bilgisayar profiliyle uyuşmuyor.");
        }

        string[] segments = release.Package.Replace('\\', '/').Split('/');
        if (Path.IsPathRooted(release.Package) || Uri.TryCreate(release.Package, UriKind.Absolute, out _)
            || segments.Any(segment => string.IsNullOrWhiteSpace(segment) || segment is "." or ".."))
        {
            throw new InvalidDataException("Patch paket yolu güvenli değil.");
        }

        // The file name must match the profile and version exactly, e.g. PosServer 1.4.0 expects
        // "Albetro-POS-Server-Patch-1.4.0.exe".
        string expectedFileName = TargetProfile switch
        {
            "PosServer" => $"Albetro-POS-Server-Patch-{release.Version}.exe",
            "Server" => $"Albetro-Server-Patch-{release.Version}.exe",
            "PosTerminal" => $"Albetro-POS-Terminal-Patch-{release.Version}.exe",
            "Terminal" => $"Albetro-Terminal-Patch-{release.Version}.exe",
            _ => throw new InvalidDataException("Albetro güncelleme profili geçersiz."),
        };
        if (!segments.Last().Equals(expectedFileName, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Patch paket adı sürümle uyuşmuyor.");
        }
        // A SHA-256 digest written as hex is exactly 64 characters; any non-hex character is
        // rejected.
        if (string.IsNullOrWhiteSpace(release.Sha256)
            || release.Sha256.Length != 64
            || release.Sha256.Any(character => !Uri.IsHexDigit(character)))
        {
            throw new InvalidDataException("Güncelleme SHA-256 değeri geçersiz.");
        }
        // Zero is allowed and means the package size is not checked.
        if (release.SizeBytes < 0) throw new InvalidDataException("Güncelleme paket boyutu geçersiz.");
        // The signature is checked last, only after every structural check has passed.
        VerifyReleaseSignature(release);
    }

    private static bool IsPreparedStateValid(StoredUpdateState state, UpdateManifestRelease release)
    {
        // Only a ReadyToInstall state whose package file still exists can be reused.
        if (state.State != "ReadyToInstall" || string.IsNullOrWhiteSpace(state.PreparedPackagePath) || !File.Exists(state.PreparedPackagePath))
        {
            return false;
        }
        var info = new FileInfo(state.PreparedPackagePath);
        // Checks only the file size, and only when the manifest gives a positive size; hashing
        // happens later, at install time.
        return release.SizeBytes <= 0 || info.Length == release.SizeBytes;
    }

    private async Task CopyPackageAsync(
        string manifestSource,
        string packageSource,
        string targetPath,
        CancellationToken cancellationToken)
    {
        // The caller owns targetPath and deletes it afterwards. This method only creates the file
        // and fills it.
        string resolved = ResolvePackageSource(manifestSource, packageSource);
        if (TryGetWebUri(resolved, out Uri? webUri))
        {
            using HttpResponseMessage response = await _httpClientFactory
                .CreateClient("AlbetroUpdates")
                .GetAsync(webUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            await using Stream input = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using FileStream output = File.Create(targetPath);
            await input.CopyToAsync(output, cancellationToken);
            return;
        }
        string fullPath = Path.GetFullPath(resolved);
        if (!File.Exists(fullPath)) throw new FileNotFoundException("Güncelleme paketi bulunamadı.", fullPath);
        await using FileStream source = File.OpenRead(fullPath);
        await using FileStream target = File.Create(targetPath);
        await source.CopyToAsync(target, cancellationToken);
    }

    private static string ResolvePackageSource(string manifestSource, string packageSource)
    {
        if (TryGetWebUri(manifestSource, out Uri? manifestUri))
        {
            Uri resolved = Uri.TryCreate(packageSource, UriKind.Absolute, out Uri? absolute)
                ? absolute
                : new Uri(manifestUri!, packageSource);
            // The result must still be HTTPS, or HTTP to loopback. Any other scheme is rejected,
            // and non-loopback HTTP throws inside TryGetWebUri.
            if (!TryGetWebUri(resolved.ToString(), out _))
            {
                throw new InvalidDataException("Uzak manifest yalnızca HTTPS paket adresi kullanabilir.");
            }
            return resolved.ToString();
        }
        if (Path.IsPathRooted(packageSource)) return packageSource;
        if (TryGetWebUri(packageSource, out _)) return packageSource;
        string? baseDirectory = Path.GetDirectoryName(manifestSource);
        return Path.GetFullPath(Path.Combine(baseDirectory!, packageSource));
    }

    private static bool TryGetWebUri(string value, out Uri uri)
    {
        // Only absolute http and https addresses count as web sources. Anything else, such as a
        // file path, returns false with a null uri.
        if (Uri.TryCreate(value, UriKind.Absolute, out uri!)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
        {
            if (uri.Scheme == Uri.UriSchemeHttp && !uri.IsLoopback)
            {
                throw new InvalidDataException("Uzak güncelleme kaynağı HTTPS kullanmalıdır.");
            }
            return true;
        }
        uri = null!;
        return false;
    }

    private string ResolveSupportPath(string configurationKey, string fileName)
    {
        // A configured path wins and is made absolute against the working directory. The default
        // is a support folder beside the application's base directory.
        string? configured = _configuration[configurationKey];
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return Path.GetFullPath(configured);
        }
        return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "support", fileName));
    }

    private static async Task<string> CalculateSha256Async(string path, CancellationToken cancellationToken)
    {
        await using FileStream stream = File.OpenRead(path);
        byte[] hash = await SHA256.HashDataAsync(stream, cancellationToken);
        // Convert.ToHexString returns uppercase hex, which is why every comparison with manifest
        // hashes ignores case.
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Readers see either the old file or the new complete file, never a partial write. The fixed
    /// .tmp name is shared per target, and the gate keeps writers from colliding on it.
    /// </summary>
    private static async Task WriteAtomicJsonAsync<T>(string path, T value, CancellationToken cancellationToken)
    {
        string? directory = Path.GetDirectoryName(path)
            ?? throw new InvalidOperationException("Güncelleme dosya klasörü belirlenemedi.");
        Directory.CreateDirectory(directory);
        string temporaryPath = path + ".tmp";
        await using (FileStream stream = File.Create(temporaryPath))
        {
            await JsonSerializer.SerializeAsync(stream, value, JsonOptions, cancellationToken);
            await stream.FlushAsync(cancellationToken);
            // Forcing the data to disk before the rename means the replaced file is durable before
            // the old one is gone.
            stream.Flush(flushToDisk: true);
        }
        File.Move(temporaryPath, path, overwrite: true);
    }

    /// <summary>
    /// Trims and ignores case, so " test " becomes "Test". Null and any other value throw
    /// InvalidDataException.
    /// </summary>
    private static string NormalizeChannel(string value) => value?.Trim().ToUpperInvariant() switch
    {
        "STABLE" => "Stable",
        "TEST" => "Test",
        _ => throw new InvalidDataException("Güncelleme kanalı Stable veya Test olmalıdır."),
    };

    /// <summary>
    /// Trims and ignores case in the same way, so "posserver" becomes "PosServer"; anything else
    /// throws.
    /// </summary>
    private static string NormalizeTargetProfile(string value) => value?.Trim().ToUpperInvariant() switch
    {
        "POSSERVER" => "PosServer",
        "SERVER" => "Server",
        "POSTERMINAL" => "PosTerminal",
        "TERMINAL" => "Terminal",
        _ => throw new InvalidDataException("Patch hedef profili geçersiz."),
    };

    /// <summary>
    /// Drops build metadata and then any prerelease suffix. Example: "1.4.0-rc.1+abc" becomes
    /// "1.4.0".
    /// </summary>
    private static string NormalizeVersion(string value) => value
        .Split('+', 2)[0]
        .Split('-', 2)[0];

    private static int CompareVersions(string left, string right) => ParseVersion(left).CompareTo(ParseVersion(right));

    private static Version ParseVersion(string value)
    {
        if (!TryParseVersion(value, out Version version)) throw new InvalidDataException($"Geçersiz sürüm numarası: {value}.");
        return version;
    }

    private static bool TryParseVersion(string value, out Version version)
    {
        string normalized = NormalizeVersion(value);
        bool strict = normalized.Split('.').Length == 3
            && normalized.Split('.').All(part => int.TryParse(part, out int number) && number >= 0);
        return Version.TryParse(normalized, out version!) && strict;
    }

    /// <summary>
    /// Messages from InvalidDataException and FileNotFoundException, which this class raises with
    /// user-facing text, are passed through. HTTP failures and all other exceptions get fixed
    /// generic texts.
    /// </summary>
    private static string SafeMessage(Exception exception) => exception switch
    {
        InvalidDataException or FileNotFoundException => exception.Message,
        HttpRequestException => "Güncelleme kaynağına ulaşılamadı.",
        _ => "Güncelleme denetimi tamamlanamadı.",
    };

    /// <summary>
    /// Shape of the last install result file, which only this class's readers use. CompletedAt is
    /// nullable so that an incomplete file can be told apart and ignored.
    /// </summary>
    private sealed record StoredInstallResult(
        string TargetVersion,
        string PreviousVersion,
        bool Succeeded,
        bool RolledBack,
        string Message,
        DateTimeOffset? CompletedAt);

    private sealed record StoredUpdatePreferences(bool AutomaticChecksEnabled, string Channel);

    /// <summary>
    /// Values of State used here are NotChecked, UpToDate, Available, ReadyToInstall, Installing,
    /// NotConfigured and Error.
    /// </summary>
    private sealed record StoredUpdateState(
        string State,
        string Message,
        DateTimeOffset? LastCheckedAt,
        UpdateManifestRelease? Release,
        string? PreparedPackagePath,
        DateTimeOffset? ReminderSnoozedUntil = null)
    {
        /// <summary>
        /// These init-only properties sit outside the positional list, so they are set through
        /// object initializers and with-expressions.
        /// </summary>
        public DateTimeOffset? LastAttemptAt { get; init; }
        public string? OtherChannel { get; init; }
        /// <summary>
        /// A snapshot of the other channel's state, parked when the channel was switched. Its own
        /// parked fields are cleared, so nesting goes only one level deep.
        /// </summary>
        public StoredUpdateState? OtherChannelState { get; init; }
    }

    /// <summary>
    /// Source holds the manifest's full local path or its URL, and serves as the base for resolving
    /// package paths.
    /// </summary>
    private sealed record StoredManifest(string Source, IReadOnlyList<UpdateManifestRelease> Releases);

    private sealed record UpdateManifestDocument(int SchemaVersion, IReadOnlyList<UpdateManifestRelease>? Releases);

    private sealed record ReleaseSignature(string Algorithm, string KeyId, string Value);

    /// <summary>
    /// Positional parameters with defaults let a manifest omit Mandatory, PackageType,
    /// TargetProfile and Signature; missing properties then take these default values.
    /// </summary>
    private sealed record UpdateManifestRelease(
        string Version,
        string Channel,
        string Package,
        string Sha256,
        long SizeBytes,
        string ReleaseNotes,
        DateTimeOffset PublishedAt,
        bool Mandatory = false,
        string PackageType = "Patch",
        string TargetProfile = "PosServer",
        ReleaseSignature? Signature = null);
}
