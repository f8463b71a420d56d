/*
 * Draws video frames from an SDL2MediaEngine inside an Avalonia control, fitted with letterboxing
 * and overlaid with a play or pause mark, and exposes play, pause, resume and stop. Setting
 * SourceUrl stops the current engine and, with Autoplay on, starts a new one in the background;
 * Play and a pointer press also start one when none exists. Each start takes a number from
 * _startSeq and StopPlayer bumps it too, so an engine built after a newer start or a stop is
 * disposed instead of installed. Frames are copied off the UI thread, then swapped into
 * _currentWriteable on it under _bitmapLock and rendered.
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

public class SDL2MediaPlayerControl : Control, IMediaControllable
{
    /// <summary>
    /// Engine owned by the control; replaced or cleared only under _engineLock, and the old one is
    /// disposed first.
    /// </summary>
    private SDL2MediaEngine? _engine;
    /// <summary>
    /// Latest frame to paint; written on the UI thread and read by Render, each under _bitmapLock,
    /// and the previous frame is disposed when replaced.
    /// </summary>
    private WriteableBitmap? _currentWriteable;
    private readonly object _bitmapLock = new();
    private readonly object _engineLock = new();

    public static readonly StyledProperty<string?> SourceUrlProperty =
        AvaloniaProperty.Register<SDL2MediaPlayerControl, string?>(nameof(SourceUrl));

    public string? SourceUrl
    {
        get => GetValue(SourceUrlProperty);
        set => SetValue(SourceUrlProperty, value);
    }

    public static readonly StyledProperty<bool> AutoplayProperty =
        AvaloniaProperty.Register<SDL2MediaPlayerControl, bool>(nameof(Autoplay), true);

    public bool Autoplay
    {
        get => GetValue(AutoplayProperty);
        set => SetValue(AutoplayProperty, value);
    }

    public SDL2MediaPlayerControl()
    {
    }

    static SDL2MediaPlayerControl()
    {
        // Routes every SourceUrl change, whether from code or a binding, to OnSourceUrlChanged on
        // the instance that changed.
        SourceUrlProperty.Changed.AddClassHandler<SDL2MediaPlayerControl>((x, e) => x.OnSourceUrlChanged(e.NewValue as string));
    }

    private string? _currentUrl;

    private void OnSourceUrlChanged(string? url)
    {
        // Ordinal match; assigning the same address again leaves the running engine alone, and
        // null compared with null counts as equal.
        if (string.Equals(_currentUrl, url, StringComparison.Ordinal))
        {
            return;
        }

        // The old engine is torn down even when the new address is null or empty, which leaves the
        // control black with the play mark.
        StopPlayer();
        _currentUrl = url;
        // StopPlayer has cleared the starting flag, so a new address starts even while the stale
        // start is still being discarded.
        if (!string.IsNullOrEmpty(url) && Autoplay && !_isStarting)
        {
            _ = StartPlayerAsync(url!, play: true);
        }
    }

    private bool _isStarting;
    private int _startSeq; // increments for each start attempt

    /// <summary>
    /// Builds the engine on a pool thread and installs it only if no newer start or stop came in
    /// between. Example: this call takes sequence 5; the address changes, StopPlayer raises it to 6
    /// and a new start takes 7; when this call's engine is ready it sees 5 ≠ 7, disposes it, and
    /// its finally leaves the starting flag to the newer call.
    /// </summary>
    private async Task StartPlayerAsync(string url, bool play)
    {
        int mySeq = 0;
        try
        {
            if (_isStarting) return; // prevent re-entry
            _isStarting = true;

            mySeq = System.Threading.Interlocked.Increment(ref _startSeq);

            await Task.Run(() =>
            {
                var engine = new SDL2MediaEngine(url);
                // Raised for each decoded frame; frames from an engine that is no longer the
                // installed one are dropped before any copy is made.
                engine.OnVideoFrame += (bmp) =>
                {
                    lock (_engineLock) { if (!ReferenceEquals(_engine, engine)) return; }
                    // The copy runs on the thread raising the event, so only the reference swap
                    // and the repaint request go to the UI thread.
                    var wb = ConvertSkBitmapToWriteable(bmp);
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        lock (_bitmapLock)
                        {
                            // Disposing the outgoing frame as its successor is stored keeps at
                            // most one converted frame alive.
                            _currentWriteable?.Dispose();
                            _currentWriteable = wb;
                        }
                        InvalidateVisual();
                    });
                };

                lock (_engineLock)
                {
                    // if a newer start attempt happened, discard this engine
                    if (mySeq != _startSeq)
                    {
                        try { engine.Dispose(); } catch { }
                        return;
                    }
                    // Any engine still installed is disposed before being replaced, so the control
                    // never holds two.
                    _engine?.Dispose();
                    _engine = engine;

                    if (play)
                    {
                        // Play is called inside the lock, so StopPlayer cannot dispose this engine
                        // between installation and the call.
                        engine.Play();
                    }
                }
            });
        }
        catch (Exception)
        {
            // silent - consumer should display UI error
        }
        finally
        {
            // Cleared even if engine creation throws, otherwise every later start would be
            // ignored; a stop or a newer start has already cleared or taken over the flag.
            if (mySeq == _startSeq) _isStarting = false;
        }
    }

    /// <summary>
    /// Leaves the control with no engine and no frame, so Render paints black with the play
    /// triangle.
    /// </summary>
    private void StopPlayer()
    {
        lock (_engineLock)
        {
            // invalidate any in-flight start operations
            System.Threading.Interlocked.Increment(ref _startSeq);
            try { _engine?.Dispose(); } catch { }
            _engine = null;
        }
        // Cleared here so a start issued right after a stop is not refused by the re-entry check
        // while the superseded start is still running.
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
        // Only the reference is taken under the lock; drawing happens outside it.
        lock (_bitmapLock) bmp = _currentWriteable;

        if (bmp != null && bmp.PixelSize.Width > 0 && bmp.PixelSize.Height > 0)
        {
            // Fit to control while preserving aspect
            int bw = bmp.PixelSize.Width;
            int bh = bmp.PixelSize.Height;
            // Uniform scale that fits the whole frame. Example: a 1920×1080 frame in an 800×600
            // control gives min(0.4167, 0.5556) = 0.4167, an 800×450 image at offset (0, 75), with
            // black-free bands above and below left undrawn.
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

        // Draw play/pause overlay if engine exists (available/paused) or if no frame available
        if (_engine == null || !_engine.IsPlaying)
        {
            // Pause bars when an engine exists but is not playing; a play triangle when there is
            // no engine at all.
            DrawPlaybackOverlay(context, w, h, _engine != null && !_engine.IsPlaying);
        }
    }

    private void DrawPlaybackOverlay(DrawingContext context, double controlW, double controlH, bool isPaused)
    {
        // Center circle
        var center = new Avalonia.Point(controlW / 2, controlH / 2);
        // Radius is 12% of the shorter side held between 20 and 64: an 800×600 control gives 72,
        // clamped to 64; a 100×100 control gives 12, raised to 20.
        double radius = Math.Clamp(Math.Min(controlW, controlH) * 0.12, 20, 64);

        // Alpha 160 of 255 gives a semi-transparent black disc behind the white icon.
        var circleBrush = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0));
        context.DrawEllipse(circleBrush, null, center, radius, radius);

        var iconBrush = Brushes.White;

        if (isPaused)
        {
            // draw pause (two rounded rectangles)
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
            // draw play triangle
            var geom = new StreamGeometry();
            double triangleHeight = radius * 0.9;
            double triangleWidth = radius * 0.9;
            // triangle pointing right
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
    /// Copies the SKBitmap row by row into a new 96-dpi Bgra8888 WriteableBitmap without converting
    /// pixels, so the source bytes are taken as they are. Rows are copied one at a time because the
    /// two strides can differ; each row copies the smaller stride.
    /// </summary>
    private unsafe WriteableBitmap ConvertSkBitmapToWriteable(SKBitmap source)
    {
        // Ensure correct format for Avalonia
        int w = source.Width;
        int h = source.Height;
        
        var wb = new WriteableBitmap(new PixelSize(w, h), new Avalonia.Vector(96, 96), PixelFormat.Bgra8888);
        using var locked = wb.Lock();
        
        // SkiaSharp byte size handling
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
                // Copy only the size of a row
                int bytesToCopy = Math.Min(srcStride, destStride);
                // bytesToCopy never exceeds destStride, the destination size passed here.
                Buffer.MemoryCopy(ptr, (void*)destAddress, destStride, bytesToCopy);
            }
        }

        return wb;
    }

    /// <summary>
    /// Starts an engine when none exists and a source is set, otherwise forwards to the installed
    /// engine; a call while a start is running does nothing.
    /// </summary>
    public void Play()
    {
        // If starting already, ignore
        if (_isStarting) return;

        if (_engine == null && !string.IsNullOrEmpty(SourceUrl))
        {
            // start player and play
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
    /// A press while starting is ignored; with no engine it starts SourceUrl playing; otherwise it
    /// toggles between pause and resume.
    /// </summary>
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);

        if (_isStarting) return; // ignore while starting

        if (_engine == null)
        {
            // If engine not initialized, try to start automatically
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
