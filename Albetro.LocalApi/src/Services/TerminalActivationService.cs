/*
 * Pairs remote terminal devices with the server's single connected business and then checks, on
 * each request, that they may still act for it. Terminals are activated in two ways. ActivateAsync
 * uses a panel pairing code with Albetro Central. AddTerminalAsync uses a local authorizer PIN
 * plus the server's stored central credential. Both paths share one sequence: they resolve the
 * business and its enabled cloud connection, check name and code conflicts, call central, retire
 * any local row that held the same code, and write the terminal row and its remote credential
 * together. Afterwards each device presents its id and a random token in headers. The status and
 * validation methods match the token against a stored SHA-256 hash and re-check the terminal with
 * central through a throttled heartbeat.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Endpoints;
using Albetro.LocalApi.Security;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Terminal cihazlarını, Server'da onaylanmış aktif Albetro bağlantısından ayrılmaz şekilde açar.
/// Yerel cihaz anahtarı yalnızca "bu cihaz bu Server'a bağlı" gerçeğini taşır; lisans geçerliliği
/// iki dakikada bir merkeze yeniden doğrulanır (<see cref="GetStatusAsync"/>).
/// </summary>
public sealed class TerminalActivationService
{
    public const string DeviceModeHeader = "X-Albetro-Device-Mode";
    /// <summary>
    /// Terminal id and device token are read together by TryReadTerminalIdentity; both must be
    /// present and well formed for any device check to pass.
    /// </summary>
    public const string TerminalIdHeader = "X-Albetro-Terminal-Id";
    public const string DeviceTokenHeader = "X-Albetro-Terminal-Token";

    /// <summary>
    /// Serves both as the freshness window for a successful validation and as the minimum gap the
    /// validation throttle enforces between central heartbeats for one terminal.
    /// </summary>
    private static readonly TimeSpan ValidationInterval = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Static, so failed authorizer PIN attempts are counted per business across every request and
    /// service instance in the process, not per scoped service.
    /// </summary>
    private static readonly TerminalPinThrottle PinThrottle = new();

    private readonly AlbetroDbContext _db;
    private readonly ICentralApiClient _centralApi;
    private readonly ITerminalCredentialStore _credentialStore;
    private readonly TerminalValidationThrottle _validationThrottle;
    private readonly DeviceHealthRegistry _deviceHealth;
    private readonly LicenseService _licenses;
    private readonly IPasswordHasher<AppUser> _passwordHasher;

    public TerminalActivationService(
        AlbetroDbContext db,
        ICentralApiClient centralApi,
        ITerminalCredentialStore credentialStore,
        TerminalValidationThrottle throttle,
        DeviceHealthRegistry deviceHealth,
        LicenseService licenses,
        IPasswordHasher<AppUser> passwordHasher)
    {
        _db = db;
        _centralApi = centralApi;
        _credentialStore = credentialStore;
        _validationThrottle = throttle;
        _deviceHealth = deviceHealth;
        _licenses = licenses;
        _passwordHasher = passwordHasher;
    }

    /// <summary>
    /// Requests that came through the relay are never treated as local. Otherwise a missing remote
    /// address or a loopback address counts as the server machine itself.
    /// </summary>
    public static bool IsTrustedServerRequest(HttpContext context)
    {
        if (Albetro.LocalApi.Security.RelayEndpoint.IsRelayed(context)) return false;
        var remote = context.Connection.RemoteIpAddress;
        return remote is null || IPAddress.IsLoopback(remote);
    }

    public static bool IsRemoteTerminal(HttpContext context) => !IsTrustedServerRequest(context);

    /// <summary>
    /// Header identity is checked first, then the local row and token hash, and only then central
    /// status. A device without headers gets a setup-oriented message that depends on whether any
    /// active business exists.
    /// </summary>
    public async Task<TerminalActivationResponse> GetStatusAsync(HttpContext context, CancellationToken cancellationToken)
    {
        if (!TryReadTerminalIdentity(context, out var terminalId, out var token))
        {
            var hasConfiguredLocalBusiness = await _db.Businesses.AsNoTracking()
                .AnyAsync(x => x.IsActive, cancellationToken);
            var message = hasConfiguredLocalBusiness
                ? "Bu terminal henüz etkinleştirilmemiş."
                : "Server işletme kurulumu henüz tamamlanmamış.";
            return NotActivated(message);
        }

        var terminal = await _db.Terminals.SingleOrDefaultAsync(x => x.Id == terminalId, cancellationToken);
        var business = terminal is null
            ? null
            : await _db.Businesses.AsNoTracking().SingleOrDefaultAsync(x => x.Id == terminal.BusinessId, cancellationToken);

        // Missing row, missing business, inactive row and wrong token all give the same answer, so
        // a caller cannot tell which check failed; the business name is included whenever it was
        // found.
        if (terminal is null || business is null || !terminal.IsActive || !TokenMatches(terminal.DeviceKeyHash, token))
        {
            return NotActivated("Terminal yetkisi bulunamadı veya iptal edilmiş.", business?.Name);
        }

        // The refresh may switch IsActive off in memory and persist it, which is why the flag is
        // checked again straight after.
        await RefreshCentralStatusIfDueAsync(terminal, cancellationToken);
        if (!terminal.IsActive)
        {
            return NotActivated(terminal.LastValidationError ?? "Terminal yetkisi merkezden iptal edilmiş.", business.Name);
        }

        // The device token slot is null here; the plaintext token is only returned once, at
        // activation.
        return new TerminalActivationResponse(
            true,
            "Active",
            business.Name,
            terminal.Name,
            terminal.TerminalCode,
            null,
            terminal.PairedAt,
            terminal.LastValidatedAt,
            "Terminal bağlantısı ve lisans yetkisi hazır.",
            terminal.CentralTerminalId,
            true);
    }

    /// <summary>
    /// Returns the refreshed MaxTerminals clamped at zero (a reported -3 becomes 0), or null when
    /// the license has no limit or the refresh fails with one of the listed exception types; any
    /// other exception still propagates.
    /// </summary>
    private async Task<int?> TryRefreshTerminalLimitAsync(Guid businessId, CancellationToken cancellationToken)
    {
        try
        {
            var status = await _licenses.RefreshAsync(businessId, cancellationToken);
            return status.MaxTerminals is { } maxTerminals ? Math.Max(0, maxTerminals) : null;
        }
        catch (Exception exception) when (exception is CentralApiException
                                              or InvalidOperationException
                                              or FormatException
                                              or JsonException
                                              or CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// Adds a terminal from the server's own network by checking a local authorizer PIN and
    /// registering through the server's stored central credential. No pairing code is used. The PIN
    /// is verified before any central call, and the occupant of the returned code is retired only
    /// after central has answered.
    /// </summary>
    public async Task<TerminalActivationResponse> AddTerminalAsync(
        TerminalActivationRequest request,
        HttpContext context,
        CancellationToken cancellationToken)
    {
        // Relayed requests are refused before validation so no PIN attempt is counted for them.
        if (Albetro.LocalApi.Security.RelayEndpoint.IsRelayed(context))
            throw new TerminalActivationException("Kasa yalnız Server'ın bulunduğu ağdan eklenir.", StatusCodes.Status403Forbidden);

        var validation = ValidateAddRequest(request);
        if (validation is not null)
            throw new TerminalActivationException(validation, StatusCodes.Status400BadRequest);

        // Parse cannot fail here because ValidateAddRequest already accepted TerminalId as a Guid.
        var terminalId = Guid.Parse(request.TerminalId);
        var terminalName = request.TerminalName.Trim();
        var chosenCode = NormalizeTerminalCode(request.ReplaceTerminalCode);
        var connected = await ConnectedBusinessAsync(request.BusinessId, cancellationToken);
        var business = connected.Business;
        var connection = connected.Connection;

        var authorizer = await VerifyAuthorizerAsync(business.Id, request.AuthorizerPin!, terminalName, cancellationToken);

        // Without a stored server credential central cannot be asked, so this is reported as a
        // rejected-credential conflict.
        var credential = await _credentialStore.ReadAsync(business.Id, cancellationToken)
            ?? throw new TerminalActivationException(ServerCredentialRejectedMessage, StatusCodes.Status409Conflict);

        var existing = await _db.Terminals.SingleOrDefaultAsync(
            x => x.Id == terminalId && x.BusinessId == business.Id,
            cancellationToken);
        // The device's own previous code is reused only while it still has a central id;
        // RetireReplacedTerminalAsync clears that id, so a retired device does not ask for its old
        // code back.
        var ownCode = existing?.CentralTerminalId is null ? null : existing.TerminalCode;

        // The code being taken over is exempt from the name check, so a replacement may keep the
        // name of the device it replaces.
        await EnsureNameIsFreeAsync(business.Id, terminalId, terminalName, chosenCode ?? ownCode, cancellationToken);

        var registered = await RegisterAtCentralAsync(
            credential, terminalName, chosenCode, ownCode, cancellationToken);

        // Central answered for a different business than this server's connection, so nothing
        // local is changed.
        if (registered.BusinessId != connection.CentralBusinessId)
            throw new TerminalActivationException("Merkezin yanıtı bu Server işletmesine ait değil.", StatusCodes.Status409Conflict);

        // The occupant is looked up only now because the final code comes from central's answer,
        // which may differ from the requested one.
        var occupant = await _db.Terminals.SingleOrDefaultAsync(
            x => x.BusinessId == business.Id && x.TerminalCode == registered.TerminalCode && x.Id != terminalId && x.IsActive,
            cancellationToken);
        if (occupant is not null) await RetireReplacedTerminalAsync(occupant, registered.TerminalCode, cancellationToken);

        // The verified authorizer is recorded as the actor, and the action name tells a plain add
        // apart from a replacement.
        AuditTrail.Add(
            _db,
            business.Id,
            authorizer.Id,
            occupant is null ? "terminal.added" : "terminal.replaced",
            "Terminal",
            terminalId,
            new { name = terminalName, code = registered.TerminalCode, replaced = occupant?.Name },
            null,
            null);

        var added = await SaveActivatedTerminalAsync(
            business, existing, terminalId, terminalName, registered,
            "Kasa eklendi. PIN ile oturum açabilirsiniz.", cancellationToken);

        // Runs after the save so the active-terminal count includes the device just added.
        await RefreshLicenseCopyIfBehindAsync(business.Id, cancellationToken);
        return added;
    }

    /// <summary>
    /// First-time activation of a terminal with a one-time pairing code from the panel. The code
    /// pairs the terminal at Albetro Central under the server's business; with
    /// ReplaceExistingTerminal the terminal takes over an existing terminal code (the central
    /// credential is rotated and the local row holding the code is retired).
    /// </summary>
    public async Task<TerminalActivationResponse> ActivateAsync(
        TerminalActivationRequest request,
        CancellationToken cancellationToken)
    {
        var validation = ValidateActivationRequest(request);
        if (validation is not null)
            throw new TerminalActivationException(validation, StatusCodes.Status400BadRequest);

        var terminalId = Guid.Parse(request.TerminalId);
        var terminalName = request.TerminalName.Trim();
        // Codes are compared upper-case everywhere, so "kasa-01" and "KASA-01" are the same code.
        var terminalCode = request.TerminalCode.Trim().ToUpperInvariant();
        var pairingCode = NormalizePairingCode(request.PairingCode);
        var (business, connection) = await ConnectedBusinessAsync(request.BusinessId, cancellationToken);

        var existing = await _db.Terminals.SingleOrDefaultAsync(
            x => x.Id == terminalId && x.BusinessId == business.Id,
            cancellationToken);
        // Finds another active device already holding the requested code; with
        // ReplaceExistingTerminal it will be retired, otherwise the request is refused below.
        var occupant = await _db.Terminals.SingleOrDefaultAsync(
            x => x.BusinessId == business.Id && x.TerminalCode == terminalCode && x.Id != terminalId && x.IsActive,
            cancellationToken);
        // The code check comes before the central call, so a one-time pairing code is not used up
        // by a request that is refused anyway.
        if (occupant is not null && !request.ReplaceExistingTerminal)
            throw new TerminalActivationException(
                "\"" + terminalCode + "\" kodu başka bir kasada kullanılıyor. O kasanın yerine geçmek için değiştirmeyi onaylayın.",
                StatusCodes.Status409Conflict,
                errorCode: "terminal_code_in_use",
                conflict: new TerminalConflictInfo(occupant.Name, occupant.TerminalCode, occupant.LastValidatedAt));
        // When replacing, the name of the device that holds the code is allowed, matching the add
        // path.
        await EnsureNameIsFreeAsync(business.Id, terminalId, terminalName,
            request.ReplaceExistingTerminal ? terminalCode : null, cancellationToken);

        CentralPairTerminalResponse paired;
        try
        {
            // Replacement rotates the existing central terminal to this device; a plain activation
            // pairs a new one under the requested code and name.
            paired = request.ReplaceExistingTerminal
                ? await _centralApi.RotateAsync(
                    new CentralRotateTerminalRequest(connection.BusinessCode, pairingCode, terminalCode),
                    cancellationToken)
                : await _centralApi.PairAsync(
                    new CentralPairTerminalRequest(connection.BusinessCode, pairingCode, terminalCode, terminalName),
                    cancellationToken);
        }
        catch (CentralApiException exception)
        {
            // A central exception without an HTTP status is treated as no connection, so the
            // message tells the user the server needs internet access; otherwise central's message
            // is passed on with a mapped local status.
            throw new TerminalActivationException(
                exception.StatusCode is null
                    ? "Terminali etkinleştirmek için Server'ın internete bağlı olması gerekir. " + exception.Message
                    : exception.Message,
                ToLocalStatusCode(exception.StatusCode),
                exception.ErrorCode);
        }

        if (paired.BusinessId != connection.CentralBusinessId)
            throw new TerminalActivationException("Merkezin yanıtı bu Server işletmesine ait değil.", StatusCodes.Status409Conflict);

        // Retirement uses the code central returned, which is the one the new row will hold.
        if (occupant is not null) await RetireReplacedTerminalAsync(occupant, paired.TerminalCode, cancellationToken);

        // No user verified this request, so the audit entry has no actor.
        AuditTrail.Add(
            _db,
            business.Id,
            null,
            occupant is null ? "terminal.activated" : "terminal.replaced",
            "Terminal",
            terminalId,
            new { name = terminalName, code = paired.TerminalCode, replaced = occupant?.Name });

        var activated = await SaveActivatedTerminalAsync(
            business, existing, terminalId, terminalName, paired,
            "Terminal etkinleştirildi. PIN ile oturum açabilirsiniz.", cancellationToken);

        // As in the add path, the license copy is checked only after the new row is stored.
        await RefreshLicenseCopyIfBehindAsync(business.Id, cancellationToken);
        return activated;
    }

    /// <summary>
    /// Eligible authorizers are active, non-deleted, non-system local users without a web email who
    /// either own the business or hold the Management permission. The PIN is tried against every
    /// unlocked authorizer. The per-business throttle is consulted before any hash is checked, so a
    /// rate-limited request never reaches verification.
    /// </summary>
    private async Task<AppUser> VerifyAuthorizerAsync(
        Guid businessId,
        string pin,
        string terminalName,
        CancellationToken cancellationToken)
    {
        var policy = await PermissionGate.GetPolicyAsync(_db, businessId, cancellationToken);
        var users = await _db.Users.Where(x =>
                x.BusinessId == businessId && x.IsActive && !x.IsDeleted && !x.IsSystemAdmin && x.WebEmail == null)
            .ToListAsync(cancellationToken);
        var authorizers = users.Where(x => x.IsBusinessOwner || policy.Allows(x.Role, Permission.Management)).ToList();
        if (authorizers.Count == 0)
            throw new TerminalActivationException("Önce Server bilgisayarında işletme sahibini oluşturun.",
                StatusCodes.Status409Conflict, errorCode: "owner_setup_required");

        // One timestamp is used for the lock check, the throttle reservation and the failure
        // records, so all three agree on the same moment.
        var reservationTime = DateTimeOffset.UtcNow;
        var open = authorizers.Where(x => !SessionAuthService.IsLocked(x, reservationTime)).ToList();
        // When every authorizer is locked the answer is a 423 with the shortest remaining lock
        // time, not a PIN error.
        if (open.Count == 0)
            throw new TerminalActivationException(LockedAuthorizersMessage(authorizers, reservationTime),
                StatusCodes.Status423Locked, errorCode: "authorizer_locked");
        if (!PinThrottle.TryReserve(businessId, reservationTime, out var attemptsLeft, out var wait))
            throw new TerminalActivationException(
                "Çok fazla hatalı PIN denendi. " +
                $"{Math.Max(1, (int)Math.Ceiling(wait.TotalMinutes))} " +
                "dakika sonra yeniden deneyin.",
                StatusCodes.Status429TooManyRequests,
                errorCode: "authorizer_pin_rate_limited");

        // The first unlocked authorizer whose hash accepts the PIN wins; that user's failures are
        // cleared and the business throttle is reset.
        foreach (var user in open)
        {
            var verification = _passwordHasher.VerifyHashedPassword(user, user.PinHash, pin);
            if (verification != PasswordVerificationResult.Failed)
            {
                // A success that asks for rehashing replaces the stored hash in the same save.
                if (verification == PasswordVerificationResult.SuccessRehashNeeded)
                    user.PinHash = _passwordHasher.HashPassword(user, pin);
                SessionAuthService.ClearFailedAttempts(user);
                await _db.SaveChangesAsync(cancellationToken);
                PinThrottle.Reset(businessId);
                return user;
            }
        }

        // The PIN does not say which user it belongs to, so a miss is recorded against every
        // unlocked authorizer; if any of those records locks an account the response becomes 423.
        var locked = false;
        foreach (var user in open)
            locked |= SessionAuthService.RecordFailedAttempt(_db, user, reservationTime, "terminal-add", terminalName);
        await _db.SaveChangesAsync(cancellationToken);
        if (locked)
            throw new TerminalActivationException(LockedAuthorizersMessage(authorizers, reservationTime),
                StatusCodes.Status423Locked, errorCode: "authorizer_locked");
        // The second argument tells the message that some authorizers were skipped because they
        // were locked.
        throw new TerminalActivationException(WrongAuthorizerPinMessage(attemptsLeft, open.Count < authorizers.Count),
            StatusCodes.Status403Forbidden, errorCode: "authorizer_pin_rejected");
    }

    /// <summary>
    /// With more than two attempts left only the base text is shown. For example, 2 gives "… 2
    /// deneme hakkı kaldı." and 0 gives the throttle window length in whole minutes.
    /// </summary>
    private static string WrongAuthorizerPinMessage(int attemptsLeft, bool someoneIsLocked)
    {
        var suffix = someoneIsLocked ? "PIN hatalı ya da kullanıcı geçici olarak kilitli." : "PIN hatalı.";
        if (attemptsLeft > 2)
            return suffix;
        if (attemptsLeft == 0)
            return $"{suffix} Çok fazla hatalı PIN denendi; " +
                $"{(int)TerminalPinThrottle.Window.TotalMinutes} dakika sonra " +
                "yeniden deneyin.";
        return $"{suffix} {attemptsLeft} deneme hakkı kaldı.";
    }

    private static string LockedAuthorizersMessage(
        IEnumerable<AppUser> authorizers,
        DateTimeOffset now)
    {
        // Waits for the earliest lock to expire among the locked authorizers and rounds up to
        // whole minutes, with a minimum of one; 90 seconds left gives ceil(1.5) = 2 minutes.
        var wait = authorizers.Where(x => x.LockedUntil > now).Min(x => x.LockedUntil!.Value) - now;
        return "Çok sayıda hatalı PIN girildi; yetkili hesap geçici olarak " +
            $"kilitli. {Math.Max(1, (int)Math.Ceiling(wait.TotalMinutes))} " +
            "dakika sonra tekrar deneyin.";
    }

    /// <summary>
    /// Names must be unique among the business's other active terminals. The row holding
    /// replacedCode is excluded, since that row is about to be retired.
    /// </summary>
    private async Task EnsureNameIsFreeAsync(
        Guid businessId,
        Guid terminalId,
        string terminalName,
        string? replacedCode,
        CancellationToken cancellationToken)
    {
        var nameInUse = await _db.Terminals.AnyAsync(
            x => x.BusinessId == businessId
                 && x.IsActive
                 && x.Id != terminalId
                 && x.Name == terminalName
                 && x.TerminalCode != replacedCode,
            cancellationToken);
        if (nameInUse)
            throw new TerminalActivationException(
                "\"" + terminalName + "\" adı başka bir kasada kullanılıyor. Bu kasaya başka bir ad verin.",
                StatusCodes.Status409Conflict,
                errorCode: "terminal_name_in_use");
    }

    /// <summary>
    /// Asks central to register the terminal under the chosen code, or else under the device's own
    /// former code. If only the former code was sent and central no longer knows it, registration
    /// is retried once with no code, and central assigns a new one. Errors from either attempt
    /// reach the outer handlers: a reported terminal limit becomes a 409 that carries the limit,
    /// and any other error is mapped through AddFailureMessage.
    /// </summary>
    private async Task<CentralPairTerminalResponse> RegisterAtCentralAsync(
        string credential,
        string terminalName,
        string? chosenCode,
        string? ownCode,
        CancellationToken cancellationToken)
    {
        try
        {
            try
            {
                return await _centralApi.RegisterTerminalAsync(
                    credential,
                    new CentralRegisterTerminalRequest(terminalName, chosenCode ?? ownCode),
                    cancellationToken);
            }
            catch (CentralApiException exception)
                when (chosenCode is null && ownCode is not null && exception.ErrorCode == ReplaceTargetNotFound)
            {
                // Panelden silinmiş ama yerelde duran kasa: elde kimlikle yeniden kayıt
                // yetkisi olmadığından yayın, panelde yeni kodla başlar.
                return await _centralApi.RegisterTerminalAsync(
                    credential,
                    new CentralRegisterTerminalRequest(terminalName, null),
                    cancellationToken);
            }
        }
        catch (CentralApiException exception) when (exception.TerminalLimit is not null)
        {
            throw new TerminalActivationException(
                exception.Message,
                StatusCodes.Status409Conflict,
                errorCode: "terminal_limit_reached",
                limit: exception.TerminalLimit);
        }
        catch (CentralApiException exception)
        {
            throw new TerminalActivationException(
                AddFailureMessage(exception),
                ToLocalStatusCode(exception.StatusCode),
                exception.ErrorCode == ReplaceTargetNotFound ? ReplaceTargetNotFound : null);
        }
    }

    /// <summary>
    /// A rejected credential points the user to renewing the server key. Rate limiting and missing
    /// connectivity get their own texts; anything else passes central's message through.
    /// </summary>
    private static string AddFailureMessage(CentralApiException exception) => exception.ErrorCode switch
    {
        "terminal_authentication_failed" => ServerCredentialRejectedMessage,
        "server_only" => "Bu Server'ın merkez kaydı kasa eklemeye uygun değil. Teknik destekle görüşün.",
        _ => exception.StatusCode is HttpStatusCode.TooManyRequests
            ? "Çok fazla kasa ekleme isteği yapıldı. Birkaç dakika sonra yeniden deneyin."
            : exception.StatusCode is null
                ? "Kasa eklemek için Server'ın internete bağlı olması gerekir. " + exception.Message
                : exception.Message
    };

    /// <summary>
    /// Refreshes the license only when no lease row exists or the active count is above the stored
    /// limit. For example, with a limit of 3 and 4 active terminals it refreshes, and with 3 of 3
    /// it does not.
    /// </summary>
    private async Task RefreshLicenseCopyIfBehindAsync(Guid businessId, CancellationToken cancellationToken)
    {
        var limit = await _db.LicenseLeases.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .Select(x => (int?)x.MaxTerminals)
            .SingleOrDefaultAsync(cancellationToken);
        var used = await _db.Terminals.AsNoTracking()
            .CountAsync(x => x.BusinessId == businessId && x.IsActive, cancellationToken);
        if (limit is null || used > limit.Value)
            await TryRefreshTerminalLimitAsync(businessId, cancellationToken);
    }

    /// <summary>
    /// An explicit business id must name an active business. Without one, exactly one active
    /// business is required. Taking two rows is enough to detect ambiguity. The business must also
    /// have an enabled cloud connection, since every activation path talks to central through it.
    /// </summary>
    private async Task<(Business Business, CloudConnection Connection)> ConnectedBusinessAsync(
        string? requestedBusinessId,
        CancellationToken cancellationToken)
    {
        Business? business;
        if (Guid.TryParse(requestedBusinessId, out var businessId))
        {
            business = await _db.Businesses.SingleOrDefaultAsync(x => x.Id == businessId && x.IsActive, cancellationToken);
        }
        else
        {
            var candidates = await _db.Businesses
                .Where(x => x.IsActive)
                .OrderBy(x => x.CreatedAt)
                .Take(2)
                .ToListAsync(cancellationToken);
            if (candidates.Count > 1)
                throw new TerminalActivationException("Server üzerinde birden fazla aktif işletme var. Teknik destek gerekir.",
                    StatusCodes.Status409Conflict);
            business = candidates.SingleOrDefault();
        }

        business = business ?? throw new TerminalActivationException("Önce Albetro Server işletme kurulumunu tamamlayın.",
            StatusCodes.Status409Conflict);
        var connection = await _db.CloudConnections.AsNoTracking()
            .SingleOrDefaultAsync(x => x.BusinessId == business.Id && x.IsEnabled, cancellationToken);
        if (connection is null)
            throw new TerminalActivationException("Server henüz Albetro lisans sunucusuyla eşleştirilmemiş.",
                StatusCodes.Status409Conflict);

        return (business, connection);
    }

    /// <summary>
    /// Eski cihaz artık bu koda sahip değil; aksi hâlde aynı kodlu ikinci etkin Terminals
    /// satırı hem lisans denetimini hem kapasite sayısını yalan söyletir.
    /// </summary>
    private async Task RetireReplacedTerminalAsync(Terminal replaced, string terminalCode, CancellationToken cancellationToken)
    {
        replaced.IsActive = false;
        replaced.LastValidationError = "Cihaz değişimi: kod \"" + terminalCode + "\" yeni cihaza geçti.";
        // Clearing the central id also stops this device from reclaiming the code later as its own
        // in AddTerminalAsync.
        replaced.CentralTerminalId = null;
        // The retirement is saved on its own, before the new terminal's row is saved.
        await _db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Issues a fresh device token and stores only its hash, so any earlier token of the same
    /// device stops matching. The plaintext token is returned once, in the response.
    /// </summary>
    private async Task<TerminalActivationResponse> SaveActivatedTerminalAsync(
        Business business,
        Terminal? existing,
        Guid terminalId,
        string terminalName,
        CentralPairTerminalResponse paired,
        string message,
        CancellationToken cancellationToken)
    {
        var deviceToken = CreateDeviceToken();
        var terminal = existing ?? new Terminal { Id = terminalId, BusinessId = business.Id };
        if (existing is null) _db.Terminals.Add(terminal);

        terminal.Name = terminalName;
        terminal.TerminalCode = paired.TerminalCode;
        terminal.CentralTerminalId = paired.TerminalId;
        terminal.DeviceKeyHash = HashToken(deviceToken);
        terminal.IsActive = true;
        terminal.PairedAt = paired.PairedAt;
        // Starting LastValidatedAt at the pairing time means the first status check within two
        // minutes does not call central again.
        terminal.LastValidatedAt = paired.PairedAt;
        terminal.LastValidationError = null;
        // The remote credential is written before the row. If the database save fails, the
        // credential is deleted again with an uncancellable token, so the cleanup is not abandoned
        // when the request is cancelled.
        await _credentialStore.SaveRemoteAsync(business.Id, terminal.Id, paired.Credential, cancellationToken);
        try
        {
            await _db.SaveChangesAsync(cancellationToken);
        }
        catch
        {
            await _credentialStore.DeleteRemoteAsync(business.Id, terminal.Id, CancellationToken.None);
            throw;
        }
        return new TerminalActivationResponse(
            true,
            "Active",
            business.Name,
            terminal.Name,
            terminal.TerminalCode,
            deviceToken,
            terminal.PairedAt,
            terminal.LastValidatedAt,
            message,
            terminal.CentralTerminalId,
            true);
    }

    /// <summary>
    /// Requests from the server machine pass at once. Remote devices must match the business and,
    /// when given, the expected terminal id.
    /// </summary>
    public async Task<bool> ValidateRequestAsync(
        HttpContext context,
        Guid businessId,
        string? expectedTerminalId,
        CancellationToken cancellationToken)
    {
        if (IsTrustedServerRequest(context)) return true;
        return await ValidateDeviceCoreAsync(context, businessId, expectedTerminalId, cancellationToken);
    }

    public async Task<bool> ValidateDeviceAsync(
        HttpContext context,
        Guid? businessId,
        CancellationToken cancellationToken)
    {
        if (IsTrustedServerRequest(context)) return true;
        return await ValidateDeviceCoreAsync(context, businessId, null, cancellationToken);
    }

    /// <summary>
    /// Checks identity headers, the optional expected id (case-insensitive), an active row for the
    /// business and the token hash, in that order. A device is reported as in contact only after
    /// its token matches, and the central refresh then decides the final answer.
    /// </summary>
    private async Task<bool> ValidateDeviceCoreAsync(
        HttpContext context,
        Guid? businessId,
        string? expectedTerminalId,
        CancellationToken cancellationToken)
    {
        if (!TryReadTerminalIdentity(context, out var terminalId, out var token)) return false;
        if (!string.IsNullOrWhiteSpace(expectedTerminalId)
            && !string.Equals(terminalId.ToString(), expectedTerminalId, StringComparison.OrdinalIgnoreCase))
            return false;

        var terminal = await _db.Terminals.SingleOrDefaultAsync(
            x => x.Id == terminalId
                 && (businessId == null || x.BusinessId == businessId)
                 && x.IsActive,
            cancellationToken);
        if (terminal is null || !TokenMatches(terminal.DeviceKeyHash, token)) return false;
        _deviceHealth.ReportContact(terminal.BusinessId, terminal.Id.ToString(), null, terminal.Name, "Terminal");
        await RefreshCentralStatusIfDueAsync(terminal, cancellationToken);
        return terminal.IsActive;
    }

    /// <summary>
    /// Does nothing on a fallback credential snapshot. A terminal with no error that was validated
    /// within the interval is treated as fresh. For example, validated at 10:00, a call at 10:01:30
    /// returns at once and a call at 10:02:30 goes on. A stored error forces a retry on every call,
    /// still limited by the per-terminal throttle.
    /// </summary>
    private async Task RefreshCentralStatusIfDueAsync(Terminal terminal, CancellationToken cancellationToken)
    {
        if (_credentialStore.IsFallbackSnapshot) return;
        var now = DateTimeOffset.UtcNow;
        if (terminal.LastValidationError is null && terminal.LastValidatedAt is { } lastValidated)
        {
            if (lastValidated > now.Subtract(ValidationInterval)) return;
        }
        if (!_validationThrottle.ShouldAttempt(terminal.Id, now, ValidationInterval)) return;

        var credential = await _credentialStore.ReadRemoteAsync(terminal.BusinessId, terminal.Id, cancellationToken);
        // Without its remote credential the terminal can never heartbeat, so it is deactivated and
        // the reason is stored.
        if (credential is null)
        {
            terminal.IsActive = false;
            terminal.LastValidationError = "Terminal güvenlik anahtarı bulunamadı.";
            await _db.SaveChangesAsync(cancellationToken);
            return;
        }

        try
        {
            var heartbeat = await _centralApi.HeartbeatTerminalAsync(credential, cancellationToken);
            // A heartbeat that names another central terminal deactivates this row instead of
            // accepting it.
            if (heartbeat.TerminalId != terminal.CentralTerminalId)
            {
                terminal.IsActive = false;
                terminal.LastValidationError = "Terminal kimliği merkez kaydıyla uyuşmuyor.";
            }
            else
            {
                // Central's own clock is stored, so freshness follows server time from central.
                terminal.LastValidatedAt = heartbeat.ServerUtc;
                terminal.LastValidationError = null;
            }
            await _db.SaveChangesAsync(cancellationToken);
        }
        catch (CentralApiException exception)
        {
            // Only a 401 deactivates the terminal. Other failures such as timeouts keep it active
            // but store the error, which makes the next call retry.
            if (exception.StatusCode == HttpStatusCode.Unauthorized) terminal.IsActive = false;
            terminal.LastValidationError = SafeError(exception.Message);
            await _db.SaveChangesAsync(cancellationToken);
        }
    }

    /// <summary>
    /// The terminal code must start with a letter or digit and be 3–40 characters from A–Z, 0–9 and
    /// '-', so "KASA-01" passes and "-KASA" fails. The pairing code is checked after dashes and
    /// spaces are removed and must be 16 characters from A–Z and 2–7.
    /// </summary>
    private static string? ValidateActivationRequest(TerminalActivationRequest request)
    {
        if (!string.IsNullOrWhiteSpace(request.BusinessId)
            && !Guid.TryParse(request.BusinessId, out _))
            return "Server işletme kimliği geçersiz.";
        if (!Guid.TryParse(request.TerminalId, out _))
            return "Terminal cihaz kimliği geçersiz.";
        var terminalName = request.TerminalName?.Trim() ?? string.Empty;
        if (terminalName.Length is < 2 or > 100 || terminalName.Any(char.IsControl))
            return "Terminal adı 2-100 karakter olmalıdır.";
        var terminalCode = request.TerminalCode?.Trim().ToUpperInvariant() ?? string.Empty;
        if (!Regex.IsMatch(terminalCode, "^[A-Z0-9][A-Z0-9-]{2,39}$", RegexOptions.CultureInvariant))
            return "Terminal kodu 3-40 karakter olmalı; yalnızca harf, rakam ve - içermelidir.";
        if (!Regex.IsMatch(NormalizePairingCode(request.PairingCode), "^[A-Z2-7]{16}$", RegexOptions.CultureInvariant))
            return "Panelde üretilen 16 karakterli eşleştirme kodunu girin.";
        return null;
    }

    /// <summary>
    /// Same business, id and name rules as activation, plus a valid authorizer PIN. The replace
    /// code is optional and, when present, follows the terminal-code pattern.
    /// </summary>
    private static string? ValidateAddRequest(TerminalActivationRequest request)
    {
        if (!string.IsNullOrWhiteSpace(request.BusinessId)
            && !Guid.TryParse(request.BusinessId, out _))
            return "Server işletme kimliği geçersiz.";
        if (!Guid.TryParse(request.TerminalId, out _))
            return "Terminal cihaz kimliği geçersiz.";
        var terminalName = request.TerminalName?.Trim() ?? string.Empty;
        if (terminalName.Length is < 2 or > 100 || terminalName.Any(char.IsControl))
            return "Cihaz adı 2-100 karakter olmalıdır.";
        if (!SessionAuthService.IsPinValid(request.AuthorizerPin ?? string.Empty))
            return "PIN 4-6 rakam olmalıdır.";
        var replaced = NormalizeTerminalCode(request.ReplaceTerminalCode);
        if (replaced is not null
            && !Regex.IsMatch(replaced, "^[A-Z0-9][A-Z0-9-]{2,39}$", RegexOptions.CultureInvariant))
            return "Değiştirilecek kasa geçersiz.";
        return null;
    }

    /// <summary>
    /// Blank input becomes null, which means no code was chosen.
    /// </summary>
    private static string? NormalizeTerminalCode(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToUpperInvariant();

    /// <summary>
    /// The token is trimmed and must be 32–200 characters; a token from CreateDeviceToken is 43
    /// characters. The token out-value is set even when the id header fails to parse.
    /// </summary>
    private static bool TryReadTerminalIdentity(HttpContext context, out Guid terminalId, out string token)
    {
        token = context.Request.Headers[DeviceTokenHeader].ToString().Trim();
        return Guid.TryParse(context.Request.Headers[TerminalIdHeader].ToString(), out terminalId)
               && token.Length is >= 32 and <= 200;
    }

    /// <summary>
    /// Hashes the presented token and compares it with the stored hash as ASCII bytes in fixed time
    /// after a length check; both buffers are zeroed afterwards. A null stored hash never matches.
    /// </summary>
    private static bool TokenMatches(string? expectedHash, string token)
    {
        if (expectedHash is null) return false;
        var actual = Encoding.ASCII.GetBytes(HashToken(token));
        var expected = Encoding.ASCII.GetBytes(expectedHash);
        try
        {
            return actual.Length == expected.Length
                && CryptographicOperations.FixedTimeEquals(actual, expected);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(actual);
            CryptographicOperations.ZeroMemory(expected);
        }
    }

    /// <summary>
    /// 32 random bytes encode to 44 Base64 characters with one '=' of padding. Trimming the padding
    /// and swapping '+' and '/' leaves a 43-character URL-safe token.
    /// </summary>
    private static string CreateDeviceToken()
        => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Produces 64 upper-case hex characters, the same format stored in DeviceKeyHash, so the ASCII
    /// comparison in TokenMatches is like for like.
    /// </summary>
    private static string HashToken(string token)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    /// <summary>
    /// "abcd-efgh ijkl-mnop" becomes "ABCDEFGHIJKLMNOP", so users may type the code with separators
    /// and in any case.
    /// </summary>
    private static string NormalizePairingCode(string? value)
        => (value ?? string.Empty).Replace("-", string.Empty, StringComparison.Ordinal)
            .Replace(" ", string.Empty, StringComparison.Ordinal).Trim().ToUpperInvariant();

    /// <summary>
    /// Shown both when no server credential is stored and when central reports
    /// terminal_authentication_failed.
    /// </summary>
    private static string ServerCredentialRejectedMessage =>
        "Albetro bulutu bu Server'ı tanımıyor. Server bilgisayarında Ayarlar > Sistem " +
        "bölümünden panelden aldığınız kodla \"Anahtarı Yenile\" yapıp yeniden deneyin.";

    /// <summary>
    /// Central's error code for a replace target it does not know; it triggers the fallback in
    /// RegisterAtCentralAsync and is passed on as the local error code.
    /// </summary>
    private const string ReplaceTargetNotFound = "terminal_replace_target_not_found";

    /// <summary>
    /// Stored validation errors are capped at 240 characters.
    /// </summary>
    private static string SafeError(string value) => value.Length > 240 ? value[..240] : value;

    private static int ToLocalStatusCode(HttpStatusCode? statusCode)
        => CentralGatewayStatus.From(statusCode);

    /// <summary>
    /// Builds the inactive response with status "ActivationRequired"; the business name appears
    /// only when the caller already knows it.
    /// </summary>
    private static TerminalActivationResponse NotActivated(string message, string? businessName = null)
        => new(false, "ActivationRequired", businessName, null, null, null, null, null, message, null, true);
}
