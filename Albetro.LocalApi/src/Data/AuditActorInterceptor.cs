/*
 * Fills in the actor on newly added audit events just before Entity Framework Core saves them,
 * using the principal cached for the current HTTP request. The sync and async save hooks both run
 * the same stamping step before handing off to the base interceptor, so the stamped values go out
 * in that same save.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;

namespace Albetro.LocalApi.Data;

public sealed class AuditActorInterceptor(IHttpContextAccessor accessor) : SaveChangesInterceptor
{
    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        Stamp(eventData.Context);
        return base.SavingChanges(eventData, result);
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        Stamp(eventData.Context);
        return base.SavingChangesAsync(eventData, result, cancellationToken);
    }

    private void Stamp(DbContext? context)
    {
        // New audit events are stamped with the current session's actor, unless they already
        // carry one or belong to a different business than the session's.
        if (context is null
            || SessionAuthService.CachedPrincipal(accessor.HttpContext) is not { } principal)
        {
            return;
        }

        // Only audit events still in the change tracker are checked; other entity types are never
        // touched.
        foreach (var entry in context.ChangeTracker.Entries<Domain.AuditEvent>())
        {
            if (entry.State != Microsoft.EntityFrameworkCore.EntityState.Added) continue;
            if (entry.Entity.ActorUserId is not null || entry.Entity.ActorLabel is not null) continue;
            // An event with no BusinessId passes this check and is stamped.
            if (entry.Entity.BusinessId is { } eventBusiness && eventBusiness != principal.BusinessId) continue;

            // Web users are recorded by display name in ActorLabel, and any other principal by
            // UserId, so exactly one of the two actor fields is set.
            if (principal.IsWebUser) entry.Entity.ActorLabel = principal.DisplayName;
            else entry.Entity.ActorUserId = principal.UserId;
        }
    }
}
