/*
 * Serves the fiscal POS endpoints under a route group scoped to one business: a fixed device
 * catalog, the current device status, and a connection test. The status and test handlers first
 * check that the business exists and is active. They then load its settings row, turn it into a
 * device config with ToConfig, and hand that to the injected IFiscalPosService through Configure
 * before asking it for a status. Both handlers map the service's status to the same response shape
 * with ToStatusResponse.
 */
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Services.Fiscal;

namespace Albetro.LocalApi.Endpoints;

public static class FiscalPosEndpoints
{
    public static IEndpointRouteBuilder MapFiscalPosEndpoints(this IEndpointRouteBuilder routes)
    {
        // The guid constraint stops a non-GUID businessId from matching, so such requests never
        // reach these handlers.
        var group = routes.MapGroup("/api/v1/businesses/{businessId:guid}/fiscal-pos");
        group.MapGet("/catalog", GetCatalog);
        group.MapGet("/status", GetStatusAsync);
        group.MapPost("/test-connection", TestConnectionAsync);

        return routes;
    }

    private static IResult GetCatalog()
    {
        // Connection types go out as strings, and any value other than Serial is reported as
        // Ethernet.
        var payload = FiscalPosCatalog.Entries.Select(e => new FiscalPosCatalogItemResponse(
            e.Id,
            e.Brand,
            e.Model,
            e.DefaultConnection == FiscalPosConnectionType.Serial ? "Serial" : "Ethernet",
            e.DefaultPort,
            e.IsSimulator,
            e.Notes)).ToList();

        return Results.Ok(payload);
    }

    private static async Task<IResult> GetStatusAsync(
        Guid businessId,
        AlbetroDbContext db,
        IFiscalPosService fiscalPos,
        CancellationToken cancellationToken)
    {
        // An inactive business is treated like a missing one and gets 404.
        var businessExists = await db.Businesses.AsNoTracking()
            .AnyAsync(x => x.Id == businessId && x.IsActive, cancellationToken);
        if (!businessExists)
        {
            return Results.NotFound();
        }

        // SingleOrDefaultAsync returns null when the business has no settings row and throws if
        // more than one matches; ToConfig turns null into FiscalPosDeviceConfig.Empty.
        var settings = await db.BusinessSettings.AsNoTracking()
            .SingleOrDefaultAsync(x => x.BusinessId == businessId, cancellationToken);
        // Configure runs before GetStatus so that the status reflects this business's settings.
        fiscalPos.Configure(ToConfig(settings));

        return Results.Ok(ToStatusResponse(fiscalPos.GetStatus()));
    }

    private static async Task<IResult> TestConnectionAsync(
        Guid businessId,
        AlbetroDbContext db,
        IFiscalPosService fiscalPos,
        CancellationToken cancellationToken)
    {
        var businessExists = await db.Businesses.AsNoTracking()
            .AnyAsync(x => x.Id == businessId && x.IsActive, cancellationToken);
        if (!businessExists)
        {
            return Results.NotFound();
        }

        var settings = await db.BusinessSettings.AsNoTracking()
            .SingleOrDefaultAsync(x => x.BusinessId == businessId, cancellationToken);

        // A missing settings row and a disabled integration both return 409, so the device is
        // contacted only once the integration is switched on.
        if (settings?.FiscalPosEnabled != true)
        {
            return Results.Conflict(new { error = "Önce bir yazarkasa POS cihazı seçip entegrasyonu açın." });
        }

        fiscalPos.Configure(ToConfig(settings));
        var status = await fiscalPos.TestConnectionAsync(cancellationToken);
        return Results.Ok(ToStatusResponse(status));
    }

    private static FiscalPosDeviceConfig ToConfig(Domain.BusinessSettings? settings)
    {
        if (settings is null)
        {
            return FiscalPosDeviceConfig.Empty;
        }

        // The match ignores case, so "serial" or "SERIAL" selects Serial, while null, empty or any
        // other text, such as "USB", falls back to Ethernet.
        var connectionType = string.Equals(settings.FiscalPosConnectionType, "Serial", StringComparison.OrdinalIgnoreCase)
            ? FiscalPosConnectionType.Serial
            : FiscalPosConnectionType.Ethernet;

        // Null text fields become empty strings; the port, merchant id and terminal id pass
        // through as stored.
        return new FiscalPosDeviceConfig(
            settings.FiscalPosEnabled,
            settings.FiscalPosDeviceId ?? string.Empty,
            connectionType,
            settings.FiscalPosHost ?? string.Empty,
            settings.FiscalPosPort,
            settings.FiscalPosTerminalSerial ?? string.Empty,
            settings.FiscalPosMerchantId,
            settings.FiscalPosTerminalId);
    }

    private static FiscalPosStatusResponse ToStatusResponse(FiscalPosStatus status) =>
        new(
            status.Enabled,
            status.DeviceId,
            status.DeviceLabel,
            status.ConnectionType == FiscalPosConnectionType.Serial ? "Serial" : "Ethernet",
            status.Endpoint,
            status.DeviceReachable,
            status.SecureChannelOpen,
            status.IsReady,
            status.LastError,
            status.UpdatedAt);
}
