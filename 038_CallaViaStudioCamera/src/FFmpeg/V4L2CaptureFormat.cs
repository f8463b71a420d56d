/*
 * Maps a V4L2 FourCC to the FFmpeg avdevice input-format name to open with, and after opening
 * checks that FFmpeg kept that transport. Rejected FourCCs throw NotSupportedException before
 * open, and a changed codec or pixel format throws InvalidOperationException after open.
 */
using FFmpeg.AutoGen;

namespace CallaVia.Studio.Camera.FFmpeg;

/// <summary>
/// Explicit FFmpeg product surface for V4L2 formats produced by the native planner.
/// Formats with no lossless avdevice input alias are rejected instead of being mislabeled.
/// </summary>
public static partial class V4L2CaptureFormat
{
    /// <summary>
    /// Three FourCCs are refused up front with explanatory messages. Otherwise MJPEG and H.264 map
    /// by their codec ID, raw formats map by exact FourCC, and any other value throws.
    /// </summary>
    public static string GetFfmpegInputFormat(uint fourCc)
    {
        if (fourCc == 0x30313050u) throw new NotSupportedException("Selected V4L2 P010 requires native capture; the FFmpeg camera fallback publishes only 8-bit NV12.");
        if (fourCc is 0x32315659u or 0x4745504Au) throw new NotSupportedException($"Selected V4L2 FourCC 0x{fourCc:X8} ({GetDisplayName(fourCc)}) cannot be preserved by FFmpeg avdevice; its input-format aliases do not distinguish YV12/I420 or JPEG/MJPG. Native capture is required.");
        return GetCodec(fourCc) switch
        {
            AVCodecID.AV_CODEC_ID_MJPEG => "mjpeg",
            AVCodecID.AV_CODEC_ID_H264 => "h264",
            _ => fourCc switch
            {
                0x56595559 => "yuyv422",
                0x59565955 => "uyvy422",
                0x3231564E => "nv12",
                0x3132564E => "nv21",
                0x32315559 => "yuv420p",
                0x33424752 => "rgb24",
                0x33524742 => "bgr24",
                _ => throw new NotSupportedException($"Unsupported FFmpeg V4L2 input 0x{fourCc:X8}.")
            }
        };
    }

    /// <summary>
    /// Compares the opened codec with the one GetCodec expects. The pixel format is compared only
    /// when raw video is expected, so for MJPEG or H.264 the pixel argument is ignored.
    /// </summary>
    public static void ValidateOpened(uint fourCc, AVCodecID codec, AVPixelFormat pixel)
    {
        var expected = GetCodec(fourCc);
        if (codec != expected || (expected == AVCodecID.AV_CODEC_ID_RAWVIDEO && pixel != GetPixelFormat(fourCc)))
        {
            throw new InvalidOperationException($"FFmpeg changed selected V4L2 transport 0x{fourCc:X8} ({GetDisplayName(fourCc)}) to codec={codec}, pixel={pixel}.");
        }
    }
}
