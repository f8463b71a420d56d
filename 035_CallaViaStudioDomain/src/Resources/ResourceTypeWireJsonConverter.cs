using System.Text.Json;
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Domain.Resources;

/// <summary>
/// Reads resource wire type values: numeric enum codes and enum names (case-insensitive).
/// Unrecognized numbers or names fall back to Unknown; any other JSON kind is an error.
/// Writes the numeric enum code.
/// </summary>
internal sealed class ResourceTypeWireJsonConverter : JsonConverter<ResourceType>
{
    /// <summary>
    /// Buffers the whole value so that numbers and strings are both handled by Parse.
    /// </summary>
    public override ResourceType Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        return Parse(document.RootElement);
    }

    public override void Write(Utf8JsonWriter writer, ResourceType value, JsonSerializerOptions options)
    {
        // Writes only defined codes, so what is written can always be read back.
        if (!Enum.IsDefined(value))
            throw new JsonException("Unsupported resource type value.");

        writer.WriteNumberValue((int)value);
    }

    internal static ResourceType Parse(JsonElement wireValue)
    {
        if (wireValue.ValueKind == JsonValueKind.Number)
        {
            // A fractional value, or one outside the int range, counts as unrecognised instead of
            // an error.
            if (!wireValue.TryGetInt32(out var code) ||
                !Enum.IsDefined(typeof(ResourceType), code))
            {
                return ResourceType.Unknown;
            }

            return (ResourceType)code;
        }

        if (wireValue.ValueKind == JsonValueKind.String)
        {
            // Accept enum names; unrecognized values fall back to Unknown.
            if (!Enum.TryParse<ResourceType>(wireValue.GetString(), ignoreCase: true, out var parsedType) ||
                !Enum.IsDefined(parsedType))
            {
                return ResourceType.Unknown;
            }

            return parsedType;
        }

        throw new JsonException("Resource type must be a JSON string or number.");
    }
}
