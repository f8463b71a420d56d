using FFmpeg.AutoGen;
namespace CallaVia.Studio.MediaPlayer.FFmpeg;

/// <summary>
/// Values of libavutil/libavcodec anonymous enums that the bindings do not emit
/// (hwcontext.h AV_HWFRAME_MAP_*, codec.h AV_CODEC_HW_CONFIG_METHOD_*).
/// </summary>
internal static class FfmpegEnumConstants
{
    extension(ffmpeg)
    {
        public static int AV_HWFRAME_MAP_READ => 1;
        public static int AV_HWFRAME_MAP_DIRECT => 8;
        public static int AV_CODEC_HW_CONFIG_METHOD_HW_DEVICE_CTX => 1;
    }
}
