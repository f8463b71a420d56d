/*
 * Keeps three scene buttons in step with a chromakey service, the teleprompter's view model and a
 * light-control view model. Each time the control joins the visual tree, it fetches these from
 * App.Services, subscribes to their change notifications and, for lights, starts a ten-second poll
 * of device states. Leaving the tree undoes all of this. Clicks and notifications all end in
 * RefreshSceneButtonStates, which sets each button's state classes and enabled flag from the
 * current service values.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Threading;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Services.CameraSources;
using CallaVia.Studio.Services.LightControl;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls.Layout;

public partial class SceneControlsToolbar : UserControl
{
    private ChromakeyControlService? _chromakey;
    private GlobalTeleprompterViewModel? _teleprompter;
    private LightControlViewModel? _lightControl;
    private DispatcherTimer? _lightRefreshTimer;

    public SceneControlsToolbar()
    {
        InitializeComponent();
    AttachedToVisualTree += OnAttachedToVisualTree;
        DetachedFromVisualTree += OnDetachedFromVisualTree;
    }

    /// <summary>
    /// Any lookup yields null when App.Services is null or lacks that service. That feature is then
    /// left unwired, and its button shows as off.
    /// </summary>
    private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs eventArgs)
    {
    _chromakey = App.Services?.GetService(typeof(ChromakeyControlService)) as ChromakeyControlService;
        _teleprompter = (App.Services?.GetService(typeof(Services.TeleprompterPlaybackController)) as Services.TeleprompterPlaybackController)?.ViewModel;
        _lightControl = App.Services?.GetService(typeof(LightControlViewModel)) as LightControlViewModel;
        if (_teleprompter is not null)
        {
            _teleprompter.PropertyChanged += OnTeleprompterPropertyChanged;
    }

    if (_chromakey is not null)
    {
        _chromakey.StateChanged += OnChromakeyStateChanged;
    }

        if (_lightControl is not null)
        {
            LightPopup.DataContext = _lightControl;
            _lightControl.StateChanged += OnLightStateChanged;
            _lightRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            _lightRefreshTimer.Tick += OnLightRefreshTick;
            _lightRefreshTimer.Start();
            // Runs one refresh at once, so device states are fetched without waiting ten seconds
            // for the first tick.
            OnLightRefreshTick(this, EventArgs.Empty);
        }

        RefreshSceneButtonStates();
    }

    /// <summary>
    /// Unsubscribing lets the services drop their references to this control. A later reattach
    /// resolves the services and subscribes again.
    /// </summary>
    private void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs eventArgs)
    {
        if (_lightRefreshTimer is not null)
        {
            _lightRefreshTimer.Stop();
            _lightRefreshTimer.Tick -= OnLightRefreshTick;
            _lightRefreshTimer = null;
        }

        if (_chromakey is not null)
        {
        _chromakey.StateChanged -= OnChromakeyStateChanged;
    }

        if (_lightControl is not null)
        {
            _lightControl.StateChanged -= OnLightStateChanged;
        }

        _chromakey = null;
        if (_teleprompter is not null)
        {
            _teleprompter.PropertyChanged -= OnTeleprompterPropertyChanged;
        }

        _teleprompter = null;
        _lightControl = null;
    }

    private void OnChromakeyClick(object? sender, RoutedEventArgs eventArgs)
    {
    _chromakey?.Toggle();
        RefreshSceneButtonStates();
    }

    private void OnTeleprompterProjectionClick(object? sender, RoutedEventArgs eventArgs)
    {
        _teleprompter?.ToggleProjectionVisibility();
        RefreshSceneButtonStates();
    }

    private void OnTeleprompterPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs eventArgs)
    {
        if (eventArgs.PropertyName == nameof(GlobalTeleprompterViewModel.IsProjectionEnabled))
        {
            // Posted to the UI thread so the button update runs there, whatever thread raised the
            // notification.
            Dispatcher.UIThread.Post(RefreshSceneButtonStates);
        }
    }

    private void OnLightClick(object? sender, RoutedEventArgs eventArgs)
    {
        // Refreshes first so the enabled check below sees current device states. A disabled light
        // button never toggles the popup.
        RefreshSceneButtonStates();
        if (!LightButton.IsEnabled)
        {
            return;
        }

        LightPopup.IsOpen = !LightPopup.IsOpen;
    }

    /// <summary>
    /// Skipped when no devices are listed. Failures are caught and logged under "Light" so that an
    /// exception does not escape this async void timer handler.
    /// </summary>
    private async void OnLightRefreshTick(object? sender, EventArgs eventArgs)
    {
        if (_lightControl is null || _lightControl.Devices.Count == 0)
        {
            return;
        }

        try
        {
            await _lightControl.RefreshDeviceStatesAsync();
        }
        catch (Exception exception)
        {
            DiagnosticsLogger.Error("Light", exception);
        }
    }

    private void OnChromakeyStateChanged(object? sender, EventArgs eventArgs)
    {
        Dispatcher.UIThread.Post(RefreshSceneButtonStates);
    }

    private void OnLightStateChanged(object? sender, EventArgs eventArgs)
    {
        Dispatcher.UIThread.Post(RefreshSceneButtonStates);
    }

    private void RefreshSceneButtonStates()
    {
            // The teleprompter button is disabled when its view model could not be resolved.
            SetBinaryState(ChromakeyButton, _chromakey?.IsEnabled ?? false);
        TeleprompterProjectionButton.IsEnabled = _teleprompter is not null;
        SetBinaryState(TeleprompterProjectionButton, _teleprompter?.IsProjectionEnabled ?? false);
        // Example: devices with IsOn true and null give an enabled button marked on. If every IsOn
        // is null, the button is disabled, both state classes are removed and the popup closes.
        SetBinaryState(LightButton, _lightControl?.Devices.Any(device => device.IsOn == true) ?? false);
        LightButton.IsEnabled = _lightControl?.Devices.Any(device => device.IsOn.HasValue) ?? false;
        if (!LightButton.IsEnabled)
        {
            LightButton.Classes.Remove("state-on");
            LightButton.Classes.Remove("state-off");
            LightPopup.IsOpen = false;
        }
    }

    /// <summary>
    /// Sets exactly one of the two classes, so a button is never marked both on and off.
    /// </summary>
    private static void SetBinaryState(Button button, bool enabled)
    {
        button.Classes.Set("state-on", enabled);
        button.Classes.Set("state-off", !enabled);
    }
}
