namespace Albetro.LocalApi.Services;

/// <summary>
/// Destek onarımındaki iş-kuralı hataları: HTTP durumu ve mesaj taşır.
/// </summary>
public sealed class SupportRepairException(int statusCode, string message) : Exception(message)
{
    /// <summary>
    /// Used as the HTTP status of the response, so it should be a valid HTTP code.
    /// </summary>
    public int StatusCode { get; } = statusCode;
}
