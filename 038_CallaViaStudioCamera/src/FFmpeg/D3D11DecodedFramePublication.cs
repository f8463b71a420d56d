using CallaVia.Studio.Camera.Abstractions;

namespace CallaVia.Studio.Camera.FFmpeg;

/// <summary>
/// Immutable hand-off from native decode to the rendering bridge.
/// The source object and array slice stay bound together.
/// </summary>
internal readonly record struct D3D11DecodedFramePublication(
    nint SourceFramePointer,
    nint TexturePointer,
    int ArraySlice,
    int Width,
    int Height,
    long PresentationTimestampNs,
    bool IsFullRange,
    bool IsBt709,
    long ProducerGeneration,
    long ArrivalTimestamp,
    CameraFrameProcessing Processing = CameraFrameProcessing.GpuDecode)
{
    /// <summary>
    /// Timing defaults to the zero value unless it is set in an initializer.
    /// </summary>
    public CameraFrameTiming Timing { get; init; } = default;
}
