/*
 * Holds every setting the GPU camera filter shader reads, as one mutable value type. It covers
 * color correction, flips, three keyers (chroma, color and luma), sharpness, LUT, mask, denoise,
 * background and auto-frame fields. Default gives a neutral starting point, and HasColorCorrection
 * and HasFlip tell callers whether the color or orientation settings differ from neutral. Because
 * this is a record struct, each copy is independent and equality compares every field.
 */
namespace CallaVia.Studio.Camera.Shaders;

/// <summary>
/// Parameter set for the GPU camera filter shader.
/// </summary>
public record struct GpuFilterParams
{
    // Color Correction
    public float Brightness;          // 0.0, Range -1..1, offset after gamma
    public float WbTemperature;       // 0.0, Range -1..1, warm < 0, cool > 0
    public float WbTint;              // 0.0, Range -1..1, green < 0, magenta > 0
    public float RedChannelBalance;   // 1.0, Range 0..2
    public float GreenChannelBalance; // 1.0, Range 0..2
    public float BlueChannelBalance;  // 1.0, Range 0..2
    /// <summary>
    /// HasColorCorrection treats 1.0 as neutral here and for Saturation, Gamma and the three
    /// channel balances, while Brightness, HueShift, WbTemperature and WbTint are neutral at 0.0.
    /// </summary>
    public float Contrast;            // 1.0, Range 0.1..4.0
    public float Saturation;          // 1.0, Range 0..3
    public float Gamma;               // 1.0, Range 0.1..2.9, exponent = (1+range)
    public float HueShift;            // 0.0, Range 0..360 degrees
    // Orientation
    public bool FlipH;
    public bool FlipV;
    // Chromakey
    public bool ChromakeyEnabled;
    /// <summary>
    /// Default does not set the key color components, so they stay 0 until a caller assigns them.
    /// </summary>
    public float ChromakeyR, ChromakeyG, ChromakeyB;
    public float ChromakeySimilarity;
    public float ChromakeySmoothness;
    public float ChromakeySpill;
    // Color Key
    public bool ColorKeyEnabled;
    public float ColorKeyR, ColorKeyG, ColorKeyB;
    public float ColorKeySimilarity;
    public float ColorKeySmoothness;
    // Luma Key
    public bool LumaKeyEnabled;
    public float LumaKeyMin, LumaKeyMax;
    public float LumaKeyMinSmooth, LumaKeyMaxSmooth;
    // Sharpness
    public float Sharpness;
    // LUT
    public bool LutEnabled;
    public float LutAmount;
    /// <summary>
    /// Default sets none of LutSize, LutTilesX/Y, the mask rectangle or the mask texture size, so
    /// they stay 0 until a caller fills them in.
    /// </summary>
    public float LutSize;
    public float LutTilesX, LutTilesY;
    // Mask
    public bool MaskEnabled;
    public float MaskOpacity;
    public float MaskX, MaskY, MaskW, MaskH;
    public float MaskTexW, MaskTexH;
    // Denoise
    public bool DenoiseEnabled;
    public float DenoiseSigma;
    public float DenoiseThreshold;
    // Background Removal
    public float BackgroundR, BackgroundG, BackgroundB, BackgroundA;
    public bool AiBackgroundRemovalEnabled;
    public bool AiDenoiseEnabled;
    // Auto Frame
    public bool AutoFrameEnabled;
    public float AutoFrameX;
    public float AutoFrameY;
    public float AutoFrameScale;

    /// <summary>
    /// Because this is a property, each read builds a fresh copy, and changing one copy never
    /// changes Default. Fields it omits, such as WbTemperature and WbTint, take the zero value,
    /// which is already neutral for those two. So Default.HasColorCorrection is false, while
    /// setting only Contrast to 1.2f makes it true.
    /// </summary>
    public static GpuFilterParams Default => new()
    {
        Brightness = 0.0f, Contrast = 1.0f, Saturation = 1.0f, Gamma = 1.0f, HueShift = 0.0f,
        RedChannelBalance = 1.0f, GreenChannelBalance = 1.0f, BlueChannelBalance = 1.0f,
        FlipH = false, FlipV = false,
        ChromakeyEnabled = false, ChromakeySimilarity = 0.15f, ChromakeySmoothness = 0.10f, ChromakeySpill = 0.5f,
        ColorKeyEnabled = false, ColorKeySimilarity = 0.15f, ColorKeySmoothness = 0.10f,
        LumaKeyEnabled = false, LumaKeyMin = 0.0f, LumaKeyMax = 1.0f, LumaKeyMinSmooth = 0.05f, LumaKeyMaxSmooth = 0.05f,
        Sharpness = 0.0f,
        LutEnabled = false, LutAmount = 1.0f,
        MaskEnabled = false, MaskOpacity = 1.0f,
        DenoiseEnabled = false, DenoiseSigma = 2.0f, DenoiseThreshold = 0.05f,
        AutoFrameScale = 1.0f
    };

    // Whether any non-default color-correction value is active.
    public readonly bool HasColorCorrection =>
        Brightness != 0.0f || Contrast != 1.0f || Saturation != 1.0f || Gamma != 1.0f || HueShift != 0.0f
        || WbTemperature != 0.0f || WbTint != 0.0f
        || RedChannelBalance != 1.0f || GreenChannelBalance != 1.0f || BlueChannelBalance != 1.0f;

    public readonly bool HasFlip => FlipH || FlipV;
}
