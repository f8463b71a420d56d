/*
 * A chromeless, non-resizable black window tied to one monitor id. It hosts a ScenePreviewControl
 * wired to its own calibration overlay state. Both task completion sources complete when the
 * window's Closed event fires, which gives teardown code something to await.
 * IsNativeCloseRequested turns true as early as Closing. ShowOn sizes the window to a screen and
 * then switches it to full screen.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using CallaVia.Studio.Engine.Projection;

namespace CallaVia.Studio.Controls;

/// <summary>
/// Borderless full-screen window that shows the program scene on one monitor. The content is a
/// <see cref="ScenePreviewControl"/> in portable projection mode; the calibration overlay draws
/// on top of it.
/// </summary>
public sealed class ProjectionWindow : Window
{
    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiting code from running inline inside the Closed
    /// handler.
    /// </summary>
    private readonly TaskCompletionSource _nativeGpuRetirement = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _nativeWindowClosed = new(
        TaskCreationOptions.RunContinuationsAsynchronously);

    public ProjectionWindow(string monitorId)
    {
        MonitorId = monitorId;
        Title = monitorId;
        WindowDecorations = Avalonia.Controls.WindowDecorations.None;
        ShowInTaskbar = false;
        CanResize = false;
        Background = Avalonia.Media.Brushes.Black;
        Preview = new ScenePreviewControl();
        Content = Preview;
        CalibrationOverlay = new ProjectionCalibrationOverlayState();
        Preview.SetProjectionCalibrationOverlay(CalibrationOverlay);
        // Set at Closing, before Closed completes the two tasks.
        Closing += (_, _) => IsNativeCloseRequested = true;
        Closed += (_, _) =>
        {
            _nativeGpuRetirement.TrySetResult();
            _nativeWindowClosed.TrySetResult();
        };
    }

    public string MonitorId { get; }
    internal ScenePreviewControl Preview { get; }
    internal ProjectionCalibrationOverlayState CalibrationOverlay { get; }

    internal Task NativeGpuRetirement => _nativeGpuRetirement.Task;
    internal Task NativeWindowClosed => _nativeWindowClosed.Task;
    internal bool IsNativeCloseRequested { get; private set; }
    /// <summary>
    /// Stays true until Closed has fired, since only that handler completes the retirement task.
    /// </summary>
    internal bool IsNativeGpuReleasePending => !_nativeGpuRetirement.Task.IsCompleted;
    internal bool IsNativeOpeningComplete { get; private set; }

    internal void CompleteNativeOpening()
    {
        // Throws when called off the UI thread.
        Dispatcher.UIThread.VerifyAccess();
        IsNativeOpeningComplete = true;
    }

    /// <summary>Places the window over the whole screen and shows it.</summary>
    internal void ShowOn(Avalonia.Platform.Screen screen)
    {
        WindowStartupLocation = WindowStartupLocation.Manual;
        Position = screen.Bounds.Position;
        // Screen bounds are in physical pixels and Width is in device-independent units. For
        // example, a width of 3840 px at scaling 2 gives a Width of 1920.
        Width = screen.Bounds.Width / screen.Scaling;
        Height = screen.Bounds.Height / screen.Scaling;
        Show();
        // Full screen is set after Show, once the window already sits on the target screen.
        WindowState = WindowState.FullScreen;
    }
}
