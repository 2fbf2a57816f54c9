/*
 * Maps the business listing, single lookup and creation routes. Creation passes a configuration
 * gate, request validation and a check of the support admin password. It then uses the audit event
 * keyed by CommandId as an idempotency record. The new business, its starter rows, an audit event
 * and an outbox event are staged together and committed in one SaveChangesAsync. A unique
 * violation on save is treated as a replay of the same command, and the business already created
 * is returned instead of an error.
 */
using System.Text.Json;
using Albetro.LocalApi.Contracts;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Npgsql;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Services;
using Albetro.LocalApi.Security;

namespace Albetro.LocalApi.Endpoints;

public static class BusinessEndpoints
{
    /// <summary>
    /// The same event type both tags the new audit and outbox rows and is used to look up a prior
    /// creation by CommandId.
    /// </summary>
    private const string CreatedEvent = "business.created";

    public static RouteGroupBuilder MapBusinessEndpoints(this IEndpointRouteBuilder routes)
    {
        var group = routes.MapGroup("/api/v1/businesses");

        group.MapGet("/", async (AlbetroDbContext db, CancellationToken cancellationToken) =>
        {
            // This is read-only, so no tracking is needed, and results come back sorted by name.
            var businesses = await db.Businesses
                .AsNoTracking()
                .OrderBy(x => x.Name)
                .Select(x => new BusinessResponse(x.Id, x.Name, x.Profile, x.TimeZone, x.IsActive, x.CreatedAt))
                .ToListAsync(cancellationToken);

            return Results.Ok(businesses);
        });

        group.MapGet("/{id:guid}", async (Guid id, AlbetroDbContext db, CancellationToken cancellationToken) =>
        {
            var business = await db.Businesses.AsNoTracking().SingleOrDefaultAsync(x => x.Id == id, cancellationToken);
            return business is null ? Results.NotFound() : Results.Ok(BusinessResponse.From(business));
        });

        group.MapPost("/", CreateBusinessAsync);

        return group;
    }

    private static async Task<IResult> CreateBusinessAsync(
        CreateBusinessRequest request,
        AlbetroDbContext db,
        SessionAuthService auth,
        IConfiguration configuration,
        CancellationToken cancellationToken)
    {
        // The default is true, so when the setting is absent creation is refused with 403; only an
        // explicit false lets the request continue.
        if (configuration.GetValue("Licensing:RequireActivationForNewBusiness", true))
        {
            return Results.Json(
                new { error = "Yeni işletme yalnızca Albetro lisans anahtarıyla etkinleştirilebilir." },
                statusCode: StatusCodes.Status403Forbidden);
        }

        var validation = Validate(request);
        if (validation.Count > 0)
            return Results.ValidationProblem(validation);

        // A missing setting becomes an empty string, and IsSystemAdminPasswordValid then decides
        // whether to answer 503.
        var supportAdminPassword = configuration["Security:SupportAdminPassword"] ?? string.Empty;
        if (!SessionAuthService.IsSystemAdminPasswordValid(supportAdminPassword))
            return Results.Json(
                new { error = "Albetro yönetici şifresi yapılandırılmamış. Server kurulumunu yeniden çalıştırın." },
                statusCode: StatusCodes.Status503ServiceUnavailable);

        // SingleOrDefaultAsync expects at most one audit row per CommandId and event type; more
        // than one would throw.
        var existing = await db.AuditEvents
            .AsNoTracking()
            .SingleOrDefaultAsync(x => x.CommandId == request.CommandId && x.EventType == CreatedEvent, cancellationToken);

        // A replayed command returns 200 with the existing business rather than 201, and creates
        // no new rows.
        if (existing?.EntityId is { } existingId)
        {
            var existingBusiness = await db.Businesses.AsNoTracking().SingleAsync(x => x.Id == existingId, cancellationToken);
            return Results.Ok(BusinessResponse.From(existingBusiness));
        }

        var business = new Business
        {
            Name = request.Name.Trim(),
            Profile = request.Profile,
            TimeZone = request.TimeZone.Trim(),
        };

        db.Businesses.Add(business);
        // The starter rows get their administrator credential by hashing the support admin
        // password through HashPin.
        BusinessStarterRows.Add(db, business.Id, admin => auth.HashPin(admin, supportAdminPassword));
        db.AuditEvents.Add(new AuditEvent
        {
            BusinessId = business.Id,
            CommandId = request.CommandId,
            EventType = CreatedEvent,
            EntityType = nameof(Business),
            EntityId = business.Id,
            DataJson = JsonSerializer.Serialize(new { business.Name, Profile = business.Profile.ToString(), business.TimeZone }),
        });
        db.OutboxEvents.Add(new OutboxEvent
        {
            BusinessId = business.Id,
            AggregateType = nameof(Business),
            AggregateId = business.Id,
            EventType = CreatedEvent,
            PayloadJson = JsonSerializer.Serialize(new { businessId = business.Id, business.Name }),
        });

        // Everything staged above is committed together, so the business, its starter rows, the
        // audit event and the outbox event are saved as one unit.
        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException ex) when (ex.InnerException is PostgresException { SqlState: PostgresErrorCodes.UniqueViolation })
        {
            // A concurrent or immediately prior attempt with the same logical command won the race.
            // Treat it as an idempotent replay instead of surfacing a server error to the authoring client.
            db.ChangeTracker.Clear();
            // The lookup is repeated after clearing the tracker; if no matching audit row with an
            // entity id exists, the violation came from something else and the original exception
            // is rethrown.
            var concurrent = await db.AuditEvents
                .AsNoTracking()
                .SingleOrDefaultAsync(x => x.CommandId == request.CommandId && x.EventType == CreatedEvent, cancellationToken);
            if (concurrent?.EntityId is not { } concurrentBusinessId)
                throw;

            var concurrentBusiness = await db.Businesses.AsNoTracking().SingleAsync(x => x.Id == concurrentBusinessId, cancellationToken);
            return Results.Ok(BusinessResponse.From(concurrentBusiness));
        }

        // A fresh creation answers 201, with the new business's route as its location.
        return Results.Created($"/api/v1/businesses/{business.Id}", BusinessResponse.From(business));
    }

    private static Dictionary<string, string[]> Validate(CreateBusinessRequest request)
    {
        // Every failing field is collected, so one response reports all problems rather than only
        // the first.
        var errors = new Dictionary<string, string[]>();

        // CommandId is the idempotency key, so the empty GUID is rejected.
        if (request.CommandId == Guid.Empty)
            errors["CommandId"] = ["commandId zorunludur."];

        // Length is measured after trimming; a whitespace-only name fails, and so does one of 161
        // trimmed characters.
        if (string.IsNullOrWhiteSpace(request.Name) || request.Name.Trim().Length > 160)
            errors["Name"] = ["İşletme adı 1-160 karakter olmalıdır."];

        // This is an exact match, so casing differences or padding around the zone name are
        // rejected.
        if (request.TimeZone != "Europe/Istanbul")
            errors["TimeZone"] = ["İlk sürümde saat dilimi Europe/Istanbul olmalıdır."];

        // Only the Unknown and Restaurant profiles pass; every other value is reported as an
        // error.
        if (request.Profile is not (BusinessProfile.Unknown or BusinessProfile.Restaurant))
            errors["Profile"] = ["Bu sürüm yalnız Restaurant & Cafe işletmeleri için kullanılabilir."];

        return errors;
    }
}
