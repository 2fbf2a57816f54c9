/*
 * Runs assistant-suggested repair actions for one business behind an approval step, recording
 * every stage as audit rows that double as the proposal's state. RegisterProposalAsync stores a
 * vetted suggestion as a proposed event. ExecuteAsync later replays a finished result if one
 * exists; otherwise it reloads that stored proposal, records the approval and sends the action
 * code to one Execute* handler. Handlers change settings or printers, queue test print jobs, or
 * call cloud and fiscal services, then write executed and result events. Print-based handlers hand
 * their job ids to VerifyPrintJobsAsync, which polls the jobs and cancels unsent work when
 * verification does not succeed. All methods share one database context and its change tracker, so
 * several steps clear it to avoid stale or half-saved entities.
 */
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Printing;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services.Fiscal;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Captures the database context and the services that actions call. No state is kept in fields;
/// everything that must survive between calls, including whether a proposal was already approved,
/// executed or finished, lives in audit events and print job rows reached through db.
/// </summary>
public sealed class SupportRepairService(
    AlbetroDbContext db,
    DeviceInventoryReporter inventoryReporter,
    ICentralApiClient centralApi,
    CloudBackupService cloudBackup,
    CloudSyncService cloudSync,
    PrinterDiscoveryService discovery,
    IFiscalPosService fiscalPos,
    IConfiguration configuration,
    ILogger<SupportRepairService> logger)
{
    /// <summary>
    /// The six event type strings below are written to AuditEvent.EventType with the proposal id as
    /// CommandId. Lookups on the pair (CommandId, EventType) are how each stage is made to happen
    /// at most once per proposal.
    /// </summary>
    private const string ProposedEvent = "support.repair.proposed";
    private const string ApprovedEvent = "support.repair.approved";
    private const string ExecutedEvent = "support.repair.executed";
    private const string VerifiedEvent = "support.repair.verified";
    private const string RolledBackEvent = "support.repair.rolled_back";
    private const string FailedEvent = "support.repair.failed";
    /// <summary>
    /// Checked both when a proposal is registered and again when it is executed, so a proposal row
    /// whose action code is not in this set is refused at either stage. Comparison is ordinal, so
    /// codes must match exactly, including case.
    /// </summary>
    private static readonly HashSet<string> AllowedActions = new(StringComparer.Ordinal)
    {
        SupportActionCodes.PrintTest,
        SupportActionCodes.RetryFailedPrintJob,
        SupportActionCodes.RefreshHealth,
        SupportActionCodes.OpenCustomerDisplay,
        SupportActionCodes.CloseCustomerDisplay,
        SupportActionCodes.TriggerCloudBackup,
        SupportActionCodes.AssignReceiptPrinter,
        SupportActionCodes.AssignKitchenPrinter,
        SupportActionCodes.EnableModule,
        SupportActionCodes.DisableModule,
        SupportActionCodes.RunCloudSync,
        SupportActionCodes.SetTheme,
        SupportActionCodes.ReconnectPrinter,
        SupportActionCodes.SetFiscalPosDevice
    };
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading. The same options
    /// are used for writing and reading ProposalAudit and SupportRepairResult, which keeps stored
    /// audit JSON readable by ReadCompletedResultAsync.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Invalid or pointless suggestions are dropped with a log entry and no exception, so the
    /// caller cannot tell a rejected proposal from a stored one. Registering the same proposal id
    /// twice is a no-op.
    /// </summary>
    public async Task RegisterProposalAsync(Guid businessId, Guid conversationId, SupportRepairSuggestion suggestion, CancellationToken cancellationToken, string? terminalName = null)
    {
        var now = DateTimeOffset.UtcNow;
        // Expiry must lie in the window (now, now + 15 minutes]. For example, a suggestion
        // expiring 10 minutes from now is accepted; one expiring 20 minutes from now, or one
        // already expired, is rejected. An empty proposal id is refused because it is the key for
        // every later audit lookup.
        if (!AllowedActions.Contains(suggestion.ActionCode)
            || suggestion.ProposalId == Guid.Empty
            || suggestion.ExpiresAt <= now
            || suggestion.ExpiresAt > now.AddMinutes(15))
        {
            logger.LogWarning("Rejected invalid support repair proposal {ProposalId} ({ActionCode}).", suggestion.ProposalId, suggestion.ActionCode);
            return;
        }

        // Yazıcı testi onaylı ve etkin bir yazıcı olmadan anlamsızdır; böyle bir öneri hiç oluşturulmaz.
        if (string.Equals(suggestion.ActionCode, SupportActionCodes.PrintTest, StringComparison.Ordinal)
            && (await ConfirmedPrintersAsync(businessId, cancellationToken)).Length == 0)
        {
            logger.LogWarning("Uygulanamayacak onarım önerisi gösterilmedi {ProposalId} ({ActionCode}): onaylı ve etkin yazıcı yok.",
                suggestion.ProposalId, suggestion.ActionCode);
            return;
        }

        // Reconnecting needs at least one role assignment of any status, so this check looks for
        // any row for the business rather than confirmed printers only.
        if (string.Equals(suggestion.ActionCode, SupportActionCodes.ReconnectPrinter, StringComparison.Ordinal)
            && !await db.PrinterRoleAssignments.AsNoTracking().AnyAsync(item => item.BusinessId == businessId, cancellationToken))
        {
            logger.LogWarning("Uygulanamayacak onarım önerisi gösterilmedi {ProposalId} ({ActionCode}): atanmış yazıcı yok.",
                suggestion.ProposalId, suggestion.ActionCode);
            return;
        }

        // This check is not scoped to the business, so a proposal id already registered anywhere
        // counts as a duplicate.
        var alreadyProposed = await db.AuditEvents.AsNoTracking()
            .AnyAsync(item => item.CommandId == suggestion.ProposalId && item.EventType == ProposedEvent, cancellationToken);
        if (alreadyProposed)
        {
            return;
        }

        // The conversation id goes into EntityId, and the whole suggestion, including the
        // free-text arguments later read by handlers, is stored as ProposalAudit JSON.
        // ExecuteAsync works only from this stored copy, not from anything sent at execution time.
        db.AuditEvents.Add(new AuditEvent
        {
            BusinessId = businessId,
            CommandId = suggestion.ProposalId,
            EventType = ProposedEvent,
            EntityType = "SupportRepairProposal",
            EntityId = conversationId,
            DataJson = JsonSerializer.Serialize(new ProposalAudit(suggestion.ActionCode, suggestion.Title, suggestion.Description, suggestion.ExpiresAt, suggestion.RequiresApproval, suggestion.RollbackSupported, suggestion.Arguments, terminalName), JsonOptions)
        });

        // Two concurrent registrations of the same id can both pass the check above. When the
        // database's unique constraint rejects the second insert, the tracker is cleared so the
        // failed Add is not retried by the next SaveChangesAsync on this shared context.
        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException exception) when (exception.InnerException is PostgresException postgres && postgres.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            db.ChangeTracker.Clear();
        }
    }

    /// <summary>
    /// Safe to call repeatedly for the same proposal: once any result event exists, the stored
    /// result is returned without running anything. Refusals and unexpected errors after approval
    /// are turned into a stored Failed result and returned, so this method throws only for lookup,
    /// expiry and allow-list failures before approval is recorded.
    /// </summary>
    public async Task<SupportRepairResult> ExecuteAsync(Guid businessId, ExecuteSupportRepairRequest request, ApprovalOutcome approval, CancellationToken cancellationToken)
    {
        var completed = await ReadCompletedResultAsync(businessId, request.ProposalId, cancellationToken);
        if (completed is not null)
        {
            return completed;
        }

        // Filtering by business makes a proposal of another business look like a missing one
        // (404). SingleOrDefault relies on registration producing at most one proposed row per id.
        var proposal = await db.AuditEvents.AsNoTracking()
            .SingleOrDefaultAsync(item => item.BusinessId == businessId && item.CommandId == request.ProposalId && item.EventType == ProposedEvent, cancellationToken)
            ?? throw new SupportRepairException(StatusCodes.Status404NotFound, "Onarım önerisi bulunamadı veya bu işletmeye ait değil.");
        var parsed = JsonSerializer.Deserialize<ProposalAudit>(proposal.DataJson, JsonOptions)
            ?? throw new SupportRepairException(StatusCodes.Status409Conflict, "Onarım önerisi doğrulanamadı.");
        // The allow-list is checked again on the stored code, so a row whose action is not in the
        // current list is refused here even though it was once registered.
        if (!AllowedActions.Contains(parsed.ActionCode))
        {
            throw new SupportRepairException(StatusCodes.Status403Forbidden, "Bu onarım işlemi izin listesinde değil.");
        }
        // Expiry is checked only before approval is recorded; a handler that is already running is
        // not stopped when the deadline passes.
        if (parsed.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            throw new SupportRepairException(StatusCodes.Status410Gone, "Onarım onay süresi doldu; Albetro Asistan'dan yeni öneri isteyin.");
        }

        // Approval is recorded before the handler runs, so an approved row can exist for a
        // proposal whose action later fails.
        await RecordApprovalOnceAsync(businessId, request, approval, parsed, cancellationToken);

        try
        {
            // Handlers receive the proposal id for deterministic job keys and the stored Arguments
            // text. Both printer assignment codes share one handler that differs only in role, and
            // both module codes share one that differs only in the enable flag.
            return parsed.ActionCode switch
            {
                SupportActionCodes.PrintTest => await ExecutePrintTestAsync(businessId, request.ProposalId, parsed.Arguments, approval, cancellationToken),
                SupportActionCodes.RetryFailedPrintJob => await ExecutePrintRetryAsync(businessId, request.ProposalId, approval, cancellationToken),
                SupportActionCodes.RefreshHealth => await ExecuteHealthRefreshAsync(businessId, request.ProposalId, approval, cancellationToken),
                SupportActionCodes.OpenCustomerDisplay => await ExecuteOpenCustomerDisplayAsync(businessId, request.ProposalId, approval, cancellationToken),
                SupportActionCodes.CloseCustomerDisplay => await ExecuteCloseCustomerDisplayAsync(businessId, request.ProposalId, approval, cancellationToken),
                SupportActionCodes.TriggerCloudBackup => await ExecuteTriggerCloudBackupAsync(businessId, request.ProposalId, approval, cancellationToken),
                SupportActionCodes.AssignReceiptPrinter => await ExecuteAssignPrinterAsync(businessId, request.ProposalId, parsed.Arguments, PrinterRole.Check, SupportActionCodes.AssignReceiptPrinter, approval, cancellationToken),
                SupportActionCodes.AssignKitchenPrinter => await ExecuteAssignPrinterAsync(businessId, request.ProposalId, parsed.Arguments, PrinterRole.Kitchen, SupportActionCodes.AssignKitchenPrinter, approval, cancellationToken),
                SupportActionCodes.EnableModule => await ExecuteSetModuleAsync(businessId, request.ProposalId, parsed.Arguments, enable: true, approval, cancellationToken),
                SupportActionCodes.DisableModule => await ExecuteSetModuleAsync(businessId, request.ProposalId, parsed.Arguments, enable: false, approval, cancellationToken),
                SupportActionCodes.RunCloudSync => await ExecuteRunCloudSyncAsync(businessId, request.ProposalId, approval, cancellationToken),
                SupportActionCodes.SetTheme => await ExecuteSetThemeAsync(businessId, request.ProposalId, parsed.Arguments, approval, cancellationToken),
                SupportActionCodes.ReconnectPrinter => await ExecuteReconnectPrinterAsync(businessId, request.ProposalId, parsed.Arguments, approval, cancellationToken),
                SupportActionCodes.SetFiscalPosDevice => await ExecuteSetFiscalPosDeviceAsync(businessId, request.ProposalId, parsed.Arguments, approval, cancellationToken),
                _ => throw new SupportRepairException(StatusCodes.Status403Forbidden, "Bu onarım işlemi izin listesinde değil.")
            };
        }
        catch (SupportRepairException exception)
        {
            // Handlers throw SupportRepairException for expected refusals such as missing printers
            // or unknown modules. Its message is shown to the user and stored as a Failed result,
            // so a retry of the same proposal returns this same failure from
            // ReadCompletedResultAsync.
            logger.LogWarning(exception, "Support repair {ProposalId} was safely refused after approval.", request.ProposalId);
            var failed = new SupportRepairResult(request.ProposalId, parsed.ActionCode, "Failed", exception.Message, false, false, [], DateTimeOffset.UtcNow);
            await RecordResultAsync(businessId, approval, FailedEvent, failed, cancellationToken);
            return failed;
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Support repair {ProposalId} failed.", request.ProposalId);
            // Unlike the branch above, pending tracked changes are discarded first, so the
            // SaveChangesAsync inside RecordResultAsync stores only the failed event and none of
            // the handler's partial edits. The user gets a generic message instead of the
            // exception text.
            db.ChangeTracker.Clear();
            var failed = new SupportRepairResult(request.ProposalId, parsed.ActionCode, "Failed", "Onarım güvenle tamamlanamadı; işlem durduruldu.", false, false, [], DateTimeOffset.UtcNow);
            await RecordResultAsync(businessId, approval, FailedEvent, failed, cancellationToken);
            return failed;
        }
    }

    /// <summary>
    /// Queues one test page per chosen printer and then waits for them to be spooled. Each job key
    /// is derived from proposal id and printer id, so running the same proposal again finds the
    /// earlier job instead of printing twice.
    /// </summary>
    private async Task<SupportRepairResult> ExecutePrintTestAsync(Guid businessId, Guid proposalId, string? arguments, ApprovalOutcome approval, CancellationToken cancellationToken)
    {
        var business = await db.Businesses.AsNoTracking().SingleOrDefaultAsync(item => item.Id == businessId && item.IsActive, cancellationToken)
            ?? throw new SupportRepairException(StatusCodes.Status404NotFound, "İşletme bulunamadı.");

        // Hedef yoksa tüm onaylı yazıcılar, "adisyon" ise Adisyon rolü, diğer her şey
        // bir hazırlama grubunun adı olarak test edilir.
        var target = string.IsNullOrWhiteSpace(arguments) ? null : arguments.Trim();
        Printer[] activePrinters;
        string targetLabel;
        // Three targets: no argument means every confirmed active printer; a receipt-like word
        // means printers confirmed for the Check role; any other text is resolved as a preparation
        // group name, which throws when nothing matches.
        if (target is null)
        {
            activePrinters = await ConfirmedPrintersAsync(businessId, cancellationToken);
            targetLabel = "Tüm onaylı yazıcılar";
        }
        else if (IsReceiptTarget(target))
        {
            activePrinters = await ConfirmedRolePrintersAsync(businessId, PrinterRole.Check, cancellationToken);
            targetLabel = "Adisyon";
            if (activePrinters.Length == 0)
            {
                throw new SupportRepairException(StatusCodes.Status409Conflict, "Adisyon rolüne onaylı ve etkin bir yazıcı atanmamış. Yazıcılar ekranındaki Yazıcı Yönlendirme bölümünde Adisyon sekmesinden yazıcıyı atayıp test çıktısını Geldi olarak onaylayın.");
            }
        }
        else
        {
            (activePrinters, targetLabel) = await ConfirmedGroupPrintersAsync(businessId, target, cancellationToken);
        }

        // Guards the no-target case, where ConfirmedPrintersAsync can return an empty array; the
        // two other branches throw on empty themselves.
        if (activePrinters.Length == 0)
        {
            throw new SupportRepairException(StatusCodes.Status409Conflict, "Test edilebilecek onaylı ve etkin yazıcı bulunamadı.");
        }

        var jobIds = new List<Guid>(activePrinters.Length);
        foreach (var printer in activePrinters)
        {
            var idempotencyKey = DeterministicGuid(proposalId, printer.Id);
            var existing = await db.PrintJobs.AsNoTracking().SingleOrDefaultAsync(item => item.IdempotencyKey == idempotencyKey, cancellationToken);
            if (existing is not null)
            {
                jobIds.Add(existing.Id);
                continue;
            }

            // The payload line shows the target label and the printer's Windows name, so a page
            // that comes out tells the user which target and printer produced it.
            var payload = new ReceiptPayload(
                PrintJobType.TestPage, business.Name, $"Albetro Asistan güvenli test • {targetLabel} • {printer.WindowsName}", 0, null, DateTimeOffset.UtcNow, [], 0, false,
                Footer: "Kâğıt geldiyse yazıcı çalışıyor; gelmediyse yazıcıyı denetleyin.");
            var job = new PrintJob
            {
                BusinessId = businessId,
                PrinterId = printer.Id,
                Type = PrintJobType.TestPage,
                Status = PrintJobStatus.Queued,
                IdempotencyKey = idempotencyKey,
                PayloadJson = JsonSerializer.Serialize(payload, ReceiptSerialization.Options)
            };
            db.PrintJobs.Add(job);
            jobIds.Add(job.Id);
        }

        // The SaveChangesAsync inside RecordExecutionAsync is what commits the jobs added above
        // together with the executed event. That has to happen before VerifyPrintJobsAsync, which
        // clears the change tracker on every poll and would otherwise drop unsaved jobs.
        await RecordExecutionAsync(businessId, approval, proposalId, SupportActionCodes.PrintTest, jobIds, cancellationToken);
        return await VerifyPrintJobsAsync(businessId, proposalId, SupportActionCodes.PrintTest, jobIds, approval, cancellationToken);
    }

    /// <summary>Assistant-triggered print tests must target only printers the operator explicitly confirmed.</summary>
    private Task<Printer[]> ConfirmedPrintersAsync(Guid businessId, CancellationToken cancellationToken) =>
        db.PrinterRoleAssignments.AsNoTracking()
            .Where(item => item.BusinessId == businessId && item.Status == PrinterAssignmentStatus.Confirmed)
            .Join(db.Printers.AsNoTracking().Where(item => item.IsActive), assignment => assignment.PrinterId, printer => printer.Id, (_, printer) => printer)
            .Distinct().ToArrayAsync(cancellationToken);

    /// <summary>
    /// Same join as ConfirmedPrintersAsync, narrowed to one role.
    /// </summary>
    private Task<Printer[]> ConfirmedRolePrintersAsync(Guid businessId, PrinterRole role, CancellationToken cancellationToken) =>
        db.PrinterRoleAssignments.AsNoTracking()
            .Where(item => item.BusinessId == businessId && item.Role == role && item.Status == PrinterAssignmentStatus.Confirmed)
            .Join(db.Printers.AsNoTracking().Where(item => item.IsActive), assignment => assignment.PrinterId, printer => printer.Id, (_, printer) => printer)
            .Distinct().ToArrayAsync(cancellationToken);

    /// <summary>
    /// Matching is on Turkish-folded names: an exact folded match wins; otherwise the first group,
    /// in query order, whose name contains the target or is contained in it. For example, with
    /// groups "Mutfak" and "Bar", the target "bar yazıcısı" folds to "bar yazicisi", which contains
    /// "bar", so Bar is chosen. Only confirmed, active group links to active printers count.
    /// </summary>
    private async Task<(Printer[] Printers, string Label)> ConfirmedGroupPrintersAsync(Guid businessId, string target, CancellationToken cancellationToken)
    {
        var groups = await db.PreparationGroups.AsNoTracking()
            .Where(item => item.BusinessId == businessId && item.IsActive)
            .ToArrayAsync(cancellationToken);
        var key = FoldTurkish(target);
        var match = groups.FirstOrDefault(item => FoldTurkish(item.Name) == key)
            ?? groups.FirstOrDefault(item => FoldTurkish(item.Name).Contains(key, StringComparison.Ordinal)
                || key.Contains(FoldTurkish(item.Name), StringComparison.Ordinal));
        if (match is null)
        {
            // The error lists the existing group names so the user can say a valid one in the next
            // request.
            var names = groups.Length > 0
                ? string.Join(", ", groups.Select(item => item.Name))
                : "tanımlı hazırlama grubu yok";
            throw new SupportRepairException(
                StatusCodes.Status409Conflict,
                $"'{target}' adında bir hazırlama grubu bulunamadı. " +
                $"Mevcut gruplar: {names}. Adisyon yazıcısı için " + "\"adisyon\" diyebilirsiniz.");
        }
        var printers = await db.PreparationGroupPrinters.AsNoTracking()
            .Where(item => item.BusinessId == businessId && item.PreparationGroupId == match.Id
                && item.Status == PrinterAssignmentStatus.Confirmed && item.IsActive)
            .Join(db.Printers.AsNoTracking().Where(item => item.IsActive),
                assignment => assignment.PrinterId, printer => printer.Id, (_, printer) => printer)
            .Distinct().ToArrayAsync(cancellationToken);
        if (printers.Length == 0)
        {
            throw new SupportRepairException(StatusCodes.Status409Conflict,
                match.Name + " grubuna onaylı ve etkin bir yazıcı atanmamış. Yazıcılar ekranındaki Yazıcı Yönlendirme bölümünde ilgili gruba yazıcıyı Ekle ve Test Et ile atayın.");
        }
        return (printers, match.Name);
    }

    /// <summary>Asistanın "adisyon"/"fiş"/"kasa" dediği hedef PrinterRole.Check'e karşılık gelir
    /// (Yazıcı Yönlendirme sekmesindeki "Adisyon"); diğer her şey bir hazırlama grubu adıdır.</summary>
    private static bool IsReceiptTarget(string target)
    {
        var key = FoldTurkish(target);
        return key is "adisyon" or "fis" or "kasa" or "adisyon yazicisi" || key.Contains("adisyon", StringComparison.Ordinal);
    }

    /// <summary>
    /// Trims, lowercases with invariant rules, then maps the listed Turkish letters to plain ASCII
    /// so spoken names compare equal. For example, "Fiş Yazıcısı" becomes "fis yazicisi". Uppercase
    /// forms such as 'Ş' are handled because lowercasing runs before the mapping.
    /// </summary>
    private static string FoldTurkish(string value)
    {
        var builder = new System.Text.StringBuilder(value.Length);
        foreach (var character in value.Trim().ToLowerInvariant())
        {
            builder.Append(character switch
            {
                'ı' or 'İ' => 'i',
                'ş' => 's',
                'ç' => 'c',
                'ğ' => 'g',
                'ö' => 'o',
                'ü' => 'u',
                _ => character
            });
        }
        return builder.ToString();
    }

    /// <summary>
    /// Only jobs that are certainly not printed are retried: the newest non-test job, by UpdatedAt,
    /// in Failed or RetryWait. OutcomeUnknown and Processing jobs are never picked, so a receipt
    /// that may already be on paper is not printed again.
    /// </summary>
    private async Task<SupportRepairResult> ExecutePrintRetryAsync(Guid businessId, Guid proposalId, ApprovalOutcome approval, CancellationToken cancellationToken)
    {
        // Loaded with tracking because the RetryWait branch edits this entity in place and relies
        // on the later save inside RecordExecutionAsync.
        var original = await db.PrintJobs
            .Where(item => item.BusinessId == businessId
                && item.Type != PrintJobType.TestPage
                && (item.Status == PrintJobStatus.Failed || item.Status == PrintJobStatus.RetryWait))
            .OrderByDescending(item => item.UpdatedAt)
            .FirstOrDefaultAsync(cancellationToken);
        if (original is null)
        {
            throw new SupportRepairException(StatusCodes.Status409Conflict, "Sonucu kesin olarak başarısız bir yazdırma işi yok. Sonucu belirsiz işler güvenlik nedeniyle tekrar basılmaz.");
        }

        // A RetryWait job has not given up, so it is requeued to run now instead of being copied;
        // no new job or idempotency key is created.
        if (original.Status == PrintJobStatus.RetryWait)
        {
            original.Status = PrintJobStatus.Queued;
            original.NextAttemptAt = DateTimeOffset.UtcNow;
            original.ErrorCode = null;
            Guid[] retryWaitJobIds = [original.Id];
            await RecordExecutionAsync(businessId, approval, proposalId, SupportActionCodes.RetryFailedPrintJob, retryWaitJobIds, cancellationToken);
            return await VerifyPrintJobsAsync(businessId, proposalId, SupportActionCodes.RetryFailedPrintJob, retryWaitJobIds, approval, cancellationToken);
        }

        // A Failed job gets a child copy keyed on proposal id and original job id, so repeating
        // this proposal reuses the same copy instead of creating another reprint.
        var idempotencyKey = DeterministicGuid(proposalId, original.Id);
        var job = await db.PrintJobs.AsNoTracking().SingleOrDefaultAsync(item => item.IdempotencyKey == idempotencyKey, cancellationToken);
        if (job is null)
        {
            // The copy is marked as a reprint with a reason and a fresh CreatedAt, and keeps the
            // original printer, order and type, linked back through ParentPrintJobId.
            var payload = JsonSerializer.Deserialize<ReceiptPayload>(original.PayloadJson, ReceiptSerialization.Options)
                ?? throw new SupportRepairException(StatusCodes.Status409Conflict, "Başarısız işin baskı şablonu doğrulanamadı.");
            // Yeniden deneme her zaman yeniden basılan kopya olarak işaretlenir.
            job = new PrintJob
            {
                BusinessId = businessId,
                PrinterId = original.PrinterId,
                SalesOrderId = original.SalesOrderId,
                ParentPrintJobId = original.Id,
                Type = original.Type,
                Status = PrintJobStatus.Queued,
                IdempotencyKey = idempotencyKey,
                PayloadJson = JsonSerializer.Serialize(payload with { IsReprint = true, ReprintReason = "Albetro Asistan onaylı güvenli yeniden deneme", CreatedAt = DateTimeOffset.UtcNow }, ReceiptSerialization.Options)
            };
            db.PrintJobs.Add(job);
        }

        Guid[] jobIds = [job.Id];
        await RecordExecutionAsync(businessId, approval, proposalId, SupportActionCodes.RetryFailedPrintJob, jobIds, cancellationToken);
        return await VerifyPrintJobsAsync(businessId, proposalId, SupportActionCodes.RetryFailedPrintJob, jobIds, approval, cancellationToken);
    }

    /// <summary>
    /// The executed event is written before the probes, so a crash during probing still shows the
    /// attempt. Verified only when the central API is ready and the inventory report succeeded;
    /// either false gives a Failed result, never an exception.
    /// </summary>
    private async Task<SupportRepairResult> ExecuteHealthRefreshAsync(Guid businessId, Guid proposalId, ApprovalOutcome approval, CancellationToken cancellationToken)
    {
        await RecordExecutionAsync(businessId, approval, proposalId, SupportActionCodes.RefreshHealth, Array.Empty<Guid>(), cancellationToken);
        var centralReady = await centralApi.ProbeReadyAsync(cancellationToken);
        var inventoryReported = await inventoryReporter.ReportAllAsync(cancellationToken);
        var verified = centralReady && inventoryReported;
        var result = new SupportRepairResult(proposalId, SupportActionCodes.RefreshHealth, verified ? "Verified" : "Failed", verified ? "Albetro Sağlığı yenilendi; bulut ve cihaz envanteri doğrulandı." : "Sağlık verileri toplandı ancak bulut doğrulaması tamamlanamadı.", verified, false, [], DateTimeOffset.UtcNow);
        await RecordResultAsync(businessId, approval, verified ? VerifiedEvent : FailedEvent, result, cancellationToken);
        return result;
    }

    /// <summary>
    /// Creates the settings row when the business has none, so the flag can be set on a first-run
    /// install.
    /// </summary>
    private async Task<SupportRepairResult> ExecuteOpenCustomerDisplayAsync(Guid businessId, Guid proposalId, ApprovalOutcome approval, CancellationToken cancellationToken)
    {
        var settings = await db.BusinessSettings.SingleOrDefaultAsync(item => item.BusinessId == businessId, cancellationToken);
        if (settings is null)
        {
            settings = new BusinessSettings { BusinessId = businessId };
            db.BusinessSettings.Add(settings);
        }
        settings.CustomerDisplayEnabled = true;
        // Saved before the audit event is written, so a recorded execution always follows a stored
        // setting change.
        await db.SaveChangesAsync(cancellationToken);

        await RecordExecutionAsync(businessId, approval, proposalId, SupportActionCodes.OpenCustomerDisplay, Array.Empty<Guid>(), cancellationToken);
        var result = new SupportRepairResult(proposalId, SupportActionCodes.OpenCustomerDisplay, "Verified", "Müşteri ekranı açıldı; ayar korunacak ve ekran Server bilgisayarında görüntülenecek.", true, false, [], DateTimeOffset.UtcNow);
        await RecordResultAsync(businessId, approval, VerifiedEvent, result, cancellationToken);
        return result;
    }

    /// <summary>
    /// Resolves the module from the argument text, updates the matching flag on the settings row,
    /// creating the row if missing, and saves. Recipe depends on inventory, and the fiscal POS
    /// module is opened only after a successful live probe.
    /// </summary>
    private async Task<SupportRepairResult> ExecuteSetModuleAsync(Guid businessId, Guid proposalId, string? arguments, bool enable, ApprovalOutcome approval, CancellationToken cancellationToken)
    {
        var module = ResolveModule(arguments);
        var actionCode = enable ? SupportActionCodes.EnableModule : SupportActionCodes.DisableModule;

        var settings = await db.BusinessSettings.SingleOrDefaultAsync(item => item.BusinessId == businessId, cancellationToken);
        if (settings is null)
        {
            settings = new BusinessSettings { BusinessId = businessId };
            db.BusinessSettings.Add(settings);
        }

        string? note = null;
        switch (module.Key)
        {
            case "waiter":
                settings.WaiterDisplayEnabled = enable;
                break;
            case "kitchen":
                settings.KitchenDisplayEnabled = enable;
                break;
            case "customer":
                settings.CustomerDisplayEnabled = enable;
                break;
            case "inventory":
                settings.InventoryEnabled = enable;
                // Turning inventory off leaves the recipe flag as it is and only adds a note; the
                // note explains that recipes stop working until inventory is enabled again.
                if (!enable && settings.RecipeEnabled)
                {
                    note = " Reçete stoka bağlı olduğu için stok kapalıyken çalışmaz; stok yeniden açılınca reçete de açılır.";
                }
                else if (enable && settings.RecipeEnabled)
                {
                    note = " Reçete de açık: satışta reçeteye göre stok düşer.";
                }
                break;
            case "fiscalpos":
                // Açmadan önce tanımlı cihaza ulaşılabildiği doğrulanır; ulaşılamazsa
                // kayıtlı ayar geri yüklenir ve modül açılmaz.
                if (enable)
                {
                    if (string.IsNullOrWhiteSpace(settings.FiscalPosDeviceId))
                    {
                        throw new SupportRepairException(StatusCodes.Status409Conflict,
                            "Yazarkasa POS'u açabilmem için önce cihazın tanımlı olması gerekiyor. Ayarlar > Yazarkasa POS'tan cihaz modelini ve adresini girin, sonra açabilirim.");
                    }
                    // The probe uses the saved device settings with Enabled forced true. On
                    // success the adapter stays configured this way, which matches the flag saved
                    // below.
                    var probe = await ProbeFiscalPosAsync(
                        ToFiscalConfig(settings) with { Enabled = true }, cancellationToken);
                    if (!probe.DeviceReachable)
                    {
                        // Restores the adapter to the stored configuration, whose Enabled flag is
                        // still the old value, before refusing.
                        fiscalPos.Configure(ToFiscalConfig(settings));
                        var reason = string.IsNullOrWhiteSpace(probe.LastError) ? string.Empty : " (" + probe.LastError + ")";
                        throw new SupportRepairException(StatusCodes.Status409Conflict,
                            "Tanımlı yazarkasa POS cihazına ulaşılamadı" + reason + ". Açarsam kart ödemeleri alınamaz. Cihazı açıp ağa bağlayın; adresi değiştiyse yeni IP'yi söyleyin, ben güncelleyeyim.");
                    }
                }
                settings.FiscalPosEnabled = enable;
                break;
            // ResolveModule can only return "recipe" here. Enabling recipe requires inventory to
            // be on already; disabling recipe has no such check.
            default:
                if (enable && !settings.InventoryEnabled)
                {
                    throw new SupportRepairException(StatusCodes.Status409Conflict,
                        "Reçete modülü Stok modülüne bağlıdır. Önce Stok modülünü açın, sonra reçeteyi açabilirim.");
                }
                settings.RecipeEnabled = enable;
                break;
        }
        await db.SaveChangesAsync(cancellationToken);

        await RecordExecutionAsync(businessId, approval, proposalId, actionCode, Array.Empty<Guid>(), cancellationToken);
        var verb = enable ? "açıldı" : "kapatıldı";
        var result = new SupportRepairResult(proposalId, actionCode, "Verified", $"{module.Label} modülü {verb}.{note} Ayar korunur; istediğiniz zaman tersini yapabilirim.", true, false, [], DateTimeOffset.UtcNow);
        await RecordResultAsync(businessId, approval, VerifiedEvent, result, cancellationToken);
        return result;
    }

    /// <summary>
    /// Tests run in a fixed order, so the first keyword found wins. For example, "stok ve reçete"
    /// resolves to recipe, because "recete" is tested before "stok". An empty or unknown argument
    /// is a 400 whose message lists the modules the user can name.
    /// </summary>
    private static (string Key, string Label) ResolveModule(string? arguments)
    {
        var key = FoldTurkish(arguments ?? string.Empty);
        if (key.Length == 0)
        {
            throw new SupportRepairException(StatusCodes.Status400BadRequest, "Hangi modül olduğu belirtilmedi.");
        }
        if (key.Contains("garson")) return ("waiter", "Garson ekranı");
        if (key.Contains("mutfak")) return ("kitchen", "Mutfak ekranı");
        if (key.Contains("recete")) return ("recipe", "Reçete");
        if (key.Contains("stok")) return ("inventory", "Stok");
        if (key.Contains("musteri")) return ("customer", "Müşteri ekranı");
        if (key.Contains("yazarkasa") || key.Contains("yazar kasa") || key.Contains("fiscal") || key.Contains("gmp")) return ("fiscalpos", "Yazarkasa POS");
        throw new SupportRepairException(StatusCodes.Status400BadRequest,
            $"\"{arguments?.Trim()}\" bilinen bir modül değil. Açıp kapatabildiğim modüller: Garson ekranı, Mutfak ekranı, Stok, Reçete, Müşteri ekranı, Yazarkasa POS.");
    }

    /// <summary>
    /// A failure of the sync service signalled by InvalidOperationException becomes a 409 with that
    /// message; any other exception reaches the generic handler in ExecuteAsync.
    /// </summary>
    private async Task<SupportRepairResult> ExecuteRunCloudSyncAsync(Guid businessId, Guid proposalId, ApprovalOutcome approval, CancellationToken cancellationToken)
    {
        // Backup upload is separate; this action only runs the cloud sync of queued events.
        CloudSyncResult sync;
        try
        {
            sync = await cloudSync.SyncAsync(businessId, cancellationToken);
        }
        catch (InvalidOperationException exception)
        {
            throw new SupportRepairException(StatusCodes.Status409Conflict, exception.Message);
        }

        await RecordExecutionAsync(businessId, approval, proposalId, SupportActionCodes.RunCloudSync, Array.Empty<Guid>(), cancellationToken);
        // The result is Verified even when events remain queued; for example, 40 accepted and 5
        // pending reports both numbers and says the rest will follow on its own.
        var message = sync.PendingEventCount > 0
            ? $"Bulut senkronu çalıştı: {sync.AcceptedCount} kayıt gönderildi, {sync.PendingEventCount} kayıt sırada kaldı. Bağlantı sürerse kalanlar kendiliğinden gider."
            : $"Bulut senkronu tamamlandı: {sync.AcceptedCount} kayıt gönderildi, bekleyen kayıt kalmadı.";
        var result = new SupportRepairResult(proposalId, SupportActionCodes.RunCloudSync, "Verified", message, true, false, [], DateTimeOffset.UtcNow);
        await RecordResultAsync(businessId, approval, VerifiedEvent, result, cancellationToken);
        return result;
    }

    /// <summary>
    /// Stores one of three fixed theme values on the settings row, creating the row if missing. The
    /// message says it takes effect when the program reloads its settings.
    /// </summary>
    private async Task<SupportRepairResult> ExecuteSetThemeAsync(Guid businessId, Guid proposalId, string? arguments, ApprovalOutcome approval, CancellationToken cancellationToken)
    {
        var theme = ResolveTheme(arguments);

        var settings = await db.BusinessSettings.SingleOrDefaultAsync(item => item.BusinessId == businessId, cancellationToken);
        if (settings is null)
        {
            settings = new BusinessSettings { BusinessId = businessId };
            db.BusinessSettings.Add(settings);
        }
        settings.UiTheme = theme.Value;
        await db.SaveChangesAsync(cancellationToken);

        await RecordExecutionAsync(businessId, approval, proposalId, SupportActionCodes.SetTheme, Array.Empty<Guid>(), cancellationToken);
        var result = new SupportRepairResult(proposalId, SupportActionCodes.SetTheme, "Verified", $"Görünüm teması \"{theme.Label}\" olarak ayarlandı. Program ayarları yenilediğinde uygulanır; istediğiniz zaman başka bir temaya geçebilirim.", true, false, [], DateTimeOffset.UtcNow);
        await RecordResultAsync(businessId, approval, VerifiedEvent, result, cancellationToken);
        return result;
    }

    /// <summary>
    /// Checked in order Outdoor, Dark, Light, so text matching several keyword groups takes the
    /// first. For example, "yüksek kontrast" gives Outdoor and "koyu" gives Dark, while "koyu açık"
    /// is Dark, not Light. Keywords are matched after FoldTurkish, so "güneş" folds to "gunes".
    /// </summary>
    private static (string Value, string Label) ResolveTheme(string? arguments)
    {
        var key = FoldTurkish(arguments ?? string.Empty);
        if (key.Length == 0)
        {
            throw new SupportRepairException(StatusCodes.Status400BadRequest, "Hangi tema olduğu belirtilmedi.");
        }
        if (key.Contains("dis mekan") || key.Contains("dismekan") || key.Contains("gunes") || key.Contains("outdoor") || key.Contains("yuksek kontrast")) return ("Outdoor", "Dış mekân");
        if (key.Contains("koyu") || key.Contains("karanlik") || key.Contains("gece") || key.Contains("dark") || key.Contains("siyah")) return ("Dark", "Koyu");
        if (key.Contains("acik") || key.Contains("aydinlik") || key.Contains("light") || key.Contains("gunduz") || key.Contains("beyaz")) return ("Light", "Aydınlık");
        throw new SupportRepairException(StatusCodes.Status400BadRequest,
            $"\"{arguments?.Trim()}\" bilinen bir tema değil. Ayarlayabildiğim temalar: Aydınlık, Koyu, Dış mekân.");
    }

    /// <summary>
    /// Refreshes each matching role assignment's printer from the current Windows printer list and
    /// queues one test page per refreshed printer. After verification the assignments' statuses are
    /// set to Confirmed or Failed.
    /// </summary>
    private async Task<SupportRepairResult> ExecuteReconnectPrinterAsync(Guid businessId, Guid proposalId, string? arguments, ApprovalOutcome approval, CancellationToken cancellationToken)
    {
        var business = await db.Businesses.AsNoTracking().SingleOrDefaultAsync(item => item.Id == businessId && item.IsActive, cancellationToken)
            ?? throw new SupportRepairException(StatusCodes.Status404NotFound, "İşletme bulunamadı.");

        // Hedef verilmişse yalnız o rolün atamaları, verilmemişse tüm atamalar tazelenir.
        var target = string.IsNullOrWhiteSpace(arguments) ? null : arguments.Trim();
        PrinterRole? role = null;
        // A receipt target selects Check; text containing "mutfak" or "hazirlama" selects Kitchen.
        // Any other target leaves role null, which refreshes all assignments, the same as giving
        // no argument.
        if (target is not null)
        {
            var key = FoldTurkish(target);
            if (IsReceiptTarget(target))
            {
                role = PrinterRole.Check;
            }
            else if (key.Contains("mutfak", StringComparison.Ordinal) || key.Contains("hazirlama", StringComparison.Ordinal))
            {
                role = PrinterRole.Kitchen;
            }
        }

        // Loaded with tracking; the test job fields set on these entities further down are
        // committed by the SaveChangesAsync after the loop.
        var assignments = await db.PrinterRoleAssignments
            .Where(item => item.BusinessId == businessId && (role == null || item.Role == role))
            .ToListAsync(cancellationToken);
        if (assignments.Count == 0)
        {
            throw new SupportRepairException(StatusCodes.Status409Conflict, "Yeniden bağlanacak atanmış yazıcı yok. Önce Yazıcılar ekranından bir yazıcı atayın; ya da yeni yazıcının IP'sini söyleyin, atamayı ben yapayım.");
        }

        IReadOnlyList<DiscoveredPrinter> available;
        try
        {
            // Any discovery failure is reported as 503 rather than the generic failure, so the
            // user is told to check the print service.
            available = discovery.GetAvailable(businessId);
        }
        catch (Exception)
        {
            throw new SupportRepairException(StatusCodes.Status503ServiceUnavailable, "Windows yazıcıları denetlenemedi; yazdırma hizmetini kontrol edin.");
        }

        var jobIds = new List<Guid>(assignments.Count);
        var refreshedWindowsNames = new List<string>(assignments.Count);
        var unmatchedAssignments = new List<string>(assignments.Count);
        foreach (var assignment in assignments)
        {
            // Assignments whose printer row is missing are skipped silently and appear in neither
            // the refreshed nor the unmatched list.
            var printer = await db.Printers.SingleOrDefaultAsync(item => item.Id == assignment.PrinterId && item.BusinessId == businessId, cancellationToken);
            if (printer is null)
            {
                continue;
            }

            // Windows names are compared case-insensitively under the current culture. Unmatched
            // names are collected for the message instead of failing the whole action.
            var match = available.FirstOrDefault(item => string.Equals(item.Name, printer.WindowsName, StringComparison.CurrentCultureIgnoreCase));
            if (match is null)
            {
                unmatchedAssignments.Add(printer.WindowsName);
                continue;
            }

            // Copies the discovered print agent, driver and port onto the stored printer and
            // reactivates it, so the same Windows printer reached through a changed agent or port
            // is used again.
            printer.PrintAgentId = match.PrintAgentId;
            printer.PrintAgentName = match.PrintAgentName;
            printer.DriverName = match.DriverName;
            printer.PortName = match.PortName;
            printer.IsActive = true;
            refreshedWindowsNames.Add(printer.WindowsName);

            var idempotencyKey = DeterministicGuid(proposalId, printer.Id);
            // The Local check finds a job added for this printer earlier in the loop and not yet
            // saved, which happens when one printer holds two role assignments; the database check
            // finds one from an earlier run of the same proposal.
            var existing = db.PrintJobs.Local.FirstOrDefault(item => item.IdempotencyKey == idempotencyKey)
                ?? await db.PrintJobs.AsNoTracking().SingleOrDefaultAsync(item => item.IdempotencyKey == idempotencyKey, cancellationToken);
            if (existing is not null)
            {
                // A printer assigned to two roles gets one job, listed once for the verification.
                if (!jobIds.Contains(existing.Id)) jobIds.Add(existing.Id);
            }
            else
            {
                var payload = new ReceiptPayload(
                    PrintJobType.TestPage, business.Name, $"Albetro Asistan • yazıcı yeniden bağlandı: {printer.WindowsName}", 0, null, DateTimeOffset.UtcNow, [], 0, false,
                    Footer: "Kâğıt geldiyse yazıcı çalışıyor; gelmediyse yazıcıyı denetleyin.");
                var job = new PrintJob
                {
                    BusinessId = businessId,
                    PrinterId = printer.Id,
                    Type = PrintJobType.TestPage,
                    Status = PrintJobStatus.Queued,
                    IdempotencyKey = idempotencyKey,
                    PayloadJson = JsonSerializer.Serialize(payload, ReceiptSerialization.Options)
                };
                db.PrintJobs.Add(job);
                jobIds.Add(job.Id);
            }
            // For a new job, jobIds[^1] is the job just added. Clearing LastTestedAt and the error
            // code marks the assignment as awaiting the result written after verification.
            assignment.LastTestPrintJobId = existing?.Id ?? jobIds[^1];
            assignment.LastTestedAt = null;
            assignment.LastTestErrorCode = null;
        }

        // No job means every assignment was skipped or unmatched. The throw happens before any
        // save, and the message lists the unmatched Windows names.
        if (jobIds.Count == 0)
        {
            var suffix = unmatchedAssignments.Count > 0 ? $" ({string.Join(", ", unmatchedAssignments)})" : string.Empty;
            throw new SupportRepairException(StatusCodes.Status409Conflict, $"Atanmış yazıcı Windows'ta bulunamadı{suffix}. Yazıcıyı Windows'a yeniden ekleyin ya da yeni adresini söyleyin, atamayı ben yapayım.");
        }
        await db.SaveChangesAsync(cancellationToken);

        await RecordExecutionAsync(businessId, approval, proposalId, SupportActionCodes.ReconnectPrinter, jobIds, cancellationToken);
        // VerifyPrintJobsAsync has cleared the change tracker, so the assignments are loaded
        // again. They are found by the test job id just written, which also picks up every role
        // sharing one printer's job.
        var ownResult = await VerifyPrintJobsAsync(businessId, proposalId, SupportActionCodes.ReconnectPrinter, jobIds, approval, cancellationToken);
        var ownStatus = ownResult.Verified ? PrinterAssignmentStatus.Confirmed : PrinterAssignmentStatus.Failed;
        var ownErrorCode = ownResult.Verified ? null : "ASSIST_RECONNECT_TEST_UNVERIFIED";
        var ownAssignments = await db.PrinterRoleAssignments
            .Where(item => item.BusinessId == businessId && item.LastTestPrintJobId != null && jobIds.Contains(item.LastTestPrintJobId.Value))
            .ToListAsync(cancellationToken);
        foreach (var ownAssignment in ownAssignments)
        {
            ownAssignment.Status = ownStatus;
            ownAssignment.LastTestedAt = DateTimeOffset.UtcNow;
            ownAssignment.LastTestErrorCode = ownErrorCode;
        }
        await db.SaveChangesAsync(cancellationToken);

        var refreshed = string.Join(", ", refreshedWindowsNames.Distinct(StringComparer.CurrentCultureIgnoreCase));
        var missingSuffix = unmatchedAssignments.Count > 0 ? $" Windows'ta bulunamayan: {string.Join(", ", unmatchedAssignments)}." : string.Empty;
        var ownMessage = ownResult.Verified
            ? $"Yazıcı bağlantısı tazelendi ({refreshed}) ve test baskısı doğrulandı.{missingSuffix}"
            : $"Yazıcı kaydı tazelendi ({refreshed}) ancak test baskısı doğrulanamadı; yazıcının açık ve ağa bağlı olduğunu kontrol edip tekrar deneyin.{missingSuffix}";
        // The audit event stored inside VerifyPrintJobsAsync keeps its own generic message; only
        // the copy returned to the caller carries this printer-specific text.
        return ownResult with { Message = ownMessage };
    }

    /// <summary>
    /// Changes only the network address of an already selected device. The new address is saved
    /// only after a live probe reaches it; otherwise the saved host and port stay as they were.
    /// </summary>
    private async Task<SupportRepairResult> ExecuteSetFiscalPosDeviceAsync(Guid businessId, Guid proposalId, string? arguments, ApprovalOutcome approval, CancellationToken cancellationToken)
    {
        var address = (arguments ?? string.Empty).Trim();
        if (address.Length == 0)
        {
            throw new SupportRepairException(StatusCodes.Status400BadRequest, "Yazarkasa POS cihazının adresi belirtilmedi.");
        }

        var settings = await db.BusinessSettings.SingleOrDefaultAsync(item => item.BusinessId == businessId, cancellationToken)
            ?? throw new SupportRepairException(StatusCodes.Status409Conflict, "Yazarkasa POS ayarları bulunamadı. Önce Ayarlar > Yazarkasa POS bölümünden cihazı tanımlayın.");
        if (string.IsNullOrWhiteSpace(settings.FiscalPosDeviceId))
        {
            throw new SupportRepairException(StatusCodes.Status409Conflict, "Yazarkasa POS cihazı henüz seçilmemiş. Adres değiştirmeden önce Ayarlar > Yazarkasa POS'tan cihaz modelini seçin.");
        }
        // Serial-connected devices and the built-in simulator have no network address, so both are
        // refused before any probing.
        if (string.Equals(settings.FiscalPosConnectionType, "Serial", StringComparison.OrdinalIgnoreCase))
        {
            throw new SupportRepairException(StatusCodes.Status409Conflict, "Bu cihaz seri/USB bağlantılı; IP adresi yoktur. Kablo ve COM port ayarı için Ayarlar > Yazarkasa POS bölümünü kullanın.");
        }
        if (FiscalPosCatalog.Find(settings.FiscalPosDeviceId)?.IsSimulator == true)
        {
            throw new SupportRepairException(StatusCodes.Status409Conflict, "Seçili cihaz yerleşik simülatör; ağ adresi yoktur. Gerçek cihaza geçmek için Ayarlar > Yazarkasa POS'tan cihaz modelini seçin.");
        }

        var (host, port) = ParseHostPort(address, settings.FiscalPosPort);

        var previousHost = settings.FiscalPosHost;
        var previousPort = settings.FiscalPosPort;
        // The candidate keeps every saved setting except host and port, and always uses the
        // Ethernet connection type, because serial devices were refused above.
        var candidate = new FiscalPosDeviceConfig(settings.FiscalPosEnabled, settings.FiscalPosDeviceId ?? string.Empty, FiscalPosConnectionType.Ethernet, host, port, settings.FiscalPosTerminalSerial ?? string.Empty, settings.FiscalPosMerchantId, settings.FiscalPosTerminalId);
        var status = await ProbeFiscalPosAsync(candidate, cancellationToken);
        if (!status.DeviceReachable)
        {
            // ProbeFiscalPosAsync configured the live adapter to `candidate` just to
            // test it; reapply the still-saved (previous) values so the adapter isn't
            // left pointing at an unverified address.
            fiscalPos.Configure(candidate with { Host = previousHost ?? string.Empty, Port = previousPort });
            var reason = string.IsNullOrWhiteSpace(status.LastError) ? string.Empty : " (" + status.LastError + ")";
            throw new SupportRepairException(StatusCodes.Status409Conflict, $"{host}:{port} adresindeki yazarkasa POS'a ulaşılamadı{reason}. Cihazın açık ve ağa bağlı olduğunu doğrulayıp adresi tekrar söyleyin; eski ayar korundu.");
        }

        settings.FiscalPosHost = host;
        settings.FiscalPosPort = port;
        await db.SaveChangesAsync(cancellationToken);

        await RecordExecutionAsync(businessId, approval, proposalId, SupportActionCodes.SetFiscalPosDevice, [], cancellationToken);
        // Reachability alone is enough for Verified; whether a secure channel opened only changes
        // the wording of the message.
        var secureNote = status.SecureChannelOpen ? "güvenli kanal açıldı" : "güvenli kanal açılmadı, cihazı yetkili servis eşleştirmeli";
        var result = new SupportRepairResult(proposalId, SupportActionCodes.SetFiscalPosDevice, "Verified", $"Yazarkasa POS adresi {host}:{port} olarak güncellendi; cihaza ulaşıldı ({secureNote}). Ödeme alınmadı, yalnız bağlantı test edildi.", true, false, [], DateTimeOffset.UtcNow);
        await RecordResultAsync(businessId, approval, VerifiedEvent, result, cancellationToken);
        return result;
    }

    /// <summary>
    /// Maps stored settings to the adapter configuration. Only "Serial", compared
    /// case-insensitively, selects serial; any other value, including null, is treated as Ethernet.
    /// Null strings become empty.
    /// </summary>
    private static FiscalPosDeviceConfig ToFiscalConfig(BusinessSettings settings) => new(
        settings.FiscalPosEnabled, settings.FiscalPosDeviceId ?? string.Empty,
        string.Equals(settings.FiscalPosConnectionType, "Serial", StringComparison.OrdinalIgnoreCase) ? FiscalPosConnectionType.Serial : FiscalPosConnectionType.Ethernet,
        settings.FiscalPosHost ?? string.Empty, settings.FiscalPosPort, settings.FiscalPosTerminalSerial ?? string.Empty, settings.FiscalPosMerchantId, settings.FiscalPosTerminalId);

    /// <summary>Configures the live adapter to <paramref name="config"/> and probes
    /// it and only it. Never throws for an unreachable device -- returns the
    /// adapter's own diagnostic status instead; a cancelled/aborted operation is
    /// rethrown as-is so the caller's existing cancellation handling still applies.</summary>
    private async Task<Albetro.LocalApi.Services.Fiscal.FiscalPosStatus> ProbeFiscalPosAsync(FiscalPosDeviceConfig config, CancellationToken cancellationToken)
    {
        // Configuring first is a side effect callers must undo on failure, as both callers do by
        // configuring the adapter again.
        fiscalPos.Configure(config);
        try
        {
            return await fiscalPos.TestConnectionAsync(cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A failing probe is reported as a Disabled status carrying the exception text, which
            // callers show in parentheses. The filter lets cancellation, including
            // TaskCanceledException, propagate.
            return Albetro.LocalApi.Services.Fiscal.FiscalPosStatus.Disabled() with { LastError = exception.Message };
        }
    }

    /// <summary>"IP", "IP:port" veya "IP port" biçimini ayırır; port verilmemişse
    /// mevcut ayardaki değer kullanılır. Host burada doğrulanmaz -- asıl doğrulama,
    /// cihaza yapılan bağlantı denemesidir.</summary>
    private static (string Host, int Port) ParseHostPort(string address, int fallbackPort)
    {
        var parts = address.Split([':', ' ', '\t'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var host = parts.Length > 0 ? parts[0] : string.Empty;
        if (host.Length is 0 or > 64)
        {
            throw new SupportRepairException(StatusCodes.Status400BadRequest, "Geçerli bir cihaz adresi belirtilmedi.");
        }
        var port = fallbackPort;
        if (parts.Length > 1 && int.TryParse(parts[1], out var parsedPort))
        {
            port = parsedPort;
        }
        if (port is <= 0 or > 65535)
        {
            throw new SupportRepairException(StatusCodes.Status400BadRequest, "Yazarkasa POS portu geçersiz. Adresi \"IP:port\" biçiminde söyleyin (örn. 192.168.1.50:4001).");
        }
        return (host, port);
    }

    /// <summary>
    /// Mirror of ExecuteOpenCustomerDisplayAsync with the flag set false; it also creates the
    /// settings row when none exists.
    /// </summary>
    private async Task<SupportRepairResult> ExecuteCloseCustomerDisplayAsync(Guid businessId, Guid proposalId, ApprovalOutcome approval, CancellationToken cancellationToken)
    {
        var settings = await db.BusinessSettings.SingleOrDefaultAsync(item => item.BusinessId == businessId, cancellationToken);
        if (settings is null)
        {
            settings = new BusinessSettings { BusinessId = businessId };
            db.BusinessSettings.Add(settings);
        }
        settings.CustomerDisplayEnabled = false;
        await db.SaveChangesAsync(cancellationToken);

        await RecordExecutionAsync(businessId, approval, proposalId, SupportActionCodes.CloseCustomerDisplay, Array.Empty<Guid>(), cancellationToken);
        var result = new SupportRepairResult(proposalId, SupportActionCodes.CloseCustomerDisplay, "Verified", "Müşteri ekranı kapatıldı; ayar korunacak ve ikinci pencere Server bilgisayarında kapanacak.", true, false, [], DateTimeOffset.UtcNow);
        await RecordResultAsync(businessId, approval, VerifiedEvent, result, cancellationToken);
        return result;
    }

    /// <summary>
    /// Only an InvalidOperationException from the upload becomes a 409 with its text. Anything else
    /// goes to the generic failure path in ExecuteAsync.
    /// </summary>
    private async Task<SupportRepairResult> ExecuteTriggerCloudBackupAsync(Guid businessId, Guid proposalId, ApprovalOutcome approval, CancellationToken cancellationToken)
    {
        CloudBackupTransferResponse transfer;
        try
        {
            transfer = await cloudBackup.UploadLatestAsync(businessId, cancellationToken, true);
        }
        catch (InvalidOperationException exception)
        {
            throw new SupportRepairException(StatusCodes.Status409Conflict, $"Bulut yedeği alınamadı: {exception.Message}");
        }

        await RecordExecutionAsync(businessId, approval, proposalId, SupportActionCodes.TriggerCloudBackup, Array.Empty<Guid>(), cancellationToken);
        // Only a transfer state equal to "Verified", ignoring case, counts as verified. Any other
        // state gives a Failed result while still recording the execution.
        var verified = string.Equals(transfer.State, "Verified", StringComparison.OrdinalIgnoreCase);
        var result = new SupportRepairResult(proposalId, SupportActionCodes.TriggerCloudBackup, verified ? "Verified" : "Failed", verified ? "Şifreli bulut yedeği oluşturuldu ve merkezde doğrulandı." : "Yedek gönderildi ancak merkez doğrulaması tamamlanamadı; internet bağlantısını kontrol edin.", verified, false, [], DateTimeOffset.UtcNow);
        await RecordResultAsync(businessId, approval, verified ? VerifiedEvent : FailedEvent, result, cancellationToken);
        return result;
    }

    /// <summary>
    /// Binds a Windows printer, found by name or port text, to one role. It starts the assignment
    /// as PendingConfirmation with a deterministic test job, and after verification sets it to
    /// Confirmed or Failed. A kitchen assignment also links the printer to the default preparation
    /// group.
    /// </summary>
    private async Task<SupportRepairResult> ExecuteAssignPrinterAsync(Guid businessId, Guid proposalId, string? arguments, PrinterRole role, string actionCode, ApprovalOutcome approval, CancellationToken cancellationToken)
    {
        var roleLabel = role == PrinterRole.Kitchen ? "Mutfak" : "Adisyon";
        var address = (arguments ?? string.Empty).Trim();
        if (address.Length == 0)
        {
            throw new SupportRepairException(StatusCodes.Status400BadRequest, "Yeni yazıcının adresi/adı belirtilmedi.");
        }

        var business = await db.Businesses.AsNoTracking().SingleOrDefaultAsync(item => item.Id == businessId && item.IsActive, cancellationToken)
            ?? throw new SupportRepairException(StatusCodes.Status404NotFound, "İşletme bulunamadı.");

        IReadOnlyList<DiscoveredPrinter> available;
        try
        {
            available = discovery.GetAvailable(businessId);
        }
        catch (Exception)
        {
            throw new SupportRepairException(StatusCodes.Status503ServiceUnavailable, "Windows yazıcıları denetlenemedi; yazdırma hizmetini kontrol edin.");
        }

        var match = MatchPrinterByAddress(available, address);
        if (match is null)
        {
            throw new SupportRepairException(StatusCodes.Status409Conflict, $"\"{address}\" adresine/adına uyan, Windows'ta kurulu tek bir yazıcı bulunamadı. Önce yeni yazıcıyı Windows'a ekleyin (doğru IP ile) ya da yazıcının tam Windows adını belirtin, sonra tekrar deneyin.");
        }

        // A printer is identified by print agent plus Windows name. An existing row is refreshed
        // and reactivated rather than duplicated.
        var printer = await db.Printers.SingleOrDefaultAsync(item => item.BusinessId == businessId && item.PrintAgentId == match.PrintAgentId && item.WindowsName == match.Name, cancellationToken);
        if (printer is null)
        {
            printer = new Printer
            {
                BusinessId = businessId,
                PrintAgentId = match.PrintAgentId,
                PrintAgentName = match.PrintAgentName,
                WindowsName = match.Name,
                DriverName = match.DriverName,
                PortName = match.PortName
            };
            db.Printers.Add(printer);
        }
        else
        {
            printer.DriverName = match.DriverName;
            printer.PortName = match.PortName;
            printer.PrintAgentName = match.PrintAgentName;
            printer.IsActive = true;
        }

        // SingleOrDefault relies on one assignment per business and role. Reassigning replaces the
        // printer on that row instead of adding another.
        var assignment = await db.PrinterRoleAssignments.SingleOrDefaultAsync(item => item.BusinessId == businessId && item.Role == role, cancellationToken);
        if (assignment is null)
        {
            assignment = new PrinterRoleAssignment { BusinessId = businessId, Role = role };
            db.PrinterRoleAssignments.Add(assignment);
        }

        var idempotencyKey = DeterministicGuid(proposalId, printer.Id);
        var existing = await db.PrintJobs.AsNoTracking().SingleOrDefaultAsync(item => item.IdempotencyKey == idempotencyKey, cancellationToken);
        Guid? testJobId = existing?.Id;
        if (testJobId is null)
        {
            var portText = string.IsNullOrWhiteSpace(match.PortName) ? "port yok" : match.PortName;
            var payload = new ReceiptPayload(
                PrintJobType.TestPage, business!.Name, $"Albetro Asistan • {roleLabel} yazıcısı atandı: {match.Name} ({portText})", 0, null, DateTimeOffset.UtcNow, [], 0, false,
                Footer: "Kâğıt geldiyse yazıcı çalışıyor; gelmediyse yazıcıyı denetleyin.");
            var job = new PrintJob
            {
                BusinessId = businessId,
                PrinterId = printer.Id,
                Type = PrintJobType.TestPage,
                Status = PrintJobStatus.Queued,
                IdempotencyKey = idempotencyKey,
                PayloadJson = JsonSerializer.Serialize(payload, ReceiptSerialization.Options)
            };
            db.PrintJobs.Add(job);
            testJobId = job.Id;
        }

        assignment.PrinterId = printer.Id;
        // PendingConfirmation keeps the new printer out of the confirmed-only queries used by
        // print tests until verification below promotes it.
        assignment.Status = PrinterAssignmentStatus.PendingConfirmation;
        assignment.AssignedByLabel = "Albetro Asistan";
        assignment.LastTestPrintJobId = testJobId;
        assignment.LastTestedAt = null;
        assignment.LastTestErrorCode = null;

        // Mutfak yazıcısı, en düşük sıralı etkin hazırlama grubuna da atanır.
        if (role == PrinterRole.Kitchen)
        {
            // The lowest SortOrder active group receives the kitchen printer; a business with no
            // active group gets only the role assignment.
            var defaultGroup = await db.PreparationGroups.AsNoTracking()
                .Where(item => item.BusinessId == businessId && item.IsActive)
                .OrderBy(item => item.SortOrder)
                .FirstOrDefaultAsync(cancellationToken);
            if (defaultGroup is not null)
            {
                var groupAssignment = await db.PreparationGroupPrinters
                    .SingleOrDefaultAsync(item => item.PreparationGroupId == defaultGroup.Id && item.PrinterId == printer.Id, cancellationToken);
                if (groupAssignment is null)
                {
                    groupAssignment = new PreparationGroupPrinter { BusinessId = businessId, PreparationGroupId = defaultGroup.Id, PrinterId = printer.Id };
                    db.PreparationGroupPrinters.Add(groupAssignment);
                }
                groupAssignment.Status = PrinterAssignmentStatus.PendingConfirmation;
                groupAssignment.AssignedByLabel = "Albetro Asistan";
                groupAssignment.LastTestPrintJobId = testJobId;
                groupAssignment.LastTestedAt = null;
                groupAssignment.LastTestErrorCode = null;
                groupAssignment.IsActive = true;
            }
        }

        // testJobId is non-null here, since it is set from the existing job or the new one. The
        // executed event's save also commits the printer, assignment, group link and job added
        // above.
        await RecordExecutionAsync(businessId, approval, proposalId, actionCode, [testJobId.Value], cancellationToken);
        var testResult = await VerifyPrintJobsAsync(businessId, proposalId, actionCode, [testJobId.Value], approval, cancellationToken);

        var finalStatus = testResult.Verified ? PrinterAssignmentStatus.Confirmed : PrinterAssignmentStatus.Failed;
        var errorCode = testResult.Verified ? null : "ASSIST_ASSIGN_TEST_UNVERIFIED";
        // Reloaded because verification cleared the change tracker; the entities loaded earlier
        // are no longer tracked and edits to them would not be saved.
        var freshAssignment = await db.PrinterRoleAssignments.SingleOrDefaultAsync(item => item.BusinessId == businessId && item.Role == role, cancellationToken);
        if (freshAssignment is not null)
        {
            freshAssignment.Status = finalStatus;
            freshAssignment.LastTestedAt = DateTimeOffset.UtcNow;
            freshAssignment.LastTestErrorCode = errorCode;
        }
        if (role == PrinterRole.Kitchen)
        {
            // Finds the group links by the shared test job id, so only links created or refreshed
            // by this run change status.
            var freshGroupAssignments = await db.PreparationGroupPrinters
                .Where(item => item.BusinessId == businessId && item.LastTestPrintJobId == testJobId && item.IsActive)
                .ToListAsync(cancellationToken);
            foreach (var groupAssignment in freshGroupAssignments)
            {
                groupAssignment.Status = finalStatus;
                groupAssignment.LastTestedAt = DateTimeOffset.UtcNow;
                groupAssignment.LastTestErrorCode = errorCode;
            }
        }
        await db.SaveChangesAsync(cancellationToken);

        var windowsLabel = string.IsNullOrWhiteSpace(match.PortName) ? match.Name : $"{match.Name} ({match.PortName})";
        var message = testResult.Verified
            ? $"{roleLabel} yazıcısı \"{windowsLabel}\" olarak atandı ve test baskısı doğrulandı."
            : $"{roleLabel} yazıcısı \"{windowsLabel}\" atandı ancak test baskısı doğrulanamadı; yazıcının açık ve ağa bağlı olduğunu kontrol edip tekrar deneyin.";
        return testResult with { Message = message };
    }

    private static DiscoveredPrinter? MatchPrinterByAddress(IReadOnlyList<DiscoveredPrinter> printers, string address)
    {
        var exact = printers.FirstOrDefault(item => string.Equals(item.Name, address, StringComparison.CurrentCultureIgnoreCase));
        if (exact is not null)
        {
            return exact;
        }
        var byPort = printers.Where(item => !string.IsNullOrWhiteSpace(item.PortName) && item.PortName!.Contains(address, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (byPort.Length == 1)
        {
            return byPort[0];
        }
        var byName = printers.Where(item => item.Name.Contains(address, StringComparison.CurrentCultureIgnoreCase)).ToArray();
        return byName.Length == 1 ? byName[0] : null;
    }

    private async Task<SupportRepairResult> VerifyPrintJobsAsync(Guid businessId, Guid proposalId, string actionCode, IReadOnlyList<Guid> jobIds, ApprovalOutcome approval, CancellationToken cancellationToken)
    {
        // Reads SupportRepair:VerificationSeconds, defaulting to 15 and clamped to 1..30; for
        // example, 60 becomes 30 and 0 becomes 1. With the 250 ms delay below, 15 seconds allows
        // about 60 polls.
        var seconds = Math.Clamp(configuration.GetValue("SupportRepair:VerificationSeconds", 15), 1, 30);
        var deadline = DateTimeOffset.UtcNow.AddSeconds(seconds);
        PrintJobStatus[] statuses = [];
        while (DateTimeOffset.UtcNow < deadline)
        {
            // The agent writes with its own process-local context. Clear stale query identity
            // between polls so every read sees the row currently committed in PostgreSQL.
            db.ChangeTracker.Clear();
            statuses = await db.PrintJobs.AsNoTracking()
                .Where(item => item.BusinessId == businessId && jobIds.Contains(item.Id))
                .OrderBy(item => item.Id)
                .Select(item => item.Status)
                .ToArrayAsync(cancellationToken);
            // Verified only when every requested job was found and all are Spooled. The length
            // check stops a missing or other-business row from counting as success.
            if (statuses.Length == jobIds.Count && statuses.All(item => item == PrintJobStatus.Spooled))
            {
                var verified = new SupportRepairResult(proposalId, actionCode, "Verified", "Yazdırma işi Windows kuyruğuna aktarıldı ve doğrulandı.", true, false, jobIds, DateTimeOffset.UtcNow);
                await RecordResultAsync(businessId, approval, VerifiedEvent, verified, cancellationToken);
                return verified;
            }
            // These states end polling early, because waiting longer will not turn them into
            // Spooled during this call.
            if (statuses.Any(item => item is PrintJobStatus.Failed or PrintJobStatus.RetryWait or PrintJobStatus.OutcomeUnknown))
            {
                break;
            }
            await Task.Delay(250, cancellationToken);
        }

        // Only jobs still in Queued, RetryWait or Failed are cancelled. Processing, Spooled and
        // OutcomeUnknown jobs may already have reached the printer, so they are left alone and are
        // never reprinted automatically.
        var cancelled = await db.PrintJobs
            .Where(item => item.BusinessId == businessId && jobIds.Contains(item.Id) && (item.Status == PrintJobStatus.Queued || item.Status == PrintJobStatus.RetryWait || item.Status == PrintJobStatus.Failed))
            .ExecuteUpdateAsync(setters => setters.SetProperty(item => item.Status, PrintJobStatus.Cancelled).SetProperty(item => item.ErrorCode, "REPAIR_ROLLED_BACK"), cancellationToken);
        // Counts as rolled back only if something was cancelled and the last poll saw no job that
        // may have printed. For example, with one job Spooled and one still Queued at the
        // deadline, the Queued one is cancelled but the result is Failed, because paper may
        // already have come out.
        var rolledBack = cancelled > 0 && !statuses.Any(item => item is PrintJobStatus.Processing or PrintJobStatus.Spooled or PrintJobStatus.OutcomeUnknown);
        var result = new SupportRepairResult(proposalId, actionCode, rolledBack ? "RolledBack" : "Failed", rolledBack ? "Doğrulama tamamlanamadı; gönderilmemiş işler iptal edilerek geri alındı." : "Yazdırma sonucu güvenle doğrulanamadı; aynı iş otomatik tekrar basılmayacak.", false, rolledBack, jobIds, DateTimeOffset.UtcNow);
        await RecordResultAsync(businessId, approval, rolledBack ? RolledBackEvent : FailedEvent, result, cancellationToken);
        return result;
    }

    /// <summary>
    /// Writes the approved event at most once per proposal id. The actor and approver are read with
    /// null-forgiving operators, so callers must pass an approval that carries both.
    /// </summary>
    private async Task RecordApprovalOnceAsync(Guid businessId, ExecuteSupportRepairRequest request, ApprovalOutcome approval, ProposalAudit proposal, CancellationToken cancellationToken)
    {
        var already = await db.AuditEvents.AsNoTracking().AnyAsync(item => item.CommandId == request.ProposalId && item.EventType == ApprovedEvent, cancellationToken);
        if (already) return;
        db.AuditEvents.Add(new AuditEvent
        {
            BusinessId = businessId,
            ActorUserId = approval.Actor!.UserId,
            ApproverUserId = approval.Approver!.Id,
            CommandId = request.ProposalId,
            EventType = ApprovedEvent,
            EntityType = "SupportRepairProposal",
            Reason = CleanReason(request.Reason),
            DataJson = JsonSerializer.Serialize(new { proposal.ActionCode, proposal.ExpiresAt, RequiresApproval = true }, JsonOptions)
        });
        // Handles two approvals racing for one proposal the same way as RegisterProposalAsync
        // handles duplicate registration.
        try { await db.SaveChangesAsync(cancellationToken); }
        catch (DbUpdateException exception) when (exception.InnerException is PostgresException postgres && postgres.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            db.ChangeTracker.Clear();
        }
    }

    /// <summary>
    /// At most one executed event per proposal, whatever the action. Its SaveChangesAsync also
    /// commits whatever the calling handler has added or changed on the shared context so far.
    /// </summary>
    private async Task RecordExecutionAsync(Guid businessId, ApprovalOutcome approval, Guid proposalId, string actionCode, IReadOnlyList<Guid> jobIds, CancellationToken cancellationToken)
    {
        var already = await db.AuditEvents.AsNoTracking().AnyAsync(item => item.CommandId == proposalId && item.EventType == ExecutedEvent, cancellationToken);
        if (already) return;
        db.AuditEvents.Add(new AuditEvent
        {
            BusinessId = businessId,
            ActorUserId = approval.Actor!.UserId,
            ApproverUserId = approval.Approver!.Id,
            CommandId = proposalId,
            EventType = ExecutedEvent,
            EntityType = "SupportRepairProposal",
            DataJson = JsonSerializer.Serialize(new { ActionCode = actionCode, JobIds = jobIds }, JsonOptions)
        });
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Deduplicated per proposal and event type, so one proposal may hold, for example, both a
    /// Verified and a Failed event. ReadCompletedResultAsync settles which one is returned.
    /// </summary>
    private async Task RecordResultAsync(Guid businessId, ApprovalOutcome approval, string eventType, SupportRepairResult result, CancellationToken cancellationToken)
    {
        var already = await db.AuditEvents.AsNoTracking().AnyAsync(item => item.CommandId == result.ProposalId && item.EventType == eventType, cancellationToken);
        if (already) return;
        db.AuditEvents.Add(new AuditEvent
        {
            BusinessId = businessId,
            ActorUserId = approval.Actor!.UserId,
            ApproverUserId = approval.Approver!.Id,
            CommandId = result.ProposalId,
            EventType = eventType,
            EntityType = "SupportRepairProposal",
            DataJson = JsonSerializer.Serialize(result, JsonOptions)
        });
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Checks Verified, then RolledBack, then Failed, and returns the first stored result found. A
    /// successful outcome is therefore preferred when more than one exists.
    /// </summary>
    private async Task<SupportRepairResult?> ReadCompletedResultAsync(Guid businessId, Guid proposalId, CancellationToken cancellationToken)
    {
        foreach (var eventType in new[] { VerifiedEvent, RolledBackEvent, FailedEvent })
        {
            var audit = await db.AuditEvents.AsNoTracking()
                .SingleOrDefaultAsync(item => item.BusinessId == businessId && item.CommandId == proposalId && item.EventType == eventType, cancellationToken);
            if (audit is not null)
            {
                return JsonSerializer.Deserialize<SupportRepairResult>(audit.DataJson, JsonOptions);
            }
        }
        return null;
    }

    /// <summary>
    /// The same proposal and target always give the same Guid, which serves as the print job
    /// idempotency key. The input is both ids as 32 hex digits joined by a colon (65 UTF-8 bytes),
    /// hashed with SHA-256. Bits of bytes 6 and 8 are overwritten in the manner of a name-based
    /// UUID, and the first 16 of the 32 hash bytes form the Guid.
    /// </summary>
    private static Guid DeterministicGuid(Guid proposalId, Guid targetId)
    {
        var bytes = Encoding.UTF8.GetBytes($"{proposalId:N}:{targetId:N}");
        var hash = SHA256.HashData(bytes);
        hash[6] = (byte)((hash[6] & 0x0F) | 0x50);
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
        return new Guid(hash.AsSpan(0, 16));
    }

    /// <summary>
    /// Trims the reason, substitutes a fixed approval text when it is empty, and caps it at 500
    /// characters; for example, a 700-character reason keeps its first 500.
    /// </summary>
    private static string CleanReason(string? reason)
    {
        var value = reason?.Trim();
        return string.IsNullOrWhiteSpace(value) ? "Albetro Asistan onarım önerisi kullanıcı tarafından onaylandı." : value[..Math.Min(500, value.Length)];
    }

    /// <summary>
    /// Stored shape of a proposal in the proposed event's DataJson. Arguments and TerminalName
    /// default to null, so JSON without them still reads back.
    /// </summary>
    private sealed record ProposalAudit(string ActionCode, string Title, string Description, DateTimeOffset ExpiresAt, bool RequiresApproval, bool RollbackSupported, string? Arguments = null, string? TerminalName = null);
}
