/*
 * Exposes the local HTTP endpoints for business support: an assistant chat, approval and execution
 * of repair proposals, and create, list, get, message and escalate operations on support requests.
 * Most handlers first call GetCredentialAsync to resolve the session principal and the business's
 * stored cloud credential. They then forward the call to the central API with that credential and
 * turn a CentralApiException into a JSON error. Ownership of a request is kept locally in
 * SupportRequestOwners: create and chat record an owner, and list, get, append and escalate filter
 * or refuse by that record unless the caller's role sees all requests. Repair execution must pass
 * ActionApprovalService first, and its outcome is then reported to the central API only if that
 * report succeeds.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static class SupportEndpoints
{
    /// <summary>
    /// Registers three assist and repair routes, plus a group under .../support/requests. The
    /// {businessId:guid} and other :guid constraints mean a segment that is not a GUID does not
    /// match these routes. Returns the same builder so calls can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapSupportEndpoints(this IEndpointRouteBuilder routes)
    {
        routes.MapPost("/api/v1/businesses/{businessId:guid}/support/assist/chat", ChatWithAssistAsync);
        routes.MapPost("/api/v1/businesses/{businessId:guid}/support/repairs/{proposalId:guid}/execute", ExecuteRepairAsync);
        routes.MapPost("/api/v1/businesses/{businessId:guid}/support/repairs/approval-check", CheckRepairApprovalAsync);

        var support = routes.MapGroup("/api/v1/businesses/{businessId:guid}/support/requests");
        support.MapPost("/", CreateAsync);
        support.MapGet("/", ListAsync);
        support.MapGet("/{requestId:guid}", GetAsync);
        support.MapPost("/{requestId:guid}/messages", AppendMessageAsync);
        support.MapPost("/{requestId:guid}/escalate", EscalateAsync);
        return routes;
    }

    /// <summary>
    /// Forwards the chat to the central API. If the reply names a support request, the caller is
    /// recorded as its owner, but only when no owner exists yet. If the reply carries a repair
    /// suggestion, it is registered as a proposal keyed by conversation id, with the terminal name
    /// when present. Only CentralApiException is turned into an error response here.
    /// </summary>
    private static async Task<IResult> ChatWithAssistAsync(
        Guid businessId,
        CustomerAssistChatRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        ICentralApiClient centralApi,
        ITerminalCredentialStore credentialStore,
        SupportRepairService repairService,
        CancellationToken cancellationToken)
    {
        var access = await GetCredentialAsync(businessId, context, db, auth, credentialStore, cancellationToken);
        if (access.Failure is not null) return access.Failure;

        try
        {
            var response = await centralApi.ChatWithAssistAsync(access.Value!, request, cancellationToken);
            var touchedSupportRequest = response.SupportRequest;
            if (touchedSupportRequest is not null)
            {
                // Principal is non-null at this point, because GetCredentialAsync returns a null
                // Failure only together with a principal.
                await RecordOwnerAsync(db, businessId, touchedSupportRequest.Request.RequestId, access.Principal!.UserId, cancellationToken);
            }

            if (response.RepairSuggestion is not null)
            {
                await repairService.RegisterProposalAsync(
                    businessId,
                    response.ConversationId,
                    response.RepairSuggestion,
                    cancellationToken,
                    access.Principal?.TerminalName);
            }

            return Results.Ok(response);
        }
        catch (CentralApiException exception)
        {
            return CentralError(exception);
        }
    }

    /// <summary>
    /// Checks the approver's user id and PIN without running any repair; the decision is left
    /// wholly to ActionApprovalService. Returns 204 when approved; otherwise returns a JSON error
    /// with the outcome's status, or 403 when the outcome has none.
    /// </summary>
    private static async Task<IResult> CheckRepairApprovalAsync(
        Guid businessId,
        SupportRepairApprovalCheckRequest request,
        HttpContext context,
        AlbetroDbContext db,
        ActionApprovalService approvalService,
        CancellationToken cancellationToken)
    {
        var outcome = await approvalService.AuthorizeAsync(
            context,
            businessId,
            request.ApproverUserId,
            request.ApproverPin,
            db,
            cancellationToken);
        return outcome.IsApproved
            ? Results.NoContent()
            : Results.Json(new { error = outcome.ErrorMessage }, statusCode: outcome.ErrorStatus ?? StatusCodes.Status403Forbidden);
    }

    private static async Task<IResult> ExecuteRepairAsync(
        Guid businessId,
        Guid proposalId,
        ExecuteSupportRepairRequest request,
        HttpContext context,
        AlbetroDbContext db,
        ActionApprovalService approvalService,
        SupportRepairService repairService,
        ICentralApiClient centralApi,
        ITerminalCredentialStore credentialStore,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        // The route id must be non-empty and equal to the body's ProposalId. For example, route id
        // A with body id B returns a 400 validation problem before any approval attempt or PIN
        // check.
        if (proposalId == Guid.Empty || request.ProposalId != proposalId)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["ProposalId"] = ["Onarım önerisi kimliği geçersiz."]
            });
        }

        // Approval must succeed before execution, and the approved outcome is passed on to
        // ExecuteAsync.
        var outcome = await approvalService.AuthorizeAsync(
            context,
            businessId,
            request.ApproverUserId,
            request.ApproverPin,
            db,
            cancellationToken);
        if (!outcome.IsApproved)
        {
            return Results.Json(new { error = outcome.ErrorMessage }, statusCode: outcome.ErrorStatus ?? StatusCodes.Status403Forbidden);
        }

        SupportRepairResult result;
        try
        {
            result = await repairService.ExecuteAsync(businessId, request, outcome, cancellationToken);
        }
        catch (SupportRepairException exception)
        {
            // SupportRepairException carries its own HTTP status code, which is passed through
            // unchanged with the exception message.
            return Results.Json(new { error = exception.Message }, statusCode: exception.StatusCode);
        }

        // Runs only after the repair has finished, so it cannot change the local result. Any
        // exception is swallowed and the result is still returned with 200. If no principal or no
        // credential is available, the report is skipped without error. Sends "Verified" when
        // result.Verified is true, and "Failed" otherwise.
        try
        {
            var access = await GetCredentialAsync(businessId, context, db, auth, credentialStore, cancellationToken);
            if (access.Failure is null && access.Value is not null)
            {
                await centralApi.ReportAssistCaseOutcomeAsync(
                    access.Value,
                    request.ProposalId,
                    result.Verified ? "Verified" : "Failed",
                    cancellationToken);
            }
        }
        catch (Exception)
        {
        }

        return Results.Ok(result);
    }

    /// <summary>
    /// Creates the request centrally, records the caller as owner, and answers 201 when the central
    /// response sets Created, or 200 when it does not.
    /// </summary>
    private static async Task<IResult> CreateAsync(
        Guid businessId,
        CreateSupportRequestRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        ICentralApiClient centralApi,
        ITerminalCredentialStore credentialStore,
        CancellationToken cancellationToken)
    {
        var access = await GetCredentialAsync(businessId, context, db, auth, credentialStore, cancellationToken);
        if (access.Failure is not null) return access.Failure;

        try
        {
            var response = await centralApi.CreateSupportRequestAsync(access.Value!, request, cancellationToken);
            // An owner row is added only if none exists for this business and request, so calling
            // create again keeps the first recorded owner.
            await RecordOwnerAsync(db, businessId, response.SupportRequest.Request.RequestId, access.Principal!.UserId, cancellationToken);
            return Results.Json(response, statusCode: response.Created ? StatusCodes.Status201Created : StatusCodes.Status200OK);
        }
        catch (CentralApiException exception)
        {
            return CentralError(exception);
        }
    }

    private static async Task<IResult> ListAsync(
        Guid businessId,
        int? limit,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        ICentralApiClient centralApi,
        ITerminalCredentialStore credentialStore,
        CancellationToken cancellationToken)
    {
        var access = await GetCredentialAsync(businessId, context, db, auth, credentialStore, cancellationToken);
        if (access.Failure is not null) return access.Failure;

        try
        {
            // The limit defaults to 50 and is clamped to 1..100. For example, null becomes 50, 0
            // becomes 1, and 500 becomes 100.
            var requests = await centralApi.ListSupportRequestsAsync(access.Value!, Math.Clamp(limit ?? 50, 1, 100), cancellationToken);
            // Filtering happens after the central page is fetched, so a restricted user can
            // receive fewer than limit items even when they own more requests.
            if (SeesAllSupportRequests(access.Principal!.Role))
            {
                return Results.Ok(requests);
            }

            var ownedIds = await db.SupportRequestOwners.AsNoTracking()
                .Where(x => x.BusinessId == businessId && x.UserId == access.Principal.UserId)
                .Select(x => x.RequestId)
                .ToListAsync(cancellationToken);
            // A hash set keeps each membership test constant-time while the central list is
            // filtered.
            var owned = ownedIds.ToHashSet();
            return Results.Ok(requests.Where(x => owned.Contains(x.RequestId)).ToList());
        }
        catch (CentralApiException exception)
        {
            return CentralError(exception);
        }
    }

    private static async Task<IResult> GetAsync(
        Guid businessId,
        Guid requestId,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        ICentralApiClient centralApi,
        ITerminalCredentialStore credentialStore,
        CancellationToken cancellationToken)
    {
        var access = await GetCredentialAsync(businessId, context, db, auth, credentialStore, cancellationToken);
        if (access.Failure is not null) return access.Failure;
        // A caller who does not own the request gets the same 404 as for a missing request, before
        // any central call is made.
        if (!await OwnsRequestAsync(businessId, requestId, access.Principal!, db, cancellationToken)) return SupportRequestNotFound();

        try
        {
            return Results.Ok(await centralApi.GetSupportRequestAsync(access.Value!, requestId, cancellationToken));
        }
        catch (CentralApiException exception)
        {
            return CentralError(exception);
        }
    }

    private static async Task<IResult> AppendMessageAsync(
        Guid businessId,
        Guid requestId,
        AppendSupportMessageRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        ICentralApiClient centralApi,
        ITerminalCredentialStore credentialStore,
        CancellationToken cancellationToken)
    {
        var access = await GetCredentialAsync(businessId, context, db, auth, credentialStore, cancellationToken);
        if (access.Failure is not null) return access.Failure;
        // Same ownership gate as GetAsync: a restricted user can add messages only to requests
        // recorded as theirs.
        if (!await OwnsRequestAsync(businessId, requestId, access.Principal!, db, cancellationToken)) return SupportRequestNotFound();

        try
        {
            return Results.Ok(await centralApi.AppendSupportMessageAsync(access.Value!, requestId, request, cancellationToken));
        }
        catch (CentralApiException exception)
        {
            return CentralError(exception);
        }
    }

    private static async Task<IResult> EscalateAsync(
        Guid businessId,
        Guid requestId,
        EscalateSupportRequestRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        ICentralApiClient centralApi,
        ITerminalCredentialStore credentialStore,
        CancellationToken cancellationToken)
    {
        var access = await GetCredentialAsync(businessId, context, db, auth, credentialStore, cancellationToken);
        if (access.Failure is not null) return access.Failure;
        // Same ownership gate: escalation is forwarded only for privileged roles or the recorded
        // owner.
        if (!await OwnsRequestAsync(businessId, requestId, access.Principal!, db, cancellationToken)) return SupportRequestNotFound();

        try
        {
            return Results.Ok(await centralApi.EscalateSupportRequestAsync(access.Value!, requestId, request, cancellationToken));
        }
        catch (CentralApiException exception)
        {
            return CentralError(exception);
        }
    }

    /// <summary>
    /// Returns a tuple that callers check in order, Failure first. With no principal it returns 401
    /// and a null principal. With a principal but a blank or whitespace credential it returns 409
    /// together with the principal. Otherwise it returns the credential and principal with a null
    /// Failure.
    /// </summary>
    private static async Task<(string? Value, IResult? Failure, SessionPrincipal? Principal)> GetCredentialAsync(
        Guid businessId,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        ITerminalCredentialStore credentialStore,
        CancellationToken cancellationToken)
    {
        var principal = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        if (principal is null) return (null, Results.Unauthorized(), null);

        var credential = await credentialStore.ReadAsync(businessId, cancellationToken);
        return string.IsNullOrWhiteSpace(credential)
            ? (null, Results.Conflict(new { error = "Albetro Asistan için önce bulut bağlantısını kurun." }), principal)
            : (credential, null, principal);
    }

    /// <summary>
    /// Owner, Admin and Technician see every support request of the business; every other role is
    /// limited to requests recorded as its own.
    /// </summary>
    internal static bool SeesAllSupportRequests(UserRole role)
        => role is UserRole.Owner or UserRole.Admin or UserRole.Technician;

    private static Task<bool> OwnsRequestAsync(
        Guid businessId,
        Guid requestId,
        SessionPrincipal principal,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        // Privileged roles return true without a database query. Other roles need a row that
        // matches the business, the request and their own user id.
        return SeesAllSupportRequests(principal.Role)
            ? Task.FromResult(true)
            : db.SupportRequestOwners.AsNoTracking()
                .AnyAsync(x => x.BusinessId == businessId && x.RequestId == requestId && x.UserId == principal.UserId, cancellationToken);
    }

    private static async Task RecordOwnerAsync(
        AlbetroDbContext db,
        Guid businessId,
        Guid requestId,
        Guid userId,
        CancellationToken cancellationToken)
    {
        // The existence check ignores UserId, so whoever is recorded first keeps ownership. A
        // later user who reaches the same request through chat or create is not added.
        var exists = await db.SupportRequestOwners
            .AnyAsync(x => x.BusinessId == businessId && x.RequestId == requestId, cancellationToken);
        if (exists) return;

        db.SupportRequestOwners.Add(new SupportRequestOwner
        {
            BusinessId = businessId,
            RequestId = requestId,
            UserId = userId
        });
        // Saves immediately, so the ownership row is stored before the handler returns its
        // response.
        await db.SaveChangesAsync(cancellationToken);
    }

    private static IResult SupportRequestNotFound()
        => Results.NotFound(new { error = "Destek kaydı bulunamadı." });

    /// <summary>
    /// Both the status code and the message shown to the client are derived from the central status
    /// code by CentralGatewayStatus, with the exception message passed along to Message.
    /// </summary>
    private static IResult CentralError(CentralApiException exception)
        => Results.Json(
            new { error = CentralGatewayStatus.Message(exception.StatusCode, exception.Message) },
            statusCode: CentralGatewayStatus.From(exception.StatusCode));
}
