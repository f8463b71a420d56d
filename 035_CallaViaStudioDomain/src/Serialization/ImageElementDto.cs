using System.Text.Json.Serialization;

namespace CallaVia.Studio.Domain.Serialization;

/// <summary>
/// Extends <see cref="SceneElementDto"/> with image-specific properties.
/// </summary>
public record ImageElementDto : SceneElementDto
{
    /// <summary>
    /// Deserialized JSON can still overwrite Type if it supplies one.
    /// </summary>
    public ImageElementDto()
    {
        // Set here so every image element carries the "image" type discriminator even when built
        // in code.
        Type = "image";
    }

    /// <summary>
    /// Path to the source image used by this element.
    /// </summary>
    [JsonPropertyName("imagePath")]
    public string ImagePath { get; init; } = string.Empty;

    /// <summary>
    /// How the image should be scaled to the element bounds. Default: <c>"Uniform"</c>.
    /// </summary>
    [JsonPropertyName("stretch")]
    public string Stretch { get; init; } = "Uniform";
}
