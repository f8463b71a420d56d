using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.ViewModels;

/// <summary>
/// Live-session-local snapshot of the AI webcam settings.
/// </summary>
/// <param name="Provider">Segmentation provider.</param>
/// <param name="BackgroundRemovalEnabled">True to composite the subject over a background.</param>
/// <param name="Quality">Segmentation quality level.</param>
/// <param name="BackgroundMode">Background replacement mode.</param>
/// <param name="BackgroundBlurStrength">Background blur strength.</param>
/// <param name="BackgroundImagePath">Background image path.</param>
/// <param name="BackgroundColor">Background colour.</param>
/// <param name="TemporalSmoothing">Temporal smoothing strength.</param>
/// <param name="MaskThresholdU8">Raw-mask threshold floor.</param>
/// <param name="MaskDilateIters">Mask dilate iterations.</param>
/// <param name="MaskBlurRadius">Mask blur radius.</param>
/// <param name="MaskShaderThreshold">Shader subject-vs-background threshold.</param>
/// <param name="EdgeSharpness">Edge sharpness.</param>
public sealed record CameraAiRuntimeSettings(
    string Provider,
    bool BackgroundRemovalEnabled,
    int Quality,
    int BackgroundMode,
    double BackgroundBlurStrength,
    string? BackgroundImagePath,
    Avalonia.Media.Color BackgroundColor,
    double TemporalSmoothing,
    int MaskThresholdU8,
    int MaskDilateIters,
    int MaskBlurRadius,
    double MaskShaderThreshold,
    double EdgeSharpness)
{
    /// <summary>Subject tracking keeps a consistent headroom and framing.</summary>
    public bool AutoFrameEnabled { get; init; }

    /// <summary>True to denoise the camera audio.</summary>
    public bool DenoiseEnabled { get; init; }

    /// <summary>Audio denoise strength.</summary>
    public float DenoiseStrength { get; init; }

    /// <summary>Live camera auto-frame parameters.</summary>
    public CameraAutoFrameSettings AutoFrameSettings { get; init; } =
        CameraAutoFrameSettings.Default;
}
