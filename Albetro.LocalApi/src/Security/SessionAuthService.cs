/*
 * Issues, resolves and checks staff sessions for a business, and builds short-lived principals for
 * requests that carry a relay web identity. CreateSessionAsync enforces the lease's terminal limit
 * and one live session per user, revokes the user's older sessions, and stores only a SHA-256 hash
 * of a fresh random token. GetPrincipalAsync turns a request into a SessionPrincipal and caches it
 * in HttpContext.Items, so later calls in the same request skip the database; the authorize
 * helpers build on it. Static helpers validate PINs and passwords, count failed attempts, apply a
 * timed lockout and build the user-facing messages.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Services;
using Albetro.Relay;

namespace Albetro.LocalApi.Security;

/// <summary>
/// Both constructor parameters are copied into readonly fields; the terminal activation service
/// gates every bearer-token lookup in GetPrincipalAsync.
/// </summary>
public sealed class SessionAuthService(
    IPasswordHasher<AppUser> passwordHasher,
    TerminalActivationService terminalActivation)
{
    private readonly IPasswordHasher<AppUser> passwordHasher = passwordHasher;
    private readonly TerminalActivationService terminalActivation = terminalActivation;
    /// <summary>
    /// The failure that brings the effective count to this value locks the account and resets the
    /// counter.
    /// </summary>
    private const int MaximumPinAttempts = 5;
    /// <summary>
    /// Terminal id given to relay web principals that have no surface.
    /// </summary>
    public const string WebTerminalId = "web";
    internal const string WebStaffTerminalPrefix = "web-staff-";
    /// <summary>
    /// A private object instance is the Items key, so no other code can read or overwrite the
    /// cached principal by guessing a string key.
    /// </summary>
    private static readonly object PrincipalCacheKey = new();

    /// <summary>
    /// The lifetime slides: GetPrincipalAsync moves ExpiresAt to now plus this value each time it
    /// touches the session.
    /// </summary>
    private static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(12);
    /// <summary>
    /// A session counts as live only if LastSeenAt is within this span. The terminal limit, the
    /// one-session rule and IsReplacedAsync all use it.
    /// </summary>
    private static readonly TimeSpan SessionHeartbeatTimeout = TimeSpan.FromSeconds(90);
    // Refresh LastSeenAt at most this often rather than on every request.
    private static readonly TimeSpan SessionTouchInterval = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan LockDuration = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Process-wide gate that serializes staff-user find-or-create. It does not coordinate separate
    /// processes, so the insert also relies on ON CONFLICT.
    /// </summary>
    private static readonly SemaphoreSlim StaffUserGate = new(1, 1);
    public static readonly TimeSpan FailedAttemptWindow = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Lets in-process callers seed the principal; GetPrincipalAsync returns it when its business
    /// matches.
    /// </summary>
    internal static void UseInProcessPrincipal(HttpContext context, SessionPrincipal principal) =>
        context.Items[PrincipalCacheKey] = principal;

    /// <summary>
    /// Returns the cached principal whatever its business; null for a null context, a missing entry
    /// or a value of another type.
    /// </summary>
    public static SessionPrincipal? CachedPrincipal(HttpContext? context) =>
        context is not null && context.Items.TryGetValue(PrincipalCacheKey, out var cached)
            ? cached as SessionPrincipal
            : null;

    public string HashPin(AppUser user, string pin) =>
        passwordHasher.HashPassword(user, pin);

    /// <summary>
    /// Checks against the stored user.PinHash. The caller receives the raw verification result,
    /// including any rehash-needed outcome.
    /// </summary>
    public PasswordVerificationResult VerifyPin(AppUser user, string pin) =>
        passwordHasher.VerifyHashedPassword(user, user.PinHash, pin);

    /// <summary>
    /// Returns the entity and the raw token. Only the hash is persisted, so the caller must hand
    /// the token to the client now, because it cannot be rebuilt later.
    /// </summary>
    public async Task<(AppSession Session, string Token)> CreateSessionAsync(
        AppUser user,
        string? terminalId,
        string? terminalName,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow;
        // Blank ids fall back to one fixed placeholder, so all unnamed terminals share a single
        // seat in the terminal count.
        var normalizedTerminalId = NormalizeTerminalValue(terminalId, "bilinmeyen-terminal");
        var normalizedTerminalName = NormalizeTerminalValue(terminalName, "Bilinmeyen Terminal");

        // No lease row gives null and skips the limit check. More than one row for the business
        // makes SingleOrDefault throw.
        var maxTerminals = await db.LicenseLeases
            .AsNoTracking()
            .Where(x => x.BusinessId == user.BusinessId)
            .Select(x => (int?)x.MaxTerminals)
            .SingleOrDefaultAsync(cancellationToken);
        // Example: with limit 3 and live terminals {A, B, C}, a login from A passes and a login
        // from D throws.
        if (maxTerminals is { } limit)
        {
            // A renewed session for a seat that is already counted is never over the limit.
            var activeTerminals = await db.Sessions
                .AsNoTracking()
                .Where(x => x.BusinessId == user.BusinessId && x.RevokedAt == null
                    && x.ExpiresAt > now && x.LastSeenAt >= now - SessionHeartbeatTimeout)
                .Select(x => x.TerminalId)
                .Distinct()
                .ToListAsync(cancellationToken);
            if (!activeTerminals.Contains(normalizedTerminalId) && activeTerminals.Count >= limit)
                throw new TerminalLimitExceededException(limit);
        }

        // This includes expired or idle rows that were never revoked, so all of them get closed
        // below.
        var existing = await db.Sessions
            .Where(x => x.BusinessId == user.BusinessId && x.UserId == user.Id && x.RevokedAt == null)
            .ToListAsync(cancellationToken);
        // A live session on the same terminal counts as a re-login and is replaced. On another
        // terminal it blocks the login.
        var active = existing.FirstOrDefault(x => x.ExpiresAt > now && x.LastSeenAt >= now - SessionHeartbeatTimeout);
        if (active is not null && active.TerminalId != normalizedTerminalId)
        {
            throw new UserAlreadySignedInException(active.TerminalName);
        }

        // Revoking every old row, the same-terminal live one included, before the insert keeps the
        // new row clear of the partial unique index.
        foreach (var stale in existing) stale.RevokedAt = now;
        if (existing.Count > 0) await db.SaveChangesAsync(cancellationToken);

        // 32 random bytes encode to a 44-character Base64 token.
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var session = new AppSession
        {
            BusinessId = user.BusinessId,
            UserId = user.Id,
            TokenHash = HashToken(token),
            ExpiresAt = now.Add(SessionLifetime),
            LastSeenAt = now,
            TerminalId = normalizedTerminalId,
            TerminalName = normalizedTerminalName
        };
        db.Sessions.Add(session);
        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException ex) when (
            ex.InnerException is Npgsql.PostgresException { SqlState: Npgsql.PostgresErrorCodes.UniqueViolation })
        {
            // The one live session per user is enforced by a partial unique
            // index, so a concurrent login surfaces as a constraint violation.
            db.ChangeTracker.Clear();
            // After Clear, the failed insert is no longer tracked. This lookup reads the winning
            // row's terminal name untracked, only to build the error message.
            var conflicting = await db.Sessions
                .AsNoTracking()
                .Where(x => x.BusinessId == user.BusinessId && x.UserId == user.Id && x.RevokedAt == null)
                .Select(x => x.TerminalName)
                .FirstOrDefaultAsync(cancellationToken);
            // Falls back to a generic terminal label when the conflicting row is gone by the time
            // of the lookup.
            throw new UserAlreadySignedInException(conflicting ?? "başka bir terminal");
        }
        return (session, token);
    }

    /// <summary>
    /// A null id yields false.
    /// </summary>
    internal static bool IsWebStaffTerminal(string? terminalId) =>
        terminalId?.StartsWith(WebStaffTerminalPrefix, StringComparison.Ordinal) == true;

    /// <summary>
    /// True only when the request's token belongs to a revoked session and the same user has a live
    /// session created at or after that revocation. This separates being displaced by a newer login
    /// from an ordinary logout or expiry.
    /// </summary>
    public async Task<bool> IsReplacedAsync(
        HttpContext context,
        Guid businessId,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        var token = ReadBearerToken(context);
        if (token is null) return false;
        var hash = HashToken(token);
        var closed = await db.Sessions
            .AsNoTracking()
            .Where(x => x.TokenHash == hash && x.BusinessId == businessId && x.RevokedAt != null)
            .Select(x => new { x.UserId, x.RevokedAt })
            .FirstOrDefaultAsync(cancellationToken);
        if (closed is null) return false;
        var now = DateTimeOffset.UtcNow;
        return await db.Sessions.AsNoTracking().AnyAsync(x =>
            x.BusinessId == businessId && x.UserId == closed.UserId && x.RevokedAt == null
            && x.ExpiresAt > now && x.LastSeenAt >= now - SessionHeartbeatTimeout
            && x.CreatedAt >= closed.RevokedAt, cancellationToken);
    }

    /// <summary>
    /// Roles that may read the audit trail (the operational roles the access middleware lets
    /// through); which people's events each sees is narrowed by <see cref="AuditPersonScope"/>.
    /// </summary>
    public static readonly IReadOnlyCollection<UserRole> AuditRoles =
        [UserRole.Owner, UserRole.Manager, UserRole.Cashier, UserRole.Waiter];

    /// <summary>The session principal of this business when its role is one of the given roles, else null.</summary>
    public async Task<SessionPrincipal?> AuthorizeBusinessAsync(
        HttpContext context, Guid businessId, IReadOnlyCollection<UserRole> roles, CancellationToken cancellationToken)
    {
        // The database context comes from the request's service scope. Callers of this helper do
        // not pass one.
        var db = context.RequestServices.GetRequiredService<AlbetroDbContext>();
        var principal = await GetPrincipalAsync(context, businessId, db, cancellationToken);
        return principal is not null && roles.Contains(principal.Role) ? principal : null;
    }

    /// <summary>The session principal, or a 401 result when the request carries no session.</summary>
    public async Task<(SessionPrincipal? Principal, IResult? Failure)> RequireSessionAsync(
        HttpContext context, Guid businessId, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        var principal = await GetPrincipalAsync(context, businessId, db, cancellationToken);
        return principal is null ? (null, Results.Unauthorized()) : (principal, null);
    }

    /// <summary>
    /// Resolution order: the cached principal, then the relay web identity, then the bearer token.
    /// The first source that applies decides the result.
    /// </summary>
    public async Task<SessionPrincipal?> GetPrincipalAsync(
        HttpContext context, Guid businessId, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        // A cached principal for a different business is ignored and resolution continues, so one
        // request cannot reuse it across businesses.
        if (context.Items.TryGetValue(PrincipalCacheKey, out var cached)
            && cached is SessionPrincipal cachedPrincipal
            && cachedPrincipal.BusinessId == businessId)
        {
            return cachedPrincipal;
        }

        // A web identity without a surface gets a database-free web principal. With a surface, it
        // is mapped to a persisted staff user.
        if (RelayWebIdentity.From(context) is { } web)
            return web.Surface is null ? WebPrincipal(context, web, businessId)
                : await StaffPrincipalAsync(context, web, businessId, db, cancellationToken);

        var token = ReadBearerToken(context);
        if (token is null) return null;

        var hash = HashToken(token);
        var now = DateTimeOffset.UtcNow;
        // The query is tracked on purpose, because the touch below writes LastSeenAt and ExpiresAt
        // back through this entity.
        var session = await db.Sessions.SingleOrDefaultAsync(
            x => x.TokenHash == hash && x.BusinessId == businessId
                 && x.RevokedAt == null,
            cancellationToken);
        // An expired session only yields null here; it is not revoked.
        if (session is null || session.ExpiresAt <= now) return null;
        // Terminal activation is checked before the user is loaded, so a deactivated terminal is
        // rejected even with a valid token.
        if (!await terminalActivation.ValidateRequestAsync(
            context, businessId, session.TerminalId, cancellationToken))
        {
            return null;
        }

        // A deactivated user loses access at once, even with an unexpired session.
        var user = await db.Users.AsNoTracking().SingleOrDefaultAsync(
            x => x.Id == session.UserId && x.IsActive, cancellationToken);
        if (user is null) return null;

        // Writes are throttled. Requests at 0 s, 5 s and 10 s save nothing, while one at 16 s
        // refreshes both timestamps. The 15 s interval stays well under the 90 s heartbeat, so an
        // active terminal keeps counting as live.
        if (session.LastSeenAt < now - SessionTouchInterval)
        {
            session.LastSeenAt = now;
            session.ExpiresAt = now.Add(SessionLifetime);
            await db.SaveChangesAsync(cancellationToken);
        }

        var principal = new SessionPrincipal(
            session.Id,
            session.BusinessId,
            user.Id,
            user.DisplayName,
            user.Role,
            session.ExpiresAt,
            session.TerminalId,
            session.TerminalName);
        context.Items[PrincipalCacheKey] = principal;
        return principal;
    }

    /// <summary>
    /// Any GET is allowed. Other methods pass only if RelayPolicy allows them for the
    /// business-relative path. The principal has empty session and user ids, is never stored, and
    /// claims expiry one minute ahead.
    /// </summary>
    private static SessionPrincipal? WebPrincipal(HttpContext context, RelayWebIdentity web, Guid businessId)
    {
        var role = WebRole(web.Role);
        var allowed = HttpMethods.IsGet(context.Request.Method)
            || RelayPolicy.IsWebWriteAllowed(context.Request.Method,
                RelayPolicy.BusinessPath(context.Request.Path.Value, businessId));
        if (!allowed || web.BusinessId != businessId || role is null) return null;
        var principal = new SessionPrincipal(
            Guid.Empty, businessId, Guid.Empty, $"Web: {web.Email}", role.Value,
            DateTimeOffset.UtcNow.AddMinutes(1), WebTerminalId, "Web");
        context.Items[PrincipalCacheKey] = principal;
        return principal;
    }

    // Maps a web role to a local role. null = no web access.
    private static UserRole? WebRole(string role) => role switch
    {
        "Owner" => UserRole.Owner,
        "Manager" => UserRole.Manager,
        "Cashier" => UserRole.Cashier,
        "Waiter" => UserRole.Waiter,
        "Kitchen" => UserRole.Kitchen,
        "Technician" => UserRole.Technician,
        "Housekeeper" => UserRole.Housekeeper,
        _ => null
    };

    private static async Task<SessionPrincipal?> StaffPrincipalAsync(
        HttpContext context, RelayWebIdentity web, Guid businessId,
        AlbetroDbContext db, CancellationToken cancellationToken)
    {
        // A mismatched business or an unmapped role yields null before any database work.
        if (web.BusinessId != businessId || WebRole(web.Role) is not { } role) return null;
        var name = web.Name ?? web.Email;
        // Names longer than 120 characters are cut to their first 120.
        if (name.Length > 120) name = name[..120];
        var target = await FindOrCreateStaffUserAsync(
            web.Email, name, role, businessId, db, cancellationToken);
        // A locally deactivated or deleted user blocks access even when the web identity is valid.
        if (target is not { IsActive: true, IsDeleted: false }) return null;
        // The terminal id comes from the email hash, so each web staff member keeps one stable
        // terminal id across requests.
        var principal = new SessionPrincipal(
            Guid.Empty, businessId, target.Id, target.DisplayName, target.Role,
            DateTimeOffset.UtcNow.AddMinutes(1), WebStaffTerminalId(web.Email),
            web.Surface == "rezervasyon" ? "Resepsiyon (web)" : "Garson (web)");
        context.Items[PrincipalCacheKey] = principal;
        return principal;
    }

    /// <summary>
    /// Fast path: an untracked read returns the row when role and name already match, with no lock
    /// taken. Anything else takes the gate and reloads a tracked row.
    /// </summary>
    private static async Task<AppUser?> FindOrCreateStaffUserAsync(
        string email, string name, UserRole role,
        Guid businessId, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        var existing = await db.Users.AsNoTracking()
            .SingleOrDefaultAsync(x => x.BusinessId == businessId && x.WebEmail == email, cancellationToken);
        if (existing is { Role: var existingRole, DisplayName: var existingName } && existingRole == role
            && existingName == name) return existing;

        await StaffUserGate.WaitAsync(cancellationToken);
        try
        {
            var user = await db.Users.SingleOrDefaultAsync(
                x => x.BusinessId == businessId && x.WebEmail == email, cancellationToken);
            if (user is null)
            {
                // The id is deterministic, so a concurrent insert of the same
                // person conflicts and is ignored.
                var id = StaffUserId(businessId, email);
                var now = DateTimeOffset.UtcNow;
                // The values travel as parameters of the interpolated SQL. ON CONFLICT DO NOTHING
                // turns a duplicate id or email into a no-op instead of an error.
                await db.Database.ExecuteSqlInterpolatedAsync(FormattableStringFactory.Create(
                    """
                    INSERT INTO albetro.app_users ("Id", "BusinessId", "DisplayName", "Role", "PinHash", "WebEmail", "IsActive",
                        "IsDeleted", "IsSystemAdmin", "IsBusinessOwner", "FailedPinAttempts", "CreatedAt", "UpdatedAt")
                    VALUES ({0}, {1}, {2}, {3}, '', {4}, TRUE, FALSE, FALSE, FALSE, 0, {5}, {6})
                    ON CONFLICT DO NOTHING
                    """, id, businessId, name, role.ToString(), email, now, now),
                    cancellationToken);
                // Reads again by email, then by the deterministic id. A row found only by id has
                // its WebEmail overwritten by the update below.
                user = await db.Users.SingleOrDefaultAsync(x =>
                    x.BusinessId == businessId && x.WebEmail == email, cancellationToken)
                    ?? await db.Users.SingleOrDefaultAsync(x => x.BusinessId == businessId && x.Id == id,
                        cancellationToken);
                if (user is null) return null;
            }
            // Role, name and email are synced from the web identity, and the row is saved only
            // when one of them differs.
            if (user.Role != role || user.DisplayName != name || user.WebEmail != email)
            {
                user.Role = role;
                user.DisplayName = name;
                user.WebEmail = email;
                user.UpdatedAt = DateTimeOffset.UtcNow;
                await db.SaveChangesAsync(cancellationToken);
            }
            return user;
        }
        finally
        {
            StaffUserGate.Release();
        }
    }

    /// <summary>
    /// Takes the first 16 bytes of SHA-256 over "businessId|email" and forces fixed bit patterns
    /// into bytes 6 and 8. The same business and email always give the same Guid, which makes
    /// concurrent inserts collide.
    /// </summary>
    internal static Guid StaffUserId(Guid businessId, string email)
    {
        var id = SHA256.HashData(Encoding.UTF8.GetBytes($"{businessId:D}|{email}"))[..16];
        id[6] = (byte)((id[6] & 0x0F) | 0x50);
        id[8] = (byte)((id[8] & 0x3F) | 0x80);
        return new Guid(id);
    }

    /// <summary>
    /// The prefix is followed by 32 lowercase hex characters, taken from the first 16 bytes of the
    /// email's hash.
    /// </summary>
    private static string WebStaffTerminalId(string email) =>
        $"{WebStaffTerminalPrefix}{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(email)), 0, 16).ToLowerInvariant()}";

    /// <summary>
    /// 4 to 6 ASCII digits: "0000" passes, while "12a4" and "1234567" fail.
    /// </summary>
    public static bool IsPinValid(string pin) =>
        pin.Length is >= 4 and <= 6 && pin.All(char.IsAsciiDigit);

    /// <summary>
    /// Exactly 16 characters, none of them whitespace.
    /// </summary>
    public static bool IsSystemAdminPasswordValid(string password) => password.Length == 16 && password.All(x => !char.IsWhiteSpace(x));
    /// <summary>
    /// Blank or null is accepted because CreateSessionAsync substitutes a fallback. Otherwise the
    /// trimmed length may be at most 100.
    /// </summary>
    public static bool IsTerminalIdentityValid(string? value) => string.IsNullOrWhiteSpace(value) || value.Trim().Length <= 100;

    public static bool IsLocked(AppUser user, DateTimeOffset now) =>
        user.LockedUntil is { } until && until > now;

    // Repeated wrong PINs lock the account. A window that outlived its attempts
    // starts over.
    public static bool RegisterFailedAttempt(AppUser user, DateTimeOffset now)
    {
        // Stale counts are reset first. Example: 4 failures with the last one 20 minutes ago reset
        // to 0, so this failure becomes 1 instead of locking.
        user.FailedPinAttempts = EffectiveFailedAttempts(user, now);
        user.LastFailedPinAt = now;
        user.FailedPinAttempts++;
        // On the fifth failure the counter goes back to 0 and LockedUntil is set 5 minutes ahead.
        if (user.FailedPinAttempts < MaximumPinAttempts) return false;

        user.FailedPinAttempts = 0;
        user.LockedUntil = now.Add(LockDuration);
        return true;
    }

    /// <summary>
    /// Changes the user and queues an audit entry without saving. The caller must call SaveChanges
    /// for either to persist.
    /// </summary>
    public static bool RecordFailedAttempt(
        AlbetroDbContext db, AppUser user, DateTimeOffset now, string purpose, string? terminalName)
    {
        var locked = RegisterFailedAttempt(user, now);
        AuditTrail.Add(
            db, user.BusinessId, null,
            locked ? "auth.locked" : "auth.pin_failed", nameof(AppUser), user.Id, new
            {
                user.DisplayName,
                Purpose = purpose,
                TerminalName = terminalName,
                LockedUntil = locked ? user.LockedUntil : null
            });
        return locked;
    }

    public static string LockedMessage(AppUser user, DateTimeOffset now, string secret = "PIN")
    {
        // A lock that has expired or was never set gives zero remaining time.
        var remaining = user.LockedUntil is { } until && until > now
            ? until - now
            : TimeSpan.Zero;
        // Rounded up with a minimum of 1. Example: 2 min 10 s left shows 3. An expired lock still
        // shows 1.
        var minutes = Math.Max(1, (int)Math.Ceiling(remaining.TotalMinutes));
        return $"Çok sayıda hatalı {secret} girildi; {user.DisplayName} geçici " +
               $"olarak kilitli. {minutes} dakika sonra tekrar deneyin.";
    }

    // Only the last two attempts before the lockout are warned about.
    public static string WrongSecretMessage(AppUser user, string message)
    {
        // Example: counts 3 and 4 leave 2 and 1 and add the warning. After a lockout the count is
        // 0, remaining is 5, and the plain message is returned.
        var remaining = MaximumPinAttempts - user.FailedPinAttempts;
        if (remaining <= 0 || remaining > MaximumPinAttempts - 3) return message;
        return $"{message} Kilitlenmeden önce {remaining} deneme hakkı kaldı.";
    }

    public static void ClearFailedAttempts(AppUser user)
    {
        user.FailedPinAttempts = 0;
        user.LastFailedPinAt = null;
        user.LockedUntil = null;
    }

    // A quiet stretch since the last wrong PIN outdates earlier failures.
    public static int EffectiveFailedAttempts(AppUser user, DateTimeOffset now) =>
        user.LastFailedPinAt is { } last && now - last > FailedAttemptWindow
            ? 0
            : user.FailedPinAttempts;

    /// <summary>
    /// The "Bearer " prefix matches case-insensitively. A missing header reads as an empty string
    /// and yields null. A bare "Bearer " yields an empty token rather than null.
    /// </summary>
    public static string? ReadBearerToken(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        const string prefix = "Bearer ";
        return header.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? header[prefix.Length..].Trim()
            : null;
    }

    /// <summary>
    /// Uppercase hex of SHA-256, 64 characters. Lookups compare this string exactly, so it must
    /// match how stored TokenHash values were produced.
    /// </summary>
    public static string HashToken(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    private static string NormalizeTerminalValue(string? value, string fallback)
    {
        // Surrounding whitespace is trimmed, so " A1 " and "A1" count as the same terminal.
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }
}
