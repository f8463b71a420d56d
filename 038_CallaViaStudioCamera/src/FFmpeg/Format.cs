using CallaVia.Studio.Camera.Abstractions;
using FFmpeg.AutoGen;

namespace CallaVia.Studio.Camera.FFmpeg;

/// <summary>
/// One capture mode of a device. Equality covers the mode itself, not NativeBackends or
/// InputConnections, so a natively listed mode matches the same mode listed by another backend.
/// </summary>
public class Format : IEquatable<Format>
{
    public AVPixelFormat PixelFormat { get; set; } = AVPixelFormat.AV_PIX_FMT_NONE;
    public int Width { get; set; }
    public int Height { get; set; }
    public double MinFPS { get; set; }
    public double MaxFPS { get; set; }
    /// <summary>Exact rate as TimeScale over FrameDuration, where the device gives one.</summary>
    public long FrameRateNumerator { get; set; }
    public long FrameRateDenominator { get; set; }
    /// <summary>V4L2 pixel format of the mode; null off V4L2.</summary>
    public uint? V4L2FourCc { get; set; }
    public uint DeckLinkModeId { get; set; }
    public uint DeckLinkFieldDominance { get; set; }
    public CameraVideoConnection InputConnections { get; set; }
    public CameraNativeBackends NativeBackends { get; set; }

    public string DisplayName => V4L2FourCc is { } fourCc
        ? V4L2CaptureFormat.GetDisplayName(fourCc)
        : FormatDisplayName(PixelFormat);

    /// <summary>FFmpeg's short name of a pixel format ("yuyv422"), or "Auto" for none.</summary>
    public static string FormatDisplayName(AVPixelFormat pixelFormat) =>
        pixelFormat == AVPixelFormat.AV_PIX_FMT_NONE
            ? "Auto"
            : pixelFormat.ToString().Replace("AV_PIX_FMT_", string.Empty).ToLowerInvariant();

    public bool Equals(Format? other) =>
        other is not null
        && PixelFormat == other.PixelFormat
        && Width == other.Width
        && Height == other.Height
        && MinFPS.Equals(other.MinFPS)
        && MaxFPS.Equals(other.MaxFPS)
        && V4L2FourCc == other.V4L2FourCc
        && DeckLinkModeId == other.DeckLinkModeId;

    public override bool Equals(object? obj) => obj is Format other && Equals(other);

    public override int GetHashCode() =>
        HashCode.Combine(PixelFormat, Width, Height, MinFPS, MaxFPS, V4L2FourCc, DeckLinkModeId);

    public override string ToString() => $"{Width}x{Height} @ {MaxFPS:0.##} fps ({DisplayName})";
}
