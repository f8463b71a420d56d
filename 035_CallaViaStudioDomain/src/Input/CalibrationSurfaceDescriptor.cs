/*
 * Describes the display surface a calibration was captured on, in three groups: pixel extent with
 * its origin, logical extent, and render scale. Each group has its own availability flag, and a
 * rotation is stored alongside them. Every value is a plain settable property serialized under its
 * C# name. The type holds no logic and does not check that a group's numbers agree with its flag.
 */
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Domain.Input;

public sealed class CalibrationSurfaceDescriptor
{
    [JsonPropertyName("MonitorPath")]
    public string? MonitorPath { get; set; }

    [JsonPropertyName("PixelExtentAvailability")]
    public CalibrationDescriptorAvailability PixelExtentAvailability { get; set; }

    [JsonPropertyName("PixelWidth")]
    public int PixelWidth { get; set; }

    [JsonPropertyName("PixelHeight")]
    public int PixelHeight { get; set; }

    /// <summary>Virtual-screen origin is retained only for diagnostics; it never participates in mapping.</summary>
    [JsonPropertyName("PixelX")]
    public int PixelX { get; set; }

    [JsonPropertyName("PixelY")]
    public int PixelY { get; set; }

    [JsonPropertyName("LogicalExtentAvailability")]
    public CalibrationDescriptorAvailability LogicalExtentAvailability { get; set; }

    [JsonPropertyName("LogicalWidth")]
    public double LogicalWidth { get; set; }

    [JsonPropertyName("LogicalHeight")]
    public double LogicalHeight { get; set; }

    [JsonPropertyName("RenderScaleAvailability")]
    public CalibrationDescriptorAvailability RenderScaleAvailability { get; set; }

    [JsonPropertyName("RenderScale")]
    public double RenderScale { get; set; }

    [JsonPropertyName("Rotation")]
    public CalibrationSurfaceRotation Rotation { get; set; }
}
