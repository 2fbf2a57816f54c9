using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Security;

/// <summary>
/// Turns a concurrency conflict no handler caught into a 409. When the lost race was on a check,
/// the message tells what happened to the check meanwhile and the current version is returned.
/// </summary>
public sealed class ConcurrencyConflictMiddleware(RequestDelegate next, ICheckConflictReader checks)
{
    private const string GeneralMessage = "İşlem kaydedilmedi: kayıt bu arada başka bir cihazda değişti. Yenileyip yeniden deneyin.";

    public async Task InvokeAsync(HttpContext context)
    {
        try
        {
            await next(context);
        }
        catch (DbUpdateConcurrencyException conflict) when (!context.Response.HasStarted)
        {
            var checkId = conflict.Entries.Select(entry => entry.Entity).OfType<SalesCheck>()
                .Select(check => (Guid?)check.Id).FirstOrDefault();
            var current = checkId is { } id ? await checks.ReadAsync(id, context.RequestAborted) : null;
            context.Response.Clear();
            context.Response.StatusCode = StatusCodes.Status409Conflict;
            await context.Response.WriteAsJsonAsync(new
            {
                error = current is null ? GeneralMessage : CheckConflictMessage.For(current),
                code = "check_changed",
                checkVersion = current?.Version
            }, context.RequestAborted);
        }
    }
}
