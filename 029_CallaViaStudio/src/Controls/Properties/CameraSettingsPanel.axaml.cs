/*
 * Code-behind for a camera settings panel that starts hardware control initialization, forwards
 * frame-rate choices to the view model, and lets the user pick chroma key, color key or background
 * colors from the screen. The three picker handlers share the _isColorPicking flag through
 * TryBeginColorPicking and CompleteColorPicking, so in this panel a second pick is refused while
 * one is open. PickColorAsync shows a borderless full-screen window hosting ColorPickerWindow,
 * captures the primary screen into a ColorCaptureSession, and waits until a color is picked or the
 * window closes. Preset buttons write fixed RGB values straight into the view model's effects.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Chrome;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Microsoft.Extensions.DependencyInjection;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Services.AiImages;
using CallaVia.Studio.ViewModels;
using Avalonia;

namespace CallaVia.Studio.Controls.Properties;

public partial class CameraSettingsPanel : UserControl
{ 
    /// <summary>
    /// Raised when a pick begins; each raise is matched by ColorPickingCompleted, because every
    /// picker calls CompleteColorPicking in a finally block.
    /// </summary>
    public event EventHandler? ColorPickingStarted;
    public event EventHandler? ColorPickingCompleted;

    /// <summary>
    /// True from a successful TryBeginColorPicking until CompleteColorPicking.
    /// </summary>
    private bool _isColorPicking;

	public CameraSettingsPanel()
	{
		InitializeComponent();
        // InitializeComponent must run first, because the named section has to exist before it can
        // be moved.
        MoveHardwareSettingsToBottom();
        AttachedToVisualTree += OnControlsAttached;
        DataContextChanged += OnControlsContextChanged;
	}

    /// <summary>
    /// The returned initialization task is not awaited, so its result and any fault are not
    /// observed here.
    /// </summary>
    private void OnControlsAttached(object? sender, VisualTreeAttachmentEventArgs args)
    {
        (DataContext as CameraSettingsViewModel)?.InitializeHardwareControlsAsync();
    }

    private void OnControlsContextChanged(object? sender, EventArgs args)
    {
        // A data-context change before the panel has a top level is skipped. OnControlsAttached
        // starts initialization once the panel is attached.
        if (TopLevel.GetTopLevel(this) is null)
        {
            return;
        }
        (DataContext as CameraSettingsViewModel)?.InitializeHardwareControlsAsync();
    }

    private void MoveHardwareSettingsToBottom()
    {
        // A parent that is not a StackPanel leaves the layout unchanged. Removing and re-adding
        // places the section at the last child index.
        if (HardwareSettingsSection.Parent is not StackPanel desktopControls) return;
        desktopControls.Children.Remove(HardwareSettingsSection);
        desktopControls.Children.Add(HardwareSettingsSection);
    }

    private void OnFrameRateSelectionChanged(object? sender, SelectionChangedEventArgs args)
    {
        // SelectedIndex is -1 when nothing is selected, for example after the items are cleared.
        // The view model then keeps its previous index.
        if (sender is not ComboBox comboBox || comboBox.SelectedIndex < 0)
        {
            return;
        }

        if (DataContext is CameraSettingsViewModel vm)
        {
            vm.SelectedFrameRateIndex = comboBox.SelectedIndex;
        }
    }

    /// <summary>
    /// The handler is async void, so an exception rethrown by PickColorAsync escapes only after the
    /// finally block has restored the effect and cleared the pick flag.
    /// </summary>
    private async void OnChromaKeyPickerClick(object? sender, RoutedEventArgs e)
    {
        var owningViewModel = DataContext as CameraSettingsViewModel;
        var owningElement = owningViewModel?.BoundElement;
        // The element is captured now so the callback can tell whether the view model was rebound
        // while the overlay was open.
        if (owningViewModel is null || owningElement is null) return;
        if (!TryBeginColorPicking()) return;

        var effects = owningViewModel.Effects;
        // Chroma key is switched off while picking and restored to this saved value in finally,
        // whether the pick succeeds, is cancelled or throws.
        var wasEnabled = effects.EnableChromakey;
        effects.EnableChromakey = false;
        try
        {
            await PickColorAsync(
                owningElement,
                color =>
                {
                    // If BoundElement changed during the pick, the color is dropped instead of
                    // being written to the effects of a different element.
                    if (!ReferenceEquals(owningViewModel.BoundElement, owningElement))
                    {
                        return;
                    }
                    effects.ChromakeyColor = color;
                },
                sender as Button);
        }
        finally
        {
            effects.EnableChromakey = wasEnabled;
            CompleteColorPicking();
        }
    }

    /// <summary>
    /// Same flow as the chroma key picker, but no effect is disabled, so nothing needs restoring.
    /// </summary>
    private async void OnBackgroundPickerClick(object? sender, RoutedEventArgs e)
    {
        var owningViewModel = DataContext as CameraSettingsViewModel;
        var owningElement = owningViewModel?.BoundElement;
        if (owningViewModel is null || owningElement is null) return;
        if (!TryBeginColorPicking()) return;
        try
        {
            await PickColorAsync(
                owningElement,
                color =>
                {
                    if (!ReferenceEquals(owningViewModel.BoundElement, owningElement))
                    {
                        return;
                    }
                    owningViewModel.CameraBackground.Color = color;
                },
                sender as Button);
        }
        finally
        {
            CompleteColorPicking();
        }
    }

    private void OnSelectBackgroundImageClick(object? sender, RoutedEventArgs e)
    {
		// Both services come from App.Services. If either is missing, the click does nothing.
		var launcher = App.Services?.GetService<AiImagePickerLauncher>();
        var backgroundService = App.Services?.GetService<Services.CameraBackgroundService>();
        if (launcher is null || backgroundService is null) return;

        // Prefers the window hosting this panel and falls back to the desktop main window. Under
        // other application lifetimes the owner can be null.
        var owner = TopLevel.GetTopLevel(this) as Window
            ?? (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

        launcher.OpenForCameraBackground(backgroundService, owner);
    }

    private async void OnColorKeyPickerClick(object? sender, RoutedEventArgs e)
    {
        var owningViewModel = DataContext as CameraSettingsViewModel;
        var owningElement = owningViewModel?.BoundElement;
        if (owningViewModel is null || owningElement is null) return;
        // Color key follows the chroma key pattern: it is disabled, then restored in finally, and
        // a pick after rebinding is ignored.
        if (!TryBeginColorPicking()) return;

        var effects = owningViewModel.Effects;
        var wasEnabled = effects.EnableColorKey;
        effects.EnableColorKey = false;
        try
        {
            await PickColorAsync(
                owningElement,
                color =>
                {
                    if (!ReferenceEquals(owningViewModel.BoundElement, owningElement))
                    {
                        return;
                    }
                    effects.ColorKeyColor = color;
                },
                sender as Button);
        }
        finally
        {
            effects.EnableColorKey = wasEnabled;
            CompleteColorPicking();
        }
    }

    /// <summary>
    /// Returns false without raising ColorPickingStarted when a pick is already open, so the
    /// calling handler exits before it touches any effect.
    /// </summary>
    private bool TryBeginColorPicking()
    {
        if (_isColorPicking)
        {
            return false;
        }

        _isColorPicking = true;
        ColorPickingStarted?.Invoke(this, EventArgs.Empty);
        return true;
    }

    private void CompleteColorPicking()
    {
        // Calling it again without an open pick raises nothing.
        if (!_isColorPicking)
        {
            return;
        }

        _isColorPicking = false;
        ColorPickingCompleted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The task source resolves only once. ColorPicked sets the color before calling Close, so the
    /// null from the Closed handler is ignored, while closing without a pick yields null and
    /// onColorPicked is skipped.
    /// </summary>
    private async Task PickColorAsync(SceneElement cameraElement, Action<Color> onColorPicked, Button? button = null)
    {
        // 全局拾取：创建全屏覆盖窗口
        var tcs = new TaskCompletionSource<Color?>();
        var captureSession = new ColorCaptureSession();

        var overlayWindow = new Window
        {
            CanResize = false,
            CanMaximize = false,
            CanMinimize = false,
            WindowDecorations = WindowDecorations.None
        };

        try
        {
            // 第一阶段：冻结屏幕截图
            overlayWindow.Position = new Avalonia.PixelPoint(0, 0);
            overlayWindow.WindowState = WindowState.FullScreen;
            overlayWindow.WindowStartupLocation = WindowStartupLocation.Manual;

            // 使用 OnOpened 确保窗口已经确定了屏幕大小
            overlayWindow.Opened += async (s, e) => {
                // Without a primary screen the pick ends at once with null and the overlay closes.
                var screen = overlayWindow.Screens.Primary;
                if (screen == null) {
                    tcs.TrySetResult(null);
                    overlayWindow.Close();
                    return;
                }
                await ColorPickerWindow.CaptureScreenAsync(screen, captureSession);
            };

            var pickerControl = new ColorPickerWindow();
            pickerControl.ColorCaptureRequested += async (sender, e) =>
            {
                // Recapture requests that arrive while no primary screen is available are ignored.
                var screen = overlayWindow.Screens.Primary;
                if (screen == null) return; // 截图尚未就绪,忽略重采样
                await ColorPickerWindow.CaptureScreenAsync(screen, captureSession);
            };
            pickerControl.ColorPicked += (sender, pickedColor) =>
            {
                tcs.TrySetResult(pickedColor);
                overlayWindow.Close();
            };

            // Closing the overlay without a pick completes the task with null.
            overlayWindow.Closed += (sender, e) => tcs.TrySetResult(null);

            overlayWindow.Content = pickerControl;
            overlayWindow.Show();

            if (button?.Parent is Panel parentPanel && parentPanel.Background == null)
            {
                parentPanel.Background = Brushes.Transparent;
            }

            var result = await tcs.Task;
            // On the normal path the session is disposed before the callback runs. The catch block
            // disposes it on failure and rethrows.
            captureSession.Dispose();
            if (result.HasValue)
            {
                onColorPicked(result.Value);
            }
        }
        catch
        {
            captureSession.Dispose();
            throw;
        }
    }

    private void OnChromakeyPresetGreenClick(object? sender, RoutedEventArgs e)
    {
        SetChromakeyColor(0, 255, 0);
    }

    private void OnChromakeyPresetBlueClick(object? sender, RoutedEventArgs e)
    {
        SetChromakeyColor(0, 0, 255);
    }

    private void OnChromakeyPresetMagentaClick(object? sender, RoutedEventArgs e)
    {
        SetChromakeyColor(255, 0, 255);
    }

    /// <summary>
    /// Unlike the pickers, the presets do not check BoundElement or the pick flag. They do nothing
    /// only when DataContext is not a CameraSettingsViewModel.
    /// </summary>
    private void SetChromakeyColor(byte r, byte g, byte b)
    {
        if (DataContext is CameraSettingsViewModel vm)
        {
            vm.Effects.ChromakeyColor = Color.FromRgb(r, g, b);
        }
    }

    private void OnColorKeyPresetGreenClick(object? sender, RoutedEventArgs e)
    {
        SetColorKeyColor(0, 255, 0);
    }

    private void OnColorKeyPresetBlueClick(object? sender, RoutedEventArgs e)
    {
        SetColorKeyColor(0, 0, 255);
    }

    private void OnColorKeyPresetMagentaClick(object? sender, RoutedEventArgs e)
    {
        SetColorKeyColor(255, 0, 255);
    }

    /// <summary>
    /// Mirrors SetChromakeyColor but writes ColorKeyColor. For example, the magenta preset sets
    /// (255, 0, 255).
    /// </summary>
    private void SetColorKeyColor(byte r, byte g, byte b)
    {
        if (DataContext is CameraSettingsViewModel vm)
        {
            vm.Effects.ColorKeyColor = Color.FromRgb(r, g, b);
        }
    }
}
