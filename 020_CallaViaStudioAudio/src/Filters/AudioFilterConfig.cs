using System.Text.Json;
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Audio.Filters;

/// <summary>
/// JSON-serializable description of one filter: stable identifier,
/// display name, enable flag, and parameter values.
/// </summary>
public sealed class AudioFilterConfig
{
    /// <summary>Gets or sets the registry kind identifier.</summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    /// <summary>Gets or sets the display name.</summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>Gets or sets a value indicating whether the filter is enabled.</summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Gets or sets the free-form parameter map.
    /// </summary>
    [JsonPropertyName("settings")]
    public Dictionary<string, JsonElement> Settings { get; set; } = new();
}
