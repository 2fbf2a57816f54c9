/*
 * Exposes a POST endpoint that emails a sales or stock report file through the central API, with
 * repeat requests deduplicated by command ID. SendAsync first authorizes the caller: stock reports
 * go through StockEndpoints, and every other source goes through the session plus the Reports
 * permission. It then runs Validate to trim and check each field, and looks for an earlier audit
 * event with the same command ID. A new request needs the business's stored terminal secret, is
 * forwarded to the central API, and is recorded as an audit event whose JSON FromAudit can later
 * replay. CentralError turns central failures into local HTTP results.
 */
using System.Security.Claims;
using System.Text.Json;
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static class ReportEmailEndpoints
{
    /// <summary>
    /// Audit event type that marks a completed report email. SendAsync uses it both to record a
    /// share and to find an earlier one for the same command ID.
    /// </summary>
    internal const string EmailedEventType = "report.emailed";
    /// <summary>
    /// Upper bound on the decoded report size: 2 MiB, or 2,097,152 bytes. Validate checks it after
    /// Base64 decoding.
    /// </summary>
    internal const int MaxContentBytes = 2_097_152;
    private const int MaxTitleLength = 160;
    private const int MaxFileNameLength = 120;
    /// <summary>
    /// A name must start with a letter or digit. It may go on with letters, digits, spaces, dots,
    /// underscores, parentheses or hyphens, and must end in .xlsx or .csv in any case. The 100 ms
    /// timeout makes IsMatch throw RegexMatchTimeoutException instead of running on.
    /// </summary>
    private static readonly Regex FileNamePattern = new(
        @"^[\p{L}\p{N}][\p{L}\p{N} ._()\-]*\.(xlsx|csv)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Result of Validate: the per-field errors plus the trimmed, normalized values that SendAsync
    /// forwards in place of the raw request fields. The values only matter when Errors is empty.
    /// </summary>
    private sealed record Validation(
        Dictionary<string, string[]> Errors,
        string Recipient,
        string Title,
        string FileName,
        string Format);

    public static IEndpointRouteBuilder MapReportEmailEndpoints(this IEndpointRouteBuilder routes)
    {
        // The guid route constraint keeps requests with a non-GUID business ID from reaching
        // SendAsync.
        routes.MapPost("/api/v1/businesses/{businessId:guid}/report-emails", SendAsync);
        return routes;
    }

    private static async Task<IResult> SendAsync(
        Guid businessId, ReportEmailRequest request, HttpContext context, AlbetroDbContext db,
        SessionAuthService auth, ICentralApiClient centralApi, ITerminalCredentialStore credentialStore,
        ILoggerFactory loggerFactory, CancellationToken cancellationToken)
    {
        // Source is trimmed and lowercased once here, then reused for authorization, validation
        // and the audit payload. Any value other than stock, including null, takes the session
        // path, and Validate rejects it there.
        var source = request.Source?.Trim().ToLowerInvariant();
        SessionPrincipal? principal;
        if (source == "stock")
        {
            var (stockPrincipal, stockError) = await StockEndpoints.AuthorizeAsync(
                context, businessId, db, auth, cancellationToken);
            if (stockError is not null)
            {
                return stockError;
            }
            principal = stockPrincipal;
        }
        else
        {
            principal = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
            if (principal is null)
            {
                return Results.Unauthorized();
            }
            if (!await PermissionGate.AllowsAsync(db, businessId, principal, Permission.Reports, cancellationToken))
            {
                return Results.Json(new { error = "Raporları görme yetkiniz yok." },
                    statusCode: StatusCodes.Status403Forbidden);
            }
        }

        // Validation runs after authorization, so a caller without access gets 401 or 403 instead
        // of field errors.
        var validation = Validate(request, source!);
        if (validation.Errors.Count > 0)
        {
            return Results.ValidationProblem(validation.Errors);
        }

        // A command ID already recorded for this business replays the stored result without
        // calling the central API again. The same ID under another business yields 409.
        var existing = await db.AuditEvents.AsNoTracking()
            .Where(x => x.CommandId == request.CommandId && x.EventType == EmailedEventType)
            .Select(x => new { x.BusinessId, x.DataJson })
            .SingleOrDefaultAsync(cancellationToken);
        if (existing is not null)
        {
            return existing.BusinessId == businessId
                ? Results.Ok(FromAudit(existing.DataJson))
                : Results.Conflict(new { error = "Bu komut kimliği başka bir işlemde kullanıldı." });
        }

        // A missing or blank terminal secret means the cloud link is not set up, so the request
        // ends with 409 before any central call.
        var terminalSecret = await credentialStore.ReadAsync(businessId, cancellationToken);
        if (string.IsNullOrWhiteSpace(terminalSecret))
        {
            return Results.Conflict(new { error = "Rapor e-postası için önce bulut bağlantısını kurun (Ayarlar > Sistem)." });
        }

        CentralReportShareResponse central;
        try
        {
            // Content is trimmed exactly as in Validate, so the forwarded Base64 is the text that
            // passed the decoding and size checks.
            central = await centralApi.ShareReportAsync(terminalSecret, new CentralReportShareRequest(
                request.CommandId, validation.Recipient, validation.Title, validation.FileName,
                validation.Format, request.Content.Trim()), cancellationToken);
        }
        catch (CentralApiException exception)
        {
            // The log records only the status code (0 when there is none) and the error code, not
            // the recipient or the content.
            loggerFactory.CreateLogger("ReportEmails").LogWarning(
                "Rapor e-postası merkeze iletilemedi. Durum: {Status}, Kod: {Error}",
                (int?)exception.StatusCode ?? 0, exception.ErrorCode ?? "-");
            return CentralError(exception);
        }

        // FromAudit reads these payload property names back, so recipientEmail and expiresAt must
        // keep these exact names. The stored recipient and expiry come from the central response,
        // not from the request.
        db.AuditEvents.Add(new AuditEvent
        {
            BusinessId = businessId,
            ActorUserId = principal!.UserId,
            CommandId = request.CommandId,
            EventType = EmailedEventType,
            EntityType = "Report",
            EntityId = central.ShareId,
            DataJson = JsonSerializer.Serialize(new
            {
                source,
                recipientEmail = central.RecipientEmail,
                title = validation.Title,
                fileName = validation.FileName,
                format = validation.Format,
                expiresAt = central.ExpiresAt
            })
        });
        try
        {
            // A PostgreSQL unique violation on save is swallowed and the success response is still
            // returned, because the central share has already happened by this point. Other
            // database errors propagate.
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException exception) when (exception.InnerException is PostgresException { SqlState: PostgresErrorCodes.UniqueViolation })
        {
        }

        return Results.Ok(new ReportEmailResponse(central.RecipientEmail, central.ExpiresAt));
    }

    private static ReportEmailResponse FromAudit(string dataJson)
    {
        // GetProperty throws if either property is missing, and a null recipient becomes an empty
        // string.
        using var document = JsonDocument.Parse(dataJson);
        var data = document.RootElement;
        return new ReportEmailResponse(
            data.GetProperty("recipientEmail").GetString() ?? "",
            data.GetProperty("expiresAt").GetDateTimeOffset());
    }

    /// <summary>
    /// A 404 becomes 503, meaning the feature is not yet open centrally. A 429 passes through only
    /// with the report_share_limit code. A 503 or 400 keeps its status, and everything else,
    /// including other 429s, goes to CentralGatewayStatus.
    /// </summary>
    private static IResult CentralError(CentralApiException exception) =>
        exception.StatusCode switch
        {
            System.Net.HttpStatusCode.NotFound => Results.Json(
                new { error = "Rapor e-postası merkezde henüz açık değil. Excel ya da CSV olarak kaydedip kendiniz gönderebilirsiniz." },
                statusCode: StatusCodes.Status503ServiceUnavailable),
            System.Net.HttpStatusCode.TooManyRequests when exception.ErrorCode == "report_share_limit" => Results.Json(
                new { error = "Bugün gönderilebilecek rapor e-postası sınırı doldu (günde 20). Yarın yeniden deneyin." },
                statusCode: StatusCodes.Status429TooManyRequests),
            System.Net.HttpStatusCode.ServiceUnavailable => Results.Json(
                new { error = "Rapor e-postası şu an gönderilemedi. Biraz sonra yeniden deneyin." },
                statusCode: StatusCodes.Status503ServiceUnavailable),
            System.Net.HttpStatusCode.BadRequest => Results.Json(
                new { error = "Rapor merkez tarafından kabul edilmedi." },
                statusCode: StatusCodes.Status400BadRequest),
            _ => Results.Json(new { error = CentralGatewayStatus.Message(exception.StatusCode, exception.Message) },
                statusCode: CentralGatewayStatus.From(exception.StatusCode))
        };

    private static Validation Validate(ReportEmailRequest request, string source)
    {
        // Every check runs and adds to one dictionary keyed by request field name, so a single
        // ValidationProblem lists all invalid fields.
        var errors = new Dictionary<string, string[]>();
        if (request.CommandId == Guid.Empty)
        {
            errors["CommandId"] = ["Komut kimliği zorunludur."];
        }
        if (source != "sales" && source != "stock")
        {
            errors["Source"] = ["Rapor türü geçersiz."];
        }

        var recipient = request.RecipientEmail?.Trim() ?? "";
        // Comparing the parsed Address with the input rejects text that MailAddress accepts but
        // that carries extras, such as a display name in angle brackets. Requiring a dot in the
        // host rejects bare hostnames.
        if (recipient.Length is < 3 or > 254 || recipient.Any(char.IsWhiteSpace) ||
            !System.Net.Mail.MailAddress.TryCreate(recipient, out var address) ||
            !string.Equals(address.Address, recipient, StringComparison.OrdinalIgnoreCase) ||
            !address.Host.Contains('.', StringComparison.Ordinal))
        {
            errors["RecipientEmail"] = ["Alıcının e-posta adresi geçersiz."];
        }

        var title = request.Title?.Trim() ?? "";
        if (title.Length > MaxTitleLength || title.Length == 0 || title.Any(char.IsControl))
        {
            errors["Title"] = ["Rapor başlığı geçersiz."];
        }

        var format = request.Format?.Trim().ToLowerInvariant();
        if (format is not ("xlsx" or "csv"))
        {
            errors["Format"] = ["Rapor biçimi Excel ya da CSV olmalı."];
        }

        var fileName = request.FileName?.Trim() ?? "";
        // The extension must match the format. For example, with format csv, rapor.xlsx matches
        // the pattern but fails EndsWith. An invalid format such as pdf still fails, because the
        // pattern allows only xlsx or csv.
        if (fileName.Length > MaxFileNameLength || !FileNamePattern.IsMatch(fileName) ||
            format is not null && !fileName.EndsWith("." + format, StringComparison.OrdinalIgnoreCase))
        {
            errors["FileName"] = ["Dosya adı geçersiz."];
        }

        var content = request.Content?.Trim() ?? "";
        // Decoded size is at most length / 4 × 3. The extra 3 bytes keep TryFromBase64String from
        // failing for lack of room.
        var buffer = new byte[(content.Length / 4 * 3) + 3];
        // The character cap admits up to 2,796,208 / 4 × 3 = 2,097,156 decoded bytes, slightly
        // above MaxContentBytes, so the decoded count is checked again below. Empty input, invalid
        // Base64 or zero decoded bytes count as unreadable.
        if (content.Length == 0 || content.Length > 2_796_208 ||
            !Convert.TryFromBase64String(content, buffer, out var contentBytes) || contentBytes == 0)
        {
            errors["Content"] = content.Length > 2_796_208
                ? ["Rapor 2 MB'tan büyük; tarih aralığını daraltın."]
                : ["Rapor dosyası okunamadı."];
        }
        else if (contentBytes > MaxContentBytes)
        {
            errors["Content"] = ["Rapor 2 MB'tan büyük; tarih aralığını daraltın."];
        }

        // format! may be null or invalid here, but SendAsync reads it only when Errors is empty.
        return new Validation(errors, recipient, title, fileName, format!);
    }
}
