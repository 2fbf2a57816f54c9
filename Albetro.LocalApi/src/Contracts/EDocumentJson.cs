/*
 * One shared JSON setup for e-document contracts: web defaults (camelCase names, case-insensitive
 * reading) plus enums as their names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Albetro.LocalApi.Contracts;

public static class EDocumentJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };
}
