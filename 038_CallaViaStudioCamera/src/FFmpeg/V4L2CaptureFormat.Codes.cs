using FFmpeg.AutoGen;

namespace CallaVia.Studio.Camera.FFmpeg;

public static partial class V4L2CaptureFormat
{
    /// <summary>The FourCC as its four ASCII characters, e.g. "YUYV".</summary>
    public static string GetDisplayName(uint fourCc) => new(
    [
        (char)(fourCc & 0xFF), (char)((fourCc >> 8) & 0xFF),
        (char)((fourCc >> 16) & 0xFF), (char)((fourCc >> 24) & 0xFF)
    ]);

    /// <summary>Compressed transports decode with their codec; every other FourCC is raw video.</summary>
    public static AVCodecID GetCodec(uint fourCc) => fourCc switch
    {
        0x47504A4Du or 0x4745504Au => AVCodecID.AV_CODEC_ID_MJPEG,
        0x34363248u => AVCodecID.AV_CODEC_ID_H264,
        _ => AVCodecID.AV_CODEC_ID_RAWVIDEO
    };

    public static AVPixelFormat GetPixelFormat(uint fourCc) => fourCc switch
    {
        0x56595559u => AVPixelFormat.AV_PIX_FMT_YUYV422,
        0x59565955u => AVPixelFormat.AV_PIX_FMT_UYVY422,
        0x3231564Eu => AVPixelFormat.AV_PIX_FMT_NV12,
        0x3132564Eu => AVPixelFormat.AV_PIX_FMT_NV21,
        0x32315559u or 0x32315659u => AVPixelFormat.AV_PIX_FMT_YUV420P,
        0x33424752u => AVPixelFormat.AV_PIX_FMT_RGB24,
        0x33524742u => AVPixelFormat.AV_PIX_FMT_BGR24,
        0x30313050u => AVPixelFormat.AV_PIX_FMT_P010LE,
        _ => AVPixelFormat.AV_PIX_FMT_NONE
    };
}
