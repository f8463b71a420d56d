/*
 * Holds an open presentation's identifier, title and optional file path under fixed JSON property
 * names.
 */
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Services;

public sealed class OpenPresentationState
{
    [JsonPropertyName("presentationId")]
    public string PresentationId { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("filePath")]
    public string? FilePath { get; set; }
}
