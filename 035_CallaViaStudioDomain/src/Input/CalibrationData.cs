/*
 * Defines the stored shape of one calibration record. It holds a grid size, board device and
 * monitor ids, optional surface and verification sections, and two point lists. Each JSON name is
 * pinned to its current C# name, so renaming a property in code leaves stored keys unchanged. The
 * three version numbers are only carried here, and nothing in this type checks them.
 */
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Domain.Input;

public readonly record struct CalibrationPoint(
    [property: JsonPropertyName("X")] double X,
    [property: JsonPropertyName("Y")] double Y);

/// <summary>Versioned persisted calibration that never trusts process-local monitor handles.</summary>
public sealed class CalibrationData
{
    [JsonPropertyName("SchemaVersion")]
    public int SchemaVersion { get; set; }

    [JsonPropertyName("AlgorithmVersion")]
    public int AlgorithmVersion { get; set; }

    [JsonPropertyName("CoordinateSpaceVersion")]
    public int CoordinateSpaceVersion { get; set; }

    [JsonPropertyName("BoardInputDeviceId")]
    public string? BoardInputDeviceId { get; set; }

    [JsonPropertyName("Cols")]
    public int Cols { get; set; }

    [JsonPropertyName("Rows")]
    public int Rows { get; set; }

    [JsonPropertyName("MonitorId")]
    public string? MonitorId { get; set; }

    [JsonPropertyName("Surface")]
    public CalibrationSurfaceDescriptor? Surface { get; set; }

    [JsonPropertyName("Verification")]
    public CalibrationVerificationData? Verification { get; set; }

    /// <summary>
    /// Empty by default, so a record built in code, or read from JSON without this key, has an
    /// array rather than null.
    /// </summary>
    [JsonPropertyName("Expected")]
    public CalibrationPoint[] Expected { get; set; } = Array.Empty<CalibrationPoint>();

    [JsonPropertyName("Touched")]
    public CalibrationPoint[] Touched { get; set; } = Array.Empty<CalibrationPoint>();
}
