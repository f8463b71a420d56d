/*
 * Width and height pair whose JSON keeps keys it does not declare.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Domain.Serialization;

public record SizeDto(
    [property: JsonPropertyName("width")] double Width,
    [property: JsonPropertyName("height")] double Height)
{
    /// <summary>
    /// Unrecognized JSON properties are collected here and written back out on serialization.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; init; }
}
