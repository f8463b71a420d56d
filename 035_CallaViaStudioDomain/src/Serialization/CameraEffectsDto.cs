/*
 * Holds camera-effect settings as a flat set of JSON-named properties, read and written by
 * System.Text.Json and, through DtoPropertyBag, turned into or filled from a string-keyed bag
 * whose keys are the same JSON names. Initializers supply the value for any member absent from
 * JSON or from the bag, since neither path touches a property it has no value for. Colors are
 * stored as separate byte channels, so a bag double passes through Apply's clamp to 0..255 before
 * it lands here.
 */
namespace CallaVia.Studio.Domain.Serialization;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Serializable effects block of a camera element. Value defaults are plain
/// property initializers; unknown JSON members are kept in
/// <see cref="ExtensionData"/> so they survive a round-trip.
/// </summary>
public sealed class CameraEffectsDto
{
    /// <summary>
    /// Collects JSON members that match no property on read and writes them back on write. It
    /// carries no JsonPropertyName, so the bag mapper skips it, and Clone shares this same
    /// dictionary with the copy.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }

    // ─── Image Correction ───────────────────────────────────────────
    [JsonPropertyName("imageCorrectionEnabled")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? EnableImageCorrection { get; set; }

    /// <summary>
    /// No initializer, so a missing member leaves 0. In the bag it travels as a double, and Apply
    /// sets it only from a double value.
    /// </summary>
    [JsonPropertyName("brightness")]
    public double Brightness { get; set; }

    [JsonPropertyName("contrast")]
    public double Contrast { get; set; } = 1.0;

    [JsonPropertyName("saturation")]
    public double Saturation { get; set; } = 1.0;

    [JsonPropertyName("gamma")]
    public double Gamma { get; set; } = 1.0;

    [JsonPropertyName("hue")]
    public double Hue { get; set; }

    [JsonPropertyName("whiteBalanceTemperature")]
    public double WhiteBalanceTemperature { get; set; }

    [JsonPropertyName("whiteBalanceTint")]
    public double WhiteBalanceTint { get; set; }

    [JsonPropertyName("redChannelBalance")]
    public double RedChannelBalance { get; set; } = 1.0;

    [JsonPropertyName("greenChannelBalance")]
    public double GreenChannelBalance { get; set; } = 1.0;

    [JsonPropertyName("blueChannelBalance")]
    public double BlueChannelBalance { get; set; } = 1.0;

    [JsonPropertyName("sharpness")]
    public double Sharpness { get; set; }

    // ─── Orientation ────────────────────────────────────────────────
    [JsonPropertyName("mirror")]
    public bool EnableMirroredCamera { get; set; }

    // ─── Chromakey ──────────────────────────────────────────────────
    [JsonPropertyName("chromakeyEnabled")]
    public bool EnableChromakey { get; set; }

    /// <summary>
    /// Apply clamps a bag double to 0..255 and then truncates it: 300.0 gives 255, -4.0 gives 0 and
    /// 12.7 gives 12.
    /// </summary>
    [JsonPropertyName("chromakeyColorR")]
    public byte ChromakeyColorR { get; set; }

    /// <summary>
    /// With the defaults of these four channels the key color is R 0, G 255, B 0, A 255.
    /// </summary>
    [JsonPropertyName("chromakeyColorG")]
    public byte ChromakeyColorG { get; set; } = 255;

    [JsonPropertyName("chromakeyColorB")]
    public byte ChromakeyColorB { get; set; }

    [JsonPropertyName("chromakeyColorA")]
    public byte ChromakeyColorA { get; set; } = 255;

    /// <summary>
    /// Stored as given; nothing here limits its range.
    /// </summary>
    [JsonPropertyName("chromakeySimilarity")]
    public double ChromakeySimilarity { get; set; } = 0.02;

    [JsonPropertyName("chromakeyBlend")]
    public double ChromakeyBlend { get; set; } = 0.01;

    // ─── Background Canvas ──────────────────────────────────────────
    [JsonPropertyName("backgroundColorR")]
    public byte BackgroundColorR { get; set; }

    [JsonPropertyName("backgroundColorG")]
    public byte BackgroundColorG { get; set; }

    [JsonPropertyName("backgroundColorB")]
    public byte BackgroundColorB { get; set; }

    /// <summary>
    /// The background defaults to R 0, G 0, B 0 with alpha 255.
    /// </summary>
    [JsonPropertyName("backgroundColorA")]
    public byte BackgroundColorA { get; set; } = 255;

    // ─── Color Key ──────────────────────────────────────────────────
    [JsonPropertyName("colorKeyEnabled")]
    public bool EnableColorKey { get; set; }

    [JsonPropertyName("colorKeyColorR")]
    public byte ColorKeyColorR { get; set; }

    [JsonPropertyName("colorKeyColorG")]
    public byte ColorKeyColorG { get; set; } = 255;

    [JsonPropertyName("colorKeyColorB")]
    public byte ColorKeyColorB { get; set; }

    [JsonPropertyName("colorKeyColorA")]
    public byte ColorKeyColorA { get; set; } = 255;

    [JsonPropertyName("colorKeySimilarity")]
    public double ColorKeySimilarity { get; set; } = 0.15;

    [JsonPropertyName("colorKeySmoothness")]
    public double ColorKeySmoothness { get; set; } = 0.1;

    // ─── Luma Key ───────────────────────────────────────────────────
    [JsonPropertyName("lumaKeyEnabled")]
    public bool EnableLumaKey { get; set; }

    /// <summary>
    /// Nothing here keeps LumaKeyMin at or below LumaKeyMax; each is set independently.
    /// </summary>
    [JsonPropertyName("lumaKeyMin")]
    public double LumaKeyMin { get; set; }

    [JsonPropertyName("lumaKeyMax")]
    public double LumaKeyMax { get; set; } = 1.0;

    [JsonPropertyName("lumaKeySmoothness")]
    public double LumaKeySmoothness { get; set; } = 0.05;

    // ─── LUT ────────────────────────────────────────────────────────
    [JsonPropertyName("lutEnabled")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? EnableLut { get; set; }

    [JsonPropertyName("lutAmount")]
    public double LutAmount { get; set; } = 1.0;

    /// <summary>
    /// A null path has no bag entry, because ToDict skips null values. Applying such a bag to
    /// another instance therefore leaves that instance's existing path in place.
    /// </summary>
    [JsonPropertyName("lutFilePath")]
    public string? LutFilePath { get; set; }

    // ─── Mask ───────────────────────────────────────────────────────
    [JsonPropertyName("maskFilePath")]
    public string? MaskFilePath { get; set; }

    [JsonPropertyName("maskOpacity")]
    public double MaskOpacity { get; set; } = 1.0;

    // ─── GPU Denoise (NLM) ──────────────────────────────────────────
    [JsonPropertyName("gpuDenoiseEnabled")]
    public bool EnableGpuDenoise { get; set; }

    [JsonPropertyName("denoiseSigma")]
    public double DenoiseSigma { get; set; } = 2.0;

    [JsonPropertyName("denoiseThreshold")]
    public double DenoiseThreshold { get; set; } = 0.05;

    // ─── AI / RMBG ──────────────────────────────────────────────────
    [JsonPropertyName("aiBackgroundRemovalEnabled")]
    public bool EnableAiBackgroundRemoval { get; set; }

    [JsonPropertyName("aiDenoiseEnabled")]
    public bool EnableAiDenoise { get; set; }

    /// <summary>
    /// Apply converts a bag double with an int cast, which truncates toward zero: 2.9 becomes 2 and
    /// -1.5 becomes -1.
    /// </summary>
    [JsonPropertyName("aiDenoiseStrength")]
    public int AiDenoiseStrength { get; set; }

    [JsonPropertyName("aiAutoFrameEnabled")]
    public bool EnableAiAutoFrame { get; set; }

    /// <summary>
    /// Apply only assigns this from a string value, so a bag holding a number under this key leaves
    /// the current value.
    /// </summary>
    [JsonPropertyName("aiProvider")]
    public string AiProvider { get; set; } = "auto";

    [JsonPropertyName("aiAutoFrameMaxZoom")]
    public double AiAutoFrameMaxZoom { get; set; } = 2.0;

    [JsonPropertyName("aiAutoFrameHeadroom")]
    public double AiAutoFrameHeadroom { get; set; } = 0.15f;

    [JsonPropertyName("aiAutoFrameSmoothingSeconds")]
    public double AiAutoFrameSmoothingSeconds { get; set; } = 0.35f;

    /// <summary>
    /// Apply assigns bools only from bool values, so a bag entry of 1.0 under this key is ignored.
    /// </summary>
    [JsonPropertyName("aliceBackgroundControlEnabled")]
    public bool AliceBackgroundControlEnabled { get; set; }

    [JsonPropertyName("aiBackgroundImagePath")]
    public string? AiBackgroundImagePath { get; set; }

    [JsonPropertyName("aiBackgroundColorR")]
    public byte AiBackgroundColorR { get; set; }

    [JsonPropertyName("aiBackgroundColorG")]
    public byte AiBackgroundColorG { get; set; } = 255;

    [JsonPropertyName("aiBackgroundColorB")]
    public byte AiBackgroundColorB { get; set; }

    [JsonPropertyName("aiBackgroundColorA")]
    public byte AiBackgroundColorA { get; set; } = 255;

    [JsonPropertyName("aiQuality")]
    public int AiQuality { get; set; } = 1;

    /// <summary>
    /// A bag round-trip keeps integer values exact: ToDict turns 3 into 3.0, and Apply casts 3.0
    /// back to 3.
    /// </summary>
    [JsonPropertyName("aiBackgroundMode")]
    public int AiBackgroundMode { get; set; } = 3;

    [JsonPropertyName("aiBackgroundBlurStrength")]
    public double AiBackgroundBlurStrength { get; set; } = 0.5;

    /// <summary>
    /// Typed int rather than byte, so Apply does not clamp it: a bag value of 300.0 stays 300.
    /// </summary>
    [JsonPropertyName("aiMaskThresholdU8")]
    public int AiMaskThresholdU8 { get; set; }

    [JsonPropertyName("aiMaskDilateIters")]
    public int AiMaskDilateIters { get; set; }

    [JsonPropertyName("aiMaskBlurRadius")]
    public int AiMaskBlurRadius { get; set; }

    [JsonPropertyName("aiMaskShaderThreshold")]
    public double AiMaskShaderThreshold { get; set; }

    [JsonPropertyName("aiTemporalSmoothing")]
    public double AiTemporalSmoothing { get; set; } = 0.4;

    [JsonPropertyName("aiEdgeSharpness")]
    public double AiEdgeSharpness { get; set; }

    /// <summary>Returns a shallow copy.</summary>
    public CameraEffectsDto Clone() => (CameraEffectsDto)MemberwiseClone();
}
