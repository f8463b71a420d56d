/*
 * Holds the capture, decoding, audio and frame-rate settings of a camera element for
 * System.Text.Json and the DtoPropertyBag mapper. FromPropertyBag fills a new instance from a bag
 * and then maps the older boolean hwDecode key onto DecodeMode. The ExactFrameRate setter turns
 * unusable rates into null, so they are left out of JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Domain.Serialization;

/// <summary>
/// Serializable hardware/processing block of a camera element.
/// </summary>
public sealed class CameraHardwareDto
{
    // ─── Buffering / FPS ────────────────────────────────────────────
    [JsonPropertyName("bufferingMode")]
    public int BufferingMode { get; set; }

    [JsonPropertyName("fpsMode")]
    public int FpsMode { get; set; }

    // ─── Decoding / Color ───────────────────────────────────────────
    [JsonPropertyName("decodeMode")]
    public CameraDecodeMode DecodeMode { get; set; }

    public const string DecodeModeKey = "decodeMode";
    public const string LegacyHwDecodeKey = "hwDecode";
    public static CameraHardwareDto FromPropertyBag(IReadOnlyDictionary<string, object> bag) {
        ArgumentNullException.ThrowIfNull(bag);
        CameraHardwareDto dto = new();
        DtoPropertyBag.Apply(dto, bag);
        // The legacy key counts only when decodeMode is absent and hwDecode holds a real bool:
        // {hwDecode: true} gives ForceHardwareDecode. A decodeMode entry holding an undefined enum
        // value is skipped by Apply but still blocks this fallback.
        if (!bag.ContainsKey(DecodeModeKey) &&
            bag.TryGetValue(LegacyHwDecodeKey, out object? legacy) &&
            legacy is bool enabled) {
            dto.DecodeMode = enabled
                ? CameraDecodeMode.ForceHardwareDecode
                : CameraDecodeMode.ForceSoftwareDecode;
        }
        return dto;
    }

    [JsonPropertyName("colorSpace")]
    public string ColorSpace { get; set; } = "default";

    [JsonPropertyName("colorRange")]
    public string ColorRange { get; set; } = "default";

    [JsonPropertyName("autoRotation")]
    public bool AutoRotation { get; set; } = true;

    // ─── Capture source ─────────────────────────────────────────────
    [JsonPropertyName("captureBackend")]
    public CameraBackendPreference CaptureBackend { get; set; }

    [JsonPropertyName("inputConnection")]
    public CameraInputConnection InputConnection { get; set; }

    // ─── Audio ──────────────────────────────────────────────────────
    [JsonPropertyName("capturedAudioChannels")]
    public int CapturedAudioChannels { get; set; } = 2;

    [JsonPropertyName("selectedAudioPair")]
    public int SelectedAudioPair { get; set; }

    // ─── Mode / Field / FPS ─────────────────────────────────────────
    [JsonPropertyName("deckLinkModeId")]
    public uint? DeckLinkModeId { get; set; }

    /// <summary>
    /// Apply stores a bag double here only when it is finite, non-negative, whole and at most
    /// uint.MaxValue; 2.5 or -1.0 leaves the property unchanged.
    /// </summary>
    [JsonPropertyName("deckLinkFieldDominance")]
    public uint? DeckLinkFieldDominance { get; set; }

    /// <summary>
    /// ToDict writes longs as a numeric JsonElement, which Apply reads back exactly. A plain double
    /// is accepted only if it is whole and within ±(2^53 − 1).
    /// </summary>
    [JsonPropertyName("frameRateNumerator")]
    public long? FrameRateNumerator { get; set; }

    [JsonPropertyName("frameRateDenominator")]
    public long? FrameRateDenominator { get; set; }

    /// <summary>
    /// Exact frame rate as a double. Values that are not finite or not
    /// positive are stored as null and then omitted from JSON.
    /// </summary>
    [JsonPropertyName("exactFrameRate")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? ExactFrameRate
    {
        get => _exactFrameRate;
        // null, 0, -30, NaN and infinities all end as null, while 29.97 is kept.
        set => _exactFrameRate = value is > 0 && double.IsFinite(value.Value) ? value : null;
    }

    private double? _exactFrameRate;

    // ─── Pixel format (explicit preference; Auto = per-device) ──────
    [JsonPropertyName("pixelFormat")]
    public string PixelFormat { get; set; } = "Auto";

    /// <summary>Returns a shallow copy.</summary>
    public CameraHardwareDto Clone() => (CameraHardwareDto)MemberwiseClone();
}
