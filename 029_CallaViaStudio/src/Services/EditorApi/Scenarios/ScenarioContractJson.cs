using System.Text.Json;

namespace CallaVia.Studio.Services.EditorApi.Scenarios;

/// <summary>
/// The scenario wire format: camelCase members, enums through their own wire converters, no
/// comments or trailing commas, and a JSON null payload is a protocol error.
/// </summary>
internal static class ScenarioContractJson
{
    internal static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
        ReadCommentHandling = JsonCommentHandling.Disallow,
        AllowTrailingCommas = false,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
    };

    internal static T Deserialize<T>(ReadOnlySpan<byte> utf8Json) where T : class =>
        JsonSerializer.Deserialize<T>(utf8Json, Options) ?? throw new JsonException("Null scenario payload.");

    internal static byte[] Serialize<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, Options);
}
