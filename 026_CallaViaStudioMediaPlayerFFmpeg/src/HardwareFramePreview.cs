using System;
using FFmpeg.AutoGen;
using SkiaSharp;
namespace CallaVia.Studio.MediaPlayer.FFmpeg;

/// <summary>Downloads a retained hardware frame and converts it into a shared BGRA preview.</summary>
internal static unsafe class HardwareFramePreview
{
    /// <summary>Returns a new software frame that the caller must free.</summary>
    internal static AVFrame* Download(AVFrame* source, MediaDeviceEpochTelemetry? telemetry)
    {
        var software = ffmpeg.av_frame_alloc();
        if (software == null) throw new OutOfMemoryException("Could not allocate the hardware download frame.");
        try
        {
            var result = ffmpeg.av_hwframe_transfer_data(software, source, 0);
            if (result < 0) throw new InvalidOperationException($"av_hwframe_transfer_data failed: {result}.");
            result = ffmpeg.av_frame_copy_props(software, source);
            if (result < 0) throw new InvalidOperationException($"av_frame_copy_props failed: {result}.");
            telemetry?.RecordPrimaryHardwareTransfer(ffmpeg.av_image_get_buffer_size(
                (AVPixelFormat)software->format, software->width, software->height, 1));
            return software;
        }
        catch
        {
            ffmpeg.av_frame_free(&software);
            throw;
        }
    }

    internal static (SKBitmap Bitmap, BitmapVideoFrame Frame) Create(AVFrame* source, int width, int height,
        double presentationTime, MediaDeviceEpochTelemetry? telemetry)
    {
        var software = Download(source, telemetry);
        SKBitmap? destination = null;
        try
        {
            using var converter = new FfmpegSoftwareVideoConverter();
            destination = new SKBitmap(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque);
            converter.Convert(software, destination);
            destination.SetImmutable();
            var frame = new BitmapVideoFrame(destination, presentationTime);
            var bitmap = destination;
            destination = null;
            return (bitmap, frame);
        }
        finally
        {
            destination?.Dispose();
            ffmpeg.av_frame_free(&software);
        }
    }
}
