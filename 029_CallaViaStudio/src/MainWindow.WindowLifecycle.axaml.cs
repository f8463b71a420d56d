/*
 * Routes window-level keyboard and mouse input to the key binding service unless a workspace host,
 * an active canvas gesture or a text field claims it first. When the window loads it runs startup
 * in a fixed order: input and notification hooks, account checks, the workspace, scene preview,
 * recorder, scenarios, panel size persistence, canvas event wiring, touch calibration, kiosk
 * entry, projections and an update check. Startup stops early if shutdown begins, which it detects
 * through _terminalCanvasShutdownStarted and _lifetimeCancellation. Closing the window is vetoed
 * until the user confirms, and confirmation starts application shutdown instead of letting the
 * close go through. Shutdown then prepares outputs and projections, closes workspaces, detaches
 * the preview and finally sets _exitConfirmed so the next closing event completes.
 */
using System;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Material.Icons;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Reactive;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;
using CallaVia.Studio.Controls;
using CallaVia.Studio.Controls.Dialogs;
using CallaVia.Studio.Models;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.Input;
using CallaVia.Studio.Services.Notifications;
using CallaVia.Studio.Localization;
using CallaVia.Studio.ViewModels;
using CallaVia.Studio.Mcp;
using CallaVia.Studio.Domain.Input;
using CallaVia.Studio.Domain.Presentation;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Auth;

namespace CallaVia.Studio;

public partial class MainWindow
{
    /// <summary>
    /// Checks run in priority order: the blocking guards first, then tab cycling, then text entry,
    /// then the touch-menu test shortcut, and only then application-scope bindings. Keys nothing
    /// consumes go to base, so default control handling still applies.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // While a workspace host is visible or the canvas is in a gesture, nothing should
        // switch slides or fire shortcuts behind them.
        if (e.Handled || WorkspaceHost.IsVisible || SceneNavigator?.GetCurrentSceneCanvas() is
            { HasActiveGesture: true })
        {
            // Handing the event to base, rather than just returning, keeps Avalonia's own key
            // handling for the host or the canvas.
            base.OnKeyDown(e);
            return;
        }

        // Ctrl+Tab/Ctrl+Shift+Tab cycles the open tabs (browsers do), inside text fields too.
        if (ProjectTabsControl.TryResolveCycleDirection(e.Key, e.KeyModifiers, out var reverse))
        {
            e.Handled = true;
            // Handled is set before the async work starts so the key does not also reach default
            // handling; the discarded task cannot fault because ActivateAdjacentDocumentAsync
            // catches everything.
            _ = ActivateAdjacentDocumentAsync(reverse);
            return;
        }

        // Text entry must keep its own controls. The canonical Ctrl+S document binding is the
        // only app-level shortcut exempted from that text-entry boundary.
        if (KeyboardShortcutInputGuard.IsTextEntry(e.Source, FocusManager?.GetFocusedElement()))
        {
            // Inside text entry only the document save binding can fire; the other arguments are
            // the same gate used for normal bindings plus whether the OS is macOS.
            if (KeyboardShortcutInputGuard.TryDispatchDocumentSaveShortcut(
                viewModel.KeyBindingService,
                e.Key,
                e.KeyModifiers,
                CanExecuteKeyBindingAction,
                OperatingSystem.IsMacOS()))
            {
                e.Handled = true;
            }
            else
            {
                base.OnKeyDown(e);
            }

            return;
        }

        // When the touch-menu test shortcut consumes the key, the method returns without calling
        // base.
        if (TryHandleTouchMenuTestShortcut(e))
        {
            return;
        }

        // Only application-scope bindings are tried here, with CanExecuteKeyBindingAction deciding
        // whether a matched action may run.
        if (viewModel.KeyBindingService.HandleKeyPress(e.Key, e.KeyModifiers, CanExecuteKeyBindingAction, KeyBindingScope.Application))
        {
            e.Handled = true;
        }
        else
        {
            base.OnKeyDown(e);
        }
    }

    /// <summary>
    /// Every exception is logged, so the fire-and-forget call in OnKeyDown never leaves a faulted
    /// task behind.
    /// </summary>
    private async Task ActivateAdjacentDocumentAsync(bool reverse)
    {
        try
        {
            await viewModel.Workspace.ActivateAdjacentAsync(reverse);
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("MainWindow", $"Document cycling failed: {ex}");
        }
    }

    /// <summary>
    /// Uses the same workspace-host and text-entry guards as keys, but has no canvas gesture check.
    /// </summary>
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        if (e.Handled || WorkspaceHost.IsVisible || KeyboardShortcutInputGuard.IsTextEntry(e.Source, FocusManager?.GetFocusedElement()))
        {
            base.OnPointerPressed(e);
            return;
        }

        // Check for mouse buttons (side buttons)
        var point = e.GetCurrentPoint(this);
        var pointerProperties = point.Properties;
        // Only the side buttons and the middle button map to bindings; left and right presses keep
        // MouseInput.None and fall through to base untouched.
        var mouseInput = MouseInput.None;

        // Map the pressed button from PointerUpdateKind
        switch (pointerProperties.PointerUpdateKind)
        {
            case PointerUpdateKind.XButton1Pressed:
                mouseInput = MouseInput.XButton1;
                break;
            case PointerUpdateKind.XButton2Pressed:
                mouseInput = MouseInput.XButton2;
                break;
            case PointerUpdateKind.MiddleButtonPressed:
                mouseInput = MouseInput.MiddleButton;
                break;
        }

        if (mouseInput != MouseInput.None)
        {
            // Example: pressing XButton1 while holding Ctrl calls HandleMousePress(XButton1,
            // Control, ...).
            var keyModifiers = e.KeyModifiers;
            if (viewModel?.KeyBindingService != null &&
                viewModel.KeyBindingService.HandleMousePress(mouseInput, keyModifiers, CanExecuteKeyBindingAction))
            {
                e.Handled = true;
                return;
            }
        }

        base.OnPointerPressed(e);
    }

    private bool IsStudioModeActive()
    {
        return viewModel.IsStudioMode;
    }

    private bool IsBoardInputRoutingActive()
    {
        // All four inputs go to BoardInputActivationPolicy, which decides how they combine; the
        // transform only counts when it exists and reports itself valid.
        return BoardInputActivationPolicy.IsActive(
            _appSettings.BoardInputDeviceId,
            _appSettings.TouchCalibration,
            _touchCalibrationService.CurrentTransform?.IsValid == true,
            SceneNavigator?.GetCurrentSceneCanvas() != null);
    }

    /// <summary>
    /// Visuals inside a SceneCanvas belong to the canvas input surface; everything else
    /// belongs to the workspace.
    /// </summary>
    private static SceneInputSurface ResolveInputSurface(object? eventSource)
    {
        // The search includes the visual itself, so a SceneCanvas that raises the event counts as
        // canvas; null or non-visual sources fall to Workspace.
        return eventSource is Visual visual && visual.FindAncestorOfType<SceneCanvas>(true) is not null
            ? SceneInputSurface.Canvas
            : SceneInputSurface.Workspace;
    }

    // Minimal stubs kept for XAML binding compatibility; routing lives in ViewModel commands.
    private void SaveProject(object sender, RoutedEventArgs e) => viewModel.SaveProjectCommand.Execute(null);

    /// <summary>
    /// Restores the saved slides column width, clamped to the column's MinWidth and MaxWidth (200
    /// if settings are missing), then saves later changes with a debounce. Example: a saved 150
    /// with MinWidth 180 is applied and recorded as 180. The method returns without wiring anything
    /// if the grid or column is missing.
    /// </summary>
    private void WireSlidesPanelWidthPersistence()
    {
        var grid = SlidesBodyGrid;
        if (grid == null || grid.ColumnDefinitions.Count <= SlidesPanelColumnIndex) return;

        var col = grid.ColumnDefinitions[SlidesPanelColumnIndex];
        var saved = _appSettings?.SlidesPanelWidth ?? 200;
        var clamped = Math.Clamp(saved, col.MinWidth, col.MaxWidth);
        col.Width = new GridLength(clamped, GridUnitType.Pixel);
        _pendingSlidesWidth = clamped;

        // Each width change restarts this 600 ms timer, so a drag saves once, 600 ms after the
        // last movement.
        _slidesWidthSaveTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(600),
        };
        _slidesWidthSaveTimer.Tick += (_, _) =>
        {
            // Stopping inside Tick makes the timer fire once per burst instead of repeating.
            _slidesWidthSaveTimer?.Stop();
            if (_appSettings == null) return;
            _appSettings.SlidesPanelWidth = _pendingSlidesWidth;
            _appSettings.Save();
        };

        // Avalonia observables emit the current value on subscribe, so the restored width is also
        // saved once after 600 ms. Star or auto widths are ignored, which keeps the last pixel
        // width pending.
        _slidesWidthSub = col.GetObservable(ColumnDefinition.WidthProperty).Subscribe(new AnonymousObserver<GridLength>(w =>
        {
            if (!w.IsAbsolute) return;
            _pendingSlidesWidth = w.Value;
            _slidesWidthSaveTimer?.Stop();
            _slidesWidthSaveTimer?.Start();
        }));
    }

    /// <summary>
    /// Same restore and debounced save as the slides column, for the right panel column with a 320
    /// default.
    /// </summary>
    private void WireRightPanelWidthPersistence()
    {
        var grid = SlidesBodyGrid;
        if (grid == null || grid.ColumnDefinitions.Count <= RightPanelColumnIndex) return;

        var col = grid.ColumnDefinitions[RightPanelColumnIndex];
        var saved = _appSettings?.RightPanelWidth ?? 320;
        var clamped = Math.Clamp(saved, col.MinWidth, col.MaxWidth);
        col.Width = new GridLength(clamped, GridUnitType.Pixel);
        _pendingRightPanelWidth = clamped;

        _rightPanelWidthSaveTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(600),
        };
        _rightPanelWidthSaveTimer.Tick += (_, _) =>
        {
            _rightPanelWidthSaveTimer?.Stop();
            if (_appSettings == null) return;
            _appSettings.RightPanelWidth = _pendingRightPanelWidth;
            _appSettings.Save();
        };

        _rightPanelWidthSub = col.GetObservable(ColumnDefinition.WidthProperty).Subscribe(new AnonymousObserver<GridLength>(w =>
        {
            if (!w.IsAbsolute) return;
            _pendingRightPanelWidth = w.Value;
            _rightPanelWidthSaveTimer?.Stop();
            _rightPanelWidthSaveTimer?.Start();
        }));
    }

    /// <summary>
    /// Unlike the column methods, this one has no null check for SlidesBodyGrid, and it writes
    /// every pixel height change straight into settings without a timer or a call to Save.
    /// </summary>
    private void WireBottomDockHeightPersistence()
    {
        // The dock occupies its own height row.
        if (SlidesBodyGrid.RowDefinitions.Count <= BottomDockRowIndex) return;

        var row = SlidesBodyGrid.RowDefinitions[BottomDockRowIndex];
        var settings = _appSettings;
        if (settings is null) return;
        // Math.Max keeps the upper bound at least MinHeight, because Math.Clamp throws when min
        // exceeds max. Example: MinHeight 100 and Bounds.Height 0 before layout give a range of
        // 100 to 100, so the height becomes 100.
        row.Height = new GridLength(
            Math.Clamp(settings.BottomDockHeight ?? 300, row.MinHeight, Math.Max(row.MinHeight, Bounds.Height)),
            GridUnitType.Pixel);

        _bottomDockHeightSub = row.GetObservable(RowDefinition.HeightProperty).Subscribe(new AnonymousObserver<GridLength>(height =>
        {
            if (height.IsAbsolute)
            {
                settings.BottomDockHeight = height.Value;
            }
        }));
    }

    private async Task InitializeAccountPolicyAsync()
    {
        try
        {
            // Cancellation is silenced only when this window's lifetime token fired; any other
            // OperationCanceledException is logged like other errors.
            await _accountSession.InitializeAsync(_lifetimeCancellation.Token);
        }
        catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
        {
            // The window is shutting down.
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("Auth", ex);
        }
    }

    /// <summary>
    /// This is an async void event handler, so its steps run in order on the UI thread across
    /// awaits. Input, account and notification hooks attach first, so notices raised during later
    /// steps have a place to appear.
    /// </summary>
    private async void OnWindowLoaded(object? sender, RoutedEventArgs e)
    {
        AttachGlobalHotkeys();
        _pointerInputBoundaryController.Attach(this);
        _accountSession.Attach(this);

        App.Services?.GetService<INotificationService>()?.Attach(this);
        AttachGpuDeviceLossNotification();

        // Both account tasks run fire-and-forget alongside the rest of startup.
        _ = InitializeAccountPolicyAsync();
        _ = NotifyMissingAccountSessionAsync();

        ShowAppSettingsLoadNotice();

        await viewModel.InitializeWorkspaceAsync(App.StartupFilePath);
        // Cleared after use so the startup file is not opened again by anything that reads it
        // later.
        App.StartupFilePath = null;

        // A close that started while the workspace loaded stops the remaining startup; the same
        // check repeats after the preview starts.
        if (_terminalCanvasShutdownStarted || _lifetimeCancellation.IsCancellationRequested)
        {
            return;
        }

        await InitializeScenePreviewAsync();

        if (_terminalCanvasShutdownStarted || _lifetimeCancellation.IsCancellationRequested)
        {
            return;
        }

        await InitializeRecorderAsync();
        await RestoreActiveScenarioAsync();
        StartSharedScenarioPolling();

        WireSlidesPanelWidthPersistence();
        WireRightPanelWidthPersistence();
        WireBottomDockHeightPersistence();

        // Canvas wiring applies to whichever canvas is current at load time, and the handlers
        // below are attached to that instance.
        if (SceneNavigator != null && viewModel != null)
        {
            SceneNavigator.WireInteractionGate(_sceneInteractionGate);
            SceneNavigator.WirePointerSourceTracker(_pointerSourceTracker);
            SceneNavigator.SetStudioInputRouting(viewModel.IsStudioMode);
            RefreshBoardInputRouting();

            var canvas = SceneNavigator.GetCurrentSceneCanvas();
            canvas?.SetFrameSourceService(_frameSourceService);
            // The canvas uses this matcher to find out which key combinations are reserved for
            // application shortcuts.
            canvas?.SetApplicationShortcutMatcher(IsApplicationShortcutReserved);

            // Wire grid visibility from settings
            if (canvas != null)
            {
                canvas.IsGridVisible = viewModel.AppSettings.ShowCanvasGrid;
            }

            // Wire browser navigation bar to active WebPage
            if (canvas != null)
            {
                canvas.ActiveBrowserChanged += (_, _) => UpdateBrowserNav(canvas);
                canvas.ActiveMediaChanged += (_, _) => viewModel.Workspace.MediaSelection = canvas.ActiveMediaElement;
                RecordingViewbox.SizeChanged += (_, _) => UpdateBrowserNav(canvas);
                UpdateBrowserNav(canvas);
                // The canvas menu's copy, cut and paste run through the element clipboard.
                canvas.CopyRequested += (_, _) => _ = TransferCanvasElementsAsync(canvas, cut: false, paste: false);
                canvas.CutRequested += (_, _) => _ = TransferCanvasElementsAsync(canvas, cut: true, paste: false);
                canvas.PasteRequested += (_, _) => _ = TransferCanvasElementsAsync(canvas, cut: false, paste: true);
            }

            // Runs only when a navigator and view model exist, so touch calibration is not wired
            // without a scene.
            WireTouchCalibration();
        }

        // Route in immediately if this machine boots straight into kiosk.
        EnterStudioModeOnStartupIfConfigured();

        await RestoreProjectionsAsync();

        // The update check is fire-and-forget and swallows its own errors, so it cannot delay or
        // break startup.
        if (_appSettings.CheckForUpdatesOnStartup)
        {
            _ = CheckForUpdatesOnStartupAsync();
        }

        (Application.Current as App)?.AttachMainWindowForFileOpen(this);
    }

    /// <summary>
    /// The transition is a Toggle, so the IsStudioMode guard keeps an already active studio mode
    /// from being switched off.
    /// </summary>
    private void EnterStudioModeOnStartupIfConfigured()
    {
        if (!_appSettings.LaunchInKioskMode || viewModel.IsStudioMode)
        {
            return;
        }

        RequestStudioModeTransition(StudioModeLifecycleCommand.Toggle);
    }

    /// <summary>
    /// Copies or cuts the canvas selection to the clipboard, or pastes the clipboard into the
    /// canvas scene and selects what was pasted; failures are reported, never thrown.
    /// </summary>
    private async Task TransferCanvasElementsAsync(SceneCanvas canvas, bool cut, bool paste)
    {
        // Returns silently when any piece is missing: the clipboard session service, an active
        // document, the canvas scene or the window clipboard.
        var session = App.Services?.GetService<ElementClipboardSession>();
        if (session is null || viewModel.Project.ActiveDocument is not { } document
            || canvas.Scene is not { } scene || Clipboard is not { } clipboard)
            return;
        try
        {
            // The selection is copied to an array before any await, so selection changes during
            // the transfer do not alter what is copied or cut.
            var selected = canvas._selection.Selected.ToArray();
            if (paste)
            {
                var result = await session.PasteAsync(document.Project, document.StorageContext, scene,
                    viewModel.Project.UndoableOps, () => clipboard.TryGetTextAsync());
                // The selection is replaced only when the paste produced elements; an empty or
                // null result leaves it unchanged.
                if (result is { Elements.Count: > 0 })
                    viewModel.Selection.SelectedElements = result.Elements.ToArray();
            }
            else if (cut)
                await session.CutAsync(document.Project, document.StorageContext, scene, selected,
                    viewModel.Project.UndoableOps, clipboard.SetTextAsync);
            else
                await session.CopyAsync(document.Project, document.StorageContext, scene, selected, clipboard.SetTextAsync);
        }
        catch (Exception ex)
        {
            App.Services?.GetService<INotificationService>()?.ShowError("Буфер обмена", ex.Message);
        }
    }

    private async Task NotifyMissingAccountSessionAsync()
    {
        // A warning appears only when EnsureSignedInAsync reports false; a signed-in session shows
        // nothing.
        if (await AuthManager.Account.EnsureSignedInAsync())
        {
            return;
        }

        App.Services?.GetService<INotificationService>()?.ShowWarning(
            LocalizationManager.Instance.Get("Account_AuthenticationRequiredTitle"),
            LocalizationManager.Instance.Get("Account_AuthenticationRequiredMessage"));
    }

    internal Task<bool> OpenPresentationFromExternalRequestAsync(string filePath)
    {
        return viewModel.OpenPresentationFromExternalRequestAsync(filePath);
    }

    /// <summary>
    /// The _isTouchCalibrationWired flag makes repeat calls do nothing, so events and the window
    /// hook are added only once. Displays are refreshed and the broker attached before the board is
    /// rebound and calibration loaded.
    /// </summary>
    private void WireTouchCalibration()
    {
        if (_isTouchCalibrationWired)
        {
            return;
        }

        _isTouchCalibrationWired = true;
        var workstationSettings = App.Services?.GetService<WorkstationSettingsViewModel>();
        workstationSettings?.RefreshDisplays();
        workstationSettings?.AttachTouchBroker(_touchBroker);
        _touchCalibrationService.CalibrationChanged += OnTouchCalibrationChanged;
        if (Screens is not null)
        {
            Screens.Changed += OnTouchCalibrationScreensChanged;
        }
        if (OperatingSystem.IsWindows())
        {
            // Watch for device changes so a replugged board gets re-bound.
            _deviceChangeHook = OnDeviceChangeMessage;
            // The callback is kept in the _deviceChangeHook field.
            Win32Properties.AddWndProcHookCallback(this, _deviceChangeHook);
        }
        // If the board in the selected device slot was replugged onto another USB port, re-pin
        // the slot to the board's new path before the persisted device id is used to capture it
        // (still before touch routing starts, so no report slips through on the stale id).
        RebindMovedBoard();
        ReloadTouchCalibrationForCurrentSurface();
    }

    private nint OnDeviceChangeMessage(nint window, uint message, nint wParam, nint lParam, ref bool handled)
    {
        // These are the Win32 device-change message and its "device tree changed" event code; no
        // other message or event triggers a rebind.
        const uint WM_DEVICECHANGE = 0x0219;
        const nint DBT_DEVNODES_CHANGED = 7;

        // While a rebind is already queued, further messages are ignored. Example: three
        // device-change messages in a burst cause one Post and one RebindMovedBoard.
        if (message != WM_DEVICECHANGE || wParam != DBT_DEVNODES_CHANGED || _boardRebindPending)
        {
            // Returning zero with handled left false keeps the window's default message
            // processing.
            return nint.Zero;
        }

        // Coalesce bursts: one re-bind per burst, deferred to the message loop.
        _boardRebindPending = true;
        Dispatcher.UIThread.Post(() =>
        {
            // The flag clears before the rebind, so a message that arrives during the rebind
            // queues a fresh one.
            _boardRebindPending = false;
            if (_isTouchCalibrationWired)
            {
                RebindMovedBoard();
            }
        }, DispatcherPriority.Background);

        return nint.Zero;
    }

    private void RebindMovedBoard()
    {
        var interfaces = BoardDevicePort.EnumeratePresentHidInterfaces();
        App.Services?.GetService<WorkstationSettingsViewModel>()?
            .TryRebindMovedBoard(interfaces);
    }

    private void ReloadTouchCalibrationForCurrentSurface()
    {
        // Resolves the configured calibration display among the service's monitors; the surface
        // stays null when the display is unavailable or the descriptor cannot be built, and
        // LoadCalibration then receives null.
        var resolution = StudioDisplayResolver.ResolveCalibration(
            _appSettings.CalibrationDisplayId,
            _touchCalibrationService.GetMonitors());
        CalibrationSurfaceDescriptor? surface = null;
        if (resolution.IsAvailable)
        {
            CalibrationSurfaceDescriptorFactory.TryCreate(resolution.Monitor!, Screens, out surface);
        }

        _touchCalibrationService.LoadCalibration(_appSettings, surface);
    }

    private void OnTouchCalibrationChanged(CallaVia.Studio.Domain.Input.ICalibrationTransform? transform)
    {
        // The navigator gets the new transform before routing is re-evaluated, because the routing
        // policy checks whether the current transform is valid.
        SceneNavigator?.SetCalibrationTransform(transform);
        // Calibration loaded/changed after startup must not leave a device silently inactive.
        RefreshBoardInputRouting();
    }

    private void OnProjectionStateChanged()
    {
        RefreshBoardInputRouting();
    }

    /// <summary>Re-evaluates whether a board device may drive the scene right now.</summary>
    private void RefreshBoardInputRouting()
    {
        // The navigator and the touch broker receive the same decision, and the broker also gets
        // the configured device id.
        var active = IsBoardInputRoutingActive();
        SceneNavigator?.SetBoardInputRouting(active);
        _touchBroker.SetRouting(active, _appSettings.BoardInputDeviceId);
    }

    /// <summary>
    /// A display change can move or remove the calibration monitor, so monitor lists are refreshed
    /// before calibration reloads and projections are restored.
    /// </summary>
    private async void OnTouchCalibrationScreensChanged(object? sender, EventArgs eventArgs)
    {
        viewModel?.Projection.RefreshMonitors();
        App.Services?.GetService<WorkstationSettingsViewModel>()?.RefreshDisplays();
        ReloadTouchCalibrationForCurrentSurface();
        await RestoreProjectionsAsync();
    }

    private async Task CheckForUpdatesOnStartupAsync()
    {
        // Without the update view model no check runs; with it, a notification appears only when
        // an update is found.
        var updates = App.Services?.GetService<UpdateSettingsViewModel>();
        if (updates is null)
        {
            return;
        }

        try
        {
            await updates.CheckOnStartupAsync();
            if (updates.IsUpdateAvailable)
            {
                App.Services?.GetService<INotificationService>()?
                    .ShowInfo(LocalizationManager.Instance.Get("Update_Title"), updates.UpdateNotificationText);
            }
        }
        catch (Exception)
        {
            // Startup update checks must never impact the app launch.
        }
    }
    private void OpenProject(object sender, RoutedEventArgs e) => viewModel.OpenProjectCommand.Execute(null);

    private void SwitchToEnglish(object sender, RoutedEventArgs e) => _systemService.SetLanguage("en");
    private void SwitchToRussian(object sender, RoutedEventArgs e) => _systemService.SetLanguage("ru");

    /// <summary>
    /// Any language other than "ru" counts as English here, so the toggle switches it to Russian.
    /// </summary>
    private void ToggleLanguage(object sender, RoutedEventArgs e)
    {
        var isRu = _systemService.CurrentLanguage == "ru";
        _systemService.SetLanguage(isRu ? "en" : "ru");
    }

    private void ToggleTheme(object sender, RoutedEventArgs e)
    {
        viewModel.Settings.IsDarkTheme = !viewModel.Settings.IsDarkTheme;
    }

    private void OpenRecordingsFolder(object sender, RoutedEventArgs e) => viewModel.OpenRecordingsFolderCommand.Execute(null);

    /// <summary>
    /// The action depends on IsStreaming at the moment of the click.
    /// </summary>
    private async void ToggleStreaming(object sender, RoutedEventArgs e)
    {
        if (_recordingService.IsStreaming)
            await _recordingService.StopStreamingAsync();
        else
            await _recordingService.StartStreamingAsync();
    }

    /// <summary>
    /// The condition reads as: no result, or no notification service, or (CleanDefaults or Loaded
    /// with no DiagnosticCode). So a Loaded status with a code still gets a warning, while
    /// CleanDefaults with a code reaches the switch and shows nothing.
    /// </summary>
    private static void ShowAppSettingsLoadNotice()
    {
        var loadResult = App.Services?.GetService<AppSettingsLoadResult>();
        var notifications = App.Services?.GetService<INotificationService>();
        if (loadResult is null
            || notifications is null
            || loadResult.Status is AppSettingsLoadStatus.CleanDefaults or AppSettingsLoadStatus.Loaded
            && loadResult.DiagnosticCode is null)
        {
            return;
        }

        switch (loadResult.Status)
        {
            case AppSettingsLoadStatus.Loaded:
                notifications.ShowWarning(
                    "Настройки приложения требуют внимания",
                    "Настройки загружены, но обновлённый формат не удалось сохранить. "
                    + $"Код: {loadResult.DiagnosticCode ?? "unknown"}");
                break;

            // A missing settings file gets no notice.
            case AppSettingsLoadStatus.Missing:
                break;

            case AppSettingsLoadStatus.CorruptPreserved:
                notifications.ShowWarning(
                    "Настройки приложения восстановлены",
                    "Файл настроек был повреждён. Приложение запущено с настройками по умолчанию, "
                    + $"исходный файл сохранён: {loadResult.RecoveryArtifactPath ?? "путь недоступен"}");
                break;

            // Both failure statuses share one error, which shows the diagnostic code or "unknown".
            case AppSettingsLoadStatus.CorruptPreservationFailed:
            case AppSettingsLoadStatus.Unreadable:
                notifications.ShowError(
                    "Настройки приложения не загружены",
                    "Файл настроек недоступен. Используются временные значения, а запись новых "
                    + $"настроек заблокирована, чтобы не потерять исходный файл. Код: {loadResult.DiagnosticCode ?? "unknown"}");
                break;
        }
    }

    /// <summary>
    /// The first close attempt is vetoed and opens a confirmation; further attempts while it is
    /// open are vetoed silently. Confirming requests application shutdown instead of letting this
    /// close go through. Only once _exitConfirmed is set does a closing event run
    /// CompleteWindowClosing directly.
    /// </summary>
    private async void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        App.ReportWindowClose(
            ApplicationClosePhase.WindowClosingEntered,
            e,
            _exitConfirmed,
            _exitConfirmationOpen);
        try
        {
            if (_exitConfirmed)
            {
                CompleteWindowClosing();
                return;
            }

            // Cancel must be set before the first await, because the framework reads it when the
            // handler returns synchronously; setting it after the dialog would be too late.
            e.Cancel = true;
            App.ReportWindowClose(
                ApplicationClosePhase.WindowClosingVetoed,
                e,
                _exitConfirmed,
                _exitConfirmationOpen);
            if (_exitConfirmationOpen)
            {
                return;
            }

            _exitConfirmationOpen = true;
            App.ReportWindowClose(
                ApplicationClosePhase.ConfirmationOpened,
                e,
                _exitConfirmed,
                _exitConfirmationOpen);
            try
            {
                var confirmDialog = new ConfirmDialog(
                    LocalizationManager.Instance.Get("ExitConfirmation_Title"),
                    LocalizationManager.Instance.Get("ExitConfirmation_Message"),
                    LocalizationManager.Instance.Get("ExitConfirmation_Confirm"),
                    LocalizationManager.Instance.Get("ExitConfirmation_Cancel"));

                confirmDialog.Classes.Add("exit-confirmation");
                var result = await confirmDialog.ShowDialog<bool>(this);
                App.ReportWindowClose(
                    ApplicationClosePhase.ConfirmationResult,
                    e,
                    _exitConfirmed,
                    _exitConfirmationOpen,
                    result);
                if (!result)
                {
                    return;
                }

                // e.Cancel stays true; the window closes through the application shutdown path,
                // which ends in CompleteApplicationShutdown.
                App.RequestShutdown(
                    Avalonia.Application.Current?.ApplicationLifetime as
                        Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime,
                    nameof(OnWindowClosing));
            }
            catch (Exception ex)
            {
                App.ReportWindowClose(
                    ApplicationClosePhase.ConfirmationFailed,
                    e,
                    _exitConfirmed,
                    _exitConfirmationOpen);
                DiagnosticsLogger.Error("MainWindow", ex);
                App.Services?.GetService<INotificationService>()?.ShowError("Не удалось закрыть приложение", ex.Message);
            }
            finally
            {
                // Resetting the flag on every path lets a later close attempt reopen the dialog
                // after a cancel or a failure.
                _exitConfirmationOpen = false;
            }
        }
        finally
        {
            // The completion phase is reported on every path, including the early returns.
            App.ReportWindowClose(
                ApplicationClosePhase.WindowClosingHandlerCompleted,
                e,
                _exitConfirmed,
                _exitConfirmationOpen);
        }
    }

    /// <summary>Window teardown after application shutdown has committed and flushed work.</summary>
    internal void CompleteApplicationShutdown()
    {
        // Throws when called off the UI thread. _exitConfirmed is set before cleanup so any
        // closing event raised afterwards goes straight to CompleteWindowClosing without a dialog.
        Dispatcher.UIThread.VerifyAccess();
        _exitConfirmed = true;
        var stopwatch = Stopwatch.GetTimestamp();
        try
        {
            CompleteWindowClosing();
        }
        finally
        {
            // Cleanup time is reported even when CompleteWindowClosing throws.
            App.ReportSlowShutdownStage("window-cleanup", stopwatch);
        }

        Hide();
    }

    /// <summary>
    /// Waits for the finalization, disposes the barrier it yields and logs failures. The field is
    /// cleared only if it still holds this same task, so a newer pending finalization is kept.
    /// </summary>
    private async Task ReleaseLateCloseOutputFinalizationAsync(Task<IDisposable?> finalization)
    {
        try
        {
            var lateBarrier = await finalization;
            lateBarrier?.Dispose();
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("CloseOutputFinalization", ex);
        }
        finally
        {
            if (_pendingCloseOutputFinalization == finalization)
            {
                _pendingCloseOutputFinalization = null;
            }
        }
    }

    /// <summary>
    /// Holds the presentation outputs and prepares the projections for application shutdown.
    /// The returned start barrier is released if the preparation fails.
    /// </summary>
    internal async Task<IDisposable?> PrepareWorkspacesForApplicationShutdownAsync()
    {
        // The caller owns the returned barrier when preparation succeeds; on any failure it is
        // disposed here and the exception is rethrown.
        Dispatcher.UIThread.VerifyAccess();

        var startBarrier = await StopAllRecordingOutputsForWorkspaceCloseAsync();
        try
        {
            await viewModel.Projection.PrepareProjectionsForApplicationShutdownAsync(_lifetimeCancellation.Token);
            return startBarrier;
        }
        catch
        {
            startBarrier?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Closes the workspaces, waits for the canvas resolution work to settle and then stops
    /// the scene preview.
    /// </summary>
    internal async Task CommitWorkspacesForApplicationShutdownAsync()
    {
        Dispatcher.UIThread.VerifyAccess();

        var started = Stopwatch.GetTimestamp();
        try
        {
            // Workspace close time is reported even if closing throws.
            await CloseWorkspacesAsync();
        }
        finally
        {
            App.ReportSlowShutdownStage("takes-workspace", started);
        }

        // Set after the workspaces close; OnWindowLoaded checks it and stops startup. Canvas
        // resolution work is quiesced before the preview is detached, and a missing ScenePreview
        // control throws.
        _terminalCanvasShutdownStarted = true;
        await viewModel.RecordSettings.QuiesceCanvasResolutionApplyAsync();
        await AwaitWindowsPreviewShutdownAsync(
            this.FindControl<ScenePreviewControl>("ScenePreview")
            ?? throw new InvalidOperationException("Scene preview is unavailable."));
    }
    /// <summary>
    /// Must run on the UI thread; a null preview returns at once, otherwise the portable or the
    /// direct canvas detach is chosen by IsPortablePreviewConfigured.
    /// </summary>
    internal static async Task AwaitWindowsPreviewShutdownAsync(
        ScenePreviewControl preview)
    {
        Dispatcher.UIThread.VerifyAccess();
        if (preview is null)
        {
            return;
        }

        if (!preview.IsPortablePreviewConfigured)
        {
            // Without a portable preview the canvas is detached directly.
            await preview.DetachCanvasAsync();
            return;
        }

        await preview.DetachPortableAsync();
    }
}
