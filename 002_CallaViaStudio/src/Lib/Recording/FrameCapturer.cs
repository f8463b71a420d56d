using System;
using System.Diagnostics;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using FFmpeg.AutoGen;

using Bitmap = Avalonia.Media.Imaging.Bitmap;

namespace CallaVia.Studio.Lib.Recording;

/// <summary>
/// Класс, отвечающий за захват кадров из визуального элемента Avalonia
/// </summary>
public unsafe partial class FrameCapturer : IDisposable
{
    private readonly Visual _captureTarget;
    private readonly int _width;
    private readonly int _height;
    private readonly AVCodecContext* _codecContext;
    private readonly SwsContext* _swsContext;
    private readonly Stopwatch _stopwatch = new();
    private bool _disposed;
    private long _frameCount;
    private long _lastSuccessfulCaptureTicks;
    private long _currentPts;

    /// <summary>
    /// Событие, возникающее при пропуске кадра
    /// </summary>
    public event Action<string>? FrameDropped;

    /// <summary>
    /// Устанавливает PTS (таймстамп) для следующего захваченного кадра
    /// </summary>
    public void CaptureFrameWithPts(long pts)
    {
        _currentPts = pts;
        CaptureFrame();
    }
    /// <summary>
    /// Событие, возникающее когда кадр успешно захвачен
    /// </summary>
    public event Action<IntPtr, long>? FrameCaptured;

    /// <summary>
    /// Событие, возникающее при ошибке захвата
    /// </summary>
    public event Action<Exception>? CaptureError;

    /// <summary>
    /// Создает новый экземпляр класса FrameCapturer
    /// </summary>
    /// <param name="captureTarget">Визуальный элемент для захвата</param>
    /// <param name="width">Ширина кадра</param>
    /// <param name="height">Высота кадра</param>
    /// <param name="codecContext">Кодек</param>
    /// <param name="settings">Настройки записи</param>
    public FrameCapturer(Visual captureTarget, int width, int height, AVCodecContext* codecContext,
        AVRecorderSettings settings)
    {
        _captureTarget = captureTarget ?? throw new ArgumentNullException(nameof(captureTarget));
        _width = width;
        _height = height;
        _codecContext = codecContext;

        // Above 45 fps the cheaper point scaling is chosen to save time per frame; width and
        // height are unchanged, so only the pixel format conversion from BGRA is done.
        int swsFlags = settings.FPS > 45 ? ffmpeg.SWS_POINT : ffmpeg.SWS_FAST_BILINEAR;

        _swsContext = ffmpeg.sws_getContext(width, height, AVPixelFormat.AV_PIX_FMT_BGRA,
            width, height, codecContext->pix_fmt, swsFlags, null, null, null);

        if (_swsContext == null)
        {
            throw new InvalidOperationException("Не удалось создать контекст конвертации изображений");
        }

        _stopwatch.Start();
    }

    /// <summary>
    /// Захватывает и преобразует кадр из визуального элемента
    /// </summary>
    public void CaptureFrame()
    {
        try
        {
            long currentTicks = Stopwatch.GetTimestamp();
            // Requests closer than 1/300 s to the last successful capture are dropped, capping
            // capture at 300 frames per second.
            long minFrameIntervalTicks = Stopwatch.Frequency / 300;

            if (currentTicks - _lastSuccessfulCaptureTicks < minFrameIntervalTicks)
            {
                FrameDropped?.Invoke("Слишком частые запросы кадров");
                return;
            }

            // Rendering a visual has to run on the UI thread; this blocks the calling thread until
            // it finishes, and a call from the UI thread itself runs inline.
            RenderTargetBitmap? bitmap = Dispatcher.UIThread.Invoke(() =>
            {
                return CaptureVisual(_captureTarget, _width, _height);
                });

            using (bitmap)
            {
                AVFrame* frame = ConvertBitmapToFrame(bitmap);
                if (frame == null)
                {
                    FrameDropped?.Invoke("Не удалось создать AVFrame");
                    return;
                }

                // Если current pts уже установлен, используем его в первую очередь
                // Это позволит синхронизировать видео с аудио
                frame->pts = _currentPts > 0 ? _currentPts : _frameCount++;

                // The frame pointer goes to subscribers; this class does not free it after the
                // event.
                FrameCaptured?.Invoke((IntPtr) frame, frame->pts);
                // The explicit pts applies to one frame only, so it is cleared after use.
                _currentPts = 0;

                // Only successful captures update the throttle time, so failures do not delay the
                // next attempt.
                _lastSuccessfulCaptureTicks = currentTicks;
            }
        }
        catch (Exception ex)
        {
            FrameDropped?.Invoke($"Исключение: {ex.Message}");
            CaptureError?.Invoke(ex);
        }
    }

    /// <summary>
    /// Захватывает содержимое визуального элемента в RenderTargetBitmap
    /// </summary>
    /// <param name="visual">Визуальный элемент для захвата</param>
    /// <param name="width">Ширина кадра</param>
    /// <param name="height">Высота кадра</param>
    /// <returns>RenderTargetBitmap с содержимым элемента</returns>
    private RenderTargetBitmap CaptureVisual(Visual visual, int width, int height)
    {
        var pixelSize = new PixelSize(width, height);
        // 96 DPI makes one device-independent unit equal one pixel, so the bitmap is exactly width
        // by height pixels.
        var dpi = new Vector(96, 96);

        var renderTarget = new RenderTargetBitmap(pixelSize, dpi);

        renderTarget.Render(visual);

        return renderTarget;
    }

    /// <summary>
    /// Сбрасывает счетчик кадров и таймер
    /// </summary>
    public void ResetFrameCount()
    {
        _frameCount = 0;
        _stopwatch.Restart();
    }

    /// <summary>
    /// Освобождает ресурсы, занятые захватчиком кадров
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;

        // Only the scaler is freed; the codec context was passed in and stays with its owner.
        if (_swsContext != null)
        {
            ffmpeg.sws_freeContext(_swsContext);
        }
    }
}
