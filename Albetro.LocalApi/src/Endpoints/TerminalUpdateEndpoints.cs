/*
 * Serves update manifests and package files to terminals through TerminalUpdateRelay. Each handler
 * first requires a terminal-id header that parses as a GUID, then asks the relay for the manifest
 * JSON or a local package path. Relay exceptions become HTTP errors: FileNotFoundException gives
 * 404, TerminalUpdateUnavailableException gives 503 and InvalidDataException gives 502.
 */
using Microsoft.AspNetCore.Http;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static class TerminalUpdateEndpoints
{
    public static IEndpointRouteBuilder MapTerminalUpdateEndpoints(this IEndpointRouteBuilder routes)
    {
        var group = routes.MapGroup("/api/v1/businesses/{businessId:guid}/terminal-updates");

        // The manifest route is keyed by product slug, so each slug has its own manifest.
        group.MapGet("/{slug}/update-manifest.json", GetManifestAsync);

        group.MapGet("/{slug}/packages/{version}/{fileName}", GetPackageAsync);

        return routes;
    }

    private static async Task<IResult> GetManifestAsync(
        Guid businessId,
        string slug,
        HttpContext context,
        TerminalUpdateRelay relay,
        CancellationToken cancellationToken)
    {
        // The header is checked before the relay is called, so a request without it gets 401 and
        // causes no relay work.
        if (!HasTerminalIdentity(context))
        {
            return Results.Unauthorized();
        }

        try
        {
            var json = await relay.GetManifestAsync(slug, cancellationToken);
            return Results.Content(json, "application/json");
        }
        catch (FileNotFoundException)
        {
            return Results.NotFound(new { error = "Bilinmeyen kasa ürünü." });
        }
        catch (TerminalUpdateUnavailableException error)
        {
            // 503 is returned when the relay cannot supply the content at the moment, and 502 is
            // returned when it supplies content it rejects as invalid.
            return Results.Json(new { error = error.Message }, statusCode: StatusCodes.Status503ServiceUnavailable);
        }
        catch (InvalidDataException error)
        {
            return Results.Json(new { error = error.Message }, statusCode: StatusCodes.Status502BadGateway);
        }
    }

    private static async Task<IResult> GetPackageAsync(
        Guid businessId,
        string slug,
        string version,
        string fileName,
        HttpContext context,
        TerminalUpdateRelay relay,
        CancellationToken cancellationToken)
    {
        if (!HasTerminalIdentity(context))
        {
            return Results.Unauthorized();
        }

        try
        {
            var path = await relay.GetPackagePathAsync(slug, version, fileName, cancellationToken);
            // Range processing lets a client ask for byte ranges, for example to resume a
            // download; the route's fileName becomes the download name.
            return Results.File(path, "application/octet-stream", fileName, enableRangeProcessing: true);
        }
        catch (FileNotFoundException)
        {
            return Results.NotFound(new { error = "İstenen kasa paketi bulunamadı." });
        }
        catch (TerminalUpdateUnavailableException error)
        {
            return Results.Json(new { error = error.Message }, statusCode: StatusCodes.Status503ServiceUnavailable);
        }
        catch (InvalidDataException error)
        {
            return Results.Json(new { error = error.Message }, statusCode: StatusCodes.Status502BadGateway);
        }
    }

    /// <summary>
    /// The first header value is used; a missing header yields null, which Guid.TryParse rejects.
    /// </summary>
    private static bool HasTerminalIdentity(HttpContext context)
        => Guid.TryParse(context.Request.Headers["X-Albetro-Terminal-Id"].FirstOrDefault(), out _);
}
