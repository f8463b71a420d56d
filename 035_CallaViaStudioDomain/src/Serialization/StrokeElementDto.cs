/*
 * Serialized freehand stroke. The constructor fixes the inherited Type to "stroke", and properties
 * missing from the JSON keep the initializer defaults shown.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Domain.Serialization;

public record StrokeElementDto : SceneElementDto
{
    public StrokeElementDto()
    {
        Type = "stroke";
    }

    [JsonPropertyName("points")]
    public List<PointDto> Points { get; init; } = [];

    [JsonPropertyName("color")]
    public string Color { get; init; } = "#FF000000";

    [JsonPropertyName("thickness")]
    public double Thickness { get; init; } = 1.0;

    [JsonPropertyName("tool")]
    public string Tool { get; init; } = "Pen";
}
