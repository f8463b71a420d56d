/*
 * Immutable value-type point whose X and Y serialize as lowercase x and y.
 */
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Domain.Serialization;

public readonly record struct PointDto(
    [property: JsonPropertyName("x")] double X,
    [property: JsonPropertyName("y")] double Y);
