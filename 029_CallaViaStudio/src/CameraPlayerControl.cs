/*
 * Shows a live camera feed in an Avalonia control. Once loaded, it picks a device and a format,
 * starts a CameraMediaEngine, and receives each frame as an SKBitmap through the engine's
 * callback. Depending on _useDirectSkiaRender, each frame is either copied into a pooled SKBitmap
 * that a Skia draw operation paints, or copied into a WriteableBitmap that is drawn as an image.
 * The callback and the renderer share the current frame under _frameLock and the WriteableBitmap
 * under _wbLock, and the callback posts the repaint to the UI thread. Status text is drawn in
 * place of video while no frame exists, and frame-rate and handling-time figures appear when a
 * debugger is attached.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using Avalonia.Threading;
using FlashCap;
using SkiaSharp;
using CallaVia.Studio.Lib.Sources;

namespace CallaVia.Studio;

public sealed partial class CameraPlayerControl : Control
{
    /// <summary>
    /// Created in the constructor, or again in StartDefaultCameraAsync after a detach has cleared
    /// it; both places hook the same frame and error handlers.
    /// </summary>
    private CameraMediaEngine? _engine;
    /// <summary>
    /// Target of the WriteableBitmap path, replaced whenever the frame size changes. It is guarded
    /// by _wbLock together with _wbStride, its row length in bytes (width × 4).
    /// </summary>
    private WriteableBitmap? _wb;
    private int _wbStride;
    private readonly object _wbLock = new();

    // Object pool for SKBitmaps
    private readonly ConcurrentBag<SKBitmap> _bitmapPool = new();
    private const int MaxPoolSize = 3;

    //fps
    private readonly Stopwatch _fpsWatch = new();
    /// <summary>
    /// _frameCount counts frames since _fpsWatch last restarted; UpdateMetrics recomputes
    /// _currentFps from it about once a second.
    /// </summary>
    private long _frameCount;
    private double _currentFps;

    //latency
    private readonly Queue<double> _latencyHistory = new(30);
    /// <summary>
    /// Mean of the last 30 handling times in milliseconds held in _latencyHistory. Each is measured
    /// from the frame's arrival in the callback to the end of its copy, not as end-to-end camera
    /// delay.
    /// </summary>
    private double _averageLatency;

    //settings
    private const int ParallelThreshold = 1920 * 1080;
    /// <summary>
    /// Number of row bands used by the parallel copies, at most 4; with one processor the single
    /// band covers every row.
    /// </summary>
    private readonly int _parallelism = Math.Min(Environment.ProcessorCount, 4);
    private readonly object _frameLock = new();

    //Current frame for direct Skia rendering
    private SKBitmap? _currentFrame;
    /// <summary>
    /// Selects the render path: true keeps frames as SKBitmaps for OptimizedSkiaDrawOperation,
    /// false copies them into _wb. The constructor sets it from CheckSkiaSupport.
    /// </summary>
    private bool _useDirectSkiaRender = true;

    public CameraPlayerControl()
    {
        _engine = new CameraMediaEngine();
        _engine.OnVideoFrame += OnCameraFrame;
        _engine.OnError += err => UpdatePlaceholder($"Device error: {err.Message}");
        _fpsWatch.Start();

        _useDirectSkiaRender = CheckSkiaSupport();

        // Camera start waits until the control has loaded and then a further 100 ms; the async
        // handler relies on StartDefaultCameraAsync catching its own exceptions.
        this.Loaded += async (_, _) =>
        {
            await Task.Delay(100);
            await StartDefaultCameraAsync();
        };
    }

    private bool CheckSkiaSupport()
    {
        try
        {
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Releases the engine, both frame buffers and every pooled bitmap. Each shared buffer is
    /// disposed and cleared under the same lock that the frame callback and the renderer take
    /// before using it.
    /// </summary>
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        _engine?.Dispose();
        // Nulling the engine lets StartDefaultCameraAsync build and wire a fresh one if the camera
        // is started again.
        _engine = null;

        lock (_wbLock)
        {
            _wb?.Dispose();
            _wb = null;
        }

        lock (_frameLock)
        {
            _currentFrame?.Dispose();
            _currentFrame = null;
        }

        // TryTake removes one bitmap at a time until the pool is empty.
        while (_bitmapPool.TryTake(out var bmp))
        {
            bmp.Dispose();
        }

        base.OnDetachedFromVisualTree(e);
    }

    /// <summary>
    /// Chooses a camera, logs up to five of its formats, picks one with PickBestFormat and starts
    /// capture, reporting each outcome through the placeholder text. Any exception becomes an
    /// "Error:" message instead of escaping the Loaded handler.
    /// </summary>
    private async Task StartDefaultCameraAsync()
    {
        try
        {
            if (_engine == null)
            {
                _engine = new CameraMediaEngine();
                _engine.OnVideoFrame += OnCameraFrame;
                _engine.OnError += err => UpdatePlaceholder($"Device error: {err.Message}");
            }
            UpdatePlaceholder("Loading cameras…");
            var cameras = _engine!.GetAvailableCameras();
            if (cameras.Length == 0)
            {
                UpdatePlaceholder("No cameras found");
                return;
            }

            // If every device looks virtual, the first listed one is used anyway.
            var device = cameras.FirstOrDefault(c => !IsVirtual(c)) ?? cameras[0];
            var formats = _engine.GetSupportedFormats(device);
            if (formats.Length == 0)
            {
                UpdatePlaceholder("No formats");
                return;
            }

            foreach (var fmt in formats.Take(5)) // Debug: log first 5 formats
                Debug.WriteLine($"{fmt.Width}×{fmt.Height}@{fmt.FramesPerSecond:F1} {fmt.PixelFormat}");

            var format = PickBestFormat(formats);
            UpdatePlaceholder($"Starting {device.Name}…");
            // On success the placeholder is emptied; that text is only drawn while no frame
            // exists.
            if (await _engine.StartCameraAsync(device, format))
                UpdatePlaceholder(string.Empty);
            else
                UpdatePlaceholder("Failed to start camera");
        }
        catch (Exception ex)
        {
            UpdatePlaceholder($"Error: {ex.Message}");
        }
    }

    /// <summary>
    /// Lower-cased substring match against known virtual-camera words, so "OBS Virtual Camera"
    /// matches and "Integrated Webcam" does not.
    /// </summary>
    private static bool IsVirtual(CaptureDeviceDescriptor d)
    {
        var n = d.Name.ToLowerInvariant();
        return new[] { "virtual", "obs", "zoom", "teams", "skype", "loopback" }.Any(n.Contains);
    }

    /// <summary>
    /// 1) If any UYVY format exists → pick the largest one within 1080p, else its smallest.
    /// 2) Else if any ARGB32/RGB32/RGB24 is available → pick the largest one within 1080p.
    /// 3) Else the largest within 1080p of whatever is exposed, else the smallest.
    /// </summary>
    private static VideoCharacteristics PickBestFormat(VideoCharacteristics[] f)
    {
        //  Is UYVY listed by the device at all?
        var uyvyAll = f.Where(x => x.PixelFormat == FlashCap.PixelFormats.UYVY).ToArray();
        // Example: UYVY at 2560×1440 and 1280×720 gives 1280×720. UYVY at only 3840×2160 and
        // 2560×1440 has nothing within 1080p, so the smaller 2560×1440 wins. First() cannot fail
        // here because uyvyAll is non-empty.
        if (uyvyAll.Length > 0)
        {
            //  Largest within 1080p
            return uyvyAll.Where(x => (x.Width <= 1920 && x.Height <= 1080) )
                          .OrderByDescending(x => x.Width * x.Height)
                          .FirstOrDefault() ?? uyvyAll.OrderBy(x => x.Width * x.Height).First();
        }

        //  RGB
        var bestRgb = f.Where(x =>
                         x.PixelFormat == FlashCap.PixelFormats.ARGB32 ||
                         x.PixelFormat == FlashCap.PixelFormats.RGB32 ||
                         x.PixelFormat == FlashCap.PixelFormats.RGB24)
                     .Where(x => x.Width <= 1920 && x.Height <= 1080)
                     .OrderByDescending(x => x.Width * x.Height)
                     .FirstOrDefault();
        if (bestRgb != null) return bestRgb;

        //  fallback
        return f.Where(x => x.Width <= 1920 && x.Height <= 1080)
                .OrderByDescending(x => x.Width * x.Height)
                .FirstOrDefault()
               ?? f.OrderBy(x => x.Width * x.Height).First();
    }

    /// <summary>
    /// Runs on whatever thread the engine raises frames on. It copies the frame into one of the two
    /// buffers, updates the metrics, then requests a repaint. An exception from a frame is caught
    /// here, and that frame is dropped.
    /// </summary>
    private void OnCameraFrame(SKBitmap bmp)
    {
        var frameStart = Stopwatch.GetTimestamp();

        try
        {
            // Cleared directly without InvalidateVisual, since the repaint posted below follows
            // anyway.
            if (_placeholder != string.Empty)
                _placeholder = string.Empty;
            if (_useDirectSkiaRender)
            {
                lock (_frameLock)
                {
                    // The old frame goes back into the pool, capped at three, and is disposed once
                    // the pool is full. The draw operation draws under this lock, so a frame is
                    // never overwritten or freed while drawn.
                    if (_currentFrame != null && _bitmapPool.Count < MaxPoolSize)
                    {
                        _bitmapPool.Add(_currentFrame);
                    }
                    else
                    {
                        _currentFrame?.Dispose();
                    }

                    // The copy reuses a pooled bitmap when one is available, so at a steady frame
                    // size buffers are recycled rather than allocated for each frame.
                    _currentFrame = CloneBitmapOptimized(bmp);
                }
            }
            else
            {
                // _wb is resized first, so the copy below writes into a buffer with the frame's
                // dimensions.
                EnsureWriteable(bmp.Width, bmp.Height);
                CopyPixelsOptimized(bmp);
            }

            UpdateMetrics(frameStart);

            // Post queues the repaint on the UI thread instead of calling into the visual from
            // this handler's thread.
            Dispatcher.UIThread.Post(InvalidateVisual);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Takes a pooled bitmap or allocates a Bgra8888 premultiplied one, discarding a pooled bitmap
    /// whose size no longer matches, then fills it with one of the two copy routines.
    /// </summary>
    private SKBitmap CloneBitmapOptimized(SKBitmap source)
    {
        if (!_bitmapPool.TryTake(out var clone))
        {
            clone = new SKBitmap(source.Width, source.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        }
        else if (clone.Width != source.Width || clone.Height != source.Height)
        {
            clone.Dispose();
            clone = new SKBitmap(source.Width, source.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        }

        // The threshold is strictly above 1920×1080 pixels: 2560×1440 (3,686,400) copies in
        // parallel, while exactly 1920×1080 (2,073,600) takes the single copy.
        if (source.Width * source.Height > ParallelThreshold)
        {
            CopyPixelsParallel(source, clone);
        }
        else
        {
            CopyPixelsFast(source, clone);
        }

        return clone;
    }

    /// <summary>
    /// Copies width × height × 4 bytes as one block, so it relies on both bitmaps holding 4-byte
    /// pixels with no row padding.
    /// </summary>
    private unsafe void CopyPixelsFast(SKBitmap src, SKBitmap dst)
    {
        void* srcPtr = src.GetPixels().ToPointer();
        void* dstPtr = dst.GetPixels().ToPointer();
        int size = src.Width * src.Height * 4;
        Buffer.MemoryCopy(srcPtr, dstPtr, size, size);
    }

    /// <summary>
    /// Splits the rows into _parallelism contiguous bands and copies each band on its own task; the
    /// bands never overlap, so they need no locking between them.
    /// </summary>
    private unsafe void CopyPixelsParallel(SKBitmap src, SKBitmap dst)
    {
        byte* srcPtr = (byte*)src.GetPixels();
        byte* dstPtr = (byte*)dst.GetPixels();
        int rowBytes = src.Width * 4;
        int height = src.Height;

        int chunkSize = height / _parallelism;
        Parallel.For(0, _parallelism, i =>
        {
            int startRow = i * chunkSize;
            // The last band takes the remainder. For example, height 1081 with 4 bands gives
            // chunkSize 270, so bands 0–2 copy 270 rows each and band 3 copies rows 810–1080,
            // which is 271 rows.
            int endRow = i == _parallelism - 1 ? height : (i + 1) * chunkSize;
            int rowsToCopy = endRow - startRow;

            Buffer.MemoryCopy(
                srcPtr + startRow * rowBytes,
                dstPtr + startRow * rowBytes,
                rowsToCopy * rowBytes,
                rowsToCopy * rowBytes);
        });
    }

    /// <summary>
    /// Records how long this frame took to handle, then updates the rolling average and the frame
    /// rate.
    /// </summary>
    private void UpdateMetrics(long frameStart)
    {
        _frameCount++;
        var frameTime = (Stopwatch.GetTimestamp() - frameStart) * 1000.0 / Stopwatch.Frequency;

        _latencyHistory.Enqueue(frameTime);
        // At most 30 samples are kept, so the average covers the latest 30 frames.
        if (_latencyHistory.Count > 30)
            _latencyHistory.Dequeue();

        _averageLatency = _latencyHistory.Average();

        // Example: 31 frames counted when 1033 ms have elapsed gives 31 × 1000 / 1033 ≈ 30.0 fps,
        // and then counting starts over.
        if (_fpsWatch.ElapsedMilliseconds > 1000)
        {
            _currentFps = _frameCount * 1000.0 / _fpsWatch.ElapsedMilliseconds;
            _frameCount = 0;
            _fpsWatch.Restart();
        }
    }

    /// <summary>
    /// Reuses _wb while its size matches the frame. Otherwise it disposes _wb and creates a new
    /// Bgra8888 premultiplied bitmap at 96 DPI.
    /// </summary>
    private void EnsureWriteable(int w, int h)
    {
        lock (_wbLock)
        {
            if (_wb == null || _wb.PixelSize.Width != w || _wb.PixelSize.Height != h)
            {
                _wb?.Dispose();
                _wb = new WriteableBitmap(
                    new PixelSize(w, h),
                    new Vector(96, 96),
                    Avalonia.Platform.PixelFormat.Bgra8888,
                    AlphaFormat.Premul);
                _wbStride = w * 4;
            }
        }
    }

    /// <summary>
    /// Writes the frame into _wb while holding both _wbLock and the bitmap's own lock. Large frames
    /// use the same banded parallel copy as CopyPixelsParallel, and smaller ones copy height ×
    /// stride bytes in one block, which assumes the source rows have that same stride.
    /// </summary>
    private unsafe void CopyPixelsOptimized(SKBitmap src)
    {
        lock (_wbLock)
        using (var locked = _wb!.Lock())
        {
            if (src.Width * src.Height > ParallelThreshold)
            {
                byte* srcPtr = (byte*)src.GetPixels();
                byte* dstPtr = (byte*)locked.Address;
                int rowBytes = src.Width * 4;
                int height = src.Height;
                int chunkSize = height / _parallelism;

                Parallel.For(0, _parallelism, i =>
                {
                    int startRow = i * chunkSize;
                    int endRow = i == _parallelism - 1 ? height : (i + 1) * chunkSize;
                    int rowsToCopy = endRow - startRow;

                    Buffer.MemoryCopy(
                        srcPtr + startRow * rowBytes,
                        dstPtr + startRow * rowBytes,
                        rowsToCopy * rowBytes,
                        rowsToCopy * rowBytes);
                });
            }
            else
            {
                Buffer.MemoryCopy(
                    src.GetPixels().ToPointer(),
                    locked.Address.ToPointer(),
                    locked.Size.Height * _wbStride,
                    locked.Size.Height * _wbStride);
            }
        }
    }

    /// <summary>
    /// Draws from whichever path is active, showing the placeholder when there is no frame yet.
    /// Only the reference is read under each lock, so no lock is held while the scene is built.
    /// </summary>
    public override void Render(DrawingContext ctx)
    {
        base.Render(ctx);

        // The draw operation draws the current frame under the same lock that guards its reuse.
        if (_useDirectSkiaRender)
        {
            SKBitmap? frame;
            lock (_frameLock)
            {
                frame = _currentFrame;
            }

            if (frame != null)
            {
                ctx.Custom(new OptimizedSkiaDrawOperation(this, frame, Bounds));

                // Metrics appear only with a debugger attached, and only after the first
                // one-second fps window has produced a value.
                if (Debugger.IsAttached && _currentFps > 0)
                {
                    DrawMetrics(ctx);
                }
            }
            else
            {
                DrawPlaceholder(ctx);
            }
        }
        else
        {
            WriteableBitmap? bmp;
            lock (_wbLock)
            {
                bmp = _wb;
            }

            if (bmp != null)
            {
                // The bitmap is stretched to the control's full bounds.
                ctx.DrawImage(
                    bmp,
                    new Rect(0, 0, Bounds.Width, Bounds.Height));
            }
            else
            {
                DrawPlaceholder(ctx);
            }
        }
    }

    /// <summary>
    /// Fills the control with dark gray and centres the status text at 14 pt.
    /// </summary>
    private void DrawPlaceholder(DrawingContext ctx)
    {
        ctx.FillRectangle(
            new SolidColorBrush(Color.FromRgb(45, 45, 48)),
            new Rect(0, 0, Bounds.Width, Bounds.Height),
            0f);

        var brush = Brushes.LightGray;
        var text = new FormattedText(
            _placeholder,
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface("Segoe UI"),
            14,
            brush);
        // Centring example: in a 400×300 control, a 120×20 text is placed at (140, 140).
        var textPt = new Point(
            (Bounds.Width - text.Width) / 2,
            (Bounds.Height - text.Height) / 2);
        ctx.DrawText(text, textPt);
    }

    /// <summary>
    /// Draws lime bold text at (10, 7) on a translucent black box that starts at (5, 5) and extends
    /// 10 wider and 4 taller than the text.
    /// </summary>
    private void DrawMetrics(DrawingContext ctx)
    {
        var metricsText = $"FPS: {_currentFps:F1} | Latency: {_averageLatency:F2}ms";
        var formattedText = new FormattedText(
            metricsText,
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface("Consolas", FontStyle.Normal, FontWeight.Bold),
            12,
            Brushes.Lime);

        var bgRect = new Rect(5, 5, formattedText.Width + 10, formattedText.Height + 4);
        ctx.FillRectangle(new SolidColorBrush(Color.FromArgb(180, 0, 0, 0)), bgRect);
        ctx.DrawText(formattedText, new Point(10, 7));
    }

    //  helpers
    private string _placeholder = "Initializing camera...";

    /// <summary>
    /// Stores the status text and requests a repaint so that DrawPlaceholder shows it.
    /// </summary>
    private void UpdatePlaceholder(string txt)
    {
        _placeholder = txt;
        InvalidateVisual();
    }

    /// <summary>Draw operation for the current camera frame.</summary>
    private sealed partial class OptimizedSkiaDrawOperation : ICustomDrawOperation
    {
        /// <summary>
        /// The bitmap and bounds identify the operation for Equals; the pixels actually drawn are
        /// read from the owner's current frame at render time.
        /// </summary>
        private readonly CameraPlayerControl _owner;
        private readonly SKBitmap _bitmap;
        private readonly Rect _bounds;

        public OptimizedSkiaDrawOperation(CameraPlayerControl owner, SKBitmap bitmap, Rect bounds)
        {
            _owner = owner;
            _bitmap = bitmap;
            _bounds = bounds;
        }

        public Rect Bounds => _bounds;

        /// <summary>
        /// Empty because the operation owns nothing: the frame bitmaps belong to the control and
        /// its pool.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Two operations are equal when they refer to the same bitmap instance and the same
        /// bounds.
        /// </summary>
        public bool Equals(ICustomDrawOperation other) =>
            other is OptimizedSkiaDrawOperation op
            && op._bitmap == _bitmap
            && op._bounds == _bounds;

        public bool HitTest(Point p) => _bounds.Contains(p);

        public void Render(ImmediateDrawingContext context)
        {
            // Without the Skia lease (another renderer) the frame is skipped.
            if (context.TryGetFeature<ISkiaSharpApiLeaseFeature>() is not { } leaseFeature) return;
            using var lease = leaseFeature.Lease();
            lock (_owner._frameLock)
            {
                // The frame is stretched to fill the bounds without keeping its aspect ratio.
                if (_owner._currentFrame is { } frame)
                    lease.SkCanvas.DrawBitmap(frame, new SKRect((float)_bounds.Left, (float)_bounds.Top, (float)_bounds.Right, (float)_bounds.Bottom));
            }
        }
    }
}
