/*
 * Edits the screen capture settings of a scene element: capture mode, frame rate, the monitor or
 * window to capture, and the window that receives input in monitor mode. It also shows target
 * discovery and live capture route status. The DataContext is a ScreenCaptureProperties. While the
 * panel is loaded, changes to that object are posted back to RebindToProperties, which resyncs
 * every control under _suppressModeChange so that changes made by the panel itself are not written
 * back. Monitor and window lists are enumerated on the thread pool. Generation counters make
 * results from async work and events that are no longer current get dropped after an unload or a
 * rebind.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.ScreenCapture;
using CallaVia.Studio.ScreenCapture.Models;

namespace CallaVia.Studio.Controls.Properties;

public partial class ScreenCapturePropertiesPanel : UserControl
{
    /// <summary>
    /// Set while the panel changes combo selections itself, so the selection handlers ignore those
    /// changes instead of writing them into the properties.
    /// </summary>
    private bool _suppressModeChange;
    private bool _isLoaded;
    private ScreenCaptureProperties? _boundProperties;
    private IScreenEnumerator? _enumerator;
    private bool _usesSystemPicker;
    private bool _monitorsRefreshing;
    private bool _windowsRefreshing;
    private bool _monitorsLoaded;
    private bool _windowsLoaded;
    /// <summary>
    /// Incremented on unload. An async refresh that captured an older value throws its result away.
    /// </summary>
    private int _discoveryGeneration;
    /// <summary>
    /// Kept so OnLoaded can apply the status again once resources can be resolved.
    /// </summary>
    private string? _discoveryStatusKey;
    /// <summary>
    /// Incremented whenever the route-status subscription changes. A posted route update from an
    /// older subscription is then ignored.
    /// </summary>
    private int _captureStatusGeneration;
    private CallaVia.Studio.Services.FrameSourceService? _captureStatusService;
    private SceneElement? _captureStatusElement;
    /// <summary>
    /// Kept so the exact delegate can be removed from ScreenCaptureRouteChanged on the next rebind.
    /// </summary>
    private Action<SceneElement, Core.CaptureRouteSnapshot>? _captureStatusHandler;
    private IDisposable? _captureStatusTextBinding;
    private ElementPropertiesViewModel? _selectionViewModel;
    /// <summary>
    /// _windows feeds both WindowsCombo and MonitorInputWindowsCombo, so one window refresh updates
    /// both lists.
    /// </summary>
    private readonly ObservableCollection<ScreenCaptureDevice> _monitors = new();
    private readonly ObservableCollection<CaptureWindow> _windows = new();

    /// <summary>
    /// Null whenever the DataContext is anything other than a ScreenCaptureProperties.
    /// </summary>
    private ScreenCaptureProperties? Props => DataContext as ScreenCaptureProperties;

    /// <summary>
    /// Passing null makes InitializeEnumerator fall back to ScreenCapturePlatformLoader.Current.
    /// </summary>
    public ScreenCapturePropertiesPanel() : this(null)
    {
    }

    internal ScreenCapturePropertiesPanel(IScreenCapturePlatform? platform)
    {
        InitializeComponent();
        InitializeEnumerator(platform);
        MonitorsCombo.ItemsSource = _monitors;
        WindowsCombo.ItemsSource = _windows;
        MonitorInputWindowsCombo.ItemsSource = _windows;
        DataContextChanged += OnDataContextChanged;
        // StretchCombo is looked up by name, and the panel still works if it is absent.
        if (this.FindControl<ComboBox>("StretchCombo") is { } stretch)
            stretch.ItemsSource = Helpers.DomainConverters.StretchOptions;
    }

    /// <summary>
    /// Sets _isLoaded first, because RefreshTargetsAsync and BindCaptureStatus do nothing while it
    /// is false.
    /// </summary>
    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        _isLoaded = true;
        // A status set before the panel was in a window could not find its text; it is set again.
        SetDiscoveryStatus(_discoveryStatusKey);
        AttachProperties(Props);
        RebindToProperties();
    }

    /// <summary>
    /// Clears _isLoaded and bumps the discovery generation before detaching. Pending refreshes and
    /// posted callbacks then see a stale state and drop their results.
    /// </summary>
    protected override void OnUnloaded(RoutedEventArgs e)
    {
        _isLoaded = false;
        _discoveryGeneration++;
        AttachSelectionViewModel(null);
        BindCaptureStatus(null, null);
        AttachProperties(null);
        base.OnUnloaded(e);
    }

    /// <summary>
    /// Changes before load are ignored, because OnLoaded picks up the DataContext current at that
    /// time.
    /// </summary>
    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (!_isLoaded)
            return;
        AttachProperties(Props);
        RebindToProperties();
    }

    /// <summary>
    /// Moves the PropertyChanged subscription to the new instance. Passing the already-bound
    /// instance is a no-op, so it is never subscribed twice.
    /// </summary>
    private void AttachProperties(ScreenCaptureProperties? properties)
    {
        if (ReferenceEquals(_boundProperties, properties))
            return;
        if (_boundProperties != null)
            _boundProperties.PropertyChanged -= OnBoundPropertiesChanged;
        _boundProperties = properties;
        if (_boundProperties != null)
            _boundProperties.PropertyChanged += OnBoundPropertiesChanged;
    }

    /// <summary>
    /// Each property change triggers a full rebind, posted to the UI thread. The posted call is
    /// skipped if the panel was unloaded or rebound to another properties object in the meantime.
    /// </summary>
    private void OnBoundPropertiesChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        var properties = sender as ScreenCaptureProperties;
        Dispatcher.UIThread.Post(() =>
        {
            if (_isLoaded && ReferenceEquals(_boundProperties, properties))
                RebindToProperties();
        });
    }

    private void RebindToProperties()
    {
        // Runs before the null check, so a stale capture status is cleared even when there is no
        // properties object.
        RebindCaptureStatus();
        var props = Props;
        if (props == null) return;
        _suppressModeChange = true;
        try
        {
            foreach (ComboBoxItem item in captureModeCombo.Items.OfType<ComboBoxItem>())
            {
                // CaptureMode 0 is monitor and 1 is window. Any other value leaves the combo
                // selection as it was. The same holds for TargetFps values other than 30 and 60
                // below.
                if ((item.Tag as string) == "Monitor" && props.CaptureMode == 0)
                    captureModeCombo.SelectedItem = item;
                else if ((item.Tag as string) == "Window" && props.CaptureMode == 1)
                    captureModeCombo.SelectedItem = item;
            }
            foreach (ComboBoxItem item in FpsCombo.Items.OfType<ComboBoxItem>())
            {
                if ((item.Tag as string) == "30" && props.TargetFps == 30)
                    FpsCombo.SelectedItem = item;
                else if ((item.Tag as string) == "60" && props.TargetFps == 60)
                    FpsCombo.SelectedItem = item;
            }
            // The target combos are cleared here, and RestoreSelection at the end picks the
            // persisted targets again.
            MonitorsCombo.SelectedItem = null;
            WindowsCombo.SelectedItem = null;
            MonitorInputWindowsCombo.SelectedItem = null;
        }
        finally
        {
            _suppressModeChange = false;
        }

        UpdatePanelVisibility(props.CaptureMode);
        // With the system picker no device id is needed. Otherwise a restart requires a non-blank
        // SelectedDeviceId.
        RestartCaptureButton.IsEnabled = _usesSystemPicker || !string.IsNullOrWhiteSpace(props.SelectedDeviceId);
        if (!_usesSystemPicker)
        {
            // Monitor mode also needs the window list, for the input-window combo. Each list is
            // loaded once here; later reloads come from the refresh buttons or a mode change.
            if (props.CaptureMode == 0 && !_monitorsLoaded)
                RefreshMonitors();
            if (props.CaptureMode == 0 && !_windowsLoaded)
                RefreshWindows();
            if (props.CaptureMode == 1 && !_windowsLoaded)
                RefreshWindows();
        }
        // Uses whatever lists are loaded now. A pending refresh calls RestoreSelection again when
        // its list arrives.
        RestoreSelection(props);
    }

    /// <summary>
    /// The selected element comes from the view model of the enclosing ElementPropertiesPanel.
    /// Subscribing to that view model makes a later selection change rebind the status.
    /// </summary>
    private void RebindCaptureStatus()
    {
        var contentPanel = this.FindAncestorOfType<ElementPropertiesPanel>();
        var selection = contentPanel?.DataContext as ElementPropertiesViewModel;
        AttachSelectionViewModel(selection);
        var service = App.Services?.GetService(typeof(CallaVia.Studio.Services.FrameSourceService))
            as CallaVia.Studio.Services.FrameSourceService;
        BindCaptureStatus(service, selection?.SelectedElement);
    }

    private void AttachSelectionViewModel(ElementPropertiesViewModel? selection)
    {
        if (ReferenceEquals(_selectionViewModel, selection))
            return;
        if (_selectionViewModel != null)
            _selectionViewModel.PropertyChanged -= OnSelectedElementChanged;
        _selectionViewModel = selection;
        if (_selectionViewModel != null)
            _selectionViewModel.PropertyChanged += OnSelectedElementChanged;
    }

    /// <summary>
    /// An empty property name means every property changed, so it also triggers a rebind.
    /// </summary>
    private void OnSelectedElementChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_isLoaded && ReferenceEquals(sender, _selectionViewModel) &&
            (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(ElementPropertiesViewModel.SelectedElement)))
            RebindCaptureStatus();
    }

    /// <summary>
    /// Must run on the UI thread, because VerifyAccess throws otherwise. If the panel is unloaded,
    /// the service is missing, the element is not a screen capture, or the element's properties are
    /// not this DataContext, both arguments become null and no status is shown.
    /// </summary>
    internal void BindCaptureStatus(
        CallaVia.Studio.Services.FrameSourceService? service,
        SceneElement? element)
    {
        Avalonia.Threading.Dispatcher.UIThread.VerifyAccess();
        if (!_isLoaded || service == null || element?.Type != ElementType.ScreenCapture ||
            !ReferenceEquals(element.Properties, Props))
        {
            service = null;
            element = null;
        }
        // The same service and element only re-read the current route, without resubscribing.
        if (ReferenceEquals(_captureStatusService, service) &&
            ReferenceEquals(_captureStatusElement, element))
        {
            ApplyCaptureStatus(service == null || element == null
                ? default
                : service.GetScreenCaptureRoute(element));
            return;
        }
        // Captured by the handler below, so a handler from an older subscription can tell it is
        // stale.
        var generation = ++_captureStatusGeneration;
        if (_captureStatusService != null && _captureStatusHandler != null)
            _captureStatusService.ScreenCaptureRouteChanged -= _captureStatusHandler;
        _captureStatusService = service;
        _captureStatusElement = element;
        _captureStatusHandler = null;
        ApplyCaptureStatus(default);
        if (service == null || element == null)
            return;
        // Filters events to this element. The service may raise the event on another thread, so
        // the update is posted to the UI thread when needed.
        void OnChanged(SceneElement changedElement, Core.CaptureRouteSnapshot snapshot)
        {
            if (!ReferenceEquals(changedElement, element))
                return;
            if (Dispatcher.UIThread.CheckAccess())
                ApplyIfCurrent();
            else
                Dispatcher.UIThread.Post(ApplyIfCurrent);
            // A posted update may run after unload or rebind. It is applied only if the
            // subscription, element and DataContext all still match the ones it was created for.
            void ApplyIfCurrent()
            {
                if (_isLoaded && generation == _captureStatusGeneration &&
                    ReferenceEquals(_captureStatusService, service) &&
                    ReferenceEquals(_captureStatusElement, element) &&
                    ReferenceEquals(Props, element.Properties))
                    ApplyCaptureStatus(snapshot);
            }
        }
        _captureStatusHandler = OnChanged;
        service.ScreenCaptureRouteChanged += _captureStatusHandler;
        // The route is read after subscribing, so a change raised in between still arrives through
        // the handler.
        ApplyCaptureStatus(service.GetScreenCaptureRoute(element));
    }

    private void ApplyCaptureStatus(Core.CaptureRouteSnapshot snapshot)
    {
        // Maps the route to a resource key. For example, Failed with Cancelled gives
        // ScreenCaptureStatusCancelled, Failed with any unlisted reason gives
        // ScreenCaptureStatusFailed, and statuses other than Starting, Active and Failed give
        // null, which hides the text.
        var key = snapshot.Status switch
        {
            CallaVia.Studio.Core.CaptureRouteStatus.Starting => "ScreenCaptureStatusStarting",
            CallaVia.Studio.Core.CaptureRouteStatus.Active => "ScreenCaptureStatusActive",
            CallaVia.Studio.Core.CaptureRouteStatus.Failed => snapshot.FallbackReason switch
            {
                CallaVia.Studio.Core.CaptureFallbackReason.PermissionDenied => "ScreenCaptureStatusPermissionDenied",
                CallaVia.Studio.Core.CaptureFallbackReason.Cancelled => "ScreenCaptureStatusCancelled",
                CallaVia.Studio.Core.CaptureFallbackReason.Unavailable => "ScreenCaptureStatusUnavailable",
                _ => "ScreenCaptureStatusFailed"
            },
            _ => null
        };
        // The old resource binding is disposed and the local value cleared, so no earlier text
        // remains. Binding through a dynamic resource makes the text follow later changes of that
        // resource.
        _captureStatusTextBinding?.Dispose();
        _captureStatusTextBinding = null;
        CaptureStatus.ClearValue(TextBlock.TextProperty);
        CaptureStatus.IsVisible = key != null;
        if (key != null)
            _captureStatusTextBinding = CaptureStatus.Bind(
                TextBlock.TextProperty,
                new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(key));
        // Detail appears only together with a status and only when it is not blank. It is also set
        // as the tooltip.
        var detail = key != null && !string.IsNullOrWhiteSpace(snapshot.Detail)
            ? snapshot.Detail
            : null;
        CaptureStatusDetail.Text = detail;
        CaptureStatusDetail.IsVisible = detail != null;
        ToolTip.SetTip(CaptureStatusDetail, detail);
    }

    /// <summary>
    /// The system picker hides both target panels. The enable-control buttons are shown only on
    /// Windows.
    /// </summary>
    private void UpdatePanelVisibility(int captureMode)
    {
        if (MonitorPanel != null) MonitorPanel.IsVisible = !_usesSystemPicker && captureMode == 0;
        if (WindowPanel != null) WindowPanel.IsVisible = !_usesSystemPicker && captureMode == 1;
        SystemPickerPanel.IsVisible = _usesSystemPicker;
        EnableWindowControlButton.IsVisible = OperatingSystem.IsWindows();
        EnableMonitorControlButton.IsVisible = OperatingSystem.IsWindows();
    }

    /// <summary>
    /// Any tag other than "Window" selects monitor mode (0). Monitor mode reloads both lists,
    /// because its input-window combo uses the window list.
    /// </summary>
    private void OnCaptureModeChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_suppressModeChange) return;
        if (sender is ComboBox combo && combo.SelectedItem is ComboBoxItem item)
        {
            var tag = item.Tag as string;
            if (tag != null && Props is { } props)
            {
                props.CaptureMode = tag == "Window"
                    ? 1
                    : 0;
                UpdatePanelVisibility(props.CaptureMode);
                if (props.CaptureMode == 1)
                    RefreshWindows();
                else
                {
                    RefreshMonitors();
                    RefreshWindows();
                }
            }
        }
    }

    /// <summary>
    /// Index 1 maps to 60 fps. Any other index, including -1 when the selection is cleared, maps to
    /// 30.
    /// </summary>
    private void OnFpsChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_suppressModeChange) return;
        if (sender is ComboBox combo && Props is { } props)
            props.TargetFps = combo.SelectedIndex == 1 ? 60 : 30;
    }

    private void OnMonitorSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (_suppressModeChange) return;
        if (sender is ComboBox combo && combo.SelectedItem is ScreenCaptureDevice device && Props is { } props)
            props.SelectedDeviceId = device.Id;
    }

    /// <summary>
    /// A picked window is not stored directly. It goes through the frame source service, and if the
    /// service refuses, the combo reverts to the persisted window.
    /// </summary>
    private void OnWindowSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (_suppressModeChange) return;
        if (sender is ComboBox combo && combo.SelectedItem is CaptureWindow window &&
            Props is { } props && !TryApplyCurrentWindowSelection(props, window))
        {
            RestoreWindowComboAfterRejectedSelection(combo, props);
        }
    }

    /// <summary>
    /// Same pattern for the monitor-mode input window. A refused choice reverts to the window
    /// matching InputWindowId.
    /// </summary>
    private void OnMonitorInputWindowSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (!_suppressModeChange && sender is ComboBox combo &&
            combo.SelectedItem is CaptureWindow window && Props is { } props &&
            !TryApplyMonitorInputWindowSelection(props, window))
        {
            RestoreMonitorInputWindowCombo(combo, props);
        }
    }

    /// <summary>
    /// Re-submits the current combo choice to the service. The result is not used.
    /// </summary>
    private void OnEnableMonitorControlClick(object? sender, RoutedEventArgs e)
    {
        if (Props is { } props && MonitorInputWindowsCombo.SelectedItem is CaptureWindow window)
            TryApplyMonitorInputWindowSelection(props, window);
    }

    /// <summary>
    /// Applies only in monitor mode, and only when the selected element owns these properties.
    /// Returns false when no FrameSourceService is registered.
    /// </summary>
    private bool TryApplyMonitorInputWindowSelection(
        ScreenCaptureProperties properties,
        CaptureWindow window)
    {
        var selectedElement =
            (this.FindAncestorOfType<ElementPropertiesPanel>()?.DataContext
                as ElementPropertiesViewModel)?.SelectedElement;
        if (selectedElement is not null &&
            ReferenceEquals(selectedElement.Properties, properties) &&
            properties.CaptureMode == 0)
        {
            return App.Services?.GetService(typeof(CallaVia.Studio.Services.FrameSourceService))
                is CallaVia.Studio.Services.FrameSourceService service &&
                service.TrySelectCaptureInputWindow(selectedElement, window);
        }

        return false;
    }

    private void RestoreMonitorInputWindowCombo(
        ComboBox combo,
        ScreenCaptureProperties properties)
    {
        // Reverting under the suppress flag stops the revert from re-entering
        // OnMonitorInputWindowSelected. The combo ends up empty if InputWindowId matches no window
        // or several.
        _suppressModeChange = true;
        try
        {
            combo.SelectedItem = ResolvePersistedWindowSelection(
                _windows,
                properties.InputWindowId);
        }
        finally
        {
            _suppressModeChange = false;
        }
    }

    private void OnEnableWindowControlClick(object? sender, RoutedEventArgs e)
    {
        if (Props is { } props && WindowsCombo.SelectedItem is CaptureWindow window)
            TryApplyCurrentWindowSelection(props, window);
    }

    /// <summary>
    /// Any refusal or exception from the system picker request is shown as
    /// ScreenCaptureSelectionUnavailable.
    /// </summary>
    private void OnSystemPickerClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            var contentPanel = this.FindAncestorOfType<ElementPropertiesPanel>();
            var selectedElement = (contentPanel?.DataContext as ElementPropertiesViewModel)?.SelectedElement;
            if (selectedElement != null && ReferenceEquals(selectedElement.Properties, Props) &&
                App.Services?.GetService(typeof(CallaVia.Studio.Services.FrameSourceService)) is
                CallaVia.Studio.Services.FrameSourceService service &&
                service.TrySelectCaptureWithSystemPicker(selectedElement))
            {
                return;
            }
            SetDiscoveryStatus("ScreenCaptureSelectionUnavailable");
        }
        catch (Exception)
        {
            SetDiscoveryStatus("ScreenCaptureSelectionUnavailable");
        }
    }

    private bool TryApplyCurrentWindowSelection(ScreenCaptureProperties props, CaptureWindow window)
    {
        var contentPanel = this.FindAncestorOfType<ElementPropertiesPanel>();
        var selectedElement = (contentPanel?.DataContext as ElementPropertiesViewModel)?.SelectedElement;
        var service = App.Services?.GetService(typeof(CallaVia.Studio.Services.FrameSourceService))
            as CallaVia.Studio.Services.FrameSourceService;
        // Without a service the delegate stays null, so TryApplyExplicitWindowSelection returns
        // false.
        Func<SceneElement, CaptureWindow, bool>? selectWindow =
            service == null ? null : service.TrySelectCaptureWindow;
        return TryApplyExplicitWindowSelection(
            selectedElement,
            props,
            window,
            selectWindow);
    }

    private void RestoreWindowComboAfterRejectedSelection(ComboBox combo, ScreenCaptureProperties props)
    {
        _suppressModeChange = true;
        try
        {
            // Reverts to the window whose key equals SelectedDeviceId, or to no selection if none
            // or several match.
            combo.SelectedItem = ResolvePersistedWindowSelection(_windows, props.SelectedDeviceId);
        }
        finally
        {
            _suppressModeChange = false;
        }
    }

    private void OnRefreshMonitorsClick(object? sender, RoutedEventArgs e) => RefreshMonitors();

    private void OnRefreshWindowsClick(object? sender, RoutedEventArgs e) => RefreshWindows();

    private void OnRestartCaptureClick(object? sender, RoutedEventArgs e)
    {
        // In window mode without the system picker, a restart needs a window picked in the combo.
        // Otherwise the selected window, or null, is passed to the service.
        if (!_usesSystemPicker && Props?.CaptureMode == 1 &&
            WindowsCombo.SelectedItem is not CaptureWindow)
        {
            SetDiscoveryStatus("ScreenCaptureWindowSelectionRequired");
            return;
        }
        try
        {
            var contentPanel = this.FindAncestorOfType<ElementPropertiesPanel>();
            var selectedElement = (contentPanel?.DataContext as ElementPropertiesViewModel)?.SelectedElement;
            if (selectedElement != null && ReferenceEquals(selectedElement.Properties, Props) &&
                App.Services?.GetService(typeof(CallaVia.Studio.Services.FrameSourceService)) is
                CallaVia.Studio.Services.FrameSourceService service &&
                service.TryRestartScreenCapture(
                    selectedElement,
                    WindowsCombo.SelectedItem as CaptureWindow))
            {
                return;
            }
            SetDiscoveryStatus("ScreenCaptureSelectionUnavailable");
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("ScreenCapturePropertiesPanel", $"Capture restart request failed: {ex}");
            SetDiscoveryStatus("ScreenCaptureSelectionUnavailable");
        }
    }

    /// <summary>
    /// Fire and forget: RefreshTargetsAsync catches and logs its own exceptions.
    /// </summary>
    private void RefreshMonitors() => _ = RefreshTargetsAsync(false);
    private void RefreshWindows() => _ = RefreshTargetsAsync(true);

    /// <summary>
    /// Each list has its own busy flag. Monitors and windows can therefore load at the same time,
    /// while a second refresh of a list that is already loading returns at once. Status messages
    /// are shown only for the list that matches the current mode: windows for mode 1, monitors for
    /// mode 0.
    /// </summary>
    private async Task RefreshTargetsAsync(bool windows)
    {
        if (_enumerator == null || _usesSystemPicker || !_isLoaded ||
            (windows ? _windowsRefreshing : _monitorsRefreshing))
            return;

        var generation = _discoveryGeneration;
        if (windows) _windowsRefreshing = true; else _monitorsRefreshing = true;
        if (Props?.CaptureMode == (windows
            ? 1
            : 0))
            SetDiscoveryStatus("ScreenCaptureDiscoveryLoading");
        try
        {
            if (windows)
            {
                // Enumeration runs on the thread pool. The await resumes on the UI thread's
                // context, where the result is dropped if the panel was unloaded meanwhile.
                var windowsList = await Task.Run(_enumerator.GetWindows);
                if (!_isLoaded || generation != _discoveryGeneration) return;
                // Clearing a list that is the ItemsSource changes the combo selection. The
                // suppress flag keeps those selection events from writing into the properties.
                _suppressModeChange = true;
                _windows.Clear();
                foreach (var window in windowsList) _windows.Add(window);
                _windowsLoaded = true;
            }
            else
            {
                var monitors = await Task.Run(_enumerator.GetMonitors);
                if (!_isLoaded || generation != _discoveryGeneration) return;
                _suppressModeChange = true;
                _monitors.Clear();
                foreach (var monitor in monitors) _monitors.Add(monitor);
                _monitorsLoaded = true;
            }

            if (Props is { } props)
            {
                RestoreSelection(props);
                // In monitor mode with no stored device, ResolveMonitor is asked with the empty
                // id, and the monitor it returns, if any, becomes the stored device.
                if (!windows && props.CaptureMode == 0 &&
                    string.IsNullOrEmpty(props.SelectedDeviceId))
                {
                    var resolved = CaptureTargetMatcher.ResolveMonitor(_monitors, props.SelectedDeviceId);
                    if (resolved is not null) props.SelectedDeviceId = resolved.Id;
                }
            }
            // An empty list shows ScreenCaptureDiscoveryEmpty. A non-empty one clears the status.
            if (Props?.CaptureMode == (windows
                ? 1
                : 0))
                SetDiscoveryStatus((windows ? _windows.Count : _monitors.Count) == 0
                    ? "ScreenCaptureDiscoveryEmpty"
                    : null);
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error(
                "ScreenCapturePropertiesPanel",
                $"Capture target discovery failed: windows={windows}, exception={ex}");
            if (_isLoaded && generation == _discoveryGeneration &&
                Props?.CaptureMode == (windows
                    ? 1
                    : 0))
                SetDiscoveryStatus("ScreenCaptureDiscoveryFailed");
        }
        finally
        {
            // Cleared here even on an early return, so the panel never stays suppressed.
            _suppressModeChange = false;
            if (windows) _windowsRefreshing = false; else _monitorsRefreshing = false;
            // Example: unloading during enumeration bumps the generation from 0 to 1. The reload's
            // own refresh then returns early because the busy flag is still set, and the first run
            // discards its result. This retry loads the list for the reloaded panel.
            if (_isLoaded && generation != _discoveryGeneration &&
                Props?.CaptureMode == (windows
                    ? 1
                    : 0))
                _ = RefreshTargetsAsync(windows);
        }
    }

    private void SetDiscoveryStatus(string? resourceKey)
    {
        // The key is kept even when its text cannot be resolved yet. TryFindResource needs the
        // control in a resource tree, which is why OnLoaded applies the status again.
        _discoveryStatusKey = resourceKey;
        DiscoveryStatus.IsVisible = resourceKey != null;
        DiscoveryStatus.Text = resourceKey != null && this.TryFindResource(resourceKey, out var text)
            ? text as string
            : null;
    }

    /// <summary>
    /// Re-selects the persisted targets without the selection handlers firing. The input-window
    /// combo is restored even when no device id is stored.
    /// </summary>
    private void RestoreSelection(ScreenCaptureProperties props)
    {
        _suppressModeChange = true;
        try
        {
            MonitorsCombo.SelectedItem = null;
            WindowsCombo.SelectedItem = null;
            MonitorInputWindowsCombo.SelectedItem = ResolvePersistedWindowSelection(
                _windows,
                props.InputWindowId);
            if (string.IsNullOrEmpty(props.SelectedDeviceId))
                return;

            if (props.CaptureMode == 0)
            {
                var monitor = CaptureTargetMatcher.ResolveMonitor(_monitors, props.SelectedDeviceId);
                if (monitor is not null)
                {
                    MonitorsCombo.SelectedItem = monitor;
                    // ResolveMonitor may match a monitor whose Id differs from the stored one.
                    // Storing the canonical Id triggers one more posted rebind, which then finds
                    // equal ids and writes nothing.
                    if (!string.Equals(props.SelectedDeviceId, monitor.Id, StringComparison.Ordinal))
                        props.SelectedDeviceId = monitor.Id;
                }
            }
            else
            {
                // In window mode, an unmatched or ambiguous id leaves the window combo empty.
                CaptureWindow? saved = ResolvePersistedWindowSelection(_windows, props.SelectedDeviceId);
                if (saved is not null) WindowsCombo.SelectedItem = saved;
            }
        }
        finally
        {
            _suppressModeChange = false;
        }
    }

    /// <summary>
    /// Compares each window's key to the stored id by ordinal comparison. It returns null for a
    /// blank id, for no match, or for two or more matches, so two windows sharing a key select
    /// nothing. A null list throws.
    /// </summary>
    internal static CaptureWindow? ResolvePersistedWindowSelection(
        IReadOnlyList<CaptureWindow> windows,
        string? selectedDeviceId)
    {
        ArgumentNullException.ThrowIfNull(windows);
        if (string.IsNullOrWhiteSpace(selectedDeviceId))
            return null;

        CaptureWindow? match = null;
        foreach (var window in windows)
        {
            if (!string.Equals(
                CaptureTargetMatcher.WindowKey(window),
                selectedDeviceId,
                StringComparison.Ordinal))
            {
                continue;
            }

            if (match is not null)
                return null;
            match = window;
        }
        return match;
    }

    /// <summary>
    /// Null props or window throw even when there is no element. The delegate is called last, so
    /// the service is contacted only when the element owns these properties, is a screen capture
    /// and is in window mode.
    /// </summary>
    internal static bool TryApplyExplicitWindowSelection(
        SceneElement? selectedElement,
        ScreenCaptureProperties props,
        CaptureWindow window,
        Func<SceneElement, CaptureWindow, bool>? selectWindow)
    {
        ArgumentNullException.ThrowIfNull(props);
        ArgumentNullException.ThrowIfNull(window);
        return selectedElement != null &&
            ReferenceEquals(selectedElement.Properties, props) &&
            selectedElement.Type == ElementType.ScreenCapture &&
            props.CaptureMode == 1 &&
            selectWindow != null &&
            selectWindow(selectedElement, window);
    }

    /// <summary>
    /// Runs from the constructor. A null platform leaves no enumerator and no system picker, and
    /// shows ScreenCaptureSelectionUnavailable. Failures are logged and shown the same way.
    /// </summary>
    private void InitializeEnumerator(IScreenCapturePlatform? platform)
    {
        try
        {
            platform ??= ScreenCapturePlatformLoader.Current;
            _usesSystemPicker = platform?.UsesSystemPicker ?? false;
            _enumerator = platform?.CreateEnumerator();
            if (platform == null)
                SetDiscoveryStatus("ScreenCaptureSelectionUnavailable");
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("ScreenCapturePropertiesPanel", $"Capture enumerator initialization failed: {ex}");
            SetDiscoveryStatus("ScreenCaptureSelectionUnavailable");
        }
    }
}
