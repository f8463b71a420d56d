namespace CallaVia.Studio.Effects.Abstractions;

public readonly record struct RgbaColor(byte R, byte G, byte B, byte A)
{
    public static RgbaColor Black => new(0, 0, 0, 255);
    public static RgbaColor White => new(255, 255, 255, 255);
    public static RgbaColor Green => new(0, 255, 0, 255);
    public static RgbaColor Transparent => new(0, 0, 0, 0);
}

/// <summary>
/// Fields without a shown default take the type default, so AutoFrameEnabled starts false when not
/// set.
/// </summary>
public readonly record struct CameraEffectConfig(
    bool BackgroundRemovalEnabled,
    BackgroundRemovalQuality Quality,
    BackgroundFillMode BackgroundMode,
    float BackgroundBlurStrength,
    string? BackgroundImagePath,
    RgbaColor BackgroundColor,
    bool DenoiseEnabled,
    float DenoiseStrength,
    bool EyeContactEnabled,
    bool EyeContactRedirectionMode,
    int FrameSkipFactor,
    float TemporalSmoothing,
    byte MaskThresholdU8,
    int MaskDilateIters,
    int MaskBlurRadius,
    float AiMaskThreshold,
    float AiEdgeSharpness)
{
    public bool AutoFrameEnabled { get; init; } = false;

    /// <summary>
    /// The app's shape: no stage reads the beauty, ear or gesture flags, so denoise and eye contact
    /// stay off; TargetFps is the frame skip factor. BeautySmoothing is a double only so that this
    /// shape and the primary one, alike in every other type, can stand side by side.
    /// </summary>
    public CameraEffectConfig(
        bool BackgroundRemovalEnabled,
        BackgroundRemovalQuality Quality,
        BackgroundFillMode BackgroundMode,
        float BackgroundBlurStrength,
        string? BackgroundImagePath,
        RgbaColor BackgroundColor,
        bool Beauty,
        double BeautySmoothing,
        bool CatEars,
        bool HeadGesture,
        int TargetFps,
        float TemporalSmoothing,
        byte MaskThresholdU8,
        int MaskDilateIters,
        int MaskBlurRadius,
        float MaskThreshold,
        float EdgeSharpness)
        : this(BackgroundRemovalEnabled, Quality, BackgroundMode, BackgroundBlurStrength, BackgroundImagePath,
            BackgroundColor, false, 0f, false, false, TargetFps, TemporalSmoothing, MaskThresholdU8,
            MaskDilateIters, MaskBlurRadius, MaskThreshold, EdgeSharpness)
    {
    }
}

public static class CameraEffectQualityDefaults
{
    /// <summary>
    /// The threshold is always 0; unknown quality values fall back to the Balanced tuning.
    /// </summary>
    public static (byte MaskThresholdU8, int MaskDilateIters, int MaskBlurRadius) GetMaskParams(BackgroundRemovalQuality q) => q switch
    {
        BackgroundRemovalQuality.Fast => (0, 1, 3),
        BackgroundRemovalQuality.Balanced => (0, 2, 6),
        BackgroundRemovalQuality.Best => (0, 2, 8),
        _ => (0, 2, 6),
    };
}
