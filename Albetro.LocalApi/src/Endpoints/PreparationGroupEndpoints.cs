/*
 * Exposes HTTP endpoints for a business's preparation groups and for the Windows printers assigned
 * to them. Writes follow the same path: validate the request, load rows scoped to the business id,
 * change tracked entities, add an audit event, save once, then rebuild the response from fresh
 * no-tracking reads. Audit events double as an idempotency record, because create and assign look
 * up an earlier event with the same command id and return its entity instead of writing again.
 * Assigning a printer also queues a test print job, and a later confirm call moves the assignment
 * to Confirmed or Failed.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Printing;

namespace Albetro.LocalApi.Endpoints;

public static class PreparationGroupEndpoints
{
    /// <summary>
    /// Every route sits under one business id, so each handler filters its rows by that id. The
    /// printer-assignment routes are keyed by the assignment id alone rather than by the group.
    /// </summary>
    public static IEndpointRouteBuilder MapPreparationGroupEndpoints(this IEndpointRouteBuilder routes)
    {
        var group = routes.MapGroup("/api/v1/businesses/{businessId:guid}");
        group.MapGet("/preparation-groups", GetGroupsAsync);
        group.MapPost("/preparation-groups", CreateGroupAsync);
        group.MapPut("/preparation-groups/{groupId:guid}", UpdateGroupAsync);
        group.MapPost("/preparation-groups/{groupId:guid}/printers", AssignPrinterAsync);
        group.MapPost("/preparation-group-printers/{assignmentId:guid}/confirm-test", ConfirmTestAsync);
        group.MapDelete("/preparation-group-printers/{assignmentId:guid}", RemovePrinterAsync);
        return routes;
    }

    /// <summary>
    /// The business must exist and be active, or the result is 404. The list includes inactive
    /// groups as well as active ones.
    /// </summary>
    private static async Task<IResult> GetGroupsAsync(
        Guid businessId,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        var businessExists = await db.Businesses.AnyAsync(x => x.Id == businessId && x.IsActive, cancellationToken);
        return businessExists ? Results.Ok(await BuildGroupResponsesAsync(businessId, db, cancellationToken)) : Results.NotFound();
    }

    /// <summary>
    /// Repeating a request with the same CommandId returns the group created the first time, with
    /// 200 instead of 201, and writes nothing. The replay lookup runs before the business check, so
    /// a replay still succeeds after the business has been deactivated.
    /// </summary>
    private static async Task<IResult> CreateGroupAsync(
        Guid businessId,
        CreatePreparationGroupRequest request,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        var errors = ValidateCommandAndName(request.CommandId, request.Name);
        if (errors.Count > 0) return Results.ValidationProblem(errors);

        // SingleOrDefaultAsync throws if two created events share one command id, so each command
        // id is expected to appear at most once per event type.
        var existingAudit = await db.AuditEvents.AsNoTracking().SingleOrDefaultAsync(
            x => x.CommandId == request.CommandId && x.EventType == "preparation_group.created",
            cancellationToken);
        if (existingAudit?.EntityId is { } existingId)
            return Results.Ok(await BuildGroupResponseAsync(existingId, db, cancellationToken));

        if (!await db.Businesses.AnyAsync(x => x.Id == businessId && x.IsActive, cancellationToken))
            return Results.NotFound();
        // The name was already checked as non-blank by ValidateCommandAndName, so the
        // null-forgiving operator holds here. The trimmed value is what gets stored and compared.
        var normalizedName = request.Name!.Trim();
        if (await GroupNameTakenAsync(db, businessId, normalizedName, null, cancellationToken) is { } nameConflict)
            return nameConflict;

        var group = new PreparationGroup
        {
            BusinessId = businessId,
            Name = normalizedName,
            SortOrder = request.SortOrder
        };
        db.PreparationGroups.Add(group);
        // group.Id is read after Add but before saving, so the audit row carries the new key. Both
        // rows are inserted by the same SaveChangesAsync call.
        AddAudit(db, businessId, request.CommandId, "preparation_group.created", "PreparationGroup", group.Id, new
        {
            group.Name,
            group.SortOrder
        });
        await db.SaveChangesAsync(cancellationToken);

        // The Location header points at the group collection, not at the new group.
        var location = $"/api/v1/businesses/{businessId}/preparation-groups";
        return Results.Created(location, await BuildGroupResponseAsync(group.Id, db, cancellationToken));
    }

    /// <summary>
    /// Returns null when the name is free. Otherwise it returns the result that
    /// NameUniqueness.Taken builds, which the caller sends back as is. exceptId lets an update skip
    /// the group's own row, so keeping the same name is not a conflict.
    /// </summary>
    private static async Task<IResult?> GroupNameTakenAsync(
        AlbetroDbContext db,
        Guid businessId,
        string name,
        Guid? exceptId,
        CancellationToken cancellationToken)
    {
        var key = NameUniqueness.Key(name);
        // All group names of the business are loaded, inactive ones included, and compared by
        // NameUniqueness.Key in memory. Only the IsActive flags of the matching names are passed
        // on.
        var names = await db.PreparationGroups.AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.Id != exceptId)
            .Select(x => new { x.Name, x.IsActive })
            .ToListAsync(cancellationToken);
        var taken = names.Where(x => NameUniqueness.Key(x.Name) == key)
            .Select(x => x.IsActive)
            .ToArray();
        return NameUniqueness.Taken("yazdırma grubu", taken);
    }

    /// <summary>
    /// Unlike create, update does no command-id replay lookup. Every call overwrites the name, the
    /// sort order and the active flag.
    /// </summary>
    private static async Task<IResult> UpdateGroupAsync(
        Guid businessId,
        Guid groupId,
        UpdatePreparationGroupRequest request,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        var errors = ValidateCommandAndName(request.CommandId, request.Name);
        if (errors.Count > 0) return Results.ValidationProblem(errors);

        var group = await db.PreparationGroups.SingleOrDefaultAsync(
            x => x.Id == groupId && x.BusinessId == businessId,
            cancellationToken);
        if (group is null) return Results.NotFound();

        var normalizedName = request.Name!.Trim();
        if (await GroupNameTakenAsync(db, businessId, normalizedName, groupId, cancellationToken) is { } nameConflict)
            return nameConflict;

        // The product check runs only on an active-to-inactive change. Reactivating a group, or
        // saving an already inactive one, skips it. A group is blocked while any active product
        // still routes to it.
        var deactivating = !request.IsActive && group.IsActive;
        if (deactivating && await db.ProductPreparationGroups.AnyAsync(
                route => route.PreparationGroupId == groupId && db.Products.Any(product => product.Id == route.ProductId && product.IsActive),
                cancellationToken))
            return Results.Conflict(new { message = "Grubu pasifleştirmeden önce etkin ürünlerin yazdırma gruplarını değiştirin." });

        var oldName = group.Name;
        var oldIsActive = group.IsActive;
        group.Name = normalizedName;
        group.SortOrder = request.SortOrder;
        group.IsActive = request.IsActive;
        // old_name and old_is_active are null when unchanged. For example, renaming "Bar" to
        // "Kitchen" logs name "Kitchen" with old_name "Bar", while saving "Bar" again logs
        // old_name null.
        AddAudit(db, businessId, request.CommandId, "preparation_group.updated", "PreparationGroup", group.Id, new
        {
            name = group.Name,
            old_name = oldName == group.Name ? null : oldName,
            group.SortOrder,
            group.IsActive,
            old_is_active = oldIsActive == group.IsActive ? (bool?)null : oldIsActive
        });
        await db.SaveChangesAsync(cancellationToken);
        return Results.Ok(await BuildGroupResponseAsync(group.Id, db, cancellationToken));
    }

    /// <summary>
    /// Only active groups accept printers. The printer must be currently visible to the discovery
    /// service for the given agent, and the response is 202 because the test page is only queued.
    /// </summary>
    private static async Task<IResult> AssignPrinterAsync(
        Guid businessId,
        Guid groupId,
        AssignPreparationGroupPrinterRequest request,
        AlbetroDbContext db,
        PrinterDiscoveryService discovery,
        CancellationToken cancellationToken)
    {
        var errors = ValidateActorCommand(request.CommandId, request.ActorLabel, request.WindowsPrinterName);
        if (errors.Count > 0) return Results.ValidationProblem(errors);
        var group = await db.PreparationGroups.SingleOrDefaultAsync(
            x => x.Id == groupId && x.BusinessId == businessId && x.IsActive,
            cancellationToken);
        if (group is null) return Results.NotFound();

        DiscoveredPrinter? installed;
        try
        {
            // Any exception from discovery becomes a 503. A PrinterSpoolException exposes its
            // native Windows error code in the detail, and other exceptions get a generic hint.
            installed = discovery.Find(businessId, request.PrintAgentId, request.WindowsPrinterName);
        }
        catch (Exception ex)
        {
            return Results.Problem(
                ex is PrinterSpoolException spoolException
                    ? $"Windows hata kodu: {spoolException.NativeErrorCode}"
                    : "Windows yazdırma hizmetini kontrol edin.",
                statusCode: StatusCodes.Status503ServiceUnavailable,
                title: "Windows yazıcıları denetlenemedi.");
        }
        if (installed is null)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["WindowsPrinterName"] = ["Seçilen yazıcı Windows'ta kurulu değil."]
            });
        }

        // Printers are matched by business, agent and Windows name. A match is refreshed with the
        // driver, port and agent name from discovery and reactivated, and a miss creates a new
        // row.
        var printer = await db.Printers.SingleOrDefaultAsync(
            x => x.BusinessId == businessId && x.PrintAgentId == installed.PrintAgentId && x.WindowsName == installed.Name,
            cancellationToken);
        if (printer is null)
        {
            printer = new Printer
            {
                BusinessId = businessId,
                PrintAgentId = installed.PrintAgentId,
                PrintAgentName = installed.PrintAgentName,
                WindowsName = installed.Name
            };
            db.Printers.Add(printer);
        }
        printer.DriverName = installed.DriverName;
        printer.PortName = installed.PortName;
        printer.PrintAgentName = installed.PrintAgentName;
        printer.IsActive = true;

        // The lookup also finds inactive assignments, so re-adding a removed printer reactivates
        // the old row instead of inserting a second one.
        var assignment = await db.PreparationGroupPrinters.SingleOrDefaultAsync(
            x => x.PreparationGroupId == groupId && x.PrinterId == printer.Id,
            cancellationToken);
        // retest is true only for an assignment that already exists and is still active. A
        // reactivated one counts as a fresh assignment.
        var retest = assignment is not null && assignment.IsActive;
        if (assignment is null)
        {
            assignment = new PreparationGroupPrinter { BusinessId = businessId, PreparationGroupId = groupId, PrinterId = printer.Id };
            db.PreparationGroupPrinters.Add(assignment);
        }

        // Test fişinde hangi mağaza olduğunu çalıştığı zincirden okur.
        var businessName = await db.Businesses.Where(x => x.Id == businessId).Select(x => x.Name).SingleAsync(cancellationToken);
        // A retest of a Confirmed assignment keeps its Confirmed status. The test receipt then
        // carries an extra reassurance note, and that note is null in every other case.
        var alreadyConfirmed = retest && assignment.Status == PrinterAssignmentStatus.Confirmed;
        var payload = new ReceiptPayload(
            PrintJobType.TestPage,
            businessName,
            $"Grup: {group.Name} | Yazıcı: {installed.Name}",
            0L,
            null,
            DateTimeOffset.UtcNow,
            Array.Empty<ReceiptItem>(),
            0L,
            false,
            null,
            group.Name,
            null,
            0L,
            0L,
            0L,
            0L,
            0L,
            alreadyConfirmed ? "Bu bir deneme fişidir; geldiyse başka bir şey yapmanız gerekmez." : null,
            null,
            false,
            null,
            null,
            false,
            0L,
            0L);
        // The job's IdempotencyKey is the request's CommandId, so the test job is tied to the
        // command that created it.
        var testJob = new PrintJob
        {
            BusinessId = businessId,
            PrinterId = printer.Id,
            Type = PrintJobType.TestPage,
            Status = PrintJobStatus.Queued,
            IdempotencyKey = request.CommandId,
            PayloadJson = System.Text.Json.JsonSerializer.Serialize(payload, ReceiptSerialization.Options)
        };
        db.PrintJobs.Add(testJob);

        assignment.AssignedByLabel = request.ActorLabel.Trim();
        assignment.LastTestPrintJobId = testJob.Id;
        // Any case other than a retest of a confirmed assignment resets it to PendingConfirmation
        // and clears the previous test time and error code. ConfirmTestAsync must then be called
        // again.
        if (!alreadyConfirmed)
        {
            assignment.Status = PrinterAssignmentStatus.PendingConfirmation;
            assignment.LastTestedAt = null;
            assignment.LastTestErrorCode = null;
        }
        assignment.IsActive = true;

        // The event type records whether this was a first assignment or a repeat test. The replay
        // lookup below searches for both types.
        AddAudit(db, businessId, request.CommandId, retest ? "preparation_group_printer.test_requested" : "preparation_group_printer.assigned", "PreparationGroupPrinter", assignment.Id, new
        {
            preparation_group_id = groupId,
            group_name = group.Name,
            printer_id = printer.Id,
            windows_printer_name = printer.WindowsName,
            printer.PrintAgentId,
            printer.PrintAgentName,
            test_print_job_id = testJob.Id
        });

        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException ex) when (ex.InnerException is PostgresException { SqlState: PostgresErrorCodes.UniqueViolation })
        {
            // On a unique-key violation the pending entities are dropped from the tracker, so
            // later queries do not see them. An audit event with the same command id then marks
            // the request as a replay, and 200 is returned for the earlier assignment. Without
            // such an event the original exception is rethrown.
            db.ChangeTracker.Clear();
            var replay = await db.AuditEvents.AsNoTracking().SingleOrDefaultAsync(
                x => x.CommandId == request.CommandId
                    && (x.EventType == "preparation_group_printer.assigned"
                        || x.EventType == "preparation_group_printer.test_requested"),
                cancellationToken);
            if (replay?.EntityId is not { } replayId)
                throw;

            return Results.Ok(await BuildAssignmentResponseAsync(replayId, db, cancellationToken));
        }
        var response = await BuildAssignmentResponseAsync(assignment.Id, db, cancellationToken);
        return Results.Accepted($"/api/v1/businesses/{businessId}/print-jobs/{testJob.Id}", response);
    }

    /// <summary>
    /// Only an active assignment that has a test job can be confirmed; otherwise the result is 404.
    /// The literal "test" always passes the printer-name check, so only the command id and actor
    /// label can fail validation here.
    /// </summary>
    private static async Task<IResult> ConfirmTestAsync(
        Guid businessId,
        Guid assignmentId,
        ConfirmPrinterTestRequest request,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        var errors = ValidateActorCommand(request.CommandId, request.ActorLabel, "test");
        if (errors.Count > 0) return Results.ValidationProblem(errors);
        var assignment = await db.PreparationGroupPrinters.SingleOrDefaultAsync(
            x => x.Id == assignmentId && x.BusinessId == businessId && x.IsActive,
            cancellationToken);
        if (assignment?.LastTestPrintJobId is not { } testJobId)
            return Results.NotFound();

        // SingleAsync throws if the referenced print job row no longer exists.
        var testJob = await db.PrintJobs.AsNoTracking().SingleAsync(x => x.Id == testJobId, cancellationToken);
        // A success report is accepted only once the job has reached Spooled, and otherwise 409
        // returns the current job status. A failure report is accepted in any job state.
        if (request.Success && testJob.Status != PrintJobStatus.Spooled)
            return Results.Conflict(new { message = "Test baskısı henüz Windows kuyruğuna başarıyla aktarılmadı.", testJob.Status });

        assignment.Status = request.Success ? PrinterAssignmentStatus.Confirmed : PrinterAssignmentStatus.Failed;
        assignment.LastTestedAt = DateTimeOffset.UtcNow;
        // On failure the job's own error code is stored when present, otherwise the fixed
        // USER_DID_NOT_RECEIVE_OUTPUT code.
        assignment.LastTestErrorCode = request.Success ? null : testJob.ErrorCode ?? "USER_DID_NOT_RECEIVE_OUTPUT";
        // Names are read only for the audit payload. SingleOrDefault leaves them null if the group
        // or printer row is missing, rather than failing.
        var groupName = await db.PreparationGroups.AsNoTracking()
            .Where(x => x.Id == assignment.PreparationGroupId).Select(x => x.Name).SingleOrDefaultAsync(cancellationToken);
        var windowsName = await db.Printers.AsNoTracking()
            .Where(x => x.Id == assignment.PrinterId).Select(x => x.WindowsName).SingleOrDefaultAsync(cancellationToken);
        AddAudit(db, businessId, request.CommandId, "preparation_group_printer.test_confirmed", "PreparationGroupPrinter", assignment.Id, new
        {
            success = request.Success,
            test_print_job_id = testJob.Id,
            group_name = groupName,
            windows_printer_name = windowsName
        });
        await db.SaveChangesAsync(cancellationToken);
        return Results.Ok(await BuildAssignmentResponseAsync(assignment.Id, db, cancellationToken));
    }

    /// <summary>
    /// Removal is a soft delete that sets IsActive to false. Repeating it returns 204 again but
    /// writes no second audit event, since the audit is added only while the assignment is still
    /// active.
    /// </summary>
    private static async Task<IResult> RemovePrinterAsync(
        Guid businessId,
        Guid assignmentId,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        var assignment = await db.PreparationGroupPrinters.SingleOrDefaultAsync(
            x => x.Id == assignmentId && x.BusinessId == businessId,
            cancellationToken);
        if (assignment is null) return Results.NotFound();
        if (assignment.IsActive)
        {
            var groupName = await db.PreparationGroups.AsNoTracking()
                .Where(x => x.Id == assignment.PreparationGroupId).Select(x => x.Name).SingleOrDefaultAsync(cancellationToken);
            var windowsName = await db.Printers.AsNoTracking()
                .Where(x => x.Id == assignment.PrinterId).Select(x => x.WindowsName).SingleOrDefaultAsync(cancellationToken);
            // The request has no body and so no command id, so each removal audit gets a newly
            // generated one.
            AddAudit(db, businessId, Guid.CreateVersion7(), "preparation_group_printer.removed", "PreparationGroupPrinter", assignment.Id, new
            {
                preparation_group_id = assignment.PreparationGroupId,
                group_name = groupName,
                printer_id = assignment.PrinterId,
                windows_printer_name = windowsName
            });
        }
        assignment.IsActive = false;
        await db.SaveChangesAsync(cancellationToken);
        return Results.NoContent();
    }

    /// <summary>
    /// Groups are ordered by SortOrder, then Name. Each group is rebuilt through
    /// BuildGroupResponseAsync, so every group issues its own set of queries.
    /// </summary>
    private static async Task<IReadOnlyList<PreparationGroupResponse>> BuildGroupResponsesAsync(
        Guid businessId,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        var groups = await db.PreparationGroups.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .OrderBy(x => x.SortOrder).ThenBy(x => x.Name)
            .ToListAsync(cancellationToken);
        var responses = new List<PreparationGroupResponse>(groups.Count);
        foreach (var group in groups)
            responses.Add(await BuildGroupResponseAsync(group.Id, db, cancellationToken));
        return responses;
    }

    private static async Task<PreparationGroupResponse> BuildGroupResponseAsync(
        Guid groupId,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        var group = await db.PreparationGroups.AsNoTracking().SingleAsync(x => x.Id == groupId, cancellationToken);
        // Only active assignments are listed, oldest first by CreatedAt.
        var assignments = await db.PreparationGroupPrinters.AsNoTracking()
            .Where(x => x.PreparationGroupId == groupId && x.IsActive)
            .OrderBy(x => x.CreatedAt)
            .ToListAsync(cancellationToken);
        var printerIds = assignments.Select(x => x.PrinterId).ToArray();
        var printers = await db.Printers.AsNoTracking()
            .Where(x => printerIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, cancellationToken);
        var jobIds = assignments.Where(x => x.LastTestPrintJobId.HasValue)
            .Select(x => x.LastTestPrintJobId!.Value)
            .ToArray();
        var jobs = await db.PrintJobs.AsNoTracking()
            .Where(x => jobIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, cancellationToken);

        return new PreparationGroupResponse(group.Id, group.Name, group.SortOrder, group.IsActive, assignments
            .Select(assignment =>
            {
                // The dictionary indexer throws KeyNotFoundException if an active assignment's
                // printer row is missing. A missing test job, by contrast, just yields null.
                var printer = printers[assignment.PrinterId];
                var job = assignment.LastTestPrintJobId is { } jobId && jobs.TryGetValue(jobId, out var found)
                    ? found
                    : null;
                return ToAssignmentResponse(assignment, printer, job);
            })
            .ToArray());
    }

    /// <summary>
    /// No IsActive filter is applied here, so the replay path can return an assignment in whatever
    /// state it is now. If LastTestPrintJobId is set, that job row must exist, or SingleAsync
    /// throws.
    /// </summary>
    private static async Task<PreparationGroupPrinterResponse> BuildAssignmentResponseAsync(
        Guid assignmentId,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        var assignment = await db.PreparationGroupPrinters.AsNoTracking().SingleAsync(x => x.Id == assignmentId, cancellationToken);
        var printer = await db.Printers.AsNoTracking().SingleAsync(x => x.Id == assignment.PrinterId, cancellationToken);
        var job = assignment.LastTestPrintJobId is { } jobId
            ? await db.PrintJobs.AsNoTracking().SingleAsync(x => x.Id == jobId, cancellationToken)
            : null;
        return ToAssignmentResponse(assignment, printer, job);
    }

    /// <summary>
    /// A null driver or port name is returned as an empty string. TestPrintStatus.Of receives a
    /// null job when there is no test job.
    /// </summary>
    private static PreparationGroupPrinterResponse ToAssignmentResponse(
        PreparationGroupPrinter assignment,
        Printer printer,
        PrintJob? job) => new(
            assignment.Id,
            printer.Id,
            printer.WindowsName,
            printer.DriverName ?? string.Empty,
            printer.PortName ?? string.Empty,
            printer.PrintAgentId,
            printer.PrintAgentName,
            assignment.Status,
            assignment.AssignedByLabel,
            assignment.LastTestPrintJobId,
            TestPrintStatus.Of(job),
            assignment.LastTestedAt,
            assignment.LastTestErrorCode,
            assignment.IsActive);

    /// <summary>
    /// Limits apply to the trimmed name. For example, "  Bar  " trims to length 3 and passes, a
    /// whitespace-only name fails, and 101 characters after trimming fails.
    /// </summary>
    private static Dictionary<string, string[]> ValidateCommandAndName(Guid commandId, string? name)
    {
        var errors = new Dictionary<string, string[]>();
        if (commandId == Guid.Empty) errors["commandId"] = ["commandId zorunludur."];
        if (string.IsNullOrWhiteSpace(name) || name.Trim().Length > 100)
            errors["name"] = ["Grup adı 1-100 karakter olmalıdır."];
        return errors;
    }

    /// <summary>
    /// The actor label must be 2 to 120 characters after trimming, so "A" fails, and the printer
    /// name may be at most 255 characters. The printer-name error is stored under the camelCase key
    /// windowsPrinterName.
    /// </summary>
    private static Dictionary<string, string[]> ValidateActorCommand(Guid commandId, string? actorLabel, string printerName)
    {
        var errors = new Dictionary<string, string[]>();
        if (commandId == Guid.Empty) errors["commandId"] = ["commandId zorunludur."];
        if (string.IsNullOrWhiteSpace(actorLabel) || actorLabel.Trim().Length is < 2 or > 120)
            errors["actorLabel"] = ["İşlemi yapan kişi 2-120 karakter olmalıdır."];
        if (string.IsNullOrWhiteSpace(printerName) || printerName.Trim().Length > 255)
            errors["windowsPrinterName"] = ["Windows yazıcı adı zorunludur."];
        return errors;
    }

    /// <summary>
    /// The event is only added to the context. It is written by the caller's next SaveChangesAsync
    /// together with the entity changes, so a failed save loses both. DataJson uses default
    /// serializer options, so property names appear exactly as written in each anonymous object.
    /// </summary>
    private static void AddAudit(
        AlbetroDbContext db,
        Guid businessId,
        Guid commandId,
        string eventType,
        string entityType,
        Guid entityId,
        object data) => db.AuditEvents.Add(new AuditEvent
        {
            BusinessId = businessId,
            CommandId = commandId,
            EventType = eventType,
            EntityType = entityType,
            EntityId = entityId,
            DataJson = System.Text.Json.JsonSerializer.Serialize(data)
        });
}
