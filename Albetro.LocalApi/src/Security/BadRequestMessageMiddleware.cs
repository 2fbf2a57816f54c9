using Microsoft.AspNetCore.Http;

namespace Albetro.LocalApi.Security;

/// <summary>
/// Gives the user a Turkish message when a request could not be read (unreadable JSON, a value of
/// the wrong type, a missing body, a body over the size limit). ASP.NET either throws for these or
/// answers with an empty error status; both are turned into a JSON body.
/// </summary>
public sealed class BadRequestMessageMiddleware(RequestDelegate next)
{
    public async Task InvokeAsync(HttpContext context)
    {
        try
        {
            await next(context);
        }
        catch (BadHttpRequestException failure) when (!context.Response.HasStarted)
        {
            context.Response.Clear();
            context.Response.StatusCode = failure.StatusCode;
            await WriteAsync(context);
            return;
        }

        // An empty 400 or 413 from request binding carries no body and no content type.
        if (!context.Response.HasStarted
            && context.Response.StatusCode is StatusCodes.Status400BadRequest or StatusCodes.Status413PayloadTooLarge
            && context.Response.ContentType is null
            && context.Response.ContentLength is null or 0)
        {
            await WriteAsync(context);
        }
    }

    private static Task WriteAsync(HttpContext context) =>
        context.Response.WriteAsJsonAsync(new
        {
            error = context.Response.StatusCode == StatusCodes.Status413PayloadTooLarge
                ? "İstek çok büyük."
                : "İstek okunamadı: gönderilen alanları ve biçimlerini kontrol edin."
        }, context.RequestAborted);
}
