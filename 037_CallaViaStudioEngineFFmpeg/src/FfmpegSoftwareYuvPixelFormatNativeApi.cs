/*
 * Forwards the pixel-format query to avcodec_get_supported_config through
 * ISoftwareYuvPixelFormatNativeApi, using one shared instance. SoftwareYuvPixelFormatPolicy.Select
 * calls it by default.
 */
using FFmpeg.AutoGen;

namespace CallaVia.Studio.Engine.FFmpeg;

internal sealed class FfmpegSoftwareYuvPixelFormatNativeApi : ISoftwareYuvPixelFormatNativeApi
{
    private FfmpegSoftwareYuvPixelFormatNativeApi()
    {
    }

    public static FfmpegSoftwareYuvPixelFormatNativeApi Instance { get; } = new();

    public unsafe int GetSupportedPixelFormats(
        AVCodec* codec,
        void** configurations,
        int* configurationCount)
    {
        // The codec context argument is null, so only the codec itself is queried. The list
        // pointer and count come back through the two out-pointers.
        return ffmpeg.avcodec_get_supported_config(
            null,
            codec,
            AVCodecConfig.AV_CODEC_CONFIG_PIX_FORMAT,
            flags: 0,
            configurations,
            configurationCount);
    }
}
