using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using CallaVia.Studio.Localization;
using CallaVia.Studio.ScreenCapture;

namespace CallaVia.Studio.Controls;

/// <summary>
/// Full-screen picker content: shows the frozen screen of the current capture session, previews
/// the colour under the pointer, and reports the clicked colour; Escape or a right click reports
/// null. A click before any screen image exists asks for a new capture instead.
/// </summary>
internal sealed class ColorPickerWindow : UserControl
{
    private static readonly TimeSpan FrameTimeout = TimeSpan.FromSeconds(3);
    private readonly Image _image = new() { Stretch = Stretch.Fill };
    private readonly Border _swatch = new() { Width = 48, Height = 48, BorderThickness = new Thickness(2), BorderBrush = Brushes.White, IsVisible = false, IsHitTestVisible = false };
    private readonly TextBlock _status = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.White };
    private ColorCaptureSession? _session;

    public ColorPickerWindow()
    {
        Focusable = true;
        Cursor = new Cursor(StandardCursorType.Cross);
        Background = Brushes.Black;
        var canvas = new Canvas { IsHitTestVisible = false };
        canvas.Children.Add(_swatch);
        Content = new Grid { Children = { _image, _status, canvas } };
        _status.Text = LocalizationManager.Instance.Get("ColorPickerCapturing");
        AttachedToVisualTree += (_, _) =>
        {
            Focus();
            Attach(ColorCaptureSession.Current);
        };
        DetachedFromVisualTree += (_, _) => Attach(null);
    }

    internal event EventHandler? ColorCaptureRequested;

    internal event EventHandler<Color?>? ColorPicked;

    /// <summary>
    /// Captures one frame of the monitor that shows the screen into the session. Without a screen
    /// capture platform, a matching monitor or a frame within the timeout the session stays empty.
    /// </summary>
    internal static async Task CaptureScreenAsync(Screen screen, ColorCaptureSession session)
    {
        var platform = ScreenCapturePlatformLoader.Current;
        if (platform is null)
            return;
        var monitors = platform.CreateEnumerator().GetMonitors();
        var monitor = monitors.FirstOrDefault(candidate => candidate.DesktopX == screen.Bounds.X && candidate.DesktopY == screen.Bounds.Y)
            ?? monitors.FirstOrDefault(candidate => candidate.IsPrimary == screen.IsPrimary);
        if (monitor is null)
            return;
        using var engine = platform.CreateForMonitor(monitor);
        var frame = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnFrame(MappedBgraFrame mapped)
        {
            // The frame memory is valid only inside the callback, so the session copies it here.
            if (frame.Task.IsCompleted)
                return;
            session.SetFrame(mapped.DataPointer, mapped.Width, mapped.Height, mapped.RowPitch);
            frame.TrySetResult();
        }
        engine.FrameReady += OnFrame;
        try
        {
            engine.Start();
            await Task.WhenAny(frame.Task, Task.Delay(FrameTimeout));
        }
        finally
        {
            engine.FrameReady -= OnFrame;
            engine.Stop();
        }
    }

    private void Attach(ColorCaptureSession? session)
    {
        if (_session is not null)
            _session.FrameChanged -= OnFrameChanged;
        _session = session;
        if (_session is not null)
            _session.FrameChanged += OnFrameChanged;
        ShowFrame();
    }

    private void OnFrameChanged(object? sender, EventArgs e) => Dispatcher.UIThread.Post(ShowFrame);

    private void ShowFrame()
    {
        _image.Source = _session?.Image;
        _status.IsVisible = _image.Source is null;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var position = e.GetPosition(this);
        if (TryGetColor(position, out var color))
        {
            _swatch.Background = new SolidColorBrush(color);
            Canvas.SetLeft(_swatch, position.X + 16);
            Canvas.SetTop(_swatch, position.Y + 16);
            _swatch.IsVisible = true;
        }
        else
        {
            _swatch.IsVisible = false;
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        e.Handled = true;
        if (e.GetCurrentPoint(this).Properties.IsRightButtonPressed)
        {
            ColorPicked?.Invoke(this, null);
            return;
        }
        if (_image.Source is null)
        {
            ColorCaptureRequested?.Invoke(this, EventArgs.Empty);
            return;
        }
        if (TryGetColor(e.GetPosition(this), out var color))
            ColorPicked?.Invoke(this, color);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key != Key.Escape)
            return;
        e.Handled = true;
        ColorPicked?.Invoke(this, null);
    }

    /// <summary>Maps a point of this control onto the stretched frozen image.</summary>
    private bool TryGetColor(Point position, out Color color)
    {
        color = default;
        if (_session is not { Width: > 0, Height: > 0 } session || Bounds.Width <= 0 || Bounds.Height <= 0)
            return false;
        var x = (int)(position.X * session.Width / Bounds.Width);
        var y = (int)(position.Y * session.Height / Bounds.Height);
        return session.TryGetColor(x, y, out color);
    }
}
