namespace Albetro.LocalApi.Endpoints;

public static partial class StockEndpoints
{
}
