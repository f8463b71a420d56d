/*
 * Drives the touch diagnostic capture section of the gesture settings panel. Button clicks start
 * and stop the shared TouchInputDiagnosticCapture service, and a completion event, subscribed only
 * while the panel is in the visual tree, posts the saved file path back to the UI thread. Every
 * change ends in UpdateDiagnosticCaptureState, which re-reads IsCapturing and LastCapturePath and
 * decides which buttons, texts and result panel are shown.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Controls.Properties;

public partial class GestureSettingsPanel : UserControl
{
    public GestureSettingsPanel()
    {
        InitializeComponent();
        // Debug-only affordances: hidden in release builds so users don't see
        // test surfaces that aren't part of the supported feature set.
        TouchMenuTestCard.IsVisible = DebugOnlyFeatures.IsAvailable;
        DiagnosticsCard.IsVisible = DebugOnlyFeatures.IsAvailable;
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // The event is static, so subscribing on attach and unsubscribing on detach keeps it from
        // holding a detached panel alive. The refresh right after picks up a capture that was
        // started or finished while the panel was away.
        TouchInputDiagnosticCapture.CaptureCompleted += OnCaptureCompleted;
        UpdateDiagnosticCaptureState();
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        TouchInputDiagnosticCapture.CaptureCompleted -= OnCaptureCompleted;
        base.OnDetachedFromVisualTree(e);
    }

    private void OnStartDiagnosticCaptureClick(object? sender, RoutedEventArgs e)
    {
        TouchInputDiagnosticCapture.Start();
        UpdateDiagnosticCaptureState();
    }

    private async void OnStopDiagnosticCaptureClick(object? sender, RoutedEventArgs e)
    {
        // Disable the button while we wait so a double-tap doesn't try to
        // stop twice.
        StopDiagnosticCaptureButton.IsEnabled = false;
        await TouchInputDiagnosticCapture.StopAsync();
        StopDiagnosticCaptureButton.IsEnabled = true;
        // Re-reads the service after StopAsync completes, so Stop hides once IsCapturing turns
        // false.
        UpdateDiagnosticCaptureState();
    }

    private void OnOpenDiagnosticFolderClick(object? sender, RoutedEventArgs e)
    {
        new SystemService().OpenFolder(StudioDataPaths.LogsDirectory);
    }

    private void OnCaptureCompleted(object? sender, TouchInputDiagnosticCaptureCompletedEventArgs e)
    {
        // May fire off the UI thread — post to UI thread
        // before touching the TextBox.
        Dispatcher.UIThread.Post(() => ApplyCaptureCompleted(e.FilePath));
    }

    private void ApplyCaptureCompleted(string filePath)
    {
        DiagnosticPathTextBox.Text = filePath;
        UpdateDiagnosticCaptureState();
    }

    private void UpdateDiagnosticCaptureState()
    {
        var isCapturing = TouchInputDiagnosticCapture.IsCapturing;
        var lastPath = TouchInputDiagnosticCapture.LastCapturePath;

        StartDiagnosticCaptureButton.IsVisible = !isCapturing;
        StopDiagnosticCaptureButton.IsVisible = isCapturing;
        // For example, idle with no earlier path shows only the idle text, while idle with a path
        // shows the result panel and the folder button.
        DiagnosticIdleText.IsVisible = !isCapturing && lastPath is null;
        DiagnosticCapturingText.IsVisible = isCapturing;
        DiagnosticResultPanel.IsVisible = !isCapturing && lastPath is not null;
        OpenDiagnosticFolderButton.IsVisible = lastPath is not null;

        if (lastPath is not null)
        {
            // Refills the path after reattaching, when no completion event arrived for this panel.
            DiagnosticPathTextBox.Text = lastPath;
        }
    }
}
