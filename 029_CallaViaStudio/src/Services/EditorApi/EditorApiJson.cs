/*
 * Holds the single JsonSerializerOptions used for the editor API. It reads camelCase names in any
 * casing, drops nulls when writing, and writes enums as strings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using CallaVia.Studio.Services.EditorApi.Contracts;

namespace CallaVia.Studio.Services.EditorApi;

internal static class EditorApiJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters =
        {
            new StudyMaterialApiTypeJsonConverter(),
            new StudyMaterialApiDetailJsonConverter(),
            new JsonStringEnumConverter(),
        },
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}
