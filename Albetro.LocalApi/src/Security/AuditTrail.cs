using System.Text.Json;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Security;

/// <summary>
/// Stages an audit event on the context; the caller's next SaveChangesAsync writes it together with
/// the change it records.
/// </summary>
public static class AuditTrail
{
    /// <summary>
    /// A target user (for example the manager whose PIN unlocked a terminal) is kept in the
    /// approver column, so person filters on the audit list find the event under both people.
    /// </summary>
    public static AuditEvent Add(
        AlbetroDbContext db,
        Guid businessId,
        Guid? actorUserId,
        string eventType,
        string entityType,
        Guid? entityId,
        object data,
        Guid? targetUserId = null,
        string? reason = null)
    {
        var audit = new AuditEvent
        {
            BusinessId = businessId,
            // A web user has no user row (empty id); leaving the actor empty lets
            // AuditActorInterceptor record the web user's label instead.
            ActorUserId = actorUserId == Guid.Empty ? null : actorUserId,
            ApproverUserId = targetUserId,
            CommandId = Guid.CreateVersion7(),
            EventType = eventType,
            EntityType = entityType,
            EntityId = entityId,
            DataJson = JsonSerializer.Serialize(data),
            Reason = reason,
            OccurredAt = DateTimeOffset.UtcNow
        };
        db.AuditEvents.Add(audit);
        return audit;
    }
}
