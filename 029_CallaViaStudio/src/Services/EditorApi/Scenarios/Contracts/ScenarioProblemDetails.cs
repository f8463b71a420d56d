/*
 * Defines a scenario error body and converters that map scenario enums to camelCase JSON strings.
 * JsonPropertyOrder makes Title, Detail, Status and ErrorCode serialize first, followed by the
 * optional Errors and RetryAfterSeconds. Each converter subclass reuses one generic base, whose
 * lookup tables are built once per enum type.
 */
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Services.EditorApi.Scenarios.Contracts;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record ScenarioProblemDetails
{
    [JsonPropertyOrder(0)]
    public required string Title { get; init; }

    [JsonPropertyOrder(1)]
    public required string Detail { get; init; }

    [JsonPropertyOrder(2)]
    public required int Status { get; init; }

    [JsonPropertyOrder(3)]
    public required string ErrorCode { get; init; }

    [JsonPropertyOrder(4)]
    public IReadOnlyList<ScenarioValidationError>? Errors { get; init; }

    [JsonPropertyOrder(5)]
    public int? RetryAfterSeconds { get; init; }
}

/// <summary>
/// Read accepts only a string token that matches a table entry exactly, compared ordinally and so
/// case-sensitively; numbers, other casing or unknown names throw JsonException.
/// </summary>
internal abstract class ScenarioWireEnumJsonConverter<TEnum> : JsonConverter<TEnum> where TEnum : struct, Enum
{
    /// <summary>
    /// Keys are camelCased member names, so a member named FooBar is read and written as fooBar.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, TEnum> FromWire = Enum.GetValues<TEnum>()
        .ToDictionary(value => System.Text.Json.JsonNamingPolicy.CamelCase.ConvertName(value.ToString()), StringComparer.Ordinal);

    /// <summary>
    /// Reverse table derived from FromWire, so writing and reading use the same names.
    /// </summary>
    private static readonly IReadOnlyDictionary<TEnum, string> ToWire = FromWire.ToDictionary(pair => pair.Value, pair => pair.Key);

    public override TEnum Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
    {
        return reader.TokenType == System.Text.Json.JsonTokenType.String
            && FromWire.TryGetValue(reader.GetString() ?? string.Empty, out var value)
            ? value
            : throw new System.Text.Json.JsonException($"Invalid wire value for {typeof(TEnum).Name}.");
    }

    public override void Write(System.Text.Json.Utf8JsonWriter writer, TEnum value, System.Text.Json.JsonSerializerOptions options)
    {
        // A value outside the enum's named members, such as a cast integer, has no entry and
        // throws rather than being written.
        if (!ToWire.TryGetValue(value, out var wire))
        {
            throw new System.Text.Json.JsonException($"Invalid value for {typeof(TEnum).Name}.");
        }

        writer.WriteStringValue(wire);
    }
}

internal sealed class ScenarioGenerationModeJsonConverter : ScenarioWireEnumJsonConverter<ScenarioGenerationMode>;
internal sealed class ScenarioHistoryRoleJsonConverter : ScenarioWireEnumJsonConverter<ScenarioHistoryRole>;
internal sealed class ScenarioProgressPhaseJsonConverter : ScenarioWireEnumJsonConverter<ScenarioProgressPhase>;
internal sealed class ScenarioErrorCodeJsonConverter : ScenarioWireEnumJsonConverter<ScenarioErrorCode>;
internal sealed class ScenarioValidationErrorCodeJsonConverter : ScenarioWireEnumJsonConverter<ScenarioValidationErrorCode>;
