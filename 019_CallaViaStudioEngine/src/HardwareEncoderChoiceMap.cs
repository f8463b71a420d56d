/*
 * Converts between the engine's codec and encoder-backend enums and FFmpeg encoder names, in both
 * directions. Hardware names are a codec prefix plus a backend suffix, and software names come
 * from a fixed table per codec. The reverse methods recover the backend or the codec by matching
 * those suffixes, prefixes and fixed names.
 */
using System;

namespace CallaVia.Studio.Engine;

/// <summary>
/// Mapping between the public video codec / encoder backend choice and FFmpeg
/// encoder names.
/// </summary>
public static class HardwareEncoderChoiceMap
{
    /// <summary>'hvc1' codec tag for HEVC in MP4.</summary>
    public const uint HevcMp4CodecTag = 0x31637668;

    public static string CodecPrefix(VideoCodec codec) => codec switch
    {
        VideoCodec.Hevc => "hevc",
        VideoCodec.Av1 => "av1",
        _ => "h264"
    };

    public static string SoftwareEncoder(VideoCodec codec) => codec switch
    {
        VideoCodec.Hevc => "libkvazaar",
        VideoCodec.Av1 => "libsvtav1",
        _ => "libopenh264"
    };

    /// <summary>
    /// Joins the prefix and the backend suffix, so Hevc with Qsv gives hevc_qsv, and Av1 with
    /// Software gives libsvtav1. CudaNvenc gives the same name as Nvenc, so FromEncoderName returns
    /// Nvenc for both. Auto returns null, meaning no preferred encoder.
    /// </summary>
    public static string? ToEncoderName(VideoCodec codec, HardwareEncoderChoice choice) => choice switch
    {
        HardwareEncoderChoice.Nvenc => CodecPrefix(codec) + "_nvenc",
        HardwareEncoderChoice.Qsv => CodecPrefix(codec) + "_qsv",
        HardwareEncoderChoice.Amf => CodecPrefix(codec) + "_amf",
        HardwareEncoderChoice.Vaapi => CodecPrefix(codec) + "_vaapi",
        HardwareEncoderChoice.Software => SoftwareEncoder(codec),
        HardwareEncoderChoice.CudaNvenc => CodecPrefix(codec) + "_nvenc",
        HardwareEncoderChoice.Apple => CodecPrefix(codec) + "_videotoolbox",
        _ => null // Auto no preferred name
    };

    /// <summary>
    /// Same result as ToEncoderName, except that Auto gives an empty string instead of null.
    /// </summary>
    public static string ToPreferredEncoder(VideoCodec codec, HardwareEncoderChoice choice)
        => ToEncoderName(codec, choice) ?? "";

    /// <summary>
    /// Reverse of <see cref="ToEncoderName"/>; unknown names map to Auto.
    /// </summary>
    public static HardwareEncoderChoice FromEncoderName(string? name)
    {
        if (string.IsNullOrEmpty(name)) return HardwareEncoderChoice.Auto;
        // The codec part of the name is ignored here, so h264_amf and av1_amf both map to Amf.
        if (name.EndsWith("_nvenc", StringComparison.Ordinal)) return HardwareEncoderChoice.Nvenc;
        if (name.EndsWith("_qsv", StringComparison.Ordinal)) return HardwareEncoderChoice.Qsv;
        if (name.EndsWith("_amf", StringComparison.Ordinal)) return HardwareEncoderChoice.Amf;
        if (name.EndsWith("_vaapi", StringComparison.Ordinal)) return HardwareEncoderChoice.Vaapi;
        if (name is "libopenh264" or "libkvazaar" or "libsvtav1")
            return HardwareEncoderChoice.Software;
        return HardwareEncoderChoice.Auto;
    }

    /// <summary>
    /// True when automatic selection is on, or when a named encoder maps to anything other than
    /// Software. A name that maps to Auto still counts as a hardware request. For example,
    /// AutoHardwareAcceleration false with HardwareEncoder libkvazaar gives false. Throws on null
    /// settings.
    /// </summary>
    public static bool IsHardwareEncodingRequested(RecorderSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return settings.AutoHardwareAcceleration
            || (!string.IsNullOrEmpty(settings.HardwareEncoder)
                && FromEncoderName(settings.HardwareEncoder) != HardwareEncoderChoice.Software);
    }

    /// <summary>
    /// Derives the video codec from an encoder name; defaults to H.264.
    /// </summary>
    public static VideoCodec CodecFromEncoderName(string? name)
    {
        if (!string.IsNullOrEmpty(name))
        {
            // hevc_nvenc gives Hevc and av1_qsv gives Av1, while h264_amf, libopenh264, null or
            // any other name fall through to H264.
            if (name.StartsWith("hevc_", StringComparison.Ordinal) || name == "libkvazaar")
                return VideoCodec.Hevc;
            if (name.StartsWith("av1_", StringComparison.Ordinal) || name == "libsvtav1")
                return VideoCodec.Av1;
        }
        return VideoCodec.H264;
    }

    /// <summary>
    /// Whether the codec can be carried in this container.
    /// </summary>
    public static bool IsCodecSupportedInContainer(VideoCodec codec, RecordingContainerFormat container)
    {
        // Only AV1 is restricted, to Mp4 and Mkv; H.264 and HEVC are accepted for every container.
        if (codec == VideoCodec.Av1)
            return container is RecordingContainerFormat.Mp4 or RecordingContainerFormat.Mkv;
        return true;
    }
}
