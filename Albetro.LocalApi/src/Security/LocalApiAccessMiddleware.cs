/*
 * Middleware that decides, for each request, whether it may reach the rest of the pipeline, and
 * otherwise writes a JSON error itself. In cloud mode it first refuses paths that only the on-site
 * server serves, and lets the exact replication exchange and health paths through. Next, it
 * refuses payment and shift writes arriving over the relay from a web surface. After that,
 * ResolvePolicy maps path and method to an access kind: Public passes, LocalServer needs a trusted
 * server request, Device needs a valid terminal, and Session needs a signed-in user whose role
 * fits.
 */
using Microsoft.AspNetCore.Http;
using System.Text.RegularExpressions;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Security;

/// <summary>
/// Middleware with a primary constructor; the cloud flag is read from configuration once, when the
/// instance is built, not per request.
/// </summary>
public sealed class LocalApiAccessMiddleware(RequestDelegate next, IConfiguration configuration)
{
    /// <summary>
    /// Matches only lowercase hex in the business id, so callers lowercase the path first. The
    /// trailing group makes a name match only as a whole segment: "/printers/x" matches,
    /// "/printers-x" does not.
    /// </summary>
    private static readonly Regex CloudClosedPath = new(
        @"^/api/v1/businesses/[0-9a-f-]{36}/(backups|cloud-backups|cloud|printers|printer-assignments|print-jobs|terminal-print|updates|terminal-updates|fiscal-pos|beko-x30|customer-display)(/|$)",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// In cloud mode these accommodation paths stay readable; IsCloudClosed applies this pattern
    /// only to methods other than GET and HEAD.
    /// </summary>
    private static readonly Regex CloudReadOnlyPath = new(
        @"^/api/v1/businesses/[0-9a-f-]{36}/accommodation/kbs(/|$)",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Tested against the raw path, so the id class allows upper-case hex, and the anchored end
    /// means a trailing slash does not match.
    /// </summary>
    private static readonly Regex ReplicationPath = new(
        @"^/api/v1/businesses/[0-9a-fA-F-]{36}/replication/(exchange|health)$",
        RegexOptions.CultureInvariant);

    private readonly bool _cloud = DeploymentMode.IsCloud(configuration);

    // Hesap kasada kesilir; garson ekranı ödeme alamaz veya kasa vardiyası açamaz.
    // UI'ın orada gizlediği aynı yüzeyler sunucuda da kapalıdır.
    internal static bool IsRegisterOnly(HttpRequest request)
    {
        // Reads never count as register-only, whatever the path.
        if (HttpMethods.IsGet(request.Method) || HttpMethods.IsHead(request.Method))
            return false;
        // Trailing slashes are trimmed and the path is lowercased before matching; a null path
        // becomes empty and never matches.
        return RegisterOnlyPath.IsMatch(request.Path.Value?.TrimEnd('/').ToLowerInvariant() ?? string.Empty);
    }

    internal const string RegisterOnlyMessage = "Hesap kasada alınır; garson ekranından ödeme alınmaz.";

    /// <summary>
    /// Lists the same seven roles as AllSessionRoles but is a separate array instance.
    /// </summary>
    private static readonly UserRole[] AllSignedInRoles =
    [
        UserRole.Owner, UserRole.Manager, UserRole.Cashier, UserRole.Waiter,
        UserRole.Kitchen, UserRole.Technician, UserRole.Housekeeper
    ];

    /// <summary>
    /// GrantedSalesAccessAsync tests this exact array instance by reference, so only policies built
    /// with OperationalRoles itself get the permission-based fallback.
    /// </summary>
    private static readonly UserRole[] OperationalRoles =
    [
        UserRole.Owner, UserRole.Manager, UserRole.Cashier, UserRole.Waiter
    ];

    private static readonly UserRole[] CashRoles =
    [
        UserRole.Owner, UserRole.Manager, UserRole.Cashier
    ];

    private static readonly UserRole[] ManagerRoles =
    [
        UserRole.Owner, UserRole.Manager
    ];

    private static readonly UserRole[] ConfigRoles =
    [
        UserRole.Owner, UserRole.Manager, UserRole.Technician
    ];

    private static readonly UserRole[] AllSessionRoles =
    [
        UserRole.Owner, UserRole.Manager, UserRole.Cashier, UserRole.Waiter,
        UserRole.Kitchen, UserRole.Technician, UserRole.Housekeeper
    ];

    private static readonly UserRole[] SupportRoles =
    [
        UserRole.Owner, UserRole.Manager, UserRole.Cashier,
        UserRole.Waiter, UserRole.Technician
    ];

    /// <summary>
    /// Matches check payment, refund, discount, close, move and split actions, and anything under
    /// payments, beko-x30 or cash-shifts. IsRegisterOnly only consults it for non-GET, non-HEAD
    /// methods.
    /// </summary>
    private static readonly Regex RegisterOnlyPath = new(
        @"^/api/v1/businesses/[0-9a-f-]{36}/(checks/[0-9a-f-]{36}/(payments|cash-payment-and-close|beko-x30/card-payment|fiscal-pos/card-payment|bank-transfer|refund|refunds/.+|discount|close-zero|move-to-room|equal-split)|payments/.+|beko-x30/.+|cash-shifts/.+)$",
        RegexOptions.CultureInvariant);
    internal const string CloudClosedMessage = "Bu işlem işletmedeki Server'da yapılır.";

    /// <summary>
    /// Sent as the error field so a client can tell a session ended by a newer login apart from a
    /// plain missing session.
    /// </summary>
    public const string SessionReplacedError = "session_replaced";

    /// <summary>
    /// The db and service parameters are resolved per request by the middleware invoker. The checks
    /// run in a fixed order: cloud closures and the replication bypass come before any policy is
    /// resolved.
    /// </summary>
    public async Task InvokeAsync(
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService sessionAuth,
        TerminalActivationService terminalActivation)
    {
        // Answers 409 with error code "cloud_unavailable" rather than a permission error.
        if (_cloud && IsCloudClosed(context.Request))
        {
            await WriteJsonAsync(context, StatusCodes.Status409Conflict, CloudClosedMessage, "cloud_unavailable");
            return;
        }

        // Şube↔hub replikasyonu terminal cihaz/oturum taşımaz; Cloud'da yalnız tam
        // exchange/health yolu doğrudan geçer.
        if (_cloud && RelayEndpoint.IsReplication(context) && IsReplicationPath(context.Request.Path.Value))
        {
            await next(context);
            return;
        }

        // The pattern "is not { Surface: null }" is true when there is no web identity at all or
        // when its Surface is set. So relayed requests are refused here unless they carry an
        // identity with a null Surface.
        if (RelayEndpoint.IsRelayed(context)
            && RelayWebIdentity.From(context) is not { Surface: null }
            && IsRegisterOnly(context.Request))
        {
            await WriteForbiddenAsync(context, RegisterOnlyMessage);
            return;
        }

        var policy = ResolvePolicy(context.Request);
        if (policy.Kind == AccessKind.Public)
        {
            await next(context);
            return;
        }

        // No user or device check applies here; only the server-request test decides.
        if (policy.Kind == AccessKind.LocalServer)
        {
            if (!TerminalActivationService.IsTrustedServerRequest(context))
            {
                await WriteForbiddenAsync(context, "Bu işlem yalnızca Albetro Server bilgisayarında yapılabilir.");
                return;
            }

            await next(context);
            return;
        }

        if (policy.Kind == AccessKind.Device)
        {
            // A relayed web surface may list login users for its own business without terminal
            // activation. Everything else needs ValidateDeviceAsync to succeed. BusinessId is null
            // for system/info and GET on the businesses root.
            if (!IsStaffLoginUsers(context, policy.BusinessId)
                && !await terminalActivation.ValidateDeviceAsync(context, policy.BusinessId, context.RequestAborted))
            {
                await WriteUnauthorizedAsync(context, "Terminal etkinleştirmesi veya cihaz kimliği geçersiz.");
                return;
            }

            await next(context);
            return;
        }

        // Public, LocalServer and Device returned above, so only Session policies arrive here, and
        // their factory always sets a Guid.
        if (policy.BusinessId is not { } businessId)
        {
            await WriteForbiddenAsync(context, "İşletme kapsamı belirlenemedi.");
            return;
        }

        var principal = await sessionAuth.GetPrincipalAsync(context, businessId, db, context.RequestAborted);
        if (principal is null)
        {
            // Runs only after the principal lookup fails, to pick between the session_replaced 401
            // and the generic 401.
            var wasReplaced = await sessionAuth.IsReplacedAsync(context, businessId, db, context.RequestAborted);
            if (wasReplaced)
            {
                await WriteJsonAsync(context, StatusCodes.Status401Unauthorized,
                    "Bu kullanıcıyla başka bir pencerede ya da cihazda giriş yapıldı; burada sürdürmek için PIN ile yeniden girin.",
                    SessionReplacedError);
                return;
            }

            await WriteUnauthorizedAsync(context, "Bu işlem için kullanıcı oturumu açılmalıdır.");
            return;
        }

        // The role list is checked first. The database-backed permission lookup runs only when the
        // role is not listed.
        var allowed = policy.Roles.Contains(principal.Role)
            || await GrantedSalesAccessAsync(policy, principal, businessId, db, context.RequestAborted);
        if (!allowed)
        {
            await WriteForbiddenAsync(context, "Kullanıcı rolünüz bu işlem için yetkili değildir.");
            return;
        }

        await next(context);
    }

    // Operasyon yollarında rolü listede olmayan kullanıcıya, rol izinlerinde sipariş veya
    // ödeme yetkisi varsa aynı yol sunucuda da açılır.
    static async Task<bool> GrantedSalesAccessAsync(
        AccessPolicy policy,
        SessionPrincipal principal,
        Guid businessId,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        // Only the default operational policy qualifies. Lists with the same members but a
        // different instance return false without reading permissions.
        if (!ReferenceEquals(policy.Roles, OperationalRoles)) return false;
        var rolePolicy = await PermissionGate.GetPolicyAsync(db, businessId, cancellationToken);
        // Either the Orders or the Payments permission is enough for the role to pass.
        return rolePolicy.Allows(principal.Role, Permission.Orders)
            || rolePolicy.Allows(principal.Role, Permission.Payments);
    }

    /// <summary>
    /// Rules are tried top to bottom and the first match wins, so moving a rule can change access.
    /// For example, POST "/api/v1/businesses/{id}/checks/{checkId}/payments" gives path2
    /// "checks/{checkId}/payments". IsPaymentPath and IsWaiterPaymentRequestPath are both true, so
    /// it skips CashRoles and ends with OperationalRoles.
    /// </summary>
    private static AccessPolicy ResolvePolicy(HttpRequest request)
    {
        // The trimmed original-case path is kept for slicing out the business id; the lowercased
        // copy is used for the prefix tests.
        var path = request.Path.Value?.TrimEnd('/') ?? string.Empty;
        var lower = path.ToLowerInvariant();
        // Anything outside /api/v1 goes straight through with no check.
        if (!lower.StartsWith("/api/v1", StringComparison.Ordinal))
            return AccessPolicy.Public;
        if (lower is "/api/v1/terminal-activation" or "/api/v1/terminal-activation/status")
            return AccessPolicy.Public;
        if (lower == "/api/v1/activation")
            return AccessPolicy.LocalServer;
        if (lower == "/api/v1/system/info")
            return AccessPolicy.Device(null);
        if (lower == "/api/v1/system/tls")
            return AccessPolicy.Public;
        // Any /api/v1 path not named above and outside /businesses defaults to server-only.
        if (!lower.StartsWith("/api/v1/businesses", StringComparison.Ordinal))
            return AccessPolicy.LocalServer;

        // From "/api/v1/businesses/{id}/orders/" this yields "{id}/orders"; both leading and
        // trailing slashes are removed.
        var relativePath = path["/api/v1/businesses".Length..].Trim('/');
        // On the businesses root, POST is server-only; other methods need only a valid device,
        // with no business scope.
        if (relativePath.Length == 0)
            return HttpMethods.IsPost(request.Method) ? AccessPolicy.LocalServer : AccessPolicy.Device(null);

        var firstSeparator = relativePath.IndexOf('/');
        var businessSegment = firstSeparator < 0 ? relativePath : relativePath[..firstSeparator];
        // A first segment that is not a Guid, such as "/api/v1/businesses/abc/x", falls back to
        // server-only.
        if (!Guid.TryParse(businessSegment, out var businessId))
            return AccessPolicy.LocalServer;

        // Only the part after the business id is lowercased for the rules below; an empty
        // remainder means the business resource itself.
        var path2 = firstSeparator < 0 ? string.Empty : relativePath[(firstSeparator + 1)..].ToLowerInvariant();
        if (path2.Length == 0)
            return AccessPolicy.Device(businessId);
        if (path2.StartsWith("room-guest/", StringComparison.Ordinal))
            return AccessPolicy.Public;

        if (path2 is "auth/status" or "auth/login-users" or "auth/bootstrap-owner" or "auth/login" or "auth/verify-manager" or "auth/admin-login")
            return AccessPolicy.Device(businessId);
        if (path2.StartsWith("terminal-print/", StringComparison.Ordinal))
            return AccessPolicy.Device(businessId);
        if (path2.StartsWith("terminal-updates/", StringComparison.Ordinal)
            && HttpMethods.IsGet(request.Method))
            return AccessPolicy.Device(businessId);
        // GET on the customer display state is server-only, while other methods on it reach the
        // Session rule for OperationalRoles further down.
        if (path2 == "customer-display/state"
            && HttpMethods.IsGet(request.Method))
            return AccessPolicy.LocalServer;
        if (path2.StartsWith("customer-display/product-image/", StringComparison.Ordinal)
            && HttpMethods.IsGet(request.Method))
            return AccessPolicy.LocalServer;
        if (path2 is "auth/session" or "auth/heartbeat" or "auth/logout")
            return AccessPolicy.Session(businessId, AllSignedInRoles);
        if (path2.StartsWith("kitchen/tickets", StringComparison.Ordinal))
            return AccessPolicy.Session(businessId, AllSignedInRoles);
        if (path2 is "order-alerts" && HttpMethods.IsGet(request.Method))
            return AccessPolicy.Session(businessId, AllSignedInRoles);
        if (path2 is "stock-alerts" && HttpMethods.IsGet(request.Method))
            return AccessPolicy.Session(businessId, AllSignedInRoles);
        // Kat hizmetlisi oda bakım durumunu okuyabilir.
        if ((path2 == "accommodation/housekeeping"
             || (path2.StartsWith("accommodation/rooms/", StringComparison.Ordinal)
                 && path2.EndsWith("/housekeeping", StringComparison.Ordinal)))
            || ((path2 == "accommodation/module" || path2 == "role-permissions") && HttpMethods.IsGet(request.Method)))
            return AccessPolicy.Session(businessId, AllSignedInRoles);
        if (path2 == "push-subscription")
            return AccessPolicy.Session(businessId, OperationalRoles);
        // This GET rule for printer-assignments and preparation-groups must stay before the
        // ConfigRoles rule, which would otherwise catch reads too.
        if (path2 == "health/devices" || path2 == "health/sync" || path2 == "printers/installed"
            || path2 == "license/status"
            || ((path2 == "printer-assignments" || path2 == "preparation-groups") && HttpMethods.IsGet(request.Method)))
            return AccessPolicy.Session(businessId, AllSignedInRoles);
        if (path2 == "printer-assignments" || path2.StartsWith("printer-assignments/", StringComparison.Ordinal)
            || path2 == "preparation-groups" || path2.StartsWith("preparation-groups/", StringComparison.Ordinal)
            || path2.StartsWith("preparation-group-printers/", StringComparison.Ordinal))
            return AccessPolicy.Session(businessId, ConfigRoles);
        // Prefix pairs such as "users" and "users/" match the exact segment and its children but
        // not names that only start the same, such as "users-x".
        if (path2 == "setup" || path2.StartsWith("setup/", StringComparison.Ordinal)
            /* Kurulum durumu/aktarımı PIN'li yöneticiyle de alınabilsin: terminale fiziksel erişim ŞART değil. */
            || path2 == "users" || path2.StartsWith("users/", StringComparison.Ordinal)
            || path2 == "backups" || path2.StartsWith("backups/", StringComparison.Ordinal)
            || path2 == "cloud-backups" || path2.StartsWith("cloud-backups/", StringComparison.Ordinal)
            || path2 == "updates" || path2.StartsWith("updates/", StringComparison.Ordinal)
            || path2 == "cloud" || path2.StartsWith("cloud/", StringComparison.Ordinal)
            || path2 == "license" || path2.StartsWith("license/", StringComparison.Ordinal))
            return AccessPolicy.Session(businessId, ManagerRoles);
        if (path2.StartsWith("print-jobs/", StringComparison.Ordinal))
        {
            // Yeniden basım yönetici yetkisi ister.
            var modifies = path2.EndsWith("/reprint", StringComparison.Ordinal);
            // Only paths ending in "/reprint" need a manager; other print-job paths stay open to
            // operational roles.
            return AccessPolicy.Session(businessId, modifies ? ManagerRoles : OperationalRoles);
        }
        // Any signed-in role may read settings, but only config roles may change them.
        if (path2 == "settings")
            return AccessPolicy.Session(businessId,
                HttpMethods.IsGet(request.Method)
                    ? AllSignedInRoles
                    : ConfigRoles);
        if (path2 == "support" || path2.StartsWith("support/", StringComparison.Ordinal))
            return AccessPolicy.Session(businessId, SupportRoles);
        if (path2 == "customer-display/state")
            return AccessPolicy.Session(businessId, OperationalRoles);

        // Only the exact "catalog" path is operational here. Other catalog paths that do not start
        // with "catalog/import/" fall through to the default at the end.
        if (path2 == "catalog")
            return AccessPolicy.Session(businessId, OperationalRoles);
        if (path2.StartsWith("catalog/import/", StringComparison.Ordinal))
            return AccessPolicy.Session(businessId, ManagerRoles);
        // Writes to categories, products, service areas or points need a manager. GETs on these
        // paths continue and end with OperationalRoles.
        if (IsCatalogOrServiceConfiguration(path2) && !HttpMethods.IsGet(request.Method))
            return AccessPolicy.Session(businessId, ManagerRoles);
        if (path2 == "service-areas")
            return AccessPolicy.Session(businessId, OperationalRoles);

        if (path2.StartsWith("reports/", StringComparison.Ordinal))
            return AccessPolicy.Session(businessId, AllSessionRoles);
        // Must stay before the cash-shifts prefix rule, so waiters can still read whether a shift
        // is open.
        if (path2 == "cash-shifts/current/status")
            return AccessPolicy.Session(businessId, OperationalRoles);
        // Payment paths a waiter may request are left out of CashRoles and drop to the operational
        // default, where register-only checks in InvokeAsync still apply to relayed surfaces.
        if (path2.StartsWith("cash-shifts", StringComparison.Ordinal) || (IsPaymentPath(path2) && !IsWaiterPaymentRequestPath(path2)))
            return AccessPolicy.Session(businessId, CashRoles);
        return AccessPolicy.Session(businessId, OperationalRoles);
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the "/open-check" exclusion applies only to
    /// service-points paths. "service-points/x/open-check" returns false, but
    /// "products/x/open-check" returns true.
    /// </summary>
    private static bool IsCatalogOrServiceConfiguration(string relativePath)
    {
        return relativePath == "categories"
               || relativePath.StartsWith("categories/", StringComparison.Ordinal)
               || relativePath == "products"
               || relativePath.StartsWith("products/", StringComparison.Ordinal)
               || relativePath == "service-areas"
               || relativePath.StartsWith("service-areas/", StringComparison.Ordinal)
               || (relativePath == "service-points"
                   || relativePath.StartsWith("service-points/", StringComparison.Ordinal))
                  && !relativePath.EndsWith("/open-check", StringComparison.Ordinal);
    }

    private static bool IsPaymentPath(string relativePath)
    {
        // Substring tests match anywhere in the path, so "checks/{id}/payments/{pid}" counts as a
        // payment path.
        return relativePath.Contains("/payments", StringComparison.Ordinal)
               || relativePath.StartsWith("payments/", StringComparison.Ordinal)
               || relativePath.EndsWith("/cash-payment-and-close", StringComparison.Ordinal)
               || relativePath.Contains("/beko-x30/", StringComparison.Ordinal)
               || relativePath == "beko-x30/status"
               || relativePath == "beko-x30/reconnect"
               || relativePath.Contains("/bank-transfer", StringComparison.Ordinal);
    }
    /// <summary>
    /// Exact endings are used here, so "checks/{id}/payments" counts but
    /// "checks/{id}/payments/{pid}" does not, and the latter stays CashRoles.
    /// </summary>
    private static bool IsWaiterPaymentRequestPath(string relativePath)
        => relativePath.EndsWith("/cash-payment-and-close", StringComparison.Ordinal)
           || relativePath.EndsWith("/payments", StringComparison.Ordinal)
           || relativePath == "payments/approval-check"
           || relativePath.EndsWith("/beko-x30/card-payment", StringComparison.Ordinal)
           || relativePath.Contains("/bank-transfer", StringComparison.Ordinal);

    private static Task WriteUnauthorizedAsync(HttpContext context, string message)
        => WriteJsonAsync(context, StatusCodes.Status401Unauthorized, message);

    /// <summary>
    /// True only for GET on a path ending in "/auth/login-users", from a relayed web identity with
    /// a surface, whose business equals the policy's business. A null businessId always gives
    /// false.
    /// </summary>
    internal static bool IsStaffLoginUsers(HttpContext context, Guid? businessId)
        => RelayWebIdentity.From(context) is { Surface: not null } identity
           && businessId is { } tenant && identity.BusinessId == tenant
           && HttpMethods.IsGet(context.Request.Method)
           && context.Request.Path.Value?.TrimEnd('/').EndsWith("/auth/login-users",
               StringComparison.OrdinalIgnoreCase) == true;

    internal static bool IsCloudClosed(HttpRequest request)
    {
        // Lowercasing here lets upper-case ids and segment names match the lowercase-only
        // patterns.
        var path = request.Path.Value?.TrimEnd('/').ToLowerInvariant() ?? string.Empty;
        return CloudClosedPath.IsMatch(path)
               || (!HttpMethods.IsGet(request.Method) && !HttpMethods.IsHead(request.Method)
                   && CloudReadOnlyPath.IsMatch(path));
    }

    internal static bool IsReplicationPath(string? path)
        => ReplicationPath.IsMatch(path ?? string.Empty);

    private static Task WriteForbiddenAsync(HttpContext context, string message)
        => WriteJsonAsync(context, StatusCodes.Status403Forbidden, message);

    /// <summary>
    /// The status code is set before the body is written, and the body has only message unless an
    /// error code is given.
    /// </summary>
    private static async Task WriteJsonAsync(
        HttpContext context,
        int statusCode,
        string message,
        string? error = null)
    {
        context.Response.StatusCode = statusCode;
        object payload = error is null ? new { message } : new { error, message };
        await context.Response.WriteAsJsonAsync(payload, context.RequestAborted);
    }

    /// <summary>
    /// Public and LocalServer are shared single instances. Non-session kinds carry an empty role
    /// list, so the Roles.Contains check is only reached for Session.
    /// </summary>
    private sealed record AccessPolicy(AccessKind Kind, Guid? BusinessId, IReadOnlyCollection<UserRole> Roles)
    {
        public static AccessPolicy Public { get; } = new(AccessKind.Public, null, Array.Empty<UserRole>());
        public static AccessPolicy LocalServer { get; } = new(AccessKind.LocalServer, null, Array.Empty<UserRole>());
        public static AccessPolicy Device(Guid? businessId = null)
            => new(AccessKind.Device, businessId, Array.Empty<UserRole>());

        public static AccessPolicy Session(Guid businessId, IReadOnlyCollection<UserRole> roles)
            => new(AccessKind.Session, businessId, roles);
    }

    /// <summary>
    /// InvokeAsync handles Public, LocalServer and Device explicitly and treats every remaining
    /// kind as Session.
    /// </summary>
    private enum AccessKind
    {
        Public,
        LocalServer,
        Device,
        Session
    }
}
