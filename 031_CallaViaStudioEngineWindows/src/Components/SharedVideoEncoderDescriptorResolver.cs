/*
 * Builds the resolved descriptor for the shared NVENC encoder, with one path for recording and one
 * for streaming. Each path maps its settings to a preset, profile, rate control and an options
 * dictionary. Each also rejects combinations the shared session cannot honour and serializes the
 * options as sorted key=value lines. Recording allows HDR10 only on the HEVC NVENC lane. Streaming
 * rejects HDR10, dynamic bitrate and B-frames, and pins the zero-delay options against custom
 * overrides.
 */
using System.Globalization;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.Windows.Components;

internal static class SharedVideoEncoderDescriptorResolver
{
    /// <summary>
    /// A positive VideoBitrate selects CBR at that bitrate. Otherwise the options use vbr with cq
    /// taken from VideoQuality, and the descriptor carries Cqp rate control with VideoQuality in
    /// place of a bitrate.
    /// </summary>
    internal static ResolvedVideoEncoderDescriptor ForRecording(
        string backend,
        RecorderSettings settings,
        OutputVideoTransform videoTransform,
        int frameRate,
        long adapterLuid,
        bool globalHeader)
    {
        ArgumentNullException.ThrowIfNull(settings);

        var preset = ResolveRecordingPreset(settings);
        var options = CreateRecordingQualityOptions(
            settings.VideoBitrate is > 0 ? "cbr" : "vbr");
        // For example, a null VideoBitrate with VideoQuality 23 yields rc=vbr and cq=23.
        if (settings.VideoBitrate is null or <= 0)
        {
            options["cq"] = settings.VideoQuality.ToString(CultureInfo.InvariantCulture);
        }

        var codec = HardwareEncoderChoiceMap.CodecFromEncoderName(backend);
        // The codec is derived from the backend name first, so the HDR10 check can test it.
        ValidateColorPlan(backend, settings.Hdr10Output, videoTransform, codec);
        // HDR10 output forces the main10 profile; otherwise H.264 gets high and other codecs get
        // main. The checked frameRate * 2 is two seconds of frames, e.g. 120 at 60 fps, and it
        // throws on overflow.
        return new ResolvedVideoEncoderDescriptor(
            backend,
            adapterLuid,
            EncoderInputMode.Nv12,
            codec,
            videoTransform.Width,
            videoTransform.Height,
            videoTransform.ScaleFilter,
            videoTransform.Surface,
            videoTransform.Hdr10Output?.Metadata,
            frameRate,
            1,
            1,
            frameRate,
            EncoderPtsDomain.RasterSlot,
            settings.VideoBitrate is > 0
                ? StreamingRateControl.Cbr
                : StreamingRateControl.Cqp,
            settings.VideoBitrate ?? 0,
            settings.VideoBitrate is > 0 ? 0 : settings.VideoQuality,
            videoTransform.Hdr10Output is null ? ResolveProfile(codec, null) : "main10",
            checked(frameRate * 2),
            2,
            preset,
            SerializeOptions(options),
            globalHeader,
            false,
            videoTransform.Hdr10Output);
    }

    /// <summary>
    /// Throws before building anything if HDR10, dynamic bitrate or any B-frames are requested,
    /// since a shared low-delay session cannot honour them.
    /// </summary>
    internal static ResolvedVideoEncoderDescriptor ForStreaming(
        string backend,
        StreamingSettings settings,
        OutputVideoTransform videoTransform,
        int frameRate,
        long adapterLuid,
        bool globalHeader)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (settings.Hdr10Output is not null || videoTransform.Hdr10Output is not null)
        {
            throw new NotSupportedException(
                "HDR10 streaming transport is not qualified; use the HDR10 recording lane.");
        }

        if (settings.DynamicBitrate)
        {
            throw new InvalidOperationException(
                "Output-local dynamic bitrate cannot mutate a shared encoder session.");
        }

        const int sharedLowDelayBFrames = 0;
        if (settings.MaxBFrames != sharedLowDelayBFrames)
        {
            throw new InvalidOperationException(
                "Shared low-delay NVENC requires MaxBFrames=0 so an output-local " +
                "terminal generation is fully drained before detach.");
        }

        var preset = ResolveStreamingPreset(settings.StreamingPreset);
        // The fallback of 6000 is used when no bitrate is configured, both to validate rate
        // overrides and as the requested bitrate.
        var configuredBitrate = settings.StreamingBitrate > 0
            ? settings.StreamingBitrate
            : 6000;
        StreamingRateOverrides.ValidateEncoder(
            settings,
            backend,
            configuredBitrate);
        var codec = HardwareEncoderChoiceMap.CodecFromEncoderName(backend);
        var profile = ResolveProfile(codec, settings.EncoderProfile);
        var rateDomain = settings.RateControl switch
        {
            StreamingRateControl.Vbr => "vbr",
            StreamingRateControl.Cqp => "cqp",
            _ => "cbr"
        };
        // Zero-delay defaults go in first, then custom options, then CQP overrides. A configured
        // CQP quantizer therefore wins over custom rc or qp values, while custom options may only
        // restate the pinned lifecycle keys.
        var options = CreateZeroDelayOptions(rateDomain);
        AddCustomOptions(options, settings.CustomEncoderParams);
        if (settings.CqpQuantizer is { } constantQp)
        {
            options["rc"] = "constqp";
            options["qp"] = constantQp.ToString(CultureInfo.InvariantCulture);
            options["i_qfactor"] = "0";
            options["b_qfactor"] = "0";
        }

        if (settings.MaximumBitrateKbps is { } maximumBitrate)
        {
            // Converts kbps to bits per second in 64-bit arithmetic, e.g. 8000 becomes "8000000".
            options["maxrate"] = (maximumBitrate * 1000L)
                .ToString(CultureInfo.InvariantCulture);
        }

        var requestedBitrate = settings.RateControl == StreamingRateControl.Cqp
            ? 0
            : settings.StreamingBitrate > 0
            ? settings.StreamingBitrate
            : 6000;
        // The interval in seconds defaults to 2 and is multiplied by the frame rate below with
        // overflow checked, e.g. 30 fps and 4 s give 120 frames.
        var keyframeInterval = settings.KeyframeIntervalSec > 0
            ? settings.KeyframeIntervalSec
            : 2;
        return new ResolvedVideoEncoderDescriptor(
            backend,
            adapterLuid,
            EncoderInputMode.Nv12,
            codec,
            videoTransform.Width,
            videoTransform.Height,
            videoTransform.ScaleFilter,
            videoTransform.Surface,
            null,
            frameRate,
            1,
            1,
            frameRate,
            EncoderPtsDomain.RasterSlot,
            settings.RateControl,
            requestedBitrate,
            sharedLowDelayBFrames,
            profile,
            checked(frameRate * keyframeInterval),
            settings.MaxBFrames,
            preset,
            SerializeOptions(options),
            globalHeader,
            true,
            null);
    }

    /// <summary>
    /// The recorder's HDR10 settings must match the transform's (compared with !=). The transform's
    /// surface must equal the surface OutputColorPlan resolves for those settings. HDR10 also needs
    /// both the HevcNvenc codec and the exact backend name hevc_nvenc.
    /// </summary>
    private static void ValidateColorPlan(
        string backend,
        Hdr10OutputSettings? settings,
        OutputVideoTransform transform,
        VideoCodec codec)
    {
        if (settings != transform.Hdr10Output ||
            transform.Surface != OutputColorPlan.Resolve(settings).EncoderSurface)
        {
            throw new ArgumentException(
                "Recorder settings and prepared video transform must use the same output color policy.");
        }

        if (settings is not null &&
            (codec != VideoCodec.HevcNvenc ||
             !string.Equals(backend, "hevc_nvenc", StringComparison.Ordinal)))
        {
            throw new NotSupportedException(
                "Shared HDR10 recording requires the qualified HEVC NVENC P010 lane.");
        }
    }

    /// <summary>
    /// The ordinal SortedDictionary makes the serialized option order independent of insertion
    /// order.
    /// </summary>
    private static SortedDictionary<string, string> CreateZeroDelayOptions(string rateControl)
    {
        return new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            ["delay"] = "0",
            ["forced-idr"] = "1",
            ["rc"] = rateControl,
            ["rc-lookahead"] = "0",
            ["spatial-aq"] = "1",
            ["tune"] = "ll",
            ["zerolatency"] = "1"
        };
    }

    private static SortedDictionary<string, string> CreateRecordingQualityOptions(string rateControl)
    {
        return new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            ["forced-idr"] = "1",
            ["multipass"] = "qres",
            ["rc"] = rateControl,
            ["spatial-aq"] = "1",
            ["temporal-aq"] = "1",
            ["tune"] = "hq"
        };
    }

    /// <summary>
    /// Only H.264 uses a configured profile, falling back to high; every other codec returns main
    /// regardless of configuration.
    /// </summary>
    private static string ResolveProfile(VideoCodec codec, string? configuredProfile)
    {
        return codec switch
        {
            VideoCodec.H264Nvenc => string.IsNullOrEmpty(configuredProfile) ? "high" : configuredProfile,
            _ => "main"
        };
    }

    /// <summary>
    /// For Custom, EncodingPreset is used verbatim when HwEncoderCapabilities.IsNvencPreset accepts
    /// it, the Balanced NVIDIA preset is used when it is empty, and anything else throws. Other
    /// presets map Best to Quality, UltraFast and Fast to Speed, and the rest to Balanced.
    /// </summary>
    private static string ResolveRecordingPreset(RecorderSettings settings)
    {
        var tier = settings.QualityPreset switch
        {
            RecordingQualityPreset.Best => EncoderQualityTier.Quality,
            RecordingQualityPreset.UltraFast or RecordingQualityPreset.Fast => EncoderQualityTier.Speed,
            _ => EncoderQualityTier.Balanced
        };
        if (settings.QualityPreset == RecordingQualityPreset.Custom)
        {
            if (string.IsNullOrEmpty(settings.EncodingPreset))
            {
                return HwEncoderCapabilities.PresetFor(EncoderVendor.Nvidia, EncoderQualityTier.Balanced);
            }

            if (!HwEncoderCapabilities.IsNvencPreset(settings.EncodingPreset))
            {
                throw new ArgumentException(
                    $"NVENC preset '{settings.EncodingPreset}' is not one of p1..p7.",
                    nameof(settings));
            }

            return settings.EncodingPreset;
        }

        return HwEncoderCapabilities.PresetFor(EncoderVendor.Nvidia, tier);
    }

    /// <summary>
    /// An empty preset falls back to p5. Anything IsNvencPreset accepts, or any of the listed named
    /// presets, passes through unchanged; anything else throws.
    /// </summary>
    private static string ResolveStreamingPreset(string configuredPreset)
    {
        if (string.IsNullOrEmpty(configuredPreset))
        {
            return "p5";
        }

        if (HwEncoderCapabilities.IsNvencPreset(configuredPreset) || configuredPreset is
                "slow" or "fast" or "llhp" or "llhq" or "medium" or "hp" or "hq" or "bd" or "ll" or "lossless")
        {
            return configuredPreset;
        }

        throw new ArgumentException(
            $"NVENC streaming preset '{configuredPreset}' is not supported.",
            nameof(configuredPreset));
    }

    /// <summary>
    /// Parses space-separated key=value tokens, splitting each at its first '=', so "a=b=c" sets a
    /// to "b=c". A later token overwrites an earlier one with the same key. delay, forced-idr,
    /// rc-lookahead and zerolatency may only restate their zero-delay value, so "delay=0" passes
    /// and "delay=1" throws.
    /// </summary>
    private static void AddCustomOptions(
        SortedDictionary<string, string> destination,
        string? customOptions)
    {
        if (string.IsNullOrWhiteSpace(customOptions))
        {
            return;
        }

        foreach (var token in customOptions.Split(
                     ' ',
                     StringSplitOptions.RemoveEmptyEntries))
        {
            var pair = token.Split('=', 2);
            if (pair.Length != 2 ||
                pair[0].Length == 0 || pair[1].Length == 0)
            {
                throw new ArgumentException(
                    $"Invalid custom encoder option '{token}'.",
                    nameof(customOptions));
            }

            if (pair[0] is "delay" or "forced-idr" or "rc-lookahead" or "zerolatency" &&
                pair[1] != RequiredSharedEncoderValue(pair[0]))
            {
                throw new InvalidOperationException(
                    $"Custom encoder option '{token}' conflicts with the shared " +
                    "zero-delay lifecycle contract.");
            }

            destination[pair[0]] = pair[1];
        }
    }

    /// <summary>
    /// Matches CreateZeroDelayOptions: 1 for forced-idr and zerolatency, 0 for delay and
    /// rc-lookahead.
    /// </summary>
    private static string RequiredSharedEncoderValue(string option)
    {
        return option is "forced-idr" or "zerolatency" ? "1" : "0";
    }

    /// <summary>
    /// For example, {rc=cbr, delay=0} serializes as delay=0, a newline, then rc=cbr, because keys
    /// are sorted ordinally.
    /// </summary>
    private static string SerializeOptions(SortedDictionary<string, string> options)
    {
        return string.Join('\n', options.Select(static pair => $"{pair.Key}={pair.Value}"));
    }
}
