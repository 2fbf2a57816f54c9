/*
 * Maps the local HTTP API for terminal sign-in, sessions, device and sync health, and staff
 * account management, all under one business-scoped route group. The sign-in handlers share one
 * pattern: check the input, require an activated terminal, load the user scoped to the business,
 * refuse locked accounts, verify the secret through SessionAuthService, record or clear failed
 * attempts, then create a session and return its token. Session-bound handlers find the caller
 * from the bearer token through GetPrincipalAsync, and staff management also needs the Management
 * permission through GetManagerAsync. Staff changes are checked against owner, self-edit,
 * duplicate-name and open-register rules before anything is mutated, and each change is saved
 * together with its audit events in one SaveChangesAsync.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

/// <summary>
/// Stateless holder of the route handlers; every dependency a handler needs is injected per request
/// as a parameter by minimal-API binding.
/// </summary>
public static class AuthEndpoints
{
    /// <summary>
    /// Extension method called at startup; it returns the same builder so further mappings can be
    /// chained after it.
    /// </summary>
    public static IEndpointRouteBuilder MapAuthEndpoints(this IEndpointRouteBuilder routes)
    {
        // The guid route constraint means a malformed businessId never reaches a handler and gets
        // no route match; each handler below receives it already parsed as businessId.
        var group = routes.MapGroup("/api/v1/businesses/{businessId:guid}");

        // Unauthenticated status probe that tells a terminal whether the first owner still has to
        // be created.
        group.MapGet("/auth/status", GetStatusAsync);
        group.MapGet("/auth/login-users", GetLoginUsersAsync);
        // Bootstrap, login, verify-manager and admin-login are the only routes that accept a
        // secret instead of a bearer token.
        group.MapPost("/auth/bootstrap-owner", BootstrapOwnerAsync);
        // Two mappings share this line: the PIN login and the manager PIN re-check used for
        // protected actions.
        group.MapPost("/auth/login", LoginAsync); group.MapPost("/auth/verify-manager", VerifyManagerAsync);
        group.MapPost("/auth/admin-login", AdminLoginAsync);
        // Session, heartbeat, both health reads and logout all depend on the bearer token of the
        // request.
        group.MapGet("/auth/session", GetSessionAsync);
        group.MapPost("/auth/heartbeat", HeartbeatAsync);
        group.MapGet("/health/devices", GetDeviceHealthAsync);
        group.MapGet("/health/sync", GetSyncHealthAsync);
        group.MapPost("/auth/logout", LogoutAsync);

        // Staff CRUD; each of these four handlers passes through GetManagerAsync first and answers
        // 403 without a manager session.
        group.MapGet("/users", GetUsersAsync);
        group.MapPost("/users", CreateUserAsync);
        group.MapPut("/users/{userId:guid}", UpdateUserAsync);
        group.MapDelete("/users/{userId:guid}", DeleteUserAsync);

        return routes;
    }

    /// <summary>
    /// Lets a terminal decide between the first-run owner setup screen and the normal login screen.
    /// </summary>
    private static async Task<IResult> GetStatusAsync(
        Guid businessId,
        HttpContext context,
        AlbetroDbContext db,
        TerminalActivationService terminalActivation,
        CancellationToken cancellationToken)
    {
        // An inactive business is reported as 404, the same as a missing one, because
        // BusinessExistsAsync also requires IsActive.
        var businessExists = await BusinessExistsAsync(businessId, db, cancellationToken);
        if (!businessExists)
        {
            return Results.NotFound();
        }

        // The terminal id is read from the X-Albetro-Terminal-Id header here, since this GET has
        // no body.
        var terminalAllowed = await terminalActivation.ValidateRequestAsync(
            context,
            businessId,
            context.Request.Headers["X-Albetro-Terminal-Id"],
            cancellationToken
        );
        if (!terminalAllowed)
        {
            return TerminalActivationRequired();
        }

        // Counts only active local staff: system admins and accounts with a WebEmail are excluded,
        // so neither of them stops the bootstrap prompt.
        var activeStaffCount = await db.Users.CountAsync(
            x => x.BusinessId == businessId
                && x.IsActive
                && !x.IsSystemAdmin
                && x.WebEmail == null,
            cancellationToken
        );

        // The first field is true exactly when the count is zero; for example, a business whose
        // only user is the system admin reports (true, 0).
        return Results.Ok(new AuthStatusResponse(activeStaffCount == 0, activeStaffCount));
    }

    /// <summary>
    /// Returns the staff shown on the switch-user screen, with lock state and per-person overrides,
    /// sorted by display name.
    /// </summary>
    private static async Task<IResult> GetLoginUsersAsync(
        Guid businessId,
        HttpContext context,
        AlbetroDbContext db,
        TerminalActivationService terminalActivation,
        CancellationToken cancellationToken)
    {
        var businessExists = await BusinessExistsAsync(businessId, db, cancellationToken);
        if (!businessExists)
        {
            return Results.NotFound();
        }

        // The switch-user picker is reachable even when the terminal is not activated, so the
        // admin can sign back into a terminal whose activation they want to cancel. PIN
        // verification (during login) is the security gate, not this list.
        if (!LocalApiAccessMiddleware.IsStaffLoginUsers(context, businessId))
        {
            // Same terminal activation check as the status endpoint; it is skipped only when the
            // middleware has marked this request as a staff login-users call.
            var terminalAllowed = await terminalActivation.ValidateRequestAsync(
                context,
                businessId,
                context.Request.Headers["X-Albetro-Terminal-Id"],
                cancellationToken
            );
            if (!terminalAllowed)
            {
                return TerminalActivationRequired();
            }
        }

        // One timestamp is taken before the query, so every row's IsLocked flag is judged against
        // the same instant.
        var now = DateTimeOffset.UtcNow;
        // The filter matches the one used by GetStatusAsync, so the picker lists exactly the
        // accounts that the staff count counted.
        var users = await db.Users
            .AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.IsActive && !x.IsSystemAdmin && x.WebEmail == null)
            .OrderBy(x => x.DisplayName)
            .Select(x => new
            {
                x.Id,
                x.DisplayName,
                x.Role,
                IsLocked = x.LockedUntil != null && x.LockedUntil > now,
                x.SensitiveOverridesJson
            })
            .ToListAsync(cancellationToken);

        // Override parsing runs in memory after ToListAsync, because OverridesOrNull cannot be
        // translated to SQL.
        var response = users
            .Select(x => new LoginUserResponse(
                x.Id,
                x.DisplayName,
                x.Role,
                x.IsLocked,
                OverridesOrNull(x.SensitiveOverridesJson)
            ))
            .ToList();

        return Results.Ok(response);
    }

    /// <summary>
    /// Creates the first owner of a business and signs them in at once; it works only while the
    /// business has no local staff accounts.
    /// </summary>
    private static async Task<IResult> BootstrapOwnerAsync(
        Guid businessId,
        BootstrapOwnerRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        TerminalActivationService terminalActivation,
        CancellationToken cancellationToken)
    {
        // Input is validated before any database access, so a bad name or PIN returns 400 even for
        // an unknown business.
        var validationErrors = ValidateUserInput(request.DisplayName, request.Pin);

        if (validationErrors.Count > 0)
        {
            return Results.ValidationProblem(validationErrors);
        }

        var businessExists = await BusinessExistsAsync(businessId, db, cancellationToken);
        if (!businessExists)
        {
            return Results.NotFound();
        }

        // Here the terminal id comes from the request body rather than the header.
        var terminalAllowed = await terminalActivation.ValidateRequestAsync(context, businessId, request.TerminalId, cancellationToken);
        if (!terminalAllowed)
        {
            return TerminalActivationRequired();
        }

        // Any existing non-admin local account blocks bootstrap, active or not, owner or not; this
        // is wider than the active-only count shown by GetStatusAsync.
        var ownerExists = await db.Users.AnyAsync(x => x.BusinessId == businessId && !x.IsSystemAdmin && x.WebEmail == null, cancellationToken);
        if (ownerExists)
        {
            return Results.Conflict(new { message = "İlk yetkili daha önce oluşturulmuş." });
        }

        // The IsBusinessOwner flag set here is what later makes the update and delete handlers
        // refuse role changes, deactivation and deletion of this account.
        var user = new AppUser
        {
            BusinessId = businessId,
            DisplayName = request.DisplayName.Trim(),
            Role = UserRole.Owner,
            IsBusinessOwner = true
        };

        // The hash is computed from the user object before it is added, since HashPin takes the
        // user as well as the PIN.
        user.PinHash = auth.HashPin(user, request.Pin);

        db.Users.Add(user);
        // The owner row is committed before session creation, so a conflict from
        // CreateSessionAsync still leaves the owner account in place and a retry will then hit the
        // 409 for an existing owner.
        await db.SaveChangesAsync(cancellationToken);

        (AppSession session, string token) created;
        try
        {
            // May throw for an already signed-in user or for a full terminal quota; both are
            // mapped to 409 responses below.
            created = await auth.CreateSessionAsync(
                user,
                request.TerminalId,
                request.TerminalName,
                db,
                cancellationToken
            );
        }
        catch (UserAlreadySignedInException exception)
        {
            return ActiveSessionConflict(exception);
        }
        catch (TerminalLimitExceededException exception)
        {
            return TerminalLimitConflict(exception);
        }

        // Returns 201 with the new user's location and the same session payload that a normal
        // login produces.
        return Results.Created($"/api/v1/businesses/{businessId}/users/{user.Id}", ToSessionResponse(user, created.session, created.token));
    }

    /// <summary>
    /// Re-checks the PIN of a business owner or manager at the moment of a protected action
    /// (void, cancel, discount etc.). Wrong PINs count towards the lockout of that user's
    /// login account, and every successful check leaves an audit trace.
    /// </summary>
    private static async Task<IResult> VerifyManagerAsync(
        Guid businessId,
        VerifyManagerRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        TerminalActivationService terminalActivation,
        CancellationToken cancellationToken)
    {
        // The PIN format is checked before the terminal and the database, so a malformed PIN never
        // counts as a failed attempt.
        if (!SessionAuthService.IsPinValid(request.Pin))
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["Pin"] = ["PIN 4-6 rakam olmalıdır."]
            });
        }

        var terminalAllowed = await terminalActivation.ValidateRequestAsync(context, businessId, request.TerminalId, cancellationToken);
        if (!terminalAllowed)
        {
            return TerminalActivationRequired();
        }

        // Only active local Owner or Manager accounts can match; any other account, or an id from
        // another business, resolves to null.
        var user = await db.Users.SingleOrDefaultAsync(
            x => x.Id == request.UserId
                && x.BusinessId == businessId
                && x.IsActive
                && x.WebEmail == null
                && (x.Role == UserRole.Owner || x.Role == UserRole.Manager),
            cancellationToken
        );

        // The message deliberately does not reveal whether the account is missing, inactive or
        // of a non-manager role.
        if (user is null)
        {
            return Results.Json(new { message = "İşletme sahibi ya da yönetici seçin." }, statusCode: StatusCodes.Status403Forbidden);
        }

        var now = DateTimeOffset.UtcNow;
        // A locked account is refused before VerifyPin runs, so further guesses during the lockout
        // do not reach the hash check or extend the counter.
        if (SessionAuthService.IsLocked(user, now))
        {
            return Results.Json(new { message = SessionAuthService.LockedMessage(user, now, "PIN") }, statusCode: StatusCodes.Status423Locked);
        }

        // Unlike login, a SuccessRehashNeeded result is not acted on here; any result other than
        // Failed counts as success.
        var result = auth.VerifyPin(user, request.Pin);
        if (result == PasswordVerificationResult.Failed)
        {
            // The operation label passed here separates failures from this flow from login and
            // admin failures in what RecordFailedAttempt writes; the returned flag tells whether
            // this attempt caused the lock.
            var locked = SessionAuthService.RecordFailedAttempt(db, user, now, "manager", request.TerminalName);
            // Saved before returning, so the increased failure count persists even though the
            // request fails.
            await db.SaveChangesAsync(cancellationToken);
            return locked
                ? Results.Json(new { message = SessionAuthService.LockedMessage(user, now, "PIN") }, statusCode: StatusCodes.Status423Locked)
                : Results.Json(new { message = SessionAuthService.WrongSecretMessage(user, "PIN hatalı.") }, statusCode: StatusCodes.Status403Forbidden);
        }

        // A success resets the counter; this change is written by the SaveChangesAsync that also
        // stores the audit event below.
        SessionAuthService.ClearFailedAttempts(user);

        // The unlock is recorded under the signed-in user when there is one; the verified
        // manager is named as the target when they are someone else.
        var signedIn = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        // Worked case: cashier C is signed in and manager M verifies, so the actor is C and the
        // target is M; with no session the actor is M and the target is null; if M verifies on M's
        // own session, the target is also null.
        AuditTrail.Add(
            db,
            businessId,
            signedIn?.UserId ?? user.Id,
            "terminal.connection_unlocked",
            "Terminal",
            null,
            new { TerminalId = request.TerminalId, TerminalName = request.TerminalName },
            targetUserId: signedIn is not null && signedIn.UserId != user.Id ? user.Id : null
        );

        // One save commits both the cleared failure counter and the audit entry.
        await db.SaveChangesAsync(cancellationToken);

        return Results.NoContent();
    }

    /// <summary>
    /// PIN login for a chosen staff account; on success it returns a new session token, with
    /// lockout, rehash and session conflicts handled along the way.
    /// </summary>
    private static async Task<IResult> LoginAsync(
        Guid businessId,
        LoginRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        TerminalActivationService terminalActivation,
        CancellationToken cancellationToken)
    {
        if (!SessionAuthService.IsPinValid(request.Pin))
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["Pin"] = ["PIN 4-6 rakam olmalıdır."]
            });
        }

        // Both the terminal id and the terminal name must pass IsTerminalIdentityValid, but a
        // failure is reported under the TerminalId key either way.
        if (!SessionAuthService.IsTerminalIdentityValid(request.TerminalId)
            || !SessionAuthService.IsTerminalIdentityValid(request.TerminalName))
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["TerminalId"] = ["Terminal bilgisi en fazla 100 karakter olmalıdır."]
            });
        }

        // Filtering by businessId plus requiring an active terminal activation enforces tenant
        // isolation and blocks anonymous probing, while keeping the PIN-only login flow.
        var terminalAllowed = await terminalActivation.ValidateRequestAsync(context, businessId, request.TerminalId, cancellationToken);
        if (!terminalAllowed)
        {
            return TerminalActivationRequired();
        }

        // The user is matched by id within the business, so a valid user id from another business
        // gives 401 rather than a hint that the account exists.
        var user = await db.Users.SingleOrDefaultAsync(
            x => x.Id == request.UserId && x.BusinessId == businessId && x.IsActive && x.WebEmail == null,
            cancellationToken
        );
        if (user is null)
        {
            // An unknown or inactive user gets a plain 401 and no failure is recorded, since there
            // is no account to hold a counter.
            return Results.Unauthorized();
        }

        var now = DateTimeOffset.UtcNow;
        if (SessionAuthService.IsLocked(user, now))
        {
            return Results.Json(new { message = SessionAuthService.LockedMessage(user, now, "PIN") }, statusCode: StatusCodes.Status423Locked);
        }

        var result = auth.VerifyPin(user, request.Pin);
        if (result == PasswordVerificationResult.Failed)
        {
            var locked = SessionAuthService.RecordFailedAttempt(db, user, now, "login", request.TerminalName);
            await db.SaveChangesAsync(cancellationToken);
            // 423 when this wrong PIN reached the lockout threshold, otherwise 401 with the
            // message that WrongSecretMessage builds for the user.
            return locked
                ? Results.Json(new { message = SessionAuthService.LockedMessage(user, now, "PIN") }, statusCode: StatusCodes.Status423Locked)
                : Results.Json(new { message = SessionAuthService.WrongSecretMessage(user, "PIN hatalı.") }, statusCode: StatusCodes.Status401Unauthorized);
        }

        // When the hasher reports that the stored hash uses outdated parameters, the PIN just
        // verified is hashed again and stored.
        if (result == PasswordVerificationResult.SuccessRehashNeeded)
        {
            user.PinHash = auth.HashPin(user, request.Pin);
        }

        SessionAuthService.ClearFailedAttempts(user);
        // Saving before session creation keeps the rehash and the cleared counters even if
        // CreateSessionAsync then throws a conflict.
        await db.SaveChangesAsync(cancellationToken);

        (AppSession session, string token) created;
        try
        {
            created = await auth.CreateSessionAsync(
                user,
                request.TerminalId,
                request.TerminalName,
                db,
                cancellationToken
            );
        }
        catch (UserAlreadySignedInException exception)
        {
            return ActiveSessionConflict(exception);
        }
        catch (TerminalLimitExceededException exception)
        {
            return TerminalLimitConflict(exception);
        }

        return Results.Ok(ToSessionResponse(user, created.session, created.token));
    }

    /// <summary>
    /// Password sign-in for the business's system admin account; it follows the PIN login steps
    /// with a username and password instead of a user id and PIN.
    /// </summary>
    private static async Task<IResult> AdminLoginAsync(
        Guid businessId,
        AdminLoginRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        TerminalActivationService terminalActivation,
        CancellationToken cancellationToken)
    {
        // A missing password becomes an empty string, so the format check and VerifyPin never
        // receive null.
        var password = request.Password ?? string.Empty;

        // The typed username is trimmed and compared case-insensitively, so " ALBETRO" is
        // accepted; a wrong name or bad password format returns 401 before any database or
        // terminal check, and no attempt is counted.
        if (!string.Equals(request.Username?.Trim(), "albetro", StringComparison.OrdinalIgnoreCase)
            || !SessionAuthService.IsSystemAdminPasswordValid(password))
        {
            return Results.Json(new { message = "Kullanıcı adı veya yönetici şifresi hatalı." }, statusCode: StatusCodes.Status401Unauthorized);
        }

        if (!SessionAuthService.IsTerminalIdentityValid(request.TerminalId)
            || !SessionAuthService.IsTerminalIdentityValid(request.TerminalName))
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["TerminalId"] = ["Terminal bilgisi en fazla 100 karakter olmalıdır."]
            });
        }

        var terminalAllowed = await terminalActivation.ValidateRequestAsync(context, businessId, request.TerminalId, cancellationToken);
        if (!terminalAllowed)
        {
            return TerminalActivationRequired();
        }

        // The stored account is then looked up with an exact username match plus the IsSystemAdmin
        // flag, scoped to this business; at most one such row is expected, since
        // SingleOrDefaultAsync throws on more than one.
        var user = await db.Users.SingleOrDefaultAsync(
            x => x.BusinessId == businessId && x.IsSystemAdmin && x.Username == "albetro" && x.IsActive,
            cancellationToken
        );
        if (user is null)
        {
            return Results.Unauthorized();
        }

        var now = DateTimeOffset.UtcNow;
        // The lock label passed here differs from the PIN flows, so the lock message names the
        // password instead of the PIN.
        if (SessionAuthService.IsLocked(user, now))
        {
            return Results.Json(new { message = SessionAuthService.LockedMessage(user, now, "şifre") }, statusCode: StatusCodes.Status423Locked);
        }

        // The admin password is checked through the same VerifyPin and PinHash column that staff
        // PINs use.
        var result = auth.VerifyPin(user, password);
        if (result == PasswordVerificationResult.Failed)
        {
            var locked = SessionAuthService.RecordFailedAttempt(db, user, now, "admin", request.TerminalName);
            await db.SaveChangesAsync(cancellationToken);
            return locked
                ? Results.Json(new { message = SessionAuthService.LockedMessage(user, now, "şifre") }, statusCode: StatusCodes.Status423Locked)
                : Results.Json(new { message = SessionAuthService.WrongSecretMessage(user, "Kullanıcı adı veya yönetici şifresi hatalı.") }, statusCode: StatusCodes.Status401Unauthorized);
        }

        if (result == PasswordVerificationResult.SuccessRehashNeeded)
        {
            user.PinHash = auth.HashPin(user, password);
        }

        SessionAuthService.ClearFailedAttempts(user);
        await db.SaveChangesAsync(cancellationToken);

        try
        {
            // Here the session call and the success response share one try block; the outcome
            // matches the other sign-in handlers.
            var (session, token) = await auth.CreateSessionAsync(user, request.TerminalId, request.TerminalName, db, cancellationToken);
            return Results.Ok(ToSessionResponse(user, session, token));
        }
        catch (UserAlreadySignedInException exception)
        {
            return ActiveSessionConflict(exception);
        }
        catch (TerminalLimitExceededException exception)
        {
            return TerminalLimitConflict(exception);
        }
    }

    /// <summary>
    /// Echoes the current session identified by the bearer token, or 401 when none resolves for
    /// this business.
    /// </summary>
    private static async Task<IResult> GetSessionAsync(
        Guid businessId,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        var principal = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        return principal is null
            ? Results.Unauthorized()
            : Results.Ok(new
            {
                principal.SessionId,
                principal.ExpiresAt,
                User = new { principal.UserId, principal.DisplayName, principal.Role }
            });
    }

    /// <summary>
    /// Periodic terminal check-in: it records device state for the caller's terminal and replies
    /// with the business's catalog revision.
    /// </summary>
    private static async Task<IResult> HeartbeatAsync(
        Guid businessId,
        HeartbeatRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        DeviceHealthRegistry health,
        CancellationToken cancellationToken)
    {
        var principal = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        if (principal is null)
        {
            return Results.Unauthorized();
        }

        // The terminal id, terminal name and display name come from the resolved session, not from
        // the request body; only device details are taken from the client.
        health.Report(
            businessId,
            principal.TerminalId,
            principal.TerminalName,
            request.DeviceMode,
            request.CustomerDisplayExpected,
            request.CustomerDisplayRunning,
            null,
            request.DeviceInventory,
            request.DeviceKind,
            request.WebApp,
            principal.DisplayName,
            request.CustomerDisplayNoSecondScreen
        );

        // The revision is read on every heartbeat and returned in the response.
        var catalogRevision = await CatalogRevision.GetAsync(db, businessId, cancellationToken);
        return Results.Ok(new HeartbeatResponse(catalogRevision));
    }

    /// <summary>
    /// Any valid session of the business may read the device health snapshot; no role check is
    /// made.
    /// </summary>
    private static async Task<IResult> GetDeviceHealthAsync(
        Guid businessId,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        DeviceHealthRegistry health,
        CancellationToken cancellationToken)
    {
        var principal = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        return principal is null ? Results.Unauthorized() : Results.Ok(health.GetForBusiness(businessId));
    }

    private static async Task<IResult> GetSyncHealthAsync(
        Guid businessId,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        // Any signed-in session of the business may read the sync status.
        var principal = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        if (principal is null)
        {
            return Results.Unauthorized();
        }

        // Open the connection before borrowing it for the replication store queries.
        await db.Database.OpenConnectionAsync(cancellationToken);
        // The cast assumes the context runs on the Npgsql provider; the ReplicationStore helpers
        // take a raw NpgsqlConnection.
        var connection = (Npgsql.NpgsqlConnection)db.Database.GetDbConnection();
        try
        {
            // The three reads run one after another on the same open connection.
            var state = await ReplicationStore.ReadStateAsync(connection, cancellationToken);
            var pending = await ReplicationStore.PendingAsync(connection, cancellationToken);
            var conflicts = await ReplicationStore.ConflictCountAsync(connection, cancellationToken);
            // Only whether a last error exists is returned, never the error text itself.
            return Results.Ok(new ReplicationHealthResponse(
                state.Enabled,
                state.Phase,
                state.LastExchangeAt,
                state.LastError is not null,
                pending,
                conflicts
            ));
        }
        catch (Npgsql.PostgresException exception) when (exception.SqlState == Npgsql.PostgresErrorCodes.UndefinedTable)
        {
            // The replication state table does not exist yet: treat it as "not configured."
            return Results.Ok(new ReplicationHealthResponse(false, "None", null, false, 0, 0));
        }
    }

    /// <summary>
    /// Revokes the session behind the bearer token and marks its terminal offline in the device
    /// registry.
    /// </summary>
    private static async Task<IResult> LogoutAsync(
        Guid businessId,
        HttpContext context,
        AlbetroDbContext db,
        DeviceHealthRegistry health,
        CancellationToken cancellationToken)
    {
        // Logout reads the token directly instead of using GetPrincipalAsync, so it only needs a
        // matching session row that is not yet revoked.
        var token = SessionAuthService.ReadBearerToken(context);
        if (token is null)
        {
            return Results.Unauthorized();
        }

        // Only the token hash is stored, so the lookup hashes the presented token and compares
        // hashes.
        var tokenHash = SessionAuthService.HashToken(token);
        // Scoping to the business means a token from another business gets 401 here; no expiry
        // check is made in this query.
        var session = await db.Sessions.SingleOrDefaultAsync(x => x.BusinessId == businessId && x.TokenHash == tokenHash && x.RevokedAt == null, cancellationToken);
        if (session is null)
        {
            return Results.Unauthorized();
        }

        // The terminal is marked offline using the session's stored terminal id.
        health.MarkOffline(businessId, session.TerminalId);
        // Setting RevokedAt is what ends the session; the row itself stays in the table.
        session.RevokedAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(cancellationToken);
        return Results.NoContent();
    }

    /// <summary>
    /// Staff list for the management screen: inactive accounts are included, while deleted, system
    /// admin and web accounts are not.
    /// </summary>
    private static async Task<IResult> GetUsersAsync(
        Guid businessId,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        var principal = await GetManagerAsync(businessId, context, db, auth, cancellationToken);
        if (principal is null)
        {
            return Forbidden();
        }

        var users = await db.Users
            .AsNoTracking()
            .Where(x => x.BusinessId == businessId && !x.IsSystemAdmin && !x.IsDeleted && x.WebEmail == null)
            .OrderByDescending(x => x.IsActive)
            .ThenBy(x => x.DisplayName)
            .Select(x => ToUserResponse(x))
            .ToListAsync(cancellationToken);

        return Results.Ok(users);
    }

    /// <summary>
    /// Comparison key for the "one active user name per business" rule. Letter case is not
    /// significant at login (tolerant matching), so the rule compares case-insensitively too:
    /// two users must not be able to type the same name and be confused with one another.
    /// </summary>
    internal static string NormalizeLoginName(string value)
    {
        return System.Text.RegularExpressions.Regex
            .Replace(value.Trim(), @"\s+", " ")
            .Replace('I', 'ı')
            .Replace('İ', 'i')
            .ToLowerInvariant();
    }

    /// <summary>
    /// True when another active user of the business already carries the same name
    /// (case-insensitive). Pass <paramref name="exceptUserId" /> when editing, so a user
    /// keeping their own name does not collide with themselves.
    /// </summary>
    private static async Task<bool> ActiveUserNameTakenAsync(
        Guid businessId,
        string displayName,
        Guid? exceptUserId,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        // Because the normalisation cannot run in SQL, every candidate name of the business is
        // loaded and compared in memory.
        var target = NormalizeLoginName(displayName);
        var names = await db.Users
            .AsNoTracking()
            .Where(x => x.BusinessId == businessId && !x.IsDeleted && x.IsActive && !x.IsSystemAdmin
                && (exceptUserId == null || x.Id != exceptUserId))
            .Select(x => x.DisplayName)
            .ToListAsync(cancellationToken);

        return names.Any(name => NormalizeLoginName(name) == target);
    }

    /// <summary>
    /// Records the changes of a user update as audit events: a rename or role change, a PIN
    /// reset, and a deactivation or reactivation.
    /// </summary>
    private static void AddUserUpdateAudit(
        AlbetroDbContext db,
        Guid businessId,
        Guid actorUserId,
        AppUser user,
        string previousName,
        UserRole previousRole,
        bool wasActive,
        bool pinChanged)
    {
        // Name and role changes share one event; each previous value is null when that field did
        // not change, for example a rename alone gives PreviousRole null.
        if (previousName != user.DisplayName || previousRole != user.Role)
        {
            AuditTrail.Add(db, businessId, actorUserId, "user.updated", "AppUser", user.Id, new
            {
                user.DisplayName,
                PreviousName = previousName == user.DisplayName ? null : previousName,
                Role = user.Role.ToString(),
                PreviousRole = previousRole == user.Role ? null : previousRole.ToString()
            });
        }

        // Only the fact of a PIN change is audited, never the PIN or its hash.
        if (pinChanged)
        {
            AuditTrail.Add(db, businessId, actorUserId, "user.pin_changed", "AppUser", user.Id, new { user.DisplayName });
        }

        // Activation changes produce a separate event, named for the new state.
        if (wasActive != user.IsActive)
        {
            AuditTrail.Add(
                db,
                businessId,
                actorUserId,
                user.IsActive ? "user.reactivated" : "user.deactivated",
                "AppUser",
                user.Id,
                new { user.DisplayName }
            );
        }
    }

    /// <summary>
    /// Shared 400 response used by create and update when the normalised name is already held by
    /// another active user.
    /// </summary>
    private static IResult DuplicateNameProblem()
    {
        return Results.ValidationProblem(new Dictionary<string, string[]>
        {
            ["displayName"] = ["Bu adda etkin bir kullanıcı zaten var. Girişte ad büyük/küçük harf gözetmeden eşleşir; farklı bir ad seçin."]
        });
    }

    /// <summary>
    /// Creates a non-owner staff account, including optional per-person overrides when the caller
    /// is the owner.
    /// </summary>
    private static async Task<IResult> CreateUserAsync(
        Guid businessId,
        CreateUserRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        var principal = await GetManagerAsync(businessId, context, db, auth, cancellationToken);
        if (principal is null)
        {
            return Forbidden();
        }

        // A business can have only one business owner; it exists from first setup and can
        // only be edited, never created a second time. Reject it with a clear message.
        if (request.Role == UserRole.Owner)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["Role"] = ["İşletme sahibi hesabı ilk kurulumda oluşturulur. Yeni kullanıcı için yönetici, kasiyer, garson, mutfak veya teknisyen rolü seçin."]
            });
        }

        var validationErrors = ValidateUserInput(request.DisplayName, request.Pin);

        if (validationErrors.Count > 0)
        {
            return Results.ValidationProblem(validationErrors);
        }

        // A null except-id means all active users are compared, since a new account has nothing of
        // its own to exclude.
        var nameTaken = await ActiveUserNameTakenAsync(businessId, request.DisplayName, null, db, cancellationToken);
        if (nameTaken)
        {
            return DuplicateNameProblem();
        }

        // A missing overrides list is treated as empty; only a non-empty normalised list triggers
        // the owner-only permission check.
        var normalizedOverrides = SensitiveOverrides.Normalize(request.SensitiveOverrides ?? []);

        // Per-person rights are the business owner's authority. A manager may still create
        // ordinary staff, but cannot hand them an exception.
        if (normalizedOverrides.Count > 0)
        {
            // targetIsOwner is false because the owner role was already rejected above.
            var deniedOverride = OverrideChangeProblem(principal, targetIsOwner: false);
            if (deniedOverride is not null)
            {
                return deniedOverride;
            }
        }

        var user = new AppUser
        {
            BusinessId = businessId,
            DisplayName = request.DisplayName.Trim(),
            Role = request.Role,
            SensitiveOverridesJson = SensitiveOverrides.ToJson(normalizedOverrides)
        };

        // The hash is computed after DisplayName and Role are set, since HashPin is given the
        // whole user.
        user.PinHash = auth.HashPin(user, request.Pin);
        db.Users.Add(user);
        AuditTrail.Add(
            db,
            businessId,
            principal.UserId,
            "user.created",
            "AppUser",
            user.Id,
            normalizedOverrides.Count == 0
                ? (object)new { user.DisplayName, Role = user.Role.ToString() }
                : new { user.DisplayName, Role = user.Role.ToString(), Overrides = AuditOverrides(normalizedOverrides) }
        );
        // A single save writes the new user and the user.created audit event together.
        await db.SaveChangesAsync(cancellationToken);

        return Results.Created($"/api/v1/businesses/{businessId}/users/{user.Id}", ToUserResponse(user));
    }

    /// <summary>The user's open till register name, or null when they have none (or it is unnamed).</summary>
    private static Task<string?> OpenRegisterOfAsync(
        Guid businessId,
        Guid userId,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        // Only open shifts opened by this user count; FirstOrDefaultAsync returns null both when
        // none is open and when the matching shift has no register name.
        return db.CashShifts
            .AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.OpenedByUserId == userId && x.Status == CashShiftStatus.Open)
            .Select(x => x.RegisterName)
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Edits name, role, active state, PIN and per-person overrides of one staff account; every
    /// rule is checked before anything is mutated, then everything is saved in one go.
    /// </summary>
    private static async Task<IResult> UpdateUserAsync(
        Guid businessId,
        Guid userId,
        UpdateUserRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        var principal = await GetManagerAsync(businessId, context, db, auth, cancellationToken);
        if (principal is null)
        {
            return Forbidden();
        }

        // The name is validated here inline, since a PIN is optional on update and
        // ValidateUserInput would require one.
        if (string.IsNullOrWhiteSpace(request.DisplayName) || request.DisplayName.Trim().Length > 120)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["DisplayName"] = ["Ad 1-120 karakter olmalıdır."]
            });
        }

        // A null NewPin means the PIN stays unchanged; only a supplied value must match the PIN
        // format.
        if (request.NewPin is not null && !SessionAuthService.IsPinValid(request.NewPin))
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["NewPin"] = ["Yeni PIN 4-6 rakam olmalıdır."]
            });
        }

        // Deleted and web accounts resolve to 404; system admins are still found here so the next
        // check can answer 403 for them.
        var user = await db.Users.SingleOrDefaultAsync(x => x.Id == userId && x.BusinessId == businessId && !x.IsDeleted && x.WebEmail == null, cancellationToken);

        if (user is null)
        {
            return Results.NotFound();
        }

        // The system admin account is not managed from the staff list.
        if (user.IsSystemAdmin)
        {
            return Forbidden();
        }

        // The business owner's role cannot be changed, and to protect the business, the
        // account cannot be deactivated.
        if (user.IsBusinessOwner && (!request.IsActive || request.Role != UserRole.Owner))
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["Role"] = ["İşletme sahibinin rolü değiştirilemez ve hesabı pasife alınamaz."]
            });
        }

        // The business owner role cannot be taken over by a user retroactively.
        if (!user.IsBusinessOwner && request.Role == UserRole.Owner)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["Role"] = ["İşletme sahibi rolü başka bir kullanıcıya atanamaz."]
            });
        }

        // Holders of the owner role and the change into it are reserved for the business
        // owner: a manager can neither promote an account to owner nor alter an owner account.
        if (user.Role == UserRole.Owner || request.Role == UserRole.Owner)
        {
            if (principal.Role != UserRole.Owner)
            {
                return Results.Json(new { message = "İşletme sahibi hesabını yalnızca işletme sahibi değiştirebilir." }, statusCode: StatusCodes.Status403Forbidden);
            }
        }

        // A user cannot deactivate the account they are signed in with; renaming or changing their
        // own role is not blocked here.
        if (principal.UserId == user.Id && !request.IsActive)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["IsActive"] = ["Açık olan kendi oturumunuzu pasifleştiremezsiniz."]
            });
        }

        // Only reached for Owner-role accounts that are not the business owner, since the business
        // owner was already rejected for these changes.
        if (user.Role == UserRole.Owner
            && (!request.IsActive || request.Role != UserRole.Owner))
        {
            // Counts other active local Owner-role accounts; for example, with no other such
            // account the count is 0 and demoting or deactivating this one is refused.
            var activeOwnerCount = await db.Users.CountAsync(
                x => x.BusinessId == businessId
                    && x.Id != user.Id
                    && x.IsActive
                    && x.WebEmail == null
                    && x.Role == UserRole.Owner,
                cancellationToken
            );

            if (activeOwnerCount == 0)
            {
                return Results.ValidationProblem(new Dictionary<string, string[]>
                {
                    ["Role"] = ["İşletmede en az bir etkin işletme sahibi kalmalıdır."]
                });
            }
        }

        // Two people must never be able to pick the same login name. The account being edited
        // is excluded, so a user may keep their own name.
        if (request.IsActive)
        {
            var nameTaken = await ActiveUserNameTakenAsync(businessId, request.DisplayName, user.Id, db, cancellationToken);
            if (nameTaken)
            {
                return DuplicateNameProblem();
            }
        }

        // True only on an active-to-inactive change; saving an already inactive user again does
        // not check registers.
        var deactivating = user.IsActive && !request.IsActive;
        if (deactivating)
        {
            var openRegister = await OpenRegisterOfAsync(businessId, user.Id, db, cancellationToken);
            if (openRegister is not null)
            {
                return Results.Conflict(new
                {
                    message = $"{user.DisplayName} kullanıcısının açık kasa vardiyası var "
                        + $"({openRegister}). Önce kasayı sayıp vardiyayı kapatın, "
                        + "sonra kullanıcıyı pasifleştirin."
                });
            }
        }

        // Changing someone who holds an open register to a role without the cash-shift
        // permission would strand their shift. The register has to be counted and closed
        // first -- the same rule as deactivation above.
        if (request.Role != user.Role)
        {
            // The policy is loaded only when the role actually changes, and it decides whether the
            // new role still has the CashShift permission.
            var policy = await PermissionGate.GetPolicyAsync(db, businessId, cancellationToken);
            var cashShiftWork = policy.Allows(request.Role, Permission.CashShift);
            if (!cashShiftWork)
            {
                // Example: a cashier with an open register moved to a role without CashShift gets
                // 409; the same move with no open shift goes through.
                var openRegister = await OpenRegisterOfAsync(businessId, user.Id, db, cancellationToken);
                if (openRegister is not null)
                {
                    return Results.Conflict(new
                    {
                        message = $"{user.DisplayName} kullanıcısının açık kasa vardiyası var "
                            + $"({openRegister}). Yeni rolün kasa yetkisi yok; "
                            + "önce kasayı sayıp vardiyayı kapatın, sonra rolünü değiştirin."
                    });
                }
            }
        }

        // A null overrides field in the request means "keep the current overrides", so only a
        // supplied list can count as a change.
        var currentOverrides = SensitiveOverrides.Parse(user.SensitiveOverridesJson);
        var requestedOverrides = request.SensitiveOverrides is null
            ? currentOverrides
            : SensitiveOverrides.Normalize(request.SensitiveOverrides);
        var overridesChanged = !SensitiveOverrides.SameAs(currentOverrides, requestedOverrides);
        if (overridesChanged)
        {
            // The target counts as owner if it is the business owner, currently has the Owner
            // role, or is being given it.
            var deniedOverride = OverrideChangeProblem(
                principal,
                user.IsBusinessOwner || user.Role == UserRole.Owner || request.Role == UserRole.Owner);
            if (deniedOverride is not null)
            {
                return deniedOverride;
            }
        }

        // The previous name is captured BEFORE the mutation below overwrites it.
        var previousName = user.DisplayName;
        var previousRole = user.Role;
        var wasActive = user.IsActive;

        if (overridesChanged)
        {
            // The overrides event records both the before and after lists, and it is written ahead
            // of the general update events.
            user.SensitiveOverridesJson = SensitiveOverrides.ToJson(requestedOverrides);
            AuditTrail.Add(
                db,
                businessId,
                principal.UserId,
                "user.sensitive_overrides_changed",
                "AppUser",
                user.Id,
                new
                {
                    user.DisplayName,
                    Before = AuditOverrides(currentOverrides),
                    After = AuditOverrides(requestedOverrides)
                }
            );
        }

        // The stored name is trimmed, matching how create stores it.
        user.DisplayName = request.DisplayName.Trim();
        user.Role = request.Role;
        user.IsActive = request.IsActive;
        if (request.NewPin is not null)
        {
            // Setting a new PIN also clears failed attempts, which serves as a manual unlock of a
            // locked account.
            user.PinHash = auth.HashPin(user, request.NewPin);
            SessionAuthService.ClearFailedAttempts(user);
        }

        // PIN change is passed as a flag, so the audit records only that a PIN was set.
        AddUserUpdateAudit(db, businessId, principal.UserId, user, previousName, previousRole, wasActive, request.NewPin is not null);

        // Every open session of the user is revoked whenever the saved state is inactive, so
        // sessions of an already inactive account are swept too.
        if (!request.IsActive)
        {
            var sessionsToRevoke = await db.Sessions.Where(x => x.UserId == user.Id && x.RevokedAt == null).ToListAsync(cancellationToken);
            foreach (var session in sessionsToRevoke)
            {
                session.RevokedAt = DateTimeOffset.UtcNow;
            }
        }

        // One save commits the user changes, the audit events and any session revocations
        // together.
        await db.SaveChangesAsync(cancellationToken);
        return Results.Ok(ToUserResponse(user));
    }

    /// <summary>
    /// Soft-deletes a staff account: the row is kept and flagged, and its open sessions are
    /// revoked.
    /// </summary>
    private static async Task<IResult> DeleteUserAsync(
        Guid businessId,
        Guid userId,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        var principal = await GetManagerAsync(businessId, context, db, auth, cancellationToken);
        if (principal is null)
        {
            return Forbidden();
        }

        // Already deleted or web accounts give 404, so deleting twice returns 404 the second time.
        var user = await db.Users.SingleOrDefaultAsync(x => x.Id == userId && x.BusinessId == businessId && !x.IsDeleted && x.WebEmail == null, cancellationToken);

        if (user is null)
        {
            return Results.NotFound();
        }

        // The system admin is not managed from the staff list, and the business owner
        // account cannot be deleted.
        if (user.IsSystemAdmin)
        {
            return Forbidden();
        }

        if (user.IsBusinessOwner)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["userId"] = ["İşletme sahibi hesabı silinemez."]
            });
        }

        // A signed-in manager cannot delete their own account.
        if (principal.UserId == user.Id)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["userId"] = ["Açık olan kendi kullanıcı hesabınızı silemezsiniz."]
            });
        }

        // An open till register is bound to its opener; deleting the opener would strand it.
        // The register has to be counted and closed first.
        var openRegister = await OpenRegisterOfAsync(businessId, user.Id, db, cancellationToken);
        if (openRegister is not null)
        {
            return Results.Conflict(new
            {
                message = $"{user.DisplayName} kullanıcısının açık kasa vardiyası var "
                    + $"({openRegister}). Önce kasayı sayıp vardiyayı kapatın, "
                    + "sonra kullanıcıyı silin."
            });
        }

        // The account is both deactivated and flagged deleted, so it drops out of the login
        // picker, the staff list and name uniqueness checks.
        user.IsActive = false;
        user.IsDeleted = true;
        user.DeletedAt = DateTimeOffset.UtcNow;
        user.UpdatedAt = DateTimeOffset.UtcNow;
        // The audit entry keeps the name and role, since the row no longer appears in listings.
        AuditTrail.Add(db, businessId, principal.UserId, "user.deleted", "AppUser", user.Id, new { user.DisplayName, Role = user.Role.ToString() });

        // Revocation covers every unrevoked session of the user across all terminals.
        var sessions = await db.Sessions.Where(x => x.UserId == user.Id && x.RevokedAt == null).ToListAsync(cancellationToken);
        foreach (var session in sessions)
        {
            session.RevokedAt = DateTimeOffset.UtcNow;
        }

        // The deletion flags, the audit event and the revocations are saved together.
        await db.SaveChangesAsync(cancellationToken);
        return Results.NoContent();
    }

    /// <summary>
    /// Collects errors keyed by lowercase field name; an empty dictionary means the input is valid
    /// and callers check its Count.
    /// </summary>
    private static Dictionary<string, string[]> ValidateUserInput(string displayName, string pin)
    {
        var errors = new Dictionary<string, string[]>();
        // IsNullOrWhiteSpace also covers null, and the length limit applies to the trimmed name,
        // so a 121-character name padded with spaces is still rejected only if the trimmed form
        // exceeds 120.
        if (string.IsNullOrWhiteSpace(displayName) || displayName.Trim().Length > 120)
        {
            errors["displayName"] = ["Ad 1-120 karakter olmalıdır."];
        }

        if (!SessionAuthService.IsPinValid(pin))
        {
            errors["pin"] = ["PIN 4-6 rakam olmalıdır."];
        }

        return errors;
    }

    /// <summary>
    /// Returns the session's principal only when the Management permission is granted; null covers
    /// both "no session" and "lacking permission", which callers turn into the same 403.
    /// </summary>
    private static async Task<SessionPrincipal?> GetManagerAsync(
        Guid businessId,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        // Managing staff requires the signed-in session to hold the Management permission.
        var principal = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        // The principal is passed on as found, even when no session resolved; PermissionGate
        // decides the outcome for that case.
        var allowed = await PermissionGate.AllowsAsync(db, businessId, principal, Permission.Management, cancellationToken);
        return allowed ? principal : null;
    }

    /// <summary>
    /// Shared 403 body for management endpoints; it is used both for missing permission and for
    /// actions on the system admin account.
    /// </summary>
    private static IResult Forbidden()
    {
        return Results.Json(
            new
            {
                message = "Bu işlem için işletme sahibi veya yönetici oturumu gerekir."
            },
            statusCode: StatusCodes.Status403Forbidden
        );
    }

    /// <summary>
    /// Builds the 409 text from the terminal name the exception carries, naming where the user is
    /// already signed in.
    /// </summary>
    private static IResult ActiveSessionConflict(UserAlreadySignedInException exception)
    {
        return Results.Conflict(new
        {
            message = $"Bu kullanıcı {exception.TerminalName} terminalinde zaten açık. Önce o terminalden oturumu kapatın veya bağlantı kesildiyse 90 saniye bekleyin."
        });
    }

    /// <summary>
    /// Besides the message, the body carries a machine-readable code and the terminal limit so a
    /// client can react without parsing text.
    /// </summary>
    private static IResult TerminalLimitConflict(TerminalLimitExceededException exception)
    {
        return Results.Conflict(new
        {
            message = exception.Message,
            code = "terminal_limit_exceeded",
            maxTerminals = exception.MaxTerminals
        });
    }

    /// <summary>
    /// The code field lets a client tell a terminal that needs activation apart from other 403
    /// responses.
    /// </summary>
    private static IResult TerminalActivationRequired()
    {
        return Results.Json(
            new
            {
                message = "Bu Terminal henüz etkinleştirilmemiş veya yetkisi iptal edilmiş.",
                code = "terminal_activation_required"
            },
            statusCode: StatusCodes.Status403Forbidden
        );
    }

    /// <summary>
    /// A business counts as existing only while it is active.
    /// </summary>
    private static async Task<bool> BusinessExistsAsync(Guid businessId, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        return await db.Businesses.AnyAsync(x => x.Id == businessId && x.IsActive, cancellationToken);
    }

    private static SessionResponse ToSessionResponse(AppUser user, AppSession session, string token)
    {
        // IsLocked is false, since a session is built only after the secret was accepted.
        return new SessionResponse(
            token,
            session.ExpiresAt,
            new LoginUserResponse(user.Id, user.DisplayName, user.Role, false, OverridesOrNull(user.SensitiveOverridesJson))
        );
    }

    private static UserResponse ToUserResponse(AppUser user)
    {
        // Failed attempts are reported as EffectiveFailedAttempts at this moment, so the number
        // may differ from the stored counter; LockedUntil is passed through as stored.
        return new UserResponse(
            user.Id,
            user.DisplayName,
            user.Role,
            user.IsBusinessOwner,
            user.IsActive,
            SessionAuthService.EffectiveFailedAttempts(user, DateTimeOffset.UtcNow),
            user.LockedUntil,
            user.CreatedAt,
            OverridesOrNull(user.SensitiveOverridesJson)
        );
    }

    /// <summary>The overrides object for an audit event's payload.</summary>
    private static object[] AuditOverrides(IReadOnlyList<SensitiveOverride> overrides)
    {
        // Each override becomes a flat object with enum values as strings; a missing Mode becomes
        // null.
        return overrides
            .Select(x => (object)new
            {
                Operation = x.Operation.ToString(),
                Mode = x.Mode?.ToString(),
                x.CanApprove
            })
            .ToArray();
    }

    private static IReadOnlyList<SensitiveOverride>? OverridesOrNull(string? json)
    {
        // An empty override list is returned as null, so responses carry null instead of an empty
        // array for users without overrides.
        var overrides = SensitiveOverrides.Parse(json);
        return overrides.Count == 0 ? null : overrides;
    }

    /// <summary>
    /// Personal sensitive rights are owner-only. A manager may still create ordinary users
    /// and view staff, but cannot hand or change rights, and the owner gets none.
    /// </summary>
    private static IResult? OverrideChangeProblem(SessionPrincipal principal, bool targetIsOwner)
    {
        // The caller's role is checked first, so a manager gets 403 even when the target is the
        // owner.
        if (principal.Role != UserRole.Owner)
        {
            return Results.Json(
                new { message = "Kişiye özel yetkileri yalnız işletme sahibi değiştirebilir." },
                statusCode: StatusCodes.Status403Forbidden);
        }

        // An owner caller still gets 400 when the target is owner-level, since such accounts take
        // no overrides.
        if (targetIsOwner)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["SensitiveOverrides"] = ["İşletme sahibine kişiye özel yetki verilmez; sahip her işlemi yapar ve onay verir."]
            });
        }

        // Null means the override change may go ahead.
        return null;
    }
}
