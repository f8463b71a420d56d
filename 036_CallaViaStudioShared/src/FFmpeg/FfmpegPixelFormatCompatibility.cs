using FFmpeg.AutoGen;

namespace CallaVia.Studio.Shared.FFmpeg;

/// <summary>
/// FFmpeg marks the full-range YUVJ aliases deprecated, but decoders still
/// report them. Each alias is mapped to its planar YUV equivalent.
/// </summary>
internal static class FfmpegPixelFormatCompatibility
{
    /// <summary>
    /// Only the pixel layout is normalized here. The full-range meaning the J alias carried is not
    /// returned, so callers must keep the colour range elsewhere. Any other format is returned
    /// unchanged.
    /// </summary>
    internal static AVPixelFormat NormalizeDeprecatedFullRangeAlias(AVPixelFormat format) =>
        format switch
        {
            AVPixelFormat.AV_PIX_FMT_YUVJ420P => AVPixelFormat.AV_PIX_FMT_YUV420P,
            AVPixelFormat.AV_PIX_FMT_YUVJ422P => AVPixelFormat.AV_PIX_FMT_YUV422P,
            AVPixelFormat.AV_PIX_FMT_YUVJ444P => AVPixelFormat.AV_PIX_FMT_YUV444P,
            AVPixelFormat.AV_PIX_FMT_YUVJ440P => AVPixelFormat.AV_PIX_FMT_YUV440P,
            _ => format
        };
}
