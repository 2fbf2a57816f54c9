/*
 * Serves the business-scoped printer API: it lists the Windows printers that discovery reports,
 * binds a physical printer to the Check or Kitchen role, confirms or fails the resulting test
 * print, prints a sample check receipt, and lists, reprints or dismisses print jobs. Commands
 * carry a CommandId that is checked first against earlier audit events or print-job idempotency
 * keys, so a repeated command returns the earlier result instead of acting again. Assigning a role
 * queues a test-page job and leaves the assignment pending until ConfirmTestAsync marks it
 * confirmed or failed. A failed kitchen ticket is reprinted through RouteFailedOrderTicketAsync,
 * which may split it across the printers its preparation groups use now. Each changing handler
 * stages its entities and an audit event on the DbContext and commits them in one
 * SaveChangesAsync.
 */
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Printing;
using Albetro.LocalApi.Services;
using System.Text.Json;

namespace Albetro.LocalApi.Endpoints;

public static partial class PrinterEndpoints
{
    /// <summary>
    /// Audit event type written when a role is reselected with the printer it already has;
    /// AssignRoleAsync's idempotency lookups match on it as well as on the assignment-changed type.
    /// </summary>
    internal const string TestRequestedEvent = "printer.test.requested";
    /// <summary>
    /// Audit event type of a reprint; ReplayReprintAsync reads it back to rebuild the response for
    /// a repeated command.
    /// </summary>
    internal const string ReprintedEvent = "print_job.reprinted";
    /// <summary>
    /// Summary shown in the failed-job list when every line that the ticket's printer handled has
    /// since been voided.
    /// </summary>
    private const string AllItemsVoidedSummary = "Bütün ürünleri sonradan iptal edildi";
    /// <summary>
    /// Fixed lines for the sample receipt, with amounts in kuruş. The line total is quantity times
    /// unit price: 2 × 4,500 = 9,000 and 1 × 3,000 = 3,000, so the sample subtotal is 12,000.
    /// </summary>
    private static readonly ReceiptItem[] SampleItems =
    [
        new("Örnek ürün", 2, 4_500, 9_000, null),
        new("Örnek içecek", 1, 3_000, 3_000, null)
    ];

    public static IEndpointRouteBuilder MapPrinterEndpoints(this IEndpointRouteBuilder routes)
    {
        // The guid constraint means a businessId segment that is not a GUID never matches these
        // routes and never reaches a handler.
        var group = routes.MapGroup("/api/v1/businesses/{businessId:guid}");

        group.MapGet("/printers/installed", GetInstalledPrinters);
        group.MapGet("/printer-assignments", GetAssignmentsAsync);
        group.MapPost("/printer-assignments", AssignRoleAsync);
        group.MapPost("/printer-assignments/{role}/confirm-test", ConfirmTestAsync);
        group.MapPost("/printer-assignments/{role}/sample-receipt", PrintSampleReceiptAsync);
        group.MapGet("/print-jobs/failed", GetFailedPrintJobsAsync);
        group.MapGet("/print-jobs/{printJobId:guid}", GetPrintJobAsync);
        group.MapPost("/print-jobs/{printJobId:guid}/reprint", ReprintAsync);
        group.MapPost("/print-jobs/{printJobId:guid}/dismiss", DismissFailedPrintJobAsync);
        return routes;
    }

    /// <summary>
    /// Synchronous, because discovery is a direct call. Any exception becomes a 503 rather than an
    /// empty list, so a client can tell "no printers" apart from "spooler unreachable".
    /// </summary>
    private static IResult GetInstalledPrinters(Guid businessId, PrinterDiscoveryService discovery)
    {
        try
        {
            return Results.Ok(discovery.GetAvailable(businessId)
                .Select(x => new InstalledPrinterResponse(x.Name, x.DriverName, x.PortName, x.WindowsStatus, x.IsOffline, x.PrintAgentId, x.PrintAgentName, x.DeviceMode))
                .ToArray());
        }
        catch (Exception ex)
        {
            // Only a PrinterSpoolException adds its native Windows error code to the detail. Other
            // exceptions get a fixed hint, so their messages are not returned.
            return Results.Problem(ex is PrinterSpoolException spool ? $"Windows hata kodu: {spool.NativeErrorCode}" : "Windows yazdırma hizmetini kontrol edin.", statusCode: StatusCodes.Status503ServiceUnavailable, title: "Windows yazıcıları listelenemedi.");
        }
    }

    /// <summary>
    /// An inactive or unknown business gives 404. Ids are read in role order and each response is
    /// then built by BuildAssignmentResponseAsync, which costs up to three queries per assignment.
    /// </summary>
    private static async Task<IResult> GetAssignmentsAsync(Guid businessId, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        if (!await db.Businesses.AnyAsync(x => x.Id == businessId && x.IsActive, cancellationToken)) return Results.NotFound();
        var assignmentIds = await db.PrinterRoleAssignments.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .OrderBy(x => x.Role)
            .Select(x => x.Id)
            .ToListAsync(cancellationToken);
        var responses = new List<PrinterAssignmentResponse>(assignmentIds.Count);
        foreach (var assignmentId in assignmentIds)
            responses.Add(await BuildAssignmentResponseAsync(assignmentId, db, cancellationToken));
        return Results.Ok(responses);
    }

    private static async Task<IResult> AssignRoleAsync(Guid businessId, AssignPrinterRoleRequest request, AlbetroDbContext db, PrinterDiscoveryService discovery, CancellationToken cancellationToken)
    {
        // ValidateActorCommand returns a dictionary that this method extends. A printer name that
        // is blank, or longer than 255 characters after trimming, is rejected before any database
        // access.
        var errors = ValidateActorCommand(request.CommandId, request.ActorLabel);
        if (string.IsNullOrWhiteSpace(request.WindowsPrinterName) || request.WindowsPrinterName.Trim().Length > 255)
            errors["WindowsPrinterName"] = ["Windows yazıcı adı zorunludur."];
        if (errors.Count > 0) return Results.ValidationProblem(errors);

        // Idempotency check: a command id already recorded under either assignment event type
        // returns the stored assignment and queues no second test page. SingleOrDefaultAsync
        // throws if more than one such event shares the command id.
        var previousEvent = await db.AuditEvents.AsNoTracking()
            .SingleOrDefaultAsync(x => x.CommandId == request.CommandId && (x.EventType == "printer.assignment.changed" || x.EventType == TestRequestedEvent), cancellationToken);
        if (previousEvent?.EntityId is { } previousAssignmentId)
            return Results.Ok(await BuildAssignmentResponseAsync(previousAssignmentId, db, cancellationToken));

        var business = await db.Businesses.AsNoTracking().SingleOrDefaultAsync(x => x.Id == businessId && x.IsActive, cancellationToken);
        if (business is null) return Results.NotFound();

        DiscoveredPrinter? installed;
        // Discovery is looked up by print agent and Windows name. Failures map to 503 in the same
        // way as the listing endpoint.
        try { installed = discovery.Find(businessId, request.PrintAgentId, request.WindowsPrinterName); }
        catch (Exception ex)
        { return Results.Problem(ex is Albetro.LocalApi.Printing.PrinterSpoolException spool ? $"Windows hata kodu: {spool.NativeErrorCode}" : "Windows yazdırma hizmetini kontrol edin.", statusCode: StatusCodes.Status503ServiceUnavailable, title: "Windows yazıcıları denetlenemedi."); }
        if (installed is null)
            return Results.ValidationProblem(new Dictionary<string, string[]> { ["WindowsPrinterName"] = ["Seçilen yazıcı Windows'ta kurulu değil."] });

        // A printer row is identified by business, print agent and Windows name. Reusing the row
        // refreshes its driver, port and agent name from discovery and reactivates it.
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
                WindowsName = installed.Name,
                DriverName = installed.DriverName,
                PortName = installed.PortName
            };
            db.Printers.Add(printer);
        }
        else
        {
            printer.DriverName = installed.DriverName;
            printer.PortName = installed.PortName;
            printer.PrintAgentName = installed.PrintAgentName;
            printer.IsActive = true;
        }

        // Each business has at most one assignment per role. It is created on first use and reused
        // afterwards, and SingleOrDefaultAsync throws if two exist.
        var assignment = await db.PrinterRoleAssignments
            .SingleOrDefaultAsync(x => x.BusinessId == businessId && x.Role == request.Role, cancellationToken);
        if (assignment is null)
        {
            assignment = new PrinterRoleAssignment { BusinessId = businessId, Role = request.Role };
            db.PrinterRoleAssignments.Add(assignment);
        }

        // True only when the role already points at this printer. A freshly created assignment
        // still holds a default PrinterId, so it does not count as the same assignment.
        var sameAssignment = assignment.PrinterId == printer.Id;
        // A confirmed assignment that is reselected with the same printer keeps its Confirmed
        // state. Only the test page is printed again, with a reassuring footer line.
        var assignmentAlreadyConfirmed = sameAssignment && assignment.Status == PrinterAssignmentStatus.Confirmed;

        // Positional payload for a test page. The header line names the role and printer, it has
        // no items or totals, and the final argument is the reassurance text only for an already
        // confirmed assignment.
        var payload = new ReceiptPayload(
            PrintJobType.TestPage,
            business.Name,
            $"Rol: {RoleLabel(request.Role)} | Yazıcı: {installed.Name}",
            0,
            null,
            DateTimeOffset.UtcNow,
            Array.Empty<ReceiptItem>(),
            0,
            false,
            null,
            null,
            null,
            0,
            0,
            0,
            0,
            0,
            assignmentAlreadyConfirmed ? "Bu bir deneme fişidir; geldiyse başka bir şey yapmanız gerekmez." : null);
        // The command id doubles as the job's idempotency key, which links the queued test page to
        // this command.
        var testJob = new PrintJob
        {
            BusinessId = businessId,
            PrinterId = printer.Id,
            Type = PrintJobType.TestPage,
            Status = PrintJobStatus.Queued,
            IdempotencyKey = request.CommandId,
            PayloadJson = JsonSerializer.Serialize(payload, ReceiptSerialization.Options)
        };
        db.PrintJobs.Add(testJob);

        // The printer and the last test job are always updated. The status is reset to pending,
        // and the last test time and error are cleared, only when the assignment was not already
        // confirmed with this printer.
        assignment.PrinterId = printer.Id;
        assignment.AssignedByLabel = request.ActorLabel.Trim();
        assignment.LastTestPrintJobId = testJob.Id;
        if (!assignmentAlreadyConfirmed)
        {
            assignment.Status = PrinterAssignmentStatus.PendingConfirmation;
            assignment.LastTestedAt = null;
            assignment.LastTestErrorCode = null;
        }

        if (request.Role == PrinterRole.Kitchen)
        {
            // Mutfak yazıcısı atanınca ilk etkin hazırlık bölgesine bir yönlendirme kaydı açılır.
            var defaultGroup = await db.PreparationGroups
                .Where(x => x.BusinessId == businessId && x.IsActive)
                .OrderBy(x => x.SortOrder)
                .FirstAsync(cancellationToken);
            // FirstAsync above throws when the business has no active preparation group. The
            // routing row for that group and printer is then reused or created.
            var routing = await db.PreparationGroupPrinters
                .SingleOrDefaultAsync(x => x.PreparationGroupId == defaultGroup.Id && x.PrinterId == printer.Id, cancellationToken);
            if (routing is null)
            {
                routing = new PreparationGroupPrinter { BusinessId = businessId, PreparationGroupId = defaultGroup.Id, PrinterId = printer.Id };
                db.PreparationGroupPrinters.Add(routing);
            }
            // Aynı yazıcı zaten onaylanmışsa test yeniden basılır; onaylanmış durum
            // geriye alınmaz (atama yalnız durumu bilinmeyene sıfırlar).
            var routingConfirmed = routing.IsActive && routing.Status == PrinterAssignmentStatus.Confirmed;
            routing.AssignedByLabel = request.ActorLabel.Trim();
            routing.LastTestPrintJobId = testJob.Id;
            if (!routingConfirmed)
            {
                routing.Status = PrinterAssignmentStatus.PendingConfirmation;
                routing.LastTestedAt = null;
                routing.LastTestErrorCode = null;
            }
            routing.IsActive = true;
        }

        // The event type records whether the printer changed. Both types are the ones matched by
        // the idempotency lookups, so either kind of call can be replayed.
        AddAudit(db, businessId, request.CommandId,
            sameAssignment ? TestRequestedEvent : "printer.assignment.changed",
            nameof(PrinterRoleAssignment), assignment.Id, request.ActorLabel,
            new { Role = request.Role.ToString(), printer.WindowsName, printer.DriverName, printer.PortName, printer.PrintAgentId, printer.PrintAgentName, TestPrintJobId = testJob.Id });

        // A unique-key violation on save is treated as a concurrent request with the same command.
        // The tracker is cleared so that the failed staged entities are not reused. If an audit
        // event now exists for the command, its assignment is returned; otherwise the exception is
        // rethrown.
        try { await db.SaveChangesAsync(cancellationToken); }
        catch (DbUpdateException ex) when (ex.InnerException is Npgsql.PostgresException { SqlState: Npgsql.PostgresErrorCodes.UniqueViolation })
        {
            db.ChangeTracker.Clear();
            var existing = await db.AuditEvents.AsNoTracking()
                .SingleOrDefaultAsync(x => x.CommandId == request.CommandId && (x.EventType == "printer.assignment.changed" || x.EventType == TestRequestedEvent), cancellationToken);
            if (existing?.EntityId is not { } replayId) throw;
            return Results.Ok(await BuildAssignmentResponseAsync(replayId, db, cancellationToken));
        }
        // 202 Accepted points at the test job, whose status the client polls before confirming.
        // The body is built from the in-memory entities rather than reloaded.
        return Results.Accepted($"/api/v1/businesses/{businessId}/print-jobs/{testJob.Id}", ToAssignmentResponse(assignment, printer, testJob));
    }

    private static async Task<IResult> ConfirmTestAsync(Guid businessId, string role, ConfirmPrinterTestRequest request, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        var errors = ValidateActorCommand(request.CommandId, request.ActorLabel);
        // Case-insensitive, so "kitchen" and "Kitchen" both parse. Enum.TryParse also accepts
        // numeric text such as "1".
        if (!Enum.TryParse<PrinterRole>(role, true, out var printerRole))
            errors["role"] = ["Yazıcı rolü Check veya Kitchen olmalıdır."];
        if (errors.Count > 0) return Results.ValidationProblem(errors);

        // Repeats are detected through the confirmation audit event, which is separate from the
        // events AssignRoleAsync checks.
        var existing = await db.AuditEvents.AsNoTracking()
            .SingleOrDefaultAsync(x => x.CommandId == request.CommandId && x.EventType == "printer.test.confirmed", cancellationToken);
        if (existing?.EntityId is { } existingAssignmentId)
            return Results.Ok(await BuildAssignmentResponseAsync(existingAssignmentId, db, cancellationToken));

        var assignment = await db.PrinterRoleAssignments
            .SingleOrDefaultAsync(x => x.BusinessId == businessId && x.Role == printerRole, cancellationToken);
        // 404 when the role has no assignment or no test job has been queued for it yet.
        if (assignment?.LastTestPrintJobId is not { } testJobId) return Results.NotFound();

        // SingleAsync throws if the referenced test job row no longer exists.
        var testJob = await db.PrintJobs.AsNoTracking().SingleAsync(x => x.Id == testJobId, cancellationToken);
        // A success report is accepted only after the test job reached Spooled. A failure report
        // is accepted in any job state.
        if (request.Success && testJob.Status != PrintJobStatus.Spooled)
            return Results.Conflict(new { error = "Test baskısı henüz Windows kuyruğuna başarıyla aktarılmadı.", status = testJob.Status });
        assignment.Status = request.Success ? PrinterAssignmentStatus.Confirmed : PrinterAssignmentStatus.Failed;
        assignment.LastTestedAt = DateTimeOffset.UtcNow;
        // On failure, the job's own error code is kept when it has one; otherwise the user's
        // report is recorded with a fixed code.
        assignment.LastTestErrorCode = request.Success ? null : testJob.ErrorCode ?? "USER_DID_NOT_RECEIVE_OUTPUT";
        if (printerRole == PrinterRole.Kitchen)
        {
            // Testin sonucu aynı test baskısını üreten mutfak yönlendirmelerine de yansır.
            var routings = await db.PreparationGroupPrinters
                .Where(x => x.BusinessId == businessId && x.PrinterId == assignment.PrinterId && x.LastTestPrintJobId == assignment.LastTestPrintJobId && x.IsActive)
                .ToListAsync(cancellationToken);
            foreach (var routing in routings)
            {
                routing.Status = assignment.Status;
                routing.LastTestedAt = assignment.LastTestedAt;
                routing.LastTestErrorCode = assignment.LastTestErrorCode;
            }
        }
        // The printer name is used only in the audit data and may be null if the printer row is
        // gone.
        var printerName = await db.Printers.AsNoTracking()
            .Where(x => x.Id == assignment.PrinterId)
            .Select(x => x.WindowsName)
            .SingleOrDefaultAsync(cancellationToken);
        AddAudit(db, businessId, request.CommandId, "printer.test.confirmed", nameof(PrinterRoleAssignment), assignment.Id, request.ActorLabel,
            new { Role = printerRole.ToString(), request.Success, TestPrintJobId = testJob.Id, Status = testJob.Status.ToString(), printerName });

        await db.SaveChangesAsync(cancellationToken);
        // The response is reloaded after saving, so it shows the stored state, including the test
        // job's current status.
        return Results.Ok(await BuildAssignmentResponseAsync(assignment.Id, db, cancellationToken));
    }

    private static async Task<IResult> PrintSampleReceiptAsync(Guid businessId, string role, PrintSampleReceiptRequest request, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        var errors = new Dictionary<string, string[]>();
        if (request.CommandId == Guid.Empty) errors["CommandId"] = ["Komut kimliği zorunludur."];
        // Only the Check role is valid here. Any other value, including one that does not parse,
        // gets the same error.
        if (!Enum.TryParse<PrinterRole>(role, true, out var printerRole) || printerRole != PrinterRole.Check)
            errors["role"] = ["Örnek fiş yalnız Adisyon yazıcısına basılır."];
        // A null footer means "use the business's saved footer", which is loaded at 276. A
        // supplied footer is normalized and then limited by line count and total length.
        var footer = request.Footer is null ? null : SettingsAndTransferEndpoints.NormalizeReceiptFooter(request.Footer);
        if (footer is not null && (footer.Split('\n').Length > SettingsAndTransferEndpoints.ReceiptFooterMaxLines || footer.Length > SettingsAndTransferEndpoints.ReceiptFooterMaxLength))
            errors["Footer"] = ["Fiş alt yazısı en çok 4 satır ve 200 karakter olabilir."];
        if (errors.Count > 0) return Results.ValidationProblem(errors);

        // Idempotency is scoped to the business: a job with this command id as its key is returned
        // unchanged instead of printing a second sample.
        var existing = await db.PrintJobs.AsNoTracking().SingleOrDefaultAsync(x => x.IdempotencyKey == request.CommandId && x.BusinessId == businessId, cancellationToken);
        if (existing is not null) return Results.Ok(ToPrintJobResponse(existing));

        var business = await db.Businesses.AsNoTracking().SingleOrDefaultAsync(x => x.Id == businessId && x.IsActive, cancellationToken);
        if (business is null) return Results.NotFound();
        var assignment = await db.PrinterRoleAssignments.AsNoTracking()
            .SingleOrDefaultAsync(x => x.BusinessId == businessId && x.Role == PrinterRole.Check, cancellationToken);
        // Only the existence of a Check assignment is required. Its status is not checked, so a
        // pending or failed assignment still receives the sample.
        if (assignment is null) return Results.Conflict(new { error = "Adisyon yazıcısı seçilmemiş; Yazıcılar ekranından Adisyon yazıcısını seçin." });

        if (request.Footer is null)
            footer = await CheckClosingReceipt.FooterAsync(businessId, db, cancellationToken);
        // With SampleItems this is 9,000 + 3,000 = 12,000. The payload records one cash payment of
        // that amount and is flagged IsSample.
        var subtotal = SampleItems.Sum(x => x.LineTotalKurus);
        var payload = new ReceiptPayload(
            PrintJobType.TestPage,
            business.Name,
            "Örnek",
            0,
            null,
            DateTimeOffset.UtcNow,
            SampleItems,
            subtotal,
            false,
            null,
            null,
            [new ReceiptPaymentLine("Cash", subtotal, 0)],
            0,
            subtotal,
            0,
            0,
            0,
            null,
            footer,
            IsSample: true);
        var job = new PrintJob
        {
            BusinessId = businessId,
            PrinterId = assignment.PrinterId,
            Type = PrintJobType.TestPage,
            Status = PrintJobStatus.Queued,
            IdempotencyKey = request.CommandId,
            PayloadJson = JsonSerializer.Serialize(payload, ReceiptSerialization.Options)
        };
        db.PrintJobs.Add(job);

        // The sample job is saved without an audit event. Unlike the other commands, it returns
        // 200 with the job.
        await db.SaveChangesAsync(cancellationToken);
        return Results.Ok(ToPrintJobResponse(job));
    }

    private static async Task<IResult> GetPrintJobAsync(Guid businessId, Guid printJobId, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        // Filtering by business makes a job that belongs to another business look the same as a
        // missing one (404).
        var job = await db.PrintJobs.AsNoTracking().SingleOrDefaultAsync(x => x.Id == printJobId && x.BusinessId == businessId, cancellationToken);
        return job is null ? Results.NotFound() : Results.Ok(ToPrintJobResponse(job));
    }

    /// <summary>
    /// Lists the jobs that failed for good, newest first: the ones reprint or dismiss take off the
    /// list. Test pages are left out; they are sent again by reselecting the printer role.
    /// </summary>
    private static async Task<IResult> GetFailedPrintJobsAsync(Guid businessId, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        var jobs = await db.PrintJobs.AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.Status == PrintJobStatus.Failed && x.Type != PrintJobType.TestPage)
            .OrderByDescending(x => x.CreatedAt)
            .ToListAsync(cancellationToken);
        // Printer names for all listed jobs are loaded in one query. A job whose printer row is
        // missing gets an empty printer name.
        var printerIds = jobs.Select(x => x.PrinterId).Distinct().ToArray();
        var printerNames = await db.Printers.AsNoTracking()
            .Where(x => printerIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.WindowsName, cancellationToken);

        var responses = new List<FailedPrintJobResponse>(jobs.Count);
        foreach (var job in jobs)
        {
            // A payload that deserializes to null leaves the service point and check number empty.
            // The items then come only from the current order.
            var payload = JsonSerializer.Deserialize<ReceiptPayload>(job.PayloadJson, ReceiptSerialization.Options);
            // A kitchen ticket is described by its order's current lines, the ones a reprint would
            // send; an empty list means every line was voided after the ticket failed.
            var current = await CurrentKitchenItemsAsync(db, job, cancellationToken);
            // Current order lines take precedence over the lines stored in the payload. Example: a
            // failed kitchen ticket that printed "2 x Soup", where one soup was voided afterwards,
            // is summarized as "1 x Soup".
            var items = current ?? payload?.Items ?? [];
            // Only an empty current list means everything was voided. A null list means "no
            // current data", which is not the same case.
            var allVoided = current is { Count: 0 };
            // The check number is shown only when it is positive. The summary writes quantities
            // with InvariantCulture "0.###", so 1.5 prints as "1.5" and 2 as "2".
            responses.Add(new FailedPrintJobResponse(
                job.Id,
                job.Type,
                printerNames.GetValueOrDefault(job.PrinterId) ?? string.Empty,
                payload?.ServicePointName,
                payload is { CheckNumber: > 0 } ? payload.CheckNumber : null,
                allVoided
                    ? AllItemsVoidedSummary
                    : items.Count == 0 ? null : string.Join(", ", items.Select(x => $"{x.Quantity.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} x {x.Name}")),
                job.ErrorCode,
                allVoided || items.Any(x => x.VoidedQuantity > 0),
                job.CreatedAt,
                allVoided));
        }

        return Results.Ok(responses);
    }

    private static async Task<IReadOnlyList<ReceiptItem>?> CurrentKitchenItemsAsync(AlbetroDbContext db, PrintJob job, CancellationToken cancellationToken)
    {
        // Only a kitchen ticket that is linked to a sales order has current items. For every other
        // job, null tells callers to use the stored payload.
        if (job.Type != PrintJobType.KitchenOrder || job.SalesOrderId is not { } orderId) return null;
        // The lines are those of the ticket's order that have a print destination on the ticket's
        // printer, in creation order with the id as a tiebreak.
        var items = await db.OrderItems.AsNoTracking()
            .Where(x => x.OrderId == orderId && db.OrderItemPrintDestinations
                .Any(d => d.OrderItemId == x.Id && d.PrinterId == job.PrinterId))
            .OrderBy(x => x.CreatedAt).ThenBy(x => x.Id)
            .ToListAsync(cancellationToken);
        // With no such lines, null is returned so that callers fall back to the stored payload.
        // When lines exist but are all voided, CurrentReceiptItems gives an empty list.
        return items.Count == 0 ? null : CurrentReceiptItems(items);
    }

    /// <summary>
    /// Keeps only lines with a positive remaining quantity (Quantity − VoidedQuantity). The line
    /// total uses decimal.Round, which rounds half to even: 333 × 0.5 = 166.5 becomes 166.
    /// </summary>
    private static IReadOnlyList<ReceiptItem> CurrentReceiptItems(IEnumerable<OrderItem> items) =>
        items.Where(item => item.Quantity - item.VoidedQuantity > 0m)
            .Select(item =>
            {
                var quantity = item.Quantity - item.VoidedQuantity;
                return new ReceiptItem(item.ProductNameSnapshot, quantity, item.UnitPriceKurus,
                    (long)decimal.Round(item.UnitPriceKurus * quantity), item.Note, 0m, item.VoidedQuantity,
                    CafeEndpoints.OptionSummary(item.SelectedOptionsJson));
            })
            .ToArray();

    /// <summary>
    /// Dismissing a failed job marks it Cancelled, which removes it from the failed list without
    /// printing anything.
    /// </summary>
    private static async Task<IResult> DismissFailedPrintJobAsync(Guid businessId, Guid printJobId, DismissPrintJobRequest request, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        var errors = ValidateActorCommand(request.CommandId, request.ActorLabel);
        if (errors.Count > 0) return Results.ValidationProblem(errors);

        // A command id that is already recorded returns 204 at once, before the job is even looked
        // up.
        var previousEvent = await db.AuditEvents.AsNoTracking()
            .AnyAsync(x => x.CommandId == request.CommandId && x.EventType == "print_job.failure_dismissed", cancellationToken);
        if (previousEvent) return Results.NoContent();

        var job = await db.PrintJobs.SingleOrDefaultAsync(x => x.Id == printJobId && x.BusinessId == businessId, cancellationToken);
        if (job is null) return Results.NotFound();
        // Only a Failed job can be dismissed. Queued, spooled or already cancelled jobs give 409.
        if (job.Status != PrintJobStatus.Failed) return Results.Conflict(new { error = "Yalnız basılamayan fiş listeden kaldırılabilir." });

        job.Status = PrintJobStatus.Cancelled;
        var printerName = await db.Printers.AsNoTracking().Where(x => x.Id == job.PrinterId).Select(x => x.WindowsName).SingleOrDefaultAsync(cancellationToken);
        // The null-forgiving operator is backed by ValidateActorCommand, which rejects a blank
        // actor label above.
        AddAudit(db, businessId, request.CommandId, "print_job.failure_dismissed", nameof(PrintJob), job.Id, request.ActorLabel!,
            new { Type = job.Type.ToString(), printerName, job.ErrorCode });
        await db.SaveChangesAsync(cancellationToken);
        return Results.NoContent();
    }

    private static async Task<IResult> ReprintAsync(Guid businessId, Guid printJobId, ReprintRequest request, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        var errors = ValidateActorCommand(request.CommandId, request.ActorLabel);
        // The reason is trimmed before its length is checked, and the trimmed text is what goes
        // into the new payload and the audit.
        if (string.IsNullOrWhiteSpace(request.Reason) || request.Reason.Trim().Length is < 1 or > 500)
            errors["Reason"] = ["Tekrar baskı nedeni 1-500 karakter olmalıdır."];
        if (errors.Count > 0) return Results.ValidationProblem(errors);

        // The replay lookup matches the idempotency key alone, without the business filter used at
        // 267. A key reused by the group path's first job is found here as well.
        var existing = await db.PrintJobs.AsNoTracking().SingleOrDefaultAsync(x => x.IdempotencyKey == request.CommandId, cancellationToken);
        if (existing is not null) return Results.Ok(await ReplayReprintAsync(db, existing, request.CommandId, cancellationToken));

        var original = await db.PrintJobs.SingleOrDefaultAsync(x => x.Id == printJobId && x.BusinessId == businessId, cancellationToken);
        if (original is null) return Results.NotFound();
        // Test pages are refused, because reselecting the role in AssignRoleAsync is the way to
        // send them again.
        if (original.Type == PrintJobType.TestPage) return Results.ValidationProblem(new Dictionary<string, string[]> { ["printJobId"] = ["Test baskısı tekrar baskı akışından gönderilemez; rolü yeniden seçin."] });

        var payload = JsonSerializer.Deserialize<ReceiptPayload>(original.PayloadJson, ReceiptSerialization.Options)
            ?? throw new InvalidOperationException("Önceki yazdırma şablonu çözümlenemedi.");

        // Rerouting is attempted only for a failed kitchen ticket that is linked to an order. An
        // empty target list, meaning no destination rows, falls through to reprinting on the
        // ticket's own printer.
        if (original.Status == PrintJobStatus.Failed && original.Type == PrintJobType.KitchenOrder && original.SalesOrderId is { } orderId)
        {
            // Arka ofis bir yönlendirmeyi düzenlediyse reddedilen çıktı eski bilgiyi hâlâ taşır.
            var route = await RouteFailedOrderTicketAsync(db, businessId, original, orderId, cancellationToken);
            if (route.Error is not null) return Results.Conflict(new { error = route.Error });
            if (route.Targets.Count > 0) return await ReprintToGroupPrintersAsync(db, businessId, original, orderId, payload, route, request, cancellationToken);
        }

        // The fallback path needs the original printer to be active, and otherwise returns 409
        // instead of queuing a job that cannot print.
        var originalPrinter = await db.Printers.AsNoTracking()
            .SingleOrDefaultAsync(x => x.BusinessId == businessId && x.Id == original.PrinterId && x.IsActive, cancellationToken);
        if (originalPrinter is null) return Results.Conflict(new { error = "Önceki çıktının fiziksel yazıcısı artık etkin değil." });
        // Only failed jobs swap in the current order lines. A null result keeps the stored items,
        // and an empty result means every line was voided. Reprints of jobs that are not failed
        // copy the stored payload as it is.
        if (original.Status == PrintJobStatus.Failed && await CurrentKitchenItemsAsync(db, original, cancellationToken) is { } currentItems)
        {
            if (currentItems.Count == 0) return AllItemsVoidedConflict();
            payload = payload with { Items = currentItems };
        }

        var job = NewReprintJob(original, original.PrinterId, request, payload, request.CommandId);
        db.PrintJobs.Add(job);
        // Başarısız fiş bu tekrar baskısıyla çözüldü; listede kalıp her bakışta "yenile" demesin.
        if (original.Status == PrintJobStatus.Failed)
            original.Status = PrintJobStatus.Cancelled;
        // The fallback path never reroutes, so the audit lists only the original printer and
        // records rerouted as false.
        AddReprintAudit(db, businessId, request, original, job, [originalPrinter.WindowsName], originalPrinter.WindowsName, false);

        await db.SaveChangesAsync(cancellationToken);
        return Results.Accepted($"/api/v1/businesses/{businessId}/print-jobs/{job.Id}", ToReprintResponse(job, [originalPrinter.WindowsName], false));
    }

    /// <summary>
    /// Works out where a failed kitchen ticket's lines print now. A line whose preparation group
    /// still prints on the ticket's printer stays there; a group moved elsewhere takes its lines to
    /// its current printers, and those destination rows are returned as moved. No destination rows
    /// give no targets, so the ticket is reprinted on its own printer. Printers are chosen as
    /// an order's kitchen slips are: active, confirmed routings to active printers.
    /// </summary>
    private static async Task<ReprintRoute> RouteFailedOrderTicketAsync(AlbetroDbContext db, Guid businessId, PrintJob original, Guid orderId, CancellationToken cancellationToken)
    {
        // Destination rows of this order's lines on the failed ticket's printer; each row ties one
        // order item and one preparation group to that printer.
        var destinations = await db.OrderItemPrintDestinations
            .Where(x => x.BusinessId == businessId && x.PrinterId == original.PrinterId
                && db.OrderItems.Any(item => item.Id == x.OrderItemId && item.OrderId == orderId))
            .ToListAsync(cancellationToken);
        if (destinations.Count == 0) return new ReprintRoute([], [], null);

        var groupIds = destinations.Select(x => x.PreparationGroupId).Distinct().ToArray();
        var groups = await db.PreparationGroups.AsNoTracking()
            .Where(x => groupIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, cancellationToken);
        // Candidate printers come only from active, confirmed routings whose printer is also
        // active.
        var routings = await (
                from routing in db.PreparationGroupPrinters.AsNoTracking()
                join printer in db.Printers.AsNoTracking() on routing.PrinterId equals printer.Id
                where groupIds.Contains(routing.PreparationGroupId) && routing.IsActive
                    && routing.Status == PrinterAssignmentStatus.Confirmed && printer.IsActive
                select new { routing.PreparationGroupId, PrinterId = printer.Id, printer.WindowsName })
            .ToListAsync(cancellationToken);

        // Maps a target printer id to its name and to the order items it will print, each with the
        // preparation groups that brought the item there.
        var targets = new Dictionary<Guid, (string PrinterName, Dictionary<Guid, List<Guid>> Items)>();
        var moved = new List<OrderItemPrintDestination>();
        foreach (var destination in destinations)
        {
            var printers = routings.Where(x => x.PreparationGroupId == destination.PreparationGroupId).ToList();
            // A single group without a usable printer stops the whole route with an error that
            // names the group, so nothing is reprinted partially.
            if (printers.Count == 0)
                return new ReprintRoute([], [], $"{groups.GetValueOrDefault(destination.PreparationGroupId)?.Name ?? "Yazdırma"} grubunun etkin yazıcısı yok; önce Yazıcılar ekranından bir yazıcı seçin.");
            // If the ticket's printer still serves the group, only that printer is kept. Otherwise
            // every printer of the group receives the lines and the row counts as moved. Example:
            // a group routed to A (the original) and B stays on A; a group routed only to C goes
            // to C.
            if (printers.Any(x => x.PrinterId == original.PrinterId))
                printers = printers.Where(x => x.PrinterId == original.PrinterId).ToList();
            else
                moved.Add(destination);

            foreach (var printer in printers)
            {
                if (!targets.TryGetValue(printer.PrinterId, out var target))
                    targets[printer.PrinterId] = target = (printer.WindowsName, new Dictionary<Guid, List<Guid>>());
                if (!target.Items.TryGetValue(destination.OrderItemId, out var itemGroups))
                    target.Items[destination.OrderItemId] = itemGroups = [];
                itemGroups.Add(destination.PreparationGroupId);
            }
        }

        // The ticket's own printer comes first.
        return new ReprintRoute(
            targets
                .OrderBy(x => x.Key == original.PrinterId ? 0 : 1)
                .ThenBy(x => x.Value.PrinterName)
                .Select(x => new ReprintTarget(
                    x.Key,
                    x.Value.PrinterName,
                    x.Value.Items.Select(item => new ReprintTargetItem(item.Key, item.Value)).ToArray(),
                    x.Value.Items.Values.SelectMany(ids => ids).Distinct()
                        .Select(id => groups[id])
                        .OrderBy(group => group.SortOrder).ThenBy(group => group.Name)
                        .Select(group => group.Name)
                        .ToArray()))
                .ToArray(),
            moved,
            null);
    }

    private static async Task<IResult> ReprintToGroupPrintersAsync(AlbetroDbContext db, Guid businessId, PrintJob original, Guid orderId, ReceiptPayload payload, ReprintRoute route, ReprintRequest request, CancellationToken cancellationToken)
    {
        // All lines of the order are loaded once, and each target then picks its own lines by item
        // id.
        var orderItems = await db.OrderItems.AsNoTracking()
            .Where(x => x.OrderId == orderId)
            .OrderBy(x => x.CreatedAt).ThenBy(x => x.Id)
            .ToListAsync(cancellationToken);

        var jobs = new List<(PrintJob Job, ReprintTarget Target)>();
        foreach (var target in route.Targets)
        {
            var targetItemIds = target.Items.Select(x => x.OrderItemId).ToHashSet();
            var items = CurrentReceiptItems(orderItems.Where(x => targetItemIds.Contains(x.Id)));
            // A target whose lines are all voided is skipped, so no blank ticket is printed.
            if (items.Count == 0) continue;
            var targetPayload = payload with { Items = items, OutputGroupName = string.Join(" + ", target.PreparationGroupNames) };
            // Only the first job uses the command id as its idempotency key, so that a repeated
            // request finds it at 413. The other jobs get fresh version-7 GUIDs.
            jobs.Add((NewReprintJob(original, target.PrinterId, request, targetPayload, jobs.Count == 0 ? request.CommandId : Guid.CreateVersion7()), target));
        }
        if (jobs.Count == 0) return AllItemsVoidedConflict();

        // Rerouted when any job goes to a printer other than the original one. Only then are
        // destination rows rewritten.
        var rerouted = jobs.Any(x => x.Target.PrinterId != original.PrinterId);
        if (rerouted)
        {
            var movedItems = route.MovedDestinations.Select(x => x.OrderItemId).ToHashSet();
            // Moved destination rows are deleted and re-created on each new printer, one per item
            // and group. After that, current-item lookups for jobs on those printers find the
            // lines.
            db.OrderItemPrintDestinations.RemoveRange(route.MovedDestinations);
            foreach (var target in route.Targets.Where(x => x.PrinterId != original.PrinterId))
                foreach (var item in target.Items.Where(x => movedItems.Contains(x.OrderItemId)))
                    foreach (var groupId in item.PreparationGroupIds)
                        db.OrderItemPrintDestinations.Add(new OrderItemPrintDestination { BusinessId = businessId, OrderItemId = item.OrderItemId, PreparationGroupId = groupId, PrinterId = target.PrinterId });
        }

        db.PrintJobs.AddRange(jobs.Select(x => x.Job));
        // The original is cancelled even when some targets were skipped, because the queued jobs
        // now stand in for it.
        original.Status = PrintJobStatus.Cancelled;
        var originalPrinterName = await db.Printers.AsNoTracking().Where(x => x.Id == original.PrinterId).Select(x => x.WindowsName).SingleOrDefaultAsync(cancellationToken);
        var printerNames = jobs.Select(x => x.Target.PrinterName).ToArray();
        // The audit entity is the first new job, and the audit lists the names of every target
        // printer.
        AddReprintAudit(db, businessId, request, original, jobs[0].Job, printerNames, originalPrinterName, rerouted);

        await db.SaveChangesAsync(cancellationToken);
        var first = jobs[0].Job;
        return Results.Accepted($"/api/v1/businesses/{businessId}/print-jobs/{first.Id}", ToReprintResponse(first, printerNames, rerouted));
    }

    private static async Task<ReprintResponse> ReplayReprintAsync(AlbetroDbContext db, PrintJob existing, Guid commandId, CancellationToken cancellationToken)
    {
        // The stored JSON has the shape {actorLabel, data}. The case-sensitive lookups below match
        // because AddAudit and AddReprintAudit declare "data", "printerNames" and "rerouted" with
        // those lowercase names.
        var dataJson = await db.AuditEvents.AsNoTracking()
            .Where(x => x.CommandId == commandId && x.EventType == ReprintedEvent)
            .Select(x => x.DataJson)
            .FirstOrDefaultAsync(cancellationToken);
        string[]? printerNames = null;
        var rerouted = false;
        if (dataJson is not null)
        {
            using var document = JsonDocument.Parse(dataJson);
            if (document.RootElement.TryGetProperty("data", out var data))
            {
                if (data.TryGetProperty("printerNames", out var names) && names.ValueKind == JsonValueKind.Array)
                    printerNames = names.EnumerateArray().Select(x => x.GetString()).OfType<string>().ToArray();
                rerouted = data.TryGetProperty("rerouted", out var reroutedElement) && reroutedElement.ValueKind == JsonValueKind.True;
            }
        }
        // Without a reprint event, the response falls back to the job's own printer name, and
        // rerouted stays false.
        printerNames ??= await db.Printers.AsNoTracking()
            .Where(x => x.Id == existing.PrinterId)
            .Select(x => x.WindowsName)
            .ToArrayAsync(cancellationToken);
        return ToReprintResponse(existing, printerNames, rerouted);
    }

    private static PrintJob NewReprintJob(PrintJob original, Guid printerId, ReprintRequest request, ReceiptPayload payload, Guid idempotencyKey)
    {
        // Every reprint payload is flagged, carries the trimmed reason, and gets a new creation
        // time, while the rest of the content is kept.
        var reprintPayload = payload with { IsReprint = true, ReprintReason = request.Reason.Trim(), CreatedAt = DateTimeOffset.UtcNow };
        // The new job stays linked to the order and, through ParentPrintJobId, to the job it
        // reprints. It keeps the original type and starts as Queued.
        return new PrintJob
        {
            BusinessId = original.BusinessId,
            PrinterId = printerId,
            SalesOrderId = original.SalesOrderId,
            ParentPrintJobId = original.Id,
            Type = original.Type,
            Status = PrintJobStatus.Queued,
            IdempotencyKey = idempotencyKey,
            PayloadJson = JsonSerializer.Serialize(reprintPayload, ReceiptSerialization.Options)
        };
    }

    /// <summary>
    /// Printer names are stored both as one comma-joined string and as an array. ReplayReprintAsync
    /// reads the array.
    /// </summary>
    private static void AddReprintAudit(AlbetroDbContext db, Guid businessId, ReprintRequest request, PrintJob original, PrintJob job, IReadOnlyList<string> printerNames, string? originalPrinterName, bool rerouted) =>
        AddAudit(db, businessId, request.CommandId, ReprintedEvent, nameof(PrintJob), job.Id, request.ActorLabel,
            new { OriginalPrintJobId = original.Id, Type = original.Type.ToString(), Reason = request.Reason.Trim(), job.PrinterId, PrinterName = string.Join(", ", printerNames), printerNames, originalPrinterName, rerouted });

    private static IResult AllItemsVoidedConflict() =>
        Results.Conflict(new { error = "Bu siparişin bütün ürünleri sonradan iptal edildi; basılacak ürün yok. Fişi listeden kaldırabilirsiniz." });

    /// <summary>
    /// SingleAsync throws if the assignment or its printer is missing. The test job is loaded only
    /// when one is referenced.
    /// </summary>
    private static async Task<PrinterAssignmentResponse> BuildAssignmentResponseAsync(Guid assignmentId, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        var assignment = await db.PrinterRoleAssignments.AsNoTracking().SingleAsync(x => x.Id == assignmentId, cancellationToken);
        var printer = await db.Printers.AsNoTracking().SingleAsync(x => x.Id == assignment.PrinterId, cancellationToken);
        var job = assignment.LastTestPrintJobId is { } jobId
            ? await db.PrintJobs.AsNoTracking().SingleAsync(x => x.Id == jobId, cancellationToken)
            : null;
        return ToAssignmentResponse(assignment, printer, job);
    }

    /// <summary>
    /// A null driver or port name is returned as an empty string. The test status is derived from
    /// the job by TestPrintStatus.Of.
    /// </summary>
    private static PrinterAssignmentResponse ToAssignmentResponse(PrinterRoleAssignment assignment, Printer printer, PrintJob? job) =>
        new(assignment.Id, assignment.Role, assignment.Status, printer.Id, printer.WindowsName,
            printer.DriverName ?? string.Empty, printer.PortName ?? string.Empty, printer.PrintAgentId, printer.PrintAgentName,
            assignment.AssignedByLabel, assignment.LastTestPrintJobId, TestPrintStatus.Of(job), assignment.LastTestedAt, assignment.LastTestErrorCode);

    internal static PrintJobResponse ToPrintJobResponse(PrintJob job) =>
        new(job.Id, job.Type, job.Status, job.AttemptCount, job.WindowsJobId, job.ErrorCode, job.CreatedAt, job.UpdatedAt);

    private static ReprintResponse ToReprintResponse(PrintJob job, IReadOnlyList<string> printerNames, bool rerouted) =>
        new(job.Id, job.Type, job.Status, job.AttemptCount, job.WindowsJobId, job.ErrorCode, job.CreatedAt, job.UpdatedAt, printerNames, rerouted);

    /// <summary>
    /// Shared by the command endpoints. Callers add their own keys to the returned dictionary.
    /// Example: an actor label of " A " trims to 1 character and is rejected.
    /// </summary>
    private static Dictionary<string, string[]> ValidateActorCommand(Guid commandId, string? actorLabel)
    {
        var errors = new Dictionary<string, string[]>();
        if (commandId == Guid.Empty) errors["commandId"] = ["commandId zorunludur."];
        if (string.IsNullOrWhiteSpace(actorLabel) || actorLabel.Trim().Length is < 2 or > 120)
            errors["actorLabel"] = ["İşlemi yapan kişi 2-120 karakter olmalıdır."];
        return errors;
    }

    /// <summary>
    /// Only stages the event; the caller's SaveChangesAsync commits it together with the change it
    /// records. The actor label is stored trimmed, next to the data object.
    /// </summary>
    private static void AddAudit(AlbetroDbContext db, Guid businessId, Guid commandId, string eventType, string entityType, Guid entityId, string actorLabel, object data) =>
        db.AuditEvents.Add(new AuditEvent
        {
            BusinessId = businessId,
            CommandId = commandId,
            EventType = eventType,
            EntityType = entityType,
            EntityId = entityId,
            DataJson = JsonSerializer.Serialize(new { actorLabel = actorLabel.Trim(), data })
        });

    /// <summary>
    /// Every role other than Kitchen gets the check label.
    /// </summary>
    private static string RoleLabel(PrinterRole role) => role == PrinterRole.Kitchen ? "Mutfak" : "Adisyon";

    /// <summary>
    /// One order item on a target printer, with the groups that route it there.
    /// </summary>
    private sealed record ReprintTargetItem(Guid OrderItemId, IReadOnlyList<Guid> PreparationGroupIds);

    /// <summary>
    /// One printer to reprint on: its lines and the ordered names of the groups they come from.
    /// </summary>
    private sealed record ReprintTarget(Guid PrinterId, string PrinterName, IReadOnlyList<ReprintTargetItem> Items, IReadOnlyList<string> PreparationGroupNames);

    /// <summary>
    /// Result of routing. When Error is set, both lists are empty and the caller answers 409.
    /// </summary>
    private sealed record ReprintRoute(IReadOnlyList<ReprintTarget> Targets, IReadOnlyList<OrderItemPrintDestination> MovedDestinations, string? Error);
}
