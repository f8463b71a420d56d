/*
 * Rectangle with a position and size, stored as x, y, width and height; position defaults to zero.
 */
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Domain.Serialization;

/// <summary>
/// Normalized rectangle in the 0.0–1.0 coordinate system.
/// </summary>
public record NormalizedRectDto
{
    [JsonPropertyName("x")]
    public double X { get; init; }

    [JsonPropertyName("y")]
    public double Y { get; init; }

    /// <summary>
    /// A missing width or height deserializes to 0.1 rather than zero.
    /// </summary>
    [JsonPropertyName("width")]
    public double Width { get; init; } = 0.1;

    [JsonPropertyName("height")]
    public double Height { get; init; } = 0.1;
}
