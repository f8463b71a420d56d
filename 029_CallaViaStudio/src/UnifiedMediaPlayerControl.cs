/*
 * Plays a source through a UnifiedMediaEngine and paints its frames inside an Avalonia control,
 * fitted with letterboxing, with a play or pause mark whenever nothing is playing. A SourceUrl
 * change stops the current engine and starts a new one only when Autoplay is on, which it is not
 * by default; Play and a pointer press start one otherwise. Starts build the engine on a pool
 * thread and install it only if _startSeq still holds their own number, which StopPlayer and later
 * starts bump. Each frame is copied into a WriteableBitmap off the UI thread and swapped in on it
 * under _bitmapLock.
 */
#nullable enable
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Input;
using CallaVia.Studio.Interfaces;
using CallaVia.Studio.MediaPlayer.FFmpeg;
using SkiaSharp;
using System;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Avalonia.Threading;

namespace CallaVia.Studio;

public class UnifiedMediaPlayerControl : Control, IMediaControllable
{
    private UnifiedMediaEngine? _engine;
    private WriteableBitmap? _currentWriteable;
    private readonly object _bitmapLock = new();
    private readonly object _engineLock = new();

    public static readonly StyledProperty<string?> SourceUrlProperty =
        AvaloniaProperty.Register<UnifiedMediaPlayerControl, string?>(nameof(SourceUrl));

    public string? SourceUrl
    {
        get => GetValue(SourceUrlProperty);
        set => SetValue(SourceUrlProperty, value);
    }

    public static readonly StyledProperty<bool> AutoplayProperty =
        AvaloniaProperty.Register<UnifiedMediaPlayerControl, bool>(nameof(Autoplay), false);

    public bool Autoplay
    {
        get => GetValue(AutoplayProperty);
        set => SetValue(AutoplayProperty, value);
    }

    public UnifiedMediaPlayerControl()
    {
    }

    static UnifiedMediaPlayerControl()
    {
        // Routes every SourceUrl change, from code or a binding, to OnSourceUrlChanged on the
        // changed instance.
        SourceUrlProperty.Changed.AddClassHandler<UnifiedMediaPlayerControl>((x, e) => x.OnSourceUrlChanged(e.NewValue as string));
    }

    private string? _currentUrl;

    private void OnSourceUrlChanged(string? url)
    {
        // Ordinal match; reassigning the same address keeps the running engine.
        if (string.Equals(_currentUrl, url, StringComparison.Ordinal))
        {
            return;
        }

        // Stopping first also clears _isStarting, which lets the start below go ahead even if a
        // superseded start is still running.
        StopPlayer();
        _currentUrl = url;
        if (!string.IsNullOrEmpty(url) && Autoplay && !_isStarting)
        {
            _ = StartPlayerAsync(url!, play: true);
        }
    }

    private bool _isStarting;
    private int _startSeq;

    private async Task StartPlayerAsync(string url, bool play)
    {
        // Re-entry guard: a second call while a start is in progress returns without touching the
        // sequence number.
        if (_isStarting) return;

        _isStarting = true;
        // Bumped each start and by StopPlayer, so a newer start or a stop makes this one stale.
        int mySeq = System.Threading.Interlocked.Increment(ref _startSeq);

        try
        {
            // Engine construction runs off the UI thread; any exception, including one from the
            // constructor, lands in the empty catch and leaves no engine, so the play triangle
            // stays.
            await Task.Run(() =>
            {
                var engine = new UnifiedMediaEngine(url);
                
                // Each frame is copied on the raising thread and posted to the UI thread, where it
                // replaces and disposes the previous bitmap before a repaint is requested.
                engine.OnVideoFrame += (bmp) =>
                {
                    var wb = ConvertSkBitmapToWriteable(bmp);
                    Dispatcher.UIThread.Post(() =>
                    {
                        lock (_bitmapLock)
                        {
                            _currentWriteable?.Dispose();
                            _currentWriteable = wb;
                        }
                        InvalidateVisual();
                    });
                };

                lock (_engineLock)
                {
                    // A newer start or a stop has superseded this one, so its engine is discarded.
                    if (mySeq != _startSeq)
                    {
                        try { engine.Dispose(); } catch { }
                        return;
                    }
                    // Any engine still installed is disposed before being replaced.
                    _engine?.Dispose();
                    _engine = engine;

                    if (play)
                    {
                        // Play runs inside the lock so StopPlayer cannot dispose the engine
                        // between installation and the call.
                        engine.Play();
                    }
                }
            });
        }
        catch (Exception)
        {
        }
        finally
        {
            // A stop or a newer start has already cleared or taken over the flag.
            if (mySeq == _startSeq) _isStarting = false;
        }
    }

    /// <summary>
    /// Bumps _startSeq so a start still building its engine will discard it, then drops the engine,
    /// the starting flag and the last frame, leaving a black control with the play triangle.
    /// </summary>
    private void StopPlayer()
    {
        lock (_engineLock)
        {
            System.Threading.Interlocked.Increment(ref _startSeq);
            _engine?.Dispose();
            _engine = null;
        }
        _isStarting = false;
        lock (_bitmapLock)
        {
            _currentWriteable?.Dispose();
            _currentWriteable = null;
        }
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        double w = Bounds.Width;
        double h = Bounds.Height;

        WriteableBitmap? bmp;
        // Only the reference is read under the lock; drawing happens outside it.
        lock (_bitmapLock) bmp = _currentWriteable;

        if (bmp != null && bmp.PixelSize.Width > 0 && bmp.PixelSize.Height > 0)
        {
            int bw = bmp.PixelSize.Width;
            int bh = bmp.PixelSize.Height;
            // Uniform fit. Example: a 640×480 frame in a 400×400 control gives min(0.625, 0.833) =
            // 0.625, a 400×300 image at offset (0, 50).
            double scale = Math.Min(w / bw, h / bh);
            double drawW = bw * scale;
            double drawH = bh * scale;
            double offX = (w - drawW) / 2.0;
            double offY = (h - drawH) / 2.0;
            var src = new Avalonia.Rect(0, 0, bw, bh);
            var dst = new Avalonia.Rect(offX, offY, drawW, drawH);
            context.DrawImage(bmp, src, dst);
        }
        else
        {
            context.FillRectangle(Brushes.Black, new Avalonia.Rect(0, 0, w, h));
        }

        // Pause bars when an engine exists but is not playing; a play triangle when none exists.
        if (_engine == null || !_engine.IsPlaying)
        {
            DrawPlaybackOverlay(context, w, h, _engine != null && !_engine.IsPlaying);
        }
    }

    private void DrawPlaybackOverlay(DrawingContext context, double controlW, double controlH, bool isPaused)
    {
        var center = new Avalonia.Point(controlW / 2, controlH / 2);
        // 12% of the shorter side, held between 20 and 64 so the mark stays visible on small
        // controls and bounded on large ones.
        double radius = Math.Clamp(Math.Min(controlW, controlH) * 0.12, 20, 64);

        var circleBrush = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0));
        context.DrawEllipse(circleBrush, null, center, radius, radius);

        var iconBrush = Brushes.White;

        if (isPaused)
        {
            // At radius 64 each bar is 17.92 wide and 70.4 tall, with inner edges 14.08 either
            // side of the centre.
            double barWidth = radius * 0.28;
            double barHeight = radius * 1.1;
            double gap = radius * 0.22;
            var leftRect = new Avalonia.Rect(center.X - gap - barWidth, center.Y - barHeight / 2, barWidth, barHeight);
            var rightRect = new Avalonia.Rect(center.X + gap, center.Y - barHeight / 2, barWidth, barHeight);
            context.FillRectangle(iconBrush, leftRect);
            context.FillRectangle(iconBrush, rightRect);
        }
        else
        {
            var geom = new StreamGeometry();
            double triangleHeight = radius * 0.9;
            double triangleWidth = radius * 0.9;
            var p1 = new Avalonia.Point(center.X - triangleWidth * 0.4, center.Y - triangleHeight / 2);
            var p2 = new Avalonia.Point(center.X - triangleWidth * 0.4, center.Y + triangleHeight / 2);
            var p3 = new Avalonia.Point(center.X + triangleWidth * 0.7, center.Y);
            using (var g = geom.Open())
            {
                g.BeginFigure(p1, true);
                g.LineTo(p2);
                g.LineTo(p3);
                g.EndFigure(true);
            }
            context.DrawGeometry(iconBrush, null, geom);
        }
    }

    /// <summary>
    /// Copies the SKBitmap row by row into a new 96-dpi Bgra8888 WriteableBitmap, bytes taken as
    /// they are; each row copies the smaller of the two strides, since they can differ.
    /// </summary>
    private unsafe WriteableBitmap ConvertSkBitmapToWriteable(SKBitmap source)
    {
        int w = source.Width;
        int h = source.Height;
        
        var wb = new WriteableBitmap(new PixelSize(w, h), new Avalonia.Vector(96, 96), PixelFormat.Bgra8888);
        using var locked = wb.Lock();
        
        int srcStride = source.RowBytes;
        int destStride = locked.RowBytes;
        
        ReadOnlySpan<byte> srcPixels = source.GetPixelSpan();

        for (int i = 0; i < h; i++)
        {
            int srcOffset = i * srcStride;
            var rowSpan = srcPixels.Slice(srcOffset, Math.Min(srcStride, srcPixels.Length - srcOffset));

            IntPtr destAddress = locked.Address + (i * destStride);

            fixed (byte* ptr = rowSpan)
            {
                int bytesToCopy = Math.Min(srcStride, destStride);
                Buffer.MemoryCopy(ptr, (void*)destAddress, destStride, bytesToCopy);
            }
        }

        return wb;
    }

    /// <summary>
    /// Starts an engine when none exists and a source is set, otherwise forwards to the installed
    /// engine; ignored while a start runs.
    /// </summary>
    public void Play()
    {
        if (_isStarting) return;

        if (_engine == null && !string.IsNullOrEmpty(SourceUrl))
        {
            _ = StartPlayerAsync(SourceUrl!, play: true);
            return;
        }
        _engine?.Play();
    }

    public void Pause()
    {
        _engine?.Pause();
    }

    public void Resume()
    {
        _engine?.Resume();
    }

    public void Stop()
    {
        StopPlayer();
    }

    /// <summary>
    /// False whenever no engine is installed.
    /// </summary>
    public bool IsPlaying => _engine?.IsPlaying ?? false;

    /// <summary>
    /// Ignored while starting; with no engine it starts SourceUrl playing, otherwise it toggles
    /// pause and resume.
    /// </summary>
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);

        if (_isStarting) return;

        if (_engine == null)
        {
            if (!string.IsNullOrEmpty(SourceUrl))
            {
                _ = StartPlayerAsync(SourceUrl!, play: true);
            }
            return;
        }

        if (_engine.IsPlaying)
        {
            _engine.Pause();
        }
        else
        {
            _engine.Resume();
        }
    }
}
