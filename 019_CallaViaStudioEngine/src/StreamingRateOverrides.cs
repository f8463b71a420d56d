/*
 * Checks the typed rate-control overrides in StreamingSettings before encoding: a constant QP and
 * a VBR maximum bitrate. Validate looks at the settings alone, checking the requested rate control
 * and the preferred encoder's QP range from GetQuantizerRange. ValidateEncoder runs Validate first
 * and then checks the same settings against the encoder actually chosen, which may be a fallback.
 * A failure is reported only by throwing, and a normal return means the overrides may be applied.
 */
namespace CallaVia.Studio.Engine;
public static class StreamingRateOverrides
{
    /// <summary>
    /// In kbps, 2147483 times 1000 is 2,147,483,000 bit/s, the largest whole kbps value that still
    /// fits int.MaxValue (2,147,483,647).
    /// </summary>
    public const int MaximumSupportedBitrateKbps = 2147483;
    public const int MinimumOpenH264Quantizer = 12;
    public static void Validate(StreamingSettings settings, int effectiveBitrateKbps)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // With neither override set there is nothing to check, so custom encoder parameters and
        // the rate control are accepted as they are.
        if (settings.CqpQuantizer is null && settings.MaximumBitrateKbps is null)
        {
            return;
        }
        // This is checked before either override, so the conflict is reported even when the QP or
        // maximum is also invalid.
        if (!string.IsNullOrWhiteSpace(settings.CustomEncoderParams))
        {
            throw new ArgumentException("Typed QP/maximum bitrate cannot be combined with custom encoder parameters; clear one input source.");
        }
        if (settings.CqpQuantizer is int quantizer)
        {
            if (settings.RateControl != StreamingRateControl.CQP)
            {
                throw new ArgumentException("Typed QP requires CQP rate control.");
            }
            if (string.IsNullOrWhiteSpace(settings.PreferredEncoder))
            {
                throw new NotSupportedException("Native QP requires an explicitly selected encoder, not Auto.");
            }
            // Encoders without a QP mapping throw NotSupportedException here, before the range
            // test; for example, libsvtav1 with QP 70 fails because its range is 1 to 63.
            var range = GetQuantizerRange(settings.PreferredEncoder);
            if (quantizer < range.Minimum || quantizer > range.Maximum)
            {
                throw new ArgumentOutOfRangeException(nameof(settings), $"Native QP for '{settings.PreferredEncoder}' must be from {range.Minimum} to {range.Maximum}.");
            }
        }
        if (settings.MaximumBitrateKbps is int maximum)
        {
            if (settings.RateControl != StreamingRateControl.VBR)
            {
                throw new ArgumentException("Typed maximum bitrate requires VBR rate control.");
            }
            if (settings.DynamicBitrate)
            {
                throw new NotSupportedException("Dynamic bitrate cannot preserve a separately configured VBR maximum; disable dynamic bitrate or clear the maximum.");
            }
            // The target must be positive only when a maximum is set. With a target of 6000, a
            // maximum of 5000 throws, while 6000 or 8000 passes.
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(effectiveBitrateKbps);
            if (maximum < effectiveBitrateKbps || maximum > MaximumSupportedBitrateKbps)
            {
                throw new ArgumentOutOfRangeException(nameof(settings), "Maximum bitrate must be at least the effective target and fit the encoder's signed 32-bit VBV bitrate.");
            }
        }
    }
    public static void ValidateEncoder(StreamingSettings settings, string encoderName, int effectiveBitrateKbps)
    {
        // The settings-only checks run first, and the rules below depend on encoderName, the
        // encoder actually in use.
        Validate(settings, effectiveBitrateKbps);
        var hasRateOverride = settings.CqpQuantizer is not null || settings.MaximumBitrateKbps is not null;
        var supportsNvencOverride = encoderName is "h264_nvenc" or "hevc_nvenc" or "av1_nvenc";
        // An empty preset is allowed. Only a non-empty name outside p1 to p7 is rejected, and only
        // for the three NVENC encoders.
        if (hasRateOverride
            && supportsNvencOverride
            && !string.IsNullOrWhiteSpace(settings.StreamingPreset)
            && settings.StreamingPreset is not ("p1" or "p2" or "p3" or "p4" or "p5" or "p6" or "p7"))
        {
            throw new NotSupportedException("Typed NVENC rate overrides require a p1 through p7 preset; legacy presets can override rate control.");
        }
        // Validate checked the QP range against PreferredEncoder, so the exact ordinal match keeps
        // that range valid for the encoder in use.
        if (settings.CqpQuantizer is not null && !string.Equals(settings.PreferredEncoder, encoderName, StringComparison.Ordinal))
        {
            throw new NotSupportedException("Native QP cannot be reinterpreted by an encoder fallback; clear QP or select the fallback encoder explicitly.");
        }
        if (settings.MaximumBitrateKbps is not null
            && encoderName is not ("h264_nvenc" or "hevc_nvenc" or "av1_nvenc" or "h264_vaapi" or "hevc_vaapi" or "av1_vaapi"))
        {
            throw new NotSupportedException($"Encoder '{encoderName}' has no qualified typed VBR maximum bitrate mapping.");
        }
    }
    /// <summary>
    /// The bounds are inclusive and encoder names match exactly and case-sensitively; any other
    /// name, including an empty one, throws.
    /// </summary>
    public static (int Minimum, int Maximum) GetQuantizerRange(string encoderName) => encoderName switch
    {
        "h264_nvenc" or "hevc_nvenc" => (0, 51),
        "av1_nvenc" => (1, 255),
        "av1_vaapi" => (1, 255),
        "h264_vaapi" or "hevc_vaapi" => (1, 51),
        "libopenh264" => (MinimumOpenH264Quantizer, 51),
        "libsvtav1" => (1, 63),
        "libkvazaar" => (0, 51),
        _ => throw new NotSupportedException($"Encoder '{encoderName}' has no qualified native QP mapping."),
    };
}
