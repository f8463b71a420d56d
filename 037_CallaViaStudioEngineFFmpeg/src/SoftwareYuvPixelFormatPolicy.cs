/*
 * Chooses the pixel format a software encoder gets, accepting only NV12 or YUV420P from the
 * formats the codec reports. The codec is queried through ISoftwareYuvPixelFormatNativeApi. The
 * result and count are validated, and then the list is searched for NV12 first and YUV420P second,
 * whatever its own order. If neither is present, the exception lists every reported format as an
 * integer.
 */
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace CallaVia.Studio.Engine.FFmpeg;

/// <summary>
/// FFmpeg's pixel-format list is an ordered set of supported configurations,
/// not a preference order. Select an explicit public contract instead of
/// assuming that the encoder's first supported format is usable.
/// </summary>
internal static partial class SoftwareYuvPixelFormatPolicy
{
    public static unsafe AVPixelFormat Select(AVCodec* codec)
    {
        return Select(codec, FfmpegSoftwareYuvPixelFormatNativeApi.Instance);
    }

    internal static unsafe AVPixelFormat Select(
        AVCodec* codec,
        ISoftwareYuvPixelFormatNativeApi nativeApi)
    {
        if (codec == null)
        {
            throw new FfmpegVideoContractException(
                FfmpegVideoContractOperation.ValidateEncoderCodec,
                "FFmpeg AVCodec is null while selecting the software YUV pixel format.");
        }

        ArgumentNullException.ThrowIfNull(nativeApi);

        // Both outputs start as null and 0, so a native call that writes nothing looks like an
        // empty, unconstrained result.
        void* configurations = null;
        int configurationCount = 0;
        var result = nativeApi.GetSupportedPixelFormats(
            codec,
            &configurations,
            &configurationCount);
        if (result < 0)
        {
            throw new FfmpegVideoContractException(
                FfmpegVideoContractOperation.QueryEncoderPixelFormats,
                $"FFmpeg avcodec_get_supported_config(PIX_FORMAT) failed for " +
                $"'{GetCodecName(codec)}' with error {result}.",
                result);
        }

        // A negative count, or a null list with a nonzero count, cannot be read safely, so either
        // one is rejected before the list is dereferenced.
        if (configurationCount < 0 ||
            (configurations == null && configurationCount != 0))
        {
            throw new FfmpegVideoContractException(
                FfmpegVideoContractOperation.QueryEncoderPixelFormats,
                "FFmpeg avcodec_get_supported_config(PIX_FORMAT) returned an " +
                $"invalid configuration count {configurationCount} for " +
                $"'{GetCodecName(codec)}'.");
        }

        // A null list with a count of 0 means the codec gives no restriction, so NV12 is chosen
        // directly.
        if (configurations == null)
        {
            return AVPixelFormat.AV_PIX_FMT_NV12;
        }

        // The opaque configuration list is read as a contiguous array of configurationCount
        // pixel-format values.
        var formats = (AVPixelFormat*)configurations;
        if (Contains(formats, configurationCount, AVPixelFormat.AV_PIX_FMT_NV12))
        {
            return AVPixelFormat.AV_PIX_FMT_NV12;
        }

        // YUV420P is chosen only when NV12 is absent. For example, a list of [YUV420P, NV12] still
        // yields NV12.
        if (Contains(formats, configurationCount, AVPixelFormat.AV_PIX_FMT_YUV420P))
        {
            return AVPixelFormat.AV_PIX_FMT_YUV420P;
        }

        // Numeric enum values are used so that formats unknown to the managed enum still print. An
        // empty list produces "[]".
        var supported = string.Join(
            ",",
            Enumerable.Range(0, configurationCount).Select(index =>
                ((int)formats[index]).ToString()));
        throw new FfmpegVideoContractException(
            FfmpegVideoContractOperation.SelectEncoderPixelFormat,
            $"Encoder '{GetCodecName(codec)}' supports pixel formats " +
            $"[{supported}], but the SDR BT.709 software contract " +
            "requires NV12 or YUV420P.");
    }

    /// <summary>
    /// Used only for error messages. It falls back to "unknown" when the name pointer is null or
    /// cannot be converted.
    /// </summary>
    private static unsafe string GetCodecName(AVCodec* codec)
    {
        return codec->name == null
            ? "unknown"
            : Marshal.PtrToStringUTF8((IntPtr)codec->name) ?? "unknown";
    }
}
