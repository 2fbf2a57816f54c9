/*
 * Adds a GET /stock-report route to the given route group, with GetStockReportAsync handling its
 * requests.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Auth;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using static Albetro.LocalApi.Endpoints.DashboardEndpoints;

namespace Albetro.LocalApi.Endpoints;

public static partial class StockEndpoints
{
    public static RouteGroupBuilder MapStockEndpoints(this RouteGroupBuilder api)
    {
        api.MapGet("/stock-report", GetStockReportAsync);

        // Returning the same group lets callers chain further mappings onto it.
        return api;
    }
}
