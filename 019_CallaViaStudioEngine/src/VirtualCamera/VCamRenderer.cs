/*
 * Holds the value types that describe a virtual camera's output. These are its fixed
 * configuration, the content it shows (source, crop rectangle, flip, optional filters), the
 * counters from a CPU fan-out pass, and a packed NV12 canvas snapshot. FromEntry copies a stored
 * entry into a content spec. A canvas frame can only come from Ready, which checks the buffer
 * size, or Unavailable, which carries a non-ready status and no pixels.
 */
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Domain.Filters;

namespace CallaVia.Studio.Engine.VirtualCamera;

public sealed record VCamConfig(
    int Width,
    int Height,
    int Fps,
    string DisplayName,
    nint GpuSharedHandle = 0,
    long GpuAdapterLuid = 0,
    bool FlipHorizontal = false,
    string DevicePath = "")
{
}

public readonly record struct VCamContentSpec(
    VCamContentSource Source,
    double CropX, double CropY, double CropWidth, double CropHeight,
    bool FlipHorizontal = false,
    IReadOnlyList<FilterConfig>? Filters = null,
    string DevicePath = "")
{
    /// <summary>
    /// A new spec is built on each access: Mirror source, crop 0,0,1,1, no flip, no filters.
    /// </summary>
    public static VCamContentSpec Mirror => new(VCamContentSource.Mirror, 0, 0, 1, 1);

    /// <summary>
    /// An empty filter list becomes null, so consumers see one "no filters" form whether the entry
    /// held null or an empty list.
    /// </summary>
    public static VCamContentSpec FromEntry(VirtualCameraEntry e) =>
        new(e.ContentSource,
            e.CropX, e.CropY, e.CropWidth, e.CropHeight,
            e.FlipHorizontal,
            e.Filters is { Count: > 0 } ? e.Filters : null,
            e.DevicePath);
}

/// <summary>Result of a CPU virtual-camera fan-out pass.</summary>
public readonly record struct VCamCpuFanOutResult(
    long CurrentPresentationTimestampNs,
    bool CanvasReadbackRequested,
    Nv12ReadbackStatus CanvasReadbackStatus,
    int FilteredFramesWritten,
    int CanvasFramesWritten,
    VCamCpuFallbackReason FallbackReason)
{
}

/// <summary>Packed CPU snapshot of the master NV12 canvas.</summary>
public readonly record struct VCamCpuCanvasFrame
{
    /// <summary>
    /// Private, so every instance passes through the checks in Ready or Unavailable.
    /// </summary>
    private VCamCpuCanvasFrame(
        Nv12ReadbackStatus status,
        ReadOnlyMemory<byte> data,
        int width,
        int height,
        long presentationTimestampNs,
        Nv12FrameMetadata sourceMetadata)
    {
        Status = status;
        Data = data;
        Width = width;
        Height = height;
        PresentationTimestampNs = presentationTimestampNs;
        SourceMetadata = sourceMetadata;
    }

    public Nv12ReadbackStatus Status { get; }
    public ReadOnlyMemory<byte> Data { get; }
    public int Width { get; }
    public int Height { get; }
    public long PresentationTimestampNs { get; }
    public Nv12FrameMetadata SourceMetadata { get; }

    public bool IsReady => Status == Nv12ReadbackStatus.Ready;

    public static VCamCpuCanvasFrame Ready(
        ReadOnlyMemory<byte> data,
        int width,
        int height,
        long presentationTimestampNs,
        Nv12FrameMetadata sourceMetadata = default)
    {
        if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width), width, "NV12 width must be positive.");
        if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height), height, "NV12 height must be positive.");
        // NV12 stores 1.5 bytes per pixel, e.g. 1920x1080 gives 6220800 / 2 = 3110400. The checked
        // product throws OverflowException instead of wrapping. Larger buffers are accepted.
        var required = checked(width * height * 3) / 2;
        if (data.Length < required)
            throw new ArgumentException($"Packed NV12 canvas is too small: {data.Length} bytes for {width}x{height} ({required} required).", nameof(data));
        return new VCamCpuCanvasFrame(Nv12ReadbackStatus.Ready, data, width, height, presentationTimestampNs, sourceMetadata);
    }

    public static VCamCpuCanvasFrame Unavailable(Nv12ReadbackStatus status)
    {
        // Rejecting Ready here keeps IsReady true only for frames whose pixel size was validated.
        if (status == Nv12ReadbackStatus.Ready)
            throw new ArgumentException("A ready canvas frame must contain NV12 pixels.", nameof(status));
        return new VCamCpuCanvasFrame(status, ReadOnlyMemory<byte>.Empty, 0, 0, 0, default);
    }
}
