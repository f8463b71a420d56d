using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Camera.Abstractions;

/// <summary>
/// Background fill and mask tuning for the GPU segmentation pass.
/// </summary>
public readonly record struct GpuD3D11AiMaskSettings(
    int BackgroundFillMode,
    byte BgR,
    byte BgG,
    byte BgB,
    byte BgA,
    float BgBlurStrength,
    float MaskThreshold,
    float EdgeSharpness);

/// <summary>
/// Outcome of one GPU segmentation pass.
/// </summary>
public readonly record struct GpuD3D11AiMaskProcessResult(
    GpuD3D11AiMaskProcessStatus Status,
    GpuD3D11AiMaskDiagnostic Diagnostic,
    int NativeStatus,
    long MaskVersion,
    long SourceFrameVersion,
    int Width,
    int Height,
    GpuD3D11AiMaskSettings Settings) {
    /// <summary>
    /// True for both Produced and Reused, so a reused mask from an earlier pass still counts as
    /// usable; any other status means no mask.
    /// </summary>
    public bool HasMask => Status is GpuD3D11AiMaskProcessStatus.Produced or GpuD3D11AiMaskProcessStatus.Reused;

    /// <summary>
    /// Set by init, outside the positional constructor, so it is left out of Deconstruct but still
    /// takes part in equality.
    /// </summary>
    public VideoRotation Rotation { get; init; }
}
