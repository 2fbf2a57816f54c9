/*
 * Decides whether the signed-in session user may carry out an action, either on their own rights
 * or with a second user's PIN approval. Three public entry points each build an ApprovalRule
 * (three predicates plus messages) and pass it to the private AuthorizeAsync. That method resolves
 * the session principal, tests the actor against the rule, then checks the chosen approver and
 * PIN, recording failures and lockouts through SessionAuthService. A separate method checks
 * permissions only and accepts no approver. Every result is an ApprovalOutcome holding either the
 * principal and a user row, or an HTTP status and message.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Security;

public sealed class ActionApprovalService(SessionAuthService sessionAuth)
{
    /// <summary>
    /// Roles whose enum value is at or below Manager act alone or approve. loadPolicy is false, so
    /// the factory receives a null policy and its lambdas must not touch it. Requests always
    /// returns true, so the DeniedMessage branch cannot be reached here.
    /// </summary>
    public async Task<ApprovalOutcome> AuthorizeAsync(HttpContext context, Guid businessId, Guid? approverUserId, string? approverPin, AlbetroDbContext db, CancellationToken cancellationToken) =>
        await AuthorizeAsync(context, businessId, approverUserId, approverPin, db, policy => new ApprovalRule(
            Self: user => user.Role <= UserRole.Manager,
            Requests: _ => true,
            Approves: user => user.Role <= UserRole.Manager,
            DeniedMessage: null,
            MissingApproverMessage: "İşletme sahibi veya yönetici onayı gerekir.",
            WrongApproverMessage: "Geçerli bir yetkili seçin."), loadPolicy: false, cancellationToken);

    /// <summary>
    /// Both acting alone and approving depend on the Payments permission in the business's loaded
    /// role policy.
    /// </summary>
    public async Task<ApprovalOutcome> AuthorizePaymentAsync(HttpContext context, Guid businessId, Guid? approverUserId, string? approverPin, AlbetroDbContext db, CancellationToken cancellationToken) =>
        await AuthorizeAsync(context, businessId, approverUserId, approverPin, db, policy => new ApprovalRule(
            Self: user => policy.Allows(user.Role, Permission.Payments),
            Requests: _ => true,
            Approves: user => policy.Allows(user.Role, Permission.Payments),
            DeniedMessage: null,
            MissingApproverMessage: "Yönetici veya kasiyer onayı gerekir.",
            WrongApproverMessage: "Geçerli bir yetkili seçin."), loadPolicy: true, cancellationToken);

    /// <summary>
    /// For an operation mode other than Self or WithApproval, Requests is false and the caller gets
    /// DeniedMessage with 403.
    /// </summary>
    public async Task<ApprovalOutcome> AuthorizeSensitiveAsync(
        HttpContext context, Guid businessId, SensitiveOperation operation,
        Guid? approverUserId, string? approverPin, AlbetroDbContext db, CancellationToken cancellationToken) =>
        await AuthorizeAsync(context, businessId, approverUserId, approverPin, db, policy => new ApprovalRule(
            // Self: bu rol kendi yetkisiyle doğrudan yapar (rol matrisi/kişisel izin).
            Self: user => policy.ModeFor(user.Role, Overrides(user), operation) == OperationMode.Self,
            // Requests: bypass edemez; PIN isteyebilir (rol isteyemez = kapalı).
            Requests: user => policy.ModeFor(user.Role, Overrides(user), operation) == OperationMode.WithApproval,
            // Approves: hangi rolün onay verebileceği de rol matrisinden okunur.
            Approves: user => policy.CanApprove(user.Role, Overrides(user), operation),
            DeniedMessage: $"Bu işlem rolünüze kapalı ({OperationLabel(operation)}). İşletme sahibi Kullanıcılar > Roller & Yetkiler'den açabilir.",
            MissingApproverMessage: "Yetkili onayı gerekir: onaylayanı seçip PIN kodunu girin.",
            WrongApproverMessage: $"Seçilen kişi bu işleme onay veremez ({OperationLabel(operation)})."), loadPolicy: true, cancellationToken);

    /// <summary>
    /// Allows the action only if the signed-in user's role holds any of the given permissions; no approver PIN can be used.
    /// </summary>
    public async Task<ApprovalOutcome> AuthorizeWithoutApprovalAsync(
        HttpContext context, Guid businessId, AlbetroDbContext db,
        IReadOnlyCollection<Permission> anyOf, string deniedMessage, CancellationToken cancellationToken)
    {
        var actor = await sessionAuth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        if (actor is null)
        {
            return Error(StatusCodes.Status401Unauthorized, "Bu işlem için açık kullanıcı oturumu gerekir.");
        }

        var policy = await PermissionGate.GetPolicyAsync(db, businessId, cancellationToken);
        // An empty anyOf always denies, because Any over an empty collection is false.
        if (!anyOf.Any(permission => policy.Allows(actor.Role, permission)))
        {
            return Error(StatusCodes.Status403Forbidden, deniedMessage);
        }

        // SingleAsync throws if the row is missing, whereas the shared path answers 401 in that
        // case.
        var actorUser = await db.Users.SingleAsync(x => x.Id == actor.UserId, cancellationToken);
        return new ApprovalOutcome(actor, actorUser, null, null);
    }

    /// <summary>
    /// Produces the labels used in messages. Values that are not listed fall back to the enum
    /// member name.
    /// </summary>
    public static string OperationLabel(SensitiveOperation operation) => operation switch
    {
        SensitiveOperation.VoidItems => "ürün iptali",
        SensitiveOperation.CompItems => "ikram",
        SensitiveOperation.Discounts => "indirim",
        SensitiveOperation.Refunds => "iade ve ödeme geri alma",
        SensitiveOperation.MergeChecks => "masa birleştirme",
        _ => operation.ToString()
    };

    /// <summary>
    /// Each predicate call parses the user's JSON column again, so evaluating all three rules
    /// parses it up to three times.
    /// </summary>
    private static IReadOnlyList<SensitiveOverride> Overrides(AppUser user) =>
        SensitiveOverrides.Parse(user.SensitiveOverridesJson);

    private async Task<ApprovalOutcome> AuthorizeAsync(
        HttpContext context,
        Guid businessId,
        Guid? approverUserId,
        string? approverPin,
        AlbetroDbContext db,
        Func<RolePermissionPolicy, ApprovalRule> ruleFor,
        bool loadPolicy,
        CancellationToken cancellationToken)
    {
        var actor = await sessionAuth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        if (actor is null)
        {
            return Error(StatusCodes.Status401Unauthorized, "Bu işlem için açık kullanıcı oturumu gerekir.");
        }

        // When loadPolicy is false, policy stays null and the null-forgiving operator passes it
        // into ruleFor unchanged.
        var policy = loadPolicy ? await PermissionGate.GetPolicyAsync(db, businessId, cancellationToken) : null;
        var rule = ruleFor(policy!);

        var actorUser = await db.Users.SingleOrDefaultAsync(x => x.Id == actor.UserId, cancellationToken);
        if (actorUser is null)
        {
            return Error(StatusCodes.Status401Unauthorized, "Bu işlem için açık kullanıcı oturumu gerekir.");
        }

        // Self short-circuits, so an approver or PIN supplied with the request is ignored and the
        // actor's own row is returned.
        if (rule.Self(actorUser))
        {
            return new ApprovalOutcome(actor, actorUser, null, null);
        }

        if (!rule.Requests(actorUser))
        {
            // This falls back to MissingApproverMessage when a rule defines no DeniedMessage.
            return Error(StatusCodes.Status403Forbidden, rule.DeniedMessage ?? rule.MissingApproverMessage);
        }

        // A blank or whitespace PIN counts as missing. It returns early without recording a failed
        // attempt.
        if (approverUserId is null || string.IsNullOrWhiteSpace(approverPin))
        {
            return Error(StatusCodes.Status403Forbidden, rule.MissingApproverMessage);
        }

        var approverId = approverUserId.Value;
        // An approver qualifies only if they are in the same business, active and have a null
        // WebEmail. An unknown user and one the rule rejects get the same message.
        var approver = await db.Users.SingleOrDefaultAsync(x => x.Id == approverId && x.BusinessId == businessId && x.IsActive && x.WebEmail == null, cancellationToken);
        if (approver is null || !rule.Approves(approver))
        {
            return Error(StatusCodes.Status403Forbidden, rule.WrongApproverMessage);
        }

        // Blocks self-approval. This point is reached only when the actor failed Self but is
        // allowed to request approval.
        if (approver.Id == actor.UserId)
        {
            return Error(StatusCodes.Status403Forbidden, "Onayı işlemi yapandan başka bir yetkili vermeli.");
        }

        var now = DateTimeOffset.UtcNow;
        // The lock check comes before PIN verification, so the PIN of a locked approver is never
        // tested.
        if (SessionAuthService.IsLocked(approver, now))
        {
            return Error(StatusCodes.Status423Locked, SessionAuthService.LockedMessage(approver, now, "PIN"));
        }

        // A PIN in an invalid format and a VerifyPin result equal to its default both count as a
        // failed attempt.
        if (!SessionAuthService.IsPinValid(approverPin) || sessionAuth.VerifyPin(approver, approverPin) == default)
        {
            // RecordFailedAttempt returns whether this attempt locked the approver, which selects
            // 423 or 403. The save persists the counter even though the request fails.
            var locked = SessionAuthService.RecordFailedAttempt(db, approver, now, "approval", actor.TerminalName);
            await db.SaveChangesAsync(cancellationToken);
            return locked
                ? Error(StatusCodes.Status423Locked, SessionAuthService.LockedMessage(approver, now, "PIN"))
                : Error(StatusCodes.Status403Forbidden, SessionAuthService.WrongSecretMessage(approver, "Yetkili PIN kodu hatalı."));
        }

        // A successful approval resets the approver's failed-attempt state and saves it.
        SessionAuthService.ClearFailedAttempts(approver);
        await db.SaveChangesAsync(cancellationToken);

        // On approval, the user slot holds the approver rather than the actor; the actor stays
        // available through the principal.
        return new ApprovalOutcome(actor, approver, null, null);
    }

    /// <summary>
    /// Failures carry no principal or user, only the status code and message.
    /// </summary>
    private static ApprovalOutcome Error(int status, string message) => new(null, null, status, message);

    /// <summary>
    /// Self lets the actor proceed alone, Requests permits asking for approval, and Approves judges
    /// the chosen approver.
    /// </summary>
    private sealed record ApprovalRule(
        Func<AppUser, bool> Self,
        Func<AppUser, bool> Requests,
        Func<AppUser, bool> Approves,
        string? DeniedMessage,
        string MissingApproverMessage,
        string WrongApproverMessage);
}
