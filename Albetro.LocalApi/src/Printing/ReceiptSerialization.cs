/*
 * Supplies one shared JsonSerializerOptions instance for receipt data, built once: camelCase
 * property names, case-insensitive property matching on read, and enums converted as their names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Printing;

public static class ReceiptSerialization
{
    public static JsonSerializerOptions Options { get; } = CreateOptions();

    private static JsonSerializerOptions CreateOptions()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true
        };
        options.Converters.Add(new JsonStringEnumConverter());
        return options;
    }
}
