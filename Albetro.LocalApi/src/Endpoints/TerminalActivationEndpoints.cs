/*
 * Serves two terminal activation routes: a GET that returns the activation status and a POST that
 * performs activation. The POST handler chooses between a first activation and adding a terminal,
 * depending on whether the request carries an authorizer PIN. A TerminalActivationException
 * becomes a JSON error body with the exception's own status code. Any other exception is not
 * caught here.
 */
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static class TerminalActivationEndpoints
{
    public static IEndpointRouteBuilder MapTerminalActivationEndpoints(this IEndpointRouteBuilder routes)
    {
        routes.MapGet("/api/v1/terminal-activation/status", GetStatusAsync);
        routes.MapPost("/api/v1/terminal-activation", ActivateAsync);

        return routes;
    }

    private static async Task<IResult> GetStatusAsync(
        HttpContext context,
        TerminalActivationService activation,
        CancellationToken cancellationToken)
    {
        var status = await activation.GetStatusAsync(context, cancellationToken);
        return Results.Ok(status);
    }

    private static async Task<IResult> ActivateAsync(
        TerminalActivationRequest request,
        HttpContext context,
        TerminalActivationService activation,
        CancellationToken cancellationToken)
    {
        try
        {
            // A null or empty AuthorizerPin calls ActivateAsync without the HttpContext. Any
            // non-empty PIN calls AddTerminalAsync, which also receives the HttpContext.
            var response = string.IsNullOrEmpty(request.AuthorizerPin)
                ? await activation.ActivateAsync(request, cancellationToken)
                : await activation.AddTerminalAsync(request, context, cancellationToken);

            return Results.Ok(response);
        }
        catch (TerminalActivationException ex)
        {
            // Conflict and limit serialize as null when the exception lacks them. The HTTP status
            // comes from ex.StatusCode, so the same handler can return different error codes.
            return Results.Json(
                new
                {
                    error = ex.Message,
                    errorCode = ex.ErrorCode,
                    conflict = ex.Conflict == null
                        ? null
                        : new
                        {
                            terminalName = ex.Conflict.TerminalName,
                            terminalCode = ex.Conflict.TerminalCode,
                            lastSeenAt = ex.Conflict.LastSeenAt
                        },
                    limit = ex.Limit == null
                        ? null
                        : new
                        {
                            maxTerminals = ex.Limit.MaxTerminals,
                            terminals = ex.Limit.Terminals.Select(terminal => new
                            {
                                terminalCode = terminal.TerminalCode,
                                displayName = terminal.DisplayName,
                                lastSeenAt = terminal.LastSeenAt
                            })
                        }
                },
                statusCode: ex.StatusCode);
        }
    }
}
