/*
 * Wraps a failed call to the central service as an exception carrying an optional HTTP status,
 * expected next sequence and error code, all fixed at construction. Describe turns any exception
 * into a short line: a 409 with no code gives "merkez 409 (kodsuz)", a missing status gives
 * "merkez yanıtsız", and any other exception gives only its type name.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Albetro.LocalApi.Contracts;

namespace Albetro.LocalApi.Services;

public sealed class CentralApiException : Exception
{
    public CentralApiException(string message, HttpStatusCode? statusCode = null, long? expectedNextSequence = null, string? errorCode = null)
        : base(message)
    {
        StatusCode = statusCode;
        ExpectedNextSequence = expectedNextSequence;
        ErrorCode = errorCode;
    }

    public HttpStatusCode? StatusCode { get; }
    public long? ExpectedNextSequence { get; }
    public string? ErrorCode { get; }

    /// <summary>
    /// Init-only and separate from the constructor arguments, so it stays null unless a caller sets
    /// it in an object initializer.
    /// </summary>
    public CentralTerminalLimit? TerminalLimit { get; init; }

    /// Yerel taraf için insancıl bir kod+HTTP metni; hiçbir sırrı sızdırmaz.
    public static string Describe(Exception exception) => exception is CentralApiException central
        ? $"merkez {(central.StatusCode is { } status ? ((int)status).ToString(System.Globalization.CultureInfo.InvariantCulture) : "yanıtsız")} ({central.ErrorCode ?? "kodsuz"})"
        : exception.GetType().Name;
}
