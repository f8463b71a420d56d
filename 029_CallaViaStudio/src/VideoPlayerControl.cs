/*
 * Shows live camera frames in an Avalonia control by drawing straight onto the Skia canvas.
 * Setting CameraConfiguration, directly or through the Camera and CameraFormat setters, stops any
 * running capture and starts a new one when the configuration is valid. Detaching the control from
 * the visual tree also stops capture. Captured frames are posted to the UI thread, swapped into a
 * single current bitmap guarded by a lock, and a redraw is requested. Each Render takes its own
 * copy of that bitmap and passes it to a custom draw operation, which owns and disposes the copy.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using SkiaSharp;
using System;
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CallaVia.Studio.Camera.FFmpeg;
using CallaVia.Studio.Camera.Filters;
using CallaVia.Studio.Camera.Sources;

namespace CallaVia.Studio;

/// <summary>
/// Кастомный контрол Avalonia для отображения видео/потока.
/// </summary>
public class VideoPlayerControl : Control
{
    /// <summary>
    /// Guards every read, swap and disposal of _currentBitmap, so no copy is taken from a bitmap
    /// while it is being disposed.
    /// </summary>
    private readonly object _bitmapLock = new();
    /// <summary>
    /// Latest frame, owned by the control. It is disposed when a new frame replaces it or when the
    /// camera stops.
    /// </summary>
    private SKBitmap? _currentBitmap;
    /// <summary>
    /// Active capture, null while stopped. Its FrameCaptured event is wired in StartCamera and
    /// unwired in StopCamera.
    /// </summary>
    private CameraVideoCapture? _cameraCapture;

    #region Properties

    /// <summary>
    /// Источник видео (камера).
    /// </summary>
    public static readonly StyledProperty<CameraConfiguration?> CameraConfigurationProperty =
        AvaloniaProperty.Register<VideoPlayerControl, CameraConfiguration?>(
            nameof(CameraConfiguration));

    /// <summary>
    /// Filters are handed to the capture when it starts, and pushed to it again on change through
    /// OnFiltersChanged.
    /// </summary>
    public static readonly StyledProperty<ObservableCollection<Filter>?> FiltersProperty =
        AvaloniaProperty.Register<VideoPlayerControl, ObservableCollection<Filter>?>(nameof(Filters));

    public ObservableCollection<Filter>? Filters
    {
        get => GetValue(FiltersProperty);
        set => SetValue(FiltersProperty, value);
    }

    #endregion Properties

    static VideoPlayerControl()
    {
        // These class-level handlers send each instance's property changes to that instance's own
        // handler, so bindings and code setters alike restart capture or update filters.
        CameraConfigurationProperty.Changed.AddClassHandler<VideoPlayerControl>((ctrl, e) =>
        {
            ctrl.OnCameraConfigurationChanged(e.NewValue as CameraConfiguration);
        });

        FiltersProperty.Changed.AddClassHandler<VideoPlayerControl>((ctrl, e) =>
        {
            ctrl.OnFiltersChanged(e.NewValue as ObservableCollection<Filter>);
        });
    }

    public CameraConfiguration? CameraConfiguration
    {
        get => GetValue(CameraConfigurationProperty);
        set => SetValue(CameraConfigurationProperty, value);
    }

    /// <summary>
    /// Camera and CameraFormat are views over CameraConfiguration. Each setter builds a new
    /// configuration that keeps the other half, which raises the change handler and restarts
    /// capture. For example, setting CameraFormat while a camera runs stops it and starts it again
    /// with the new format.
    /// </summary>
    public Device? Camera
    {
        get => CameraConfiguration?.Camera;
        set
        {
            CameraConfiguration = new CameraConfiguration(value, CameraConfiguration?.Format);
        }
    }

    public Format? CameraFormat
    {
        get => CameraConfiguration?.Format;
        set
        {
            CameraConfiguration = new CameraConfiguration(CameraConfiguration?.Camera, value);
        }
    }

    public VideoPlayerControl()
    {
        // Stops capture when the control leaves the visual tree, releasing the capture and the
        // current bitmap.
        DetachedFromVisualTree += (_, _) =>
        {
            StopCamera();
        };
    }

    private void OnCameraConfigurationChanged(CameraConfiguration? newConfig)
    {
        // Stopping first keeps at most one capture alive. If the new configuration is null or
        // IsValid is not true, the control stays stopped and blank.
        StopCamera();
        if (newConfig?.IsValid == true)
        {
            StartCamera(newConfig.Camera, newConfig.Format);
        }
    }

    private void OnFiltersChanged(ObservableCollection<Filter>? newFilters)
    {
        // Only a running capture is updated, and a null collection leaves its current filters in
        // place. Filters set while stopped reach the capture through StartCamera.
        if(_cameraCapture != null && newFilters != null)
        {
            _cameraCapture.UpdateFilters(newFilters);
        }
    }

    /// <summary>
    /// Returns a copy that the caller owns and must dispose, or null when no usable frame exists.
    /// Because it is a copy, later frame swaps cannot affect it.
    /// </summary>
    public SKBitmap? GetCurrentFrame()
    {
        lock (_bitmapLock)
        {
            if (_currentBitmap == null ||
                _currentBitmap.Handle == IntPtr.Zero ||
                _currentBitmap.IsEmpty)
            {
                return null;
            }

            return _currentBitmap.Copy();
        }
    }

    #region Camera Management

    /// <summary>
    /// Запускает захват с камеры.
    /// </summary>
    private void StartCamera(Device camera, Format? format = null)
    {
        try
        {
            // The filters current at start are passed in; later changes arrive via
            // OnFiltersChanged. Subscribing before StartCapture means no early frame is missed.
            _cameraCapture = new CameraVideoCapture(camera, format, Filters);
            _cameraCapture.FrameCaptured += OnFrameCaptured;
            _cameraCapture.StartCapture();
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Останавливает захват с камеры.
    /// </summary>
    private void StopCamera()
    {
        if (_cameraCapture != null)
        {
            // Unsubscribing before stopping keeps further frames from this capture from reaching
            // the control.
            _cameraCapture.FrameCaptured -= OnFrameCaptured;
            _cameraCapture.StopCapture();
            _cameraCapture = null;
        }

        // Clearing the bitmap and invalidating leaves the control blank instead of showing the
        // last frame.
        lock (_bitmapLock)
        {
            _currentBitmap?.Dispose();
            _currentBitmap = null;
        }

        InvalidateVisual();
    }

    /// <summary>
    /// Runs on whichever thread raises FrameCaptured, and the control takes ownership of newFrame.
    /// The swap is posted to the UI thread at Background priority, which is below rendering and
    /// input.
    /// </summary>
    private void OnFrameCaptured(SKBitmap newFrame)
    {
        // Обновляем UI
        Dispatcher.UIThread.Post(() =>
        {
            lock (_bitmapLock)
            {
                // The previous bitmap is disposed here when it is replaced.
                if (!ReferenceEquals(_currentBitmap, newFrame))
                {
                    // Skipped when the same instance is delivered again, so the bitmap being
                    // installed is never disposed.
                    _currentBitmap?.Dispose();
                }
                _currentBitmap = newFrame;
            }

            InvalidateVisual();

        }, DispatcherPriority.Background);
    }

    #endregion Camera Management

    #region Rendering

    /// <summary>
    /// Cached destination rectangle, rebuilt only when the control's size changes. It always starts
    /// at the origin and has the size of Bounds.
    /// </summary>
    private Rect _lastDestRect;
    private Size _lastControlSize;

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        SKBitmap? bitmap;
        lock (_bitmapLock)
        {
            // A copy is taken under the lock; drawing happens later outside it.
            bitmap = _currentBitmap?.Copy();
        }

        // A null, handle-less or empty copy leaves nothing to draw, so the control shows only what
        // base.Render drew.
        if (bitmap == null ||
            bitmap.Handle == IntPtr.Zero ||
            bitmap.IsEmpty)
        {
            return;
        }

        if (Bounds.Size != _lastControlSize)
        {
            _lastControlSize = Bounds.Size;
            _lastDestRect = new Rect(Bounds.Size);
        }
        // The draw operation receives its own copy of the bitmap.
        context.Custom(new CustomDrawOperation(_lastDestRect, bitmap));
    }

    /// <summary>
    /// Draws one frame on the Skia canvas leased from Avalonia's renderer. It owns its bitmap copy
    /// and disposes it when Avalonia disposes the operation.
    /// </summary>
    private sealed class CustomDrawOperation : ICustomDrawOperation
    {
        private readonly SKBitmap _bitmap;

        public Rect Bounds { get; }

        public CustomDrawOperation(Rect bounds, SKBitmap bitmap)
        {
            Bounds = bounds;
            _bitmap = bitmap;
        }

        public void Render(ImmediateDrawingContext ctx)
        {
            // The lease feature exists only on the Skia backend. Without it, or with a freed
            // bitmap, nothing is drawn.
            var leaseFeature = ctx.PlatformImpl.GetFeature<ISkiaSharpApiLeaseFeature>();
            if (leaseFeature == null || _bitmap.Handle == IntPtr.Zero)
            {
                return;
            }

            // The lease is disposed after drawing, which returns the canvas to Avalonia; the using
            // statement ensures this.
            using var lease = leaseFeature.Lease();
            var canvas = lease.SkCanvas;

            if (canvas == null)
            {
                return;
            }

            var imageWidth = _bitmap.Width;
            var imageHeight = _bitmap.Height;

            if (imageWidth == 0 || imageHeight == 0)
            {
                return;
            }

            // The whole frame is stretched to fill the bounds without keeping its aspect ratio.
            // For example, a 1280x720 frame in a 400x300 control is drawn at 400x300, squeezed
            // horizontally.
            var sourceRect = new SKRect(0, 0, imageWidth, imageHeight);
            var destRect = new SKRect(0, 0, (float)Bounds.Width, (float)Bounds.Height);
            canvas.DrawBitmap(_bitmap, sourceRect, destRect);
        }

        public bool HitTest(Point p)
        {
            return Bounds.Contains(p);
        }

        public void Dispose()
        {
            _bitmap?.Dispose();
        }

        public bool Equals(ICustomDrawOperation? other)
        {
            // Two instances compare equal only when they share the bitmap and bounds.
            return other is CustomDrawOperation op && ReferenceEquals(op._bitmap, _bitmap) && op.Bounds == Bounds;
        }
    }

    #endregion Rendering
}
