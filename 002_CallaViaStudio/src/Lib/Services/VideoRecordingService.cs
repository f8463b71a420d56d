/*
 * Records an Avalonia visual through a producer-consumer pair of tasks. CaptureLoop renders the
 * visual on the UI thread at the configured frame rate, copies each frame into a BGRA byte array
 * and adds it to a bounded queue. EncodingLoop drains that queue and hands each frame to
 * ProcessFrame. StopRecording cancels both tasks, waits for them and only then calls
 * FinalizeRecording. The file also holds FFmpeg error helpers and the recording settings type.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using FFmpeg.AutoGen;
using Avalonia;
using Avalonia.Threading;
using Avalonia.Media.Imaging;
using SkiaSharp;

namespace CallaVia.Studio.Lib.Services;

public partial class VideoRecordingService : IDisposable
{
    private readonly Visual _captureVisual;
    private readonly VideoRecordingSettings _settings;
    private CancellationTokenSource _cts;
    private Task _captureTask;
    private Task _encodingTask;
    private BlockingCollection<byte[]> _frameQueue;
    private long _frameIndex = 0;
    private readonly SemaphoreSlim _renderSemaphore = new SemaphoreSlim(1, 1);
    private unsafe AVFormatContext* _formatContext = null;
    private unsafe AVCodecContext* _codecContext = null;
    private unsafe SwsContext* _swsContext = null;

    public VideoRecordingService(Visual captureVisual, VideoRecordingSettings settings)
    {
        _captureVisual = captureVisual ?? throw new ArgumentNullException(nameof(captureVisual));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        global::FFmpeg.AutoGen.ffmpeg.RootPath = CallaVia.Studio.Shared.FFmpegOptions.LibDirPath;
        ffmpeg.avdevice_register_all();
        // A capacity of 30 holds about one second of frames at the default 30 fps. Once it is
        // full, Add blocks the capture loop until the encoder catches up.
        _frameQueue = new BlockingCollection<byte[]>(30);
        InitializeFFmpeg();
    }

    public void StartRecording()
    {
        // Each start creates a fresh token source, which both loops share.
        _cts = new CancellationTokenSource();
        _captureTask = Task.Run(() => CaptureLoop(_cts.Token));
        _encodingTask = Task.Run(() => EncodingLoop(_cts.Token));
    }

    public void StopRecording()
    {
        if (_cts != null)
        {
            _cts.Cancel();
            try
            {
                // WaitAll wraps task exceptions in an AggregateException. Handle accepts
                // TaskCanceledException, such as one thrown by the cancelled Task.Delay, and
                // rethrows anything else.
                Task.WaitAll(_captureTask, _encodingTask);
            }
            catch (AggregateException ex)
            {
                ex.Handle(e => e is TaskCanceledException);
            }
            // This runs only after both loops have ended, so no frame is processed after
            // finalization.
            FinalizeRecording();
        }
    }

    private async Task CaptureLoop(CancellationToken token)
    {
        // For example, 30 fps gives 1000 / 30 = 33.33 ms per frame.
        double frameIntervalMs = 1000.0 / _settings.Fps;
        var stopwatch = Stopwatch.StartNew();
        double dpi = 96;
        var pixelSize = new PixelSize(_settings.Width, _settings.Height);

        while (!token.IsCancellationRequested)
        {
            // The deadline is taken before rendering, so render and conversion time count toward
            // the interval. If a frame takes 20 ms at 30 fps, the wait is about 13.3 ms; if it
            // takes longer than 33.33 ms, there is no wait.
            double nextFrameTime = stopwatch.Elapsed.TotalMilliseconds + frameIntervalMs;

            // Захватываем кадр в рендере
            var bmp = await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The render target is created and drawn on the UI thread at 96 dpi and the
                // configured pixel size.
                var renderTarget = new RenderTargetBitmap(pixelSize, new Vector(dpi, dpi));
                renderTarget.Render(_captureVisual);
                return renderTarget;
            }, DispatcherPriority.Render);

            using (bmp)
            using (var skBitmap = ConvertRenderTargetBitmapToSKBitmap(bmp))
            {
                byte[] rgbData = ConvertSKBitmapToByteArray(skBitmap);
                // A frame finished after cancellation is dropped instead of queued.
                if (token.IsCancellationRequested)
                    break;
                try
                {
                    _frameQueue.Add(rgbData, token); // ждём если очередь заполнена
                }
                catch (OperationCanceledException)
                {
                    break; // нормальное завершение по токену
                }
            }

            // ожидание следующего кадра
            double delayMs = nextFrameTime - stopwatch.Elapsed.TotalMilliseconds;
            if (delayMs > 0)
                await Task.Delay(TimeSpan.FromMilliseconds(delayMs), token);
        }

        // Marks the queue complete so consumers know no more frames will arrive.
        _frameQueue.CompleteAdding(); // Уведомить потребителя о завершении
    }


    private unsafe SKBitmap ConvertRenderTargetBitmapToSKBitmap(RenderTargetBitmap bmp)
    {
        int width = bmp.PixelSize.Width;
        int height = bmp.PixelSize.Height;
        // Rows are tightly packed at 4 bytes per pixel. At 1280x720 that is 5120 bytes per row and
        // 3,686,400 bytes per frame.
        int stride = width * 4;
        byte[] rgbaData = new byte[height * stride];

        fixed (byte* ptr = rgbaData)
        {
            bmp.CopyPixels(new PixelRect(0, 0, width, height), (IntPtr)ptr, rgbaData.Length, stride);
        }

        // The copied bytes are labelled BGRA premultiplied and copied straight into the new
        // bitmap's pixel memory.
        var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
        var skBitmap = new SKBitmap(info);
        Marshal.Copy(rgbaData, 0, skBitmap.GetPixels(), rgbaData.Length);

        return skBitmap;
    }

    private SKBitmap ScaleBitmap(SKBitmap source, int targetWidth, int targetHeight)
    {
        // The new bitmap keeps the source's color and alpha types. The source is stretched into
        // the full target rectangle, and the caller owns the result.
        var destination = new SKBitmap(targetWidth, targetHeight, source.ColorType, source.AlphaType);
        using (var canvas = new SKCanvas(destination))
        {
            var paint = new SKPaint { FilterQuality = SKFilterQuality.High };
            canvas.DrawBitmap(source, new SKRect(0, 0, targetWidth, targetHeight), paint);
        }
        return destination;
    }

    private byte[] ConvertSKBitmapToByteArray(SKBitmap bitmap)
    {
        int w = bitmap.Width, h = bitmap.Height;
        int stride = w * 4;
        byte[] data = new byte[h * stride];
        // Copies height × width × 4 bytes, and this array is what gets queued.
        Marshal.Copy(bitmap.GetPixels(), data, 0, data.Length);
        return data;  // данные уже в формате BGRA
    }

    private void EncodingLoop(CancellationToken token)
    {
        try
        {
            while (true)
            {
                // The loop exits only when cancellation is requested and the queue is empty, so
                // frames queued before the stop are still processed.
                if (token.IsCancellationRequested && _frameQueue.Count == 0)
                    break;

                // The 100 ms timeout lets the loop recheck the token even when no frames arrive.
                if (_frameQueue.TryTake(out byte[] frameData, 100)) // 100 ms ожидание
                {
                    ProcessFrame(frameData);
                }
                // Если таймаут – просто ждем новый кадр
            }
        }
        catch (OperationCanceledException)
        {
            // Нормальное завершение цикла
        }
    }

    public void Dispose()
    {
        // Recording is stopped first so both tasks finish before the queue and token source are
        // disposed.
        StopRecording();
        _frameQueue?.Dispose();
        _renderSemaphore?.Dispose();
        _cts?.Dispose();
    }
}

public static class FFmpegExtensions
{
    public static void ThrowIfError(this int errorCode)
    {
        // Only negative FFmpeg return codes count as errors; zero and positive values pass
        // through.
        if (errorCode < 0)
        {
            throw new ApplicationException(GetErrorMessage(errorCode));
        }
    }

    public static unsafe string GetErrorMessage(int error)
    {
        var bufferSize = 1024;
        // av_strerror writes a NUL-terminated message into this 1024-byte stack buffer, which is
        // then read as an ANSI string.
        var buffer = stackalloc byte[bufferSize];
        ffmpeg.av_strerror(error, buffer, (ulong)bufferSize);
        return Marshal.PtrToStringAnsi((IntPtr)buffer);
    }
}

public class VideoRecordingSettings
{
    public string OutputFilePath { get; set; }
    public string FormatName { get; set; } // Например, "mp4", "avi", "rtp", "dash" и т.д.
    public string CodecName { get; set; } = "h264";
    public int Width { get; set; } = 1280;
    public int Height { get; set; } = 720;
    public int Fps { get; set; } = 30;
    public int BitRate { get; set; } = 400000;
    public AVPixelFormat OutputPixelFormat { get; set; }
}
