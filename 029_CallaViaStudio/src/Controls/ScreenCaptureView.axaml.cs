/*
 * Shows a live screen-capture preview in an Avalonia control, driven by the view model's
 * IsCapturing flag. Play and Stop set that flag on the UI thread, and the property-change handler
 * then creates or tears down a ScreenCaptureSource. Each frame the source raises is queued to the
 * UI thread, copied row by row into a new bitmap and swapped into the preview Image. The
 * _captureSource field is the shared state: it is non-null only between a start and a stop, and
 * the frame callback drops frames when it is null. Unloading stops capture and detaches from the
 * view model.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using CallaVia.Studio.Camera.FFmpeg;
using CallaVia.Studio.Interfaces;
using CallaVia.Studio.ViewModels;
using SkiaSharp;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Controls;

public partial class ScreenCaptureView : UserControl, IMediaControllable
{
    private ScreenCaptureSource? _captureSource;
    private Image? _previewImage;
    private CancellationTokenSource? _cancellationTokenSource;

    public ScreenCaptureViewModel? ViewModel => DataContext as ScreenCaptureViewModel;

    public ScreenCaptureView(ScreenCaptureViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        SetupBindings();
    }

    public ScreenCaptureView() : this(new ScreenCaptureViewModel(AppServices.CompatibilityService))
    {
    }

    private void SetupBindings()
    {
        _previewImage = this.FindControl<Image>("capturePreview");

        // The handler is attached only if the view model reports support at construction;
        // otherwise changing IsCapturing starts nothing from this view.
        if (ViewModel?.IsSupported == true)
        {
            ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        }
    }

    private async void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (ViewModel == null) return;

        switch (e.PropertyName)
        {
            case nameof(ViewModel.IsCapturing):
                if (ViewModel.IsCapturing)
                {
                    await StartCaptureAsync();
                }
                else
                {
                    StopCapture();
                }
                break;
        }
    }

    private async Task StartCaptureAsync()
    {
        // A repeated true notification while a source exists is ignored, so at most one source and
        // one FrameReceived subscription are held.
        if (ViewModel == null || _captureSource != null) return;

        try
        {
            var options = new ScreenCaptureOptions
            {
                ScreenIndex = ViewModel.ScreenIndex,
            };

            _captureSource = new ScreenCaptureSource(options);
            _captureSource.FrameReceived += OnFrameReceived;

            _captureSource.StartCapture();
        }
        catch (Exception)
        {
            // Clearing the flag reports the failure; when the change is notified, the handler's
            // else branch runs StopCapture, which releases a source assigned before the failure.
            ViewModel.IsCapturing = false;
        }
    }

    private void StopCapture()
    {
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = null;

        if (_captureSource != null)
        {
            // Unsubscribing first stops new frames from arriving; nulling the field makes already
            // queued UI callbacks drop their frames and lets StartCaptureAsync create a fresh
            // source.
            _captureSource.FrameReceived -= OnFrameReceived;
            _captureSource.Dispose();
            _captureSource = null;
        }
    }

    private void OnFrameReceived(byte[] frameData, long timestamp)
    {
        // The Image and bitmap are touched only inside this UI-thread callback; the returned
        // operation is not awaited, so each frame is queued independently.
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Capture may have stopped between the frame arriving and this callback running.
            if (_previewImage == null || _captureSource == null) return;

            try
            {
                var width = _captureSource.Width;
                var height = _captureSource.Height;

                if (width > 0 && height > 0)
                {
                    // A new bitmap is allocated for every frame, so the Image never holds a bitmap
                    // that is still being written; the previous one is replaced and then disposed.
                    var writableBitmap = new WriteableBitmap(
                        new PixelSize(width, height),
                        new Vector(96, 96),
                        Avalonia.Platform.PixelFormat.Bgra8888,
                        AlphaFormat.Unpremul);

                    using (var locked = writableBitmap.Lock())
                    {
                        unsafe
                        {
                            var ptr = (byte*)locked.Address;
                            var rowBytes = locked.RowBytes;

                            // Copy frame data (assuming BGRA format)
                            for (int y = 0; y < height; y++)
                            {
                                // Source rows are packed at width * 4 bytes, while destination
                                // rows start every RowBytes bytes, which can include padding; for
                                // width 1366 and y = 2 the copy reads from offset 10928 and writes
                                // at 2 * RowBytes.
                                var srcOffset = y * width * 4;
                                var dstOffset = y * rowBytes;
                                System.Runtime.InteropServices.Marshal.Copy(
                                    frameData,
                                    srcOffset,
                                    (nint)(ptr + dstOffset),
                                    width * 4);
                            }
                        }
                    }

                    var previousBitmap = _previewImage.Source as WriteableBitmap;
                    _previewImage.Source = writableBitmap;
                    previousBitmap?.Dispose();
                }
            }
            catch
            {
                // Ignore frame processing errors
            }
        });
    }

    protected override void OnUnloaded(RoutedEventArgs e)
    {
        // Releasing the source before detaching ensures no capture outlives the control.
        StopCapture();

        if (ViewModel != null)
        {
            ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        base.OnUnloaded(e);
    }

    #region IMediaControllable Implementation

    /// <summary>
    /// Начать захват экрана
    /// </summary>
    public void Play()
    {
        // Post returns at once; capture actually starts when the flag change reaches
        // OnViewModelPropertyChanged.
        Dispatcher.UIThread.Post(() =>
        {
            if (ViewModel != null)
            {
                ViewModel.IsCapturing = true;
            }
        });
    }

    /// <summary>
    /// Приостановить захват экрана
    /// </summary>
    public void Pause()
    {
        // Для захвата экрана пауза не применима, просто останавливаем
        Stop();
    }

    /// <summary>
    /// Остановить захват экрана
    /// </summary>
    public void Stop()
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (ViewModel != null)
            {
                ViewModel.IsCapturing = false;
            }
            // StopCapture is also called directly, so the source is released even if the handler
            // is not attached or the flag was already false; a second call finds null fields and
            // does nothing.
            StopCapture();
        });
    }

    /// <summary>
    /// Получить состояние захвата экрана
    /// </summary>
    public bool IsPlaying => ViewModel?.IsCapturing ?? false;

    #endregion
}
