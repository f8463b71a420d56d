/*
 * Checks whether a capture device really delivers one requested mode. It opens the device through
 * FFmpeg with size, frame rate and optional pixel format options, then compares them with what the
 * first stream reports. Both camera managers send TestCameraFormat here, so they accept modes by
 * the same rule.
 */
using System.Globalization;
using FFmpeg.AutoGen;

namespace CallaVia.Studio.Camera;

/// <summary>
/// Opens a device with one requested mode; the mode counts as supported only if the opened stream
/// reports that size and, when one was asked for, that pixel format.
/// </summary>
internal static unsafe class CameraFormatProbe
{
    internal static CameraFormat? Test(CameraDevice camera, AVInputFormat* inputFormat,
        int width, int height, double frameRate, AVPixelFormat pixelFormat)
    {
        AVFormatContext* context = null;
        AVDictionary* options = null;
        try
        {
            ffmpeg.av_dict_set(&options, "video_size", $"{width}x{height}", 0);
            // Invariant culture keeps 29.97 from becoming "29,97" under a comma-decimal locale,
            // which FFmpeg would not parse as a rate.
            ffmpeg.av_dict_set(&options, "framerate", frameRate.ToString(CultureInfo.InvariantCulture), 0);
            if (pixelFormat != AVPixelFormat.AV_PIX_FMT_NONE)
                ffmpeg.av_dict_set(&options, "pixel_format", ffmpeg.av_get_pix_fmt_name(pixelFormat), 0);

            // A device that refuses the options, or opens with no streams, gives null instead of
            // an exception.
            if (ffmpeg.avformat_open_input(&context, camera.Path, inputFormat, &options) < 0 ||
                context->nb_streams == 0)
                return null;

            var parameters = context->streams[0]->codecpar;
            // Only size and the requested format are compared; the frame rate is passed as an
            // option but never checked.
            if (parameters->width != width || parameters->height != height)
                return null;
            if (pixelFormat != AVPixelFormat.AV_PIX_FMT_NONE && parameters->format != (int)pixelFormat)
                return null;

            return new CameraFormat { Width = width, Height = height, FrameRate = frameRate, PixelFormat = pixelFormat };
        }
        finally
        {
            // A failed avformat_open_input leaves the context null, so close runs only for an
            // opened device; the dictionary is freed on every path.
            if (context != null) ffmpeg.avformat_close_input(&context);
            ffmpeg.av_dict_free(&options);
        }
    }
}

public partial class PureFFmpegCameraManager
{
    private static unsafe CameraFormat? TestCameraFormat(CameraDevice camera, AVInputFormat* inputFormat,
        int width, int height, double frameRate, AVPixelFormat pixelFormat)
        => CameraFormatProbe.Test(camera, inputFormat, width, height, frameRate, pixelFormat);
}

public unsafe partial class EnhancedFFmpegCameraManager
{
    private static CameraFormat? TestCameraFormat(CameraDevice camera, AVInputFormat* inputFormat,
        int width, int height, double frameRate, AVPixelFormat pixelFormat)
        => CameraFormatProbe.Test(camera, inputFormat, width, height, frameRate, pixelFormat);
}
