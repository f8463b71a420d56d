/*
 * Runs the main window's studio (kiosk) mode: entering and leaving it, showing and placing its
 * overlay panels, and related actions for settings, projection and shortcuts. A toggle or escape
 * request goes through RequestStudioModeTransition. It takes a snapshot of the window state, asks
 * StudioModeLifecycleReducer for a decision, and then either reports a block reason or calls
 * EnterStudioMode or ExitStudioMode. Entry first moves the layout to the target monitor, then
 * switches view-model state and input routing, styles the panels and starts the audio level timer.
 * If anything fails after the layout move, RollbackStudioModeEntry undoes it. Several steps call
 * small Update methods that recompute panel visibility, monitoring demand and safe-area margins
 * from shared fields and settings.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using CallaVia.Studio.ViewModels;
using CallaVia.Studio.Domain.Draw;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.Notifications;
using CallaVia.Studio.Models;
using CallaVia.Studio.Controls;
using CallaVia.Studio.Controls.Layout;
using CallaVia.Studio.Controls.Properties;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Localization;


namespace CallaVia.Studio
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Reapplies studio panel visibility from the panel settings. Outside studio mode it only
        /// refreshes monitoring demand, because the exit and rollback paths hide the panels
        /// themselves. When the settings are null, the toolbar and indicator keep their current
        /// visibility, but the kiosk controls are still shown.
        /// </summary>
        private void UpdateStudioPanelsVisibilityForCapture()
        {
            if (!viewModel.IsStudioMode) { UpdateSystemMonitoringDemand(); return; }

            var settings = _studioPanelViewModel?.Settings;
            if (_studioToolbar != null && settings != null)
                _studioToolbar.IsVisible = settings.ShowStudioToolbar;

            if (_studioRecordingIndicator != null && settings != null)
                _studioRecordingIndicator.IsVisible = settings.ShowStudioRecordingIndicator;

            if (_studioKioskControls != null)
                _studioKioskControls.IsVisible = true;

            // Teleprompter visibility reads _appSettings rather than these panel settings; the
            // null check on settings only decides whether the refresh runs at all.
            if (_studioTeleprompterSafeArea != null && settings != null)
            {
                UpdateKioskTeleprompterVisibility();
            }
            // The margin is recomputed after the toolbar visibility is set because
            // ResolveKioskToolbarSafeMargin reads _studioToolbar.IsVisible.
            UpdateKioskToolbarSafeArea();
            UpdateSystemMonitoringDemand();
        }

        /// <summary>
        /// Monitoring runs only when three conditions hold together: studio mode is on, normal or
        /// kiosk recording is active, and the recording indicator is enabled in _appSettings. For
        /// example, studio mode with kiosk recording but the indicator switched off leads to
        /// StopSystemMonitoring.
        /// </summary>
        private void UpdateSystemMonitoringDemand()
        {
            var demandsVisibleMonitoring = viewModel.IsStudioMode
                && (viewModel.RecordingStatus.IsRecording || (_studioPanelViewModel?.IsKioskRecording ?? false))
                && (_appSettings.ShowStudioRecordingIndicator);

            if (demandsVisibleMonitoring)
            {
                _studioPanelViewModel?.StartSystemMonitoring();
            }
            else
            {
                _studioPanelViewModel?.StopSystemMonitoring();
            }
        }

        private void UpdateKioskTeleprompterVisibility()
        {
            if (_studioTeleprompterSafeArea == null) return;
            // The comparison with != false treats a missing panel view model (null) as ready. The
            // teleprompter is therefore shown whenever the setting is on, unless the panel
            // explicitly reports that it is not ready.
            _studioTeleprompterSafeArea.IsVisible = _appSettings.ShowKioskTeleprompter
                && _studioPanelViewModel?.IsKioskTeleprompterDisplayReady != false;
        }

        private void OnStudioModeToggleRequested(object? sender, EventArgs e) => ToggleStudioMode();

        private void OnOpenKioskScenariosRequested(object? sender, EventArgs eventArgs) => OpenPresenterWorkspace();

        private void OnStudioModeExitRequested(object? sender, EventArgs e)
            => RequestStudioModeTransition(StudioModeLifecycleCommand.Escape);

        private void OnSceneChangeRejected(object? sender, EventArgs e)
        {
            // The notification is posted to the UI thread, so it is shown there whichever thread
            // raised the rejection event.
            Dispatcher.UIThread.Post(() =>
            {
                App.Services?.GetService<INotificationService>()?
                    .ShowWarning("Сначала завершите касание", "Переключение слайда отклонено: отпустите палец, перо или кнопку мыши и повторите команду.");
            });
        }

        private void OnTeleprompterToggleRequested(object? sender, EventArgs e)
        {
            // Nothing happens when there is no global teleprompter.
            viewModel.Teleprompter.GlobalTeleprompter?.TogglePlay();
        }

        private void SaveCurrentProject(object? sender, RoutedEventArgs e)
        {
            viewModel.SaveProjectCommand.Execute(null);
        }

        private void ToggleStudioMode()
            => RequestStudioModeTransition(StudioModeLifecycleCommand.Toggle);

        /// <summary>
        /// This is the single path for mode changes. The reducer decides from the current mode, the
        /// command and a context snapshot, and this method only carries out its decision. A block
        /// reason returns before any effect, so a blocked request leaves mode, layout and input
        /// routing unchanged.
        /// </summary>
        private void RequestStudioModeTransition(StudioModeLifecycleCommand command)
        {
            // Only an entering command (a Toggle from editor mode) resolves a display; Escape
            // passes null, which the availability check below reads as available.
            var targetDisplay = !viewModel.IsStudioMode && command == StudioModeLifecycleCommand.Enter
                ? ResolveStudioDisplay()
                : null;
            var decision = StudioModeLifecycleReducer.Reduce(
                new StudioModeLifecycleState(viewModel.IsStudioMode),
                command,
                CreateStudioModeLifecycleContext(targetDisplay?.IsAvailable != false));

            if (decision.BlockReason != StudioModeEntryBlockReason.None)
            {
                // When no display was resolved, the status falls back to Available.
                // ShowStudioDisplayResolutionError maps that status to the generic "unavailable"
                // message.
                ShowStudioModeBlockReason(decision.BlockReason, targetDisplay?.Status
                    ?? StudioDisplayResolutionStatus.Available);
                return;
            }

            switch (decision.Effect)
            {
                case StudioModeLifecycleEffect.Enter:
                    // The Enter effect needs the monitor from the resolution, so a null resolution
                    // or monitor throws instead of entering on an unknown display. The bool
                    // returned by EnterStudioMode is not checked here because failures are
                    // reported inside it.
                    var display = targetDisplay?.Monitor
                        ?? throw new InvalidOperationException("Studio Mode Enter effect requires an available StudioDisplay.");
                    EnterStudioMode(display);
                    break;
                case StudioModeLifecycleEffect.Exit:
                    ExitStudioMode();
                    break;
                case StudioModeLifecycleEffect.None:
                    break;
                default:
                    throw new InvalidOperationException($"Unknown Studio Mode effect: {decision.Effect}.");
            }
        }

        /// <summary>
        /// Matches the configured studio display ID against the monitor list that the touch
        /// calibration service returns.
        /// </summary>
        private StudioDisplayResolution ResolveStudioDisplay()
            => StudioDisplayResolver.Resolve(_appSettings.StudioDisplayId, _touchCalibrationService.GetMonitors());

        private StudioModeLifecycleContext CreateStudioModeLifecycleContext(bool isStudioDisplayAvailable)
        {
            // FocusManager and SceneNavigator may be null here; the null-conditionals then count
            // as no focus and no canvas, so text editing reads as false.
            var focusedElement = FocusManager?.GetFocusedElement();
            var currentCanvas = SceneNavigator?.GetCurrentSceneCanvas();
            bool isTextEditing = focusedElement is TextBox || currentCanvas?.IsTextEditing == true;
            // The constructor arguments are positional: open document, modal dialog, text editing,
            // display availability and recording. Swapping two of the bools would silently change
            // what the reducer decides.
            return new StudioModeLifecycleContext(
                viewModel.Workspace.ActiveDocument != null,
                HasOpenModalDialog(),
                isTextEditing,
                isStudioDisplayAvailable,
                viewModel.RecordingStatus.IsRecording);
        }

        /// <summary>
        /// Only owned windows that are both dialogs and visible count. A hidden dialog, or a
        /// visible owned window that is not a dialog, does not block a transition.
        /// </summary>
        private bool HasOpenModalDialog()
        {
            foreach (var owned in OwnedWindows)
            {
                if (owned.IsDialog && owned.IsVisible)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Only NoOpenProject and StudioDisplayUnavailable produce a notification. ModalDialogOpen
        /// and TextEditing block silently, so the user sees no message in those cases, and an
        /// unknown reason throws.
        /// </summary>
        private void ShowStudioModeBlockReason(StudioModeEntryBlockReason reason, StudioDisplayResolutionStatus displayStatus)
        {
            var notifications = App.Services?.GetService<INotificationService>();
            switch (reason)
            {
                case StudioModeEntryBlockReason.NoOpenProject:
                    notifications?.ShowWarning("Режим студии недоступен", "Откройте или создайте презентацию перед входом в режим студии.");
                    break;
                case StudioModeEntryBlockReason.StudioDisplayUnavailable:
                    ShowStudioDisplayResolutionError(notifications, displayStatus);
                    break;
                case StudioModeEntryBlockReason.None:
                case StudioModeEntryBlockReason.ModalDialogOpen:
                case StudioModeEntryBlockReason.TextEditing:
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(reason), reason, "Unknown Studio Mode block reason.");
            }
        }

        private static void ShowStudioDisplayResolutionError(
            INotificationService? notifications,
            StudioDisplayResolutionStatus status)
        {
            // Missing and Ambiguous share one message. Available also gets the generic unavailable
            // text because it is the fallback status when no display was resolved. Any other enum
            // value throws.
            var message = status switch
            {
                StudioDisplayResolutionStatus.Unassigned =>
                    LocalizationManager.Instance.Get("Workstation_StudioDisplayUnassigned"),
                StudioDisplayResolutionStatus.Missing or StudioDisplayResolutionStatus.Ambiguous =>
                    LocalizationManager.Instance.Get("Workstation_StudioDisplayUnavailable"),
                StudioDisplayResolutionStatus.InvalidBounds =>
                    LocalizationManager.Instance.Get("Workstation_StudioDisplayInvalidBounds"),
                StudioDisplayResolutionStatus.Available =>
                    LocalizationManager.Instance.Get("Workstation_StudioDisplayUnavailable"),
                _ => throw new ArgumentOutOfRangeException(nameof(status), status, "Unknown StudioDisplay status."),
            };
            notifications?.ShowError(LocalizationManager.Instance.Get("Workstation_StudioDisplay"), message);
        }

        /// <summary>
        /// Returns false with no state changed if the layout controller refuses to enter. The
        /// monitor rectangle's top-left corner becomes the PixelPoint origin for the layout. Input
        /// routing is switched before IsStudioMode is set, and RefreshBoardInputRouting then reads
        /// the new mode.
        /// </summary>
        private bool EnterStudioMode(Camera.Monitor targetDisplay)
        {
            ArgumentNullException.ThrowIfNull(targetDisplay);
            var targetDisplayOrigin = new PixelPoint(targetDisplay.Rect.X, targetDisplay.Rect.Y);
            if (!_studioModeLayoutController.Enter(targetDisplayOrigin))
                return false;

            try
            {
                SceneNavigator?.SetStudioInputRouting(true);
                viewModel.IsStudioMode = true;
                RefreshBoardInputRouting();

                var settings = _studioPanelViewModel?.Settings;
                if (_studioToolbar != null && settings != null)
                {
                    _studioToolbar.Opacity = settings.StudioPanelOpacity;
                    ApplyToolbarPosition();
                }

                if (_studioRecordingIndicator != null && settings != null)
                {
                    _studioRecordingIndicator.Opacity = settings.StudioPanelOpacity;
                }
                if (_studioKioskControls != null && settings != null)
                {
                    _studioKioskControls.Opacity = settings.StudioPanelOpacity;
                }

                // The pending audio-level flag is cleared atomically, so a level queued before
                // entry is not treated as pending in the new session.
                Interlocked.Exchange(ref _hasPendingStudioAudioLevel, 0);
                _studioTeleprompterClock.Restart();
                _studioAudioLevelTimer?.Start();

                // This runs after IsStudioMode is true so that
                // UpdateStudioPanelsVisibilityForCapture does not take its early return.
                UpdateStudioPanelsVisibilityForCapture();
                // If the safe area has no size yet, the layout step returns early.
                // OnStudioTeleprompterSafeAreaSizeChanged applies the layout once a size arrives.
                ApplyKioskTeleprompterLayout();
                return true;
            }
            catch (Exception exception)
            {
                // By this point the layout controller has already entered, so the full rollback is
                // needed and not just a log entry.
                DiagnosticsLogger.Error(nameof(MainWindow), $"Studio Mode entry failed: {exception.Message}");
                RollbackStudioModeEntry();
                App.Services?.GetService<INotificationService>()?.ShowError(
                    "Не удалось включить режим студии",
                    "Интерфейс возвращён в режим редактора. Повторите попытку.");
                return false;
            }
        }

        /// <summary>
        /// Visual and view-model state is reset first, with steps that are not expected to throw.
        /// The two external calls come last and are each wrapped on their own, so a failing
        /// input-routing reset still lets the layout exit run.
        /// </summary>
        private void RollbackStudioModeEntry()
        {
            Interlocked.Exchange(ref _hasPendingStudioAudioLevel, 0);
            _studioPanelViewModel?.StopSystemMonitoring();
            if (_studioToolbar != null)
                _studioToolbar.IsVisible = false;
            if (_studioRecordingIndicator != null)
                _studioRecordingIndicator.IsVisible = false;
            if (_studioKioskControls != null)
                _studioKioskControls.IsVisible = false;
            if (_studioTeleprompterSafeArea != null)
                _studioTeleprompterSafeArea.IsVisible = false;

            viewModel.IsStudioMode = false;
            RefreshBoardInputRouting();
            // Whether the audio timer keeps running after the rollback depends on the kiosk state,
            // not on the studio mode.
            UpdateHiddenKioskPolling();

            try { SceneNavigator?.SetStudioInputRouting(false); }
            catch (Exception exception) { DiagnosticsLogger.Error(nameof(MainWindow), $"Studio input rollback failed: {exception.Message}"); }

            try { _studioModeLayoutController.Exit(); }
            catch (Exception exception) { DiagnosticsLogger.Error(nameof(MainWindow), $"Studio layout rollback failed: {exception.Message}"); }
        }

        private bool ExitStudioMode()
        {
            // Returns false with nothing changed if the layout controller cannot exit. A failure
            // in input routing is only logged, and the exit carries on.
            if (!_studioModeLayoutController.Exit())
                return false;

            viewModel.IsStudioMode = false;
            RefreshBoardInputRouting();
            try { SceneNavigator?.SetStudioInputRouting(false); }
            catch (Exception exception) { DiagnosticsLogger.Error(nameof(MainWindow), $"Studio input exit failed: {exception.Message}"); }
            Interlocked.Exchange(ref _hasPendingStudioAudioLevel, 0);
            // The timer is not stopped unconditionally. While the kiosk is neither idle nor
            // faulted, the timer keeps running with the panels hidden.
            UpdateHiddenKioskPolling();

            if (_studioToolbar != null)
                _studioToolbar.IsVisible = false;

            if (_studioRecordingIndicator != null)
                _studioRecordingIndicator.IsVisible = false;
            if (_studioKioskControls != null)
                _studioKioskControls.IsVisible = false;
            if (_studioTeleprompterSafeArea != null)
                _studioTeleprompterSafeArea.IsVisible = false;
            _studioPanelViewModel?.StopSystemMonitoring();

            return true;
        }

        /// <summary>
        /// Kiosk state is refreshed first so the checks below read current values. An active kiosk
        /// restarts the clock and timer. Idle, faulted or a missing panel view model stops the
        /// timer and resets the clock to zero.
        /// </summary>
        private void UpdateHiddenKioskPolling()
        {
            _studioPanelViewModel?.RefreshKioskState();
            if (_studioPanelViewModel != null
                && !_studioPanelViewModel.IsKioskIdle && !_studioPanelViewModel.IsKioskFaulted)
            {
                _studioTeleprompterClock.Restart();
                _studioAudioLevelTimer?.Start();
            }
            else
            {
                _studioAudioLevelTimer?.Stop();
                _studioTeleprompterClock.Reset();
            }
        }


        private void OnStudioTeleprompterSafeAreaSizeChanged(object? sender, SizeChangedEventArgs eventArgs)
        {
            ApplyKioskTeleprompterLayout();
        }

        /// <summary>
        /// Does nothing until both controls exist and the safe area has a positive size. Size and
        /// alignment always come from _appSettings.
        /// </summary>
        private void ApplyKioskTeleprompterLayout()
        {
            if (_studioTeleprompter == null || _studioTeleprompterSafeArea == null) return;
            var available = _studioTeleprompterSafeArea.Bounds.Size;
            if (available.Width <= 0 || available.Height <= 0) return;

            var size = ResolveKioskTeleprompterSize(available, _appSettings.KioskTeleprompterScale,
                _appSettings.KioskTeleprompterHeightScale);
            _studioTeleprompter.Width = size.Width;
            _studioTeleprompter.Height = size.Height;
            (_studioTeleprompter.HorizontalAlignment, _studioTeleprompter.VerticalAlignment) =
                ResolveKioskTeleprompterAlignment(_appSettings.KioskTeleprompterPosition);
        }

        internal static (HorizontalAlignment Horizontal, VerticalAlignment Vertical) ResolveKioskTeleprompterAlignment(
            KioskTeleprompterPosition position)
        {
            // The left column maps to Left and the right column to Right. Every other value,
            // including center positions and unknown values, maps to Center. For example,
            // MiddleLeft gives (Left, Center).
            var horizontal = position switch
            {
                KioskTeleprompterPosition.TopLeft or KioskTeleprompterPosition.MiddleLeft
                    or KioskTeleprompterPosition.BottomLeft => HorizontalAlignment.Left,
                KioskTeleprompterPosition.TopRight or KioskTeleprompterPosition.MiddleRight
                    or KioskTeleprompterPosition.BottomRight => HorizontalAlignment.Right,
                _ => HorizontalAlignment.Center,
            };
            // The rows work the same way: the top row maps to Top, the bottom row to Bottom, and
            // everything else to Center.
            var vertical = position switch
            {
                KioskTeleprompterPosition.TopLeft or KioskTeleprompterPosition.TopCenter
                    or KioskTeleprompterPosition.TopRight => VerticalAlignment.Top,
                KioskTeleprompterPosition.BottomLeft or KioskTeleprompterPosition.BottomCenter
                    or KioskTeleprompterPosition.BottomRight => VerticalAlignment.Bottom,
                _ => VerticalAlignment.Center,
            };
            return (horizontal, vertical);
        }

        internal static Size ResolveKioskTeleprompterSize(Size available, double widthScale, double heightScale)
        {
            // A non-positive available size returns default, which is 0×0.
            if (available.Width <= 0 || available.Height <= 0) return default;
            // The width scale is clamped to 0.4–1.0 and the height scale to 0.2–1.0, with 0.6 and
            // 0.35 used for NaN. An infinite scale clamps to 1.0. For example, with 1920×1080
            // available, widthScale 0.3 and heightScale 0.5, the clamp raises the width scale to
            // 0.4, giving 768×540.
            var resolvedWidthScale = double.IsNaN(widthScale)
                ? 0.6
                : Math.Clamp(widthScale, 0.4, 1.0);
            var resolvedHeightScale = double.IsNaN(heightScale)
                ? 0.35
                : Math.Clamp(heightScale, 0.2, 1.0);
            var width = available.Width * resolvedWidthScale;
            var height = available.Height * resolvedHeightScale;
            return new Size(width, height);
        }

        private void ApplyToolbarPosition()
        {
            if (_studioToolbar == null || _studioPanelViewModel == null) return;

            // Left and Right centre the toolbar vertically, and Top centres it horizontally.
            // Bottom and any other value fall to bottom centre.
            switch (_studioPanelViewModel.CalculatedToolbarPosition)
            {
                case StudioPanelPosition.Left:
                    _studioToolbar.HorizontalAlignment = HorizontalAlignment.Left;
                    _studioToolbar.VerticalAlignment = VerticalAlignment.Center;
                    break;
                case StudioPanelPosition.Right:
                    _studioToolbar.HorizontalAlignment = HorizontalAlignment.Right;
                    _studioToolbar.VerticalAlignment = VerticalAlignment.Center;
                    break;
                case StudioPanelPosition.Top:
                    _studioToolbar.HorizontalAlignment = HorizontalAlignment.Center;
                    _studioToolbar.VerticalAlignment = VerticalAlignment.Top;
                    break;
                default:
                    _studioToolbar.HorizontalAlignment = HorizontalAlignment.Center;
                    _studioToolbar.VerticalAlignment = VerticalAlignment.Bottom;
                    break;
            }

            // The safe-area update is posted at Background priority, below layout, so it runs
            // after pending layout passes have measured the toolbar in its new place.
            Dispatcher.UIThread.Post(UpdateKioskToolbarSafeArea, DispatcherPriority.Background);
        }

        private void OnStudioToolbarSizeChanged(object? sender, SizeChangedEventArgs eventArgs)
        {
            UpdateKioskToolbarSafeArea();
        }

        private void UpdateKioskToolbarSafeArea()
        {
            if (_studioKioskControls == null || _studioToolbar == null || _studioPanelViewModel == null) return;
            // The margin becomes zero when the toolbar is hidden or studio mode is off.
            _studioKioskControls.Margin = ResolveKioskToolbarSafeMargin(
                _studioPanelViewModel.CalculatedToolbarPosition,
                _studioToolbar.IsVisible && viewModel.IsStudioMode,
                _studioToolbar.Bounds.Size);
        }

        internal static Thickness ResolveKioskToolbarSafeMargin(
            StudioPanelPosition position,
            bool toolbarVisible,
            Size toolbarSize)
        {
            // An unmeasured toolbar with zero size gives no margin, so the margin only takes
            // effect after the size-changed handler fires.
            if (!toolbarVisible || toolbarSize.Width <= 0 || toolbarSize.Height <= 0)
                return default;

            const double clearance = 24;
            // The kiosk controls are pushed away from the toolbar's edge by the toolbar's
            // thickness plus 24. For example, an 80×400 toolbar on the Left gives a left margin of
            // 104, while on the Top it gives a top margin of 424.
            return position switch
            {
                StudioPanelPosition.Left => new Thickness(toolbarSize.Width + clearance, 0, 0, 0),
                StudioPanelPosition.Right => new Thickness(0, 0, toolbarSize.Width + clearance, 0),
                StudioPanelPosition.Top => new Thickness(0, toolbarSize.Height + clearance, 0, 0),
                _ => new Thickness(0, 0, 0, toolbarSize.Height + clearance),
            };
        }

        private async Task ToggleProjectionAsync()
        {
            if (viewModel == null) return;

            var monitorId = viewModel.Projection.DefaultMonitorId;
            // Without a default monitor an error is shown and nothing is toggled.
            if (monitorId == null)
            {
                App.Services?.GetService<INotificationService>()?.ShowError(
                    LocalizationManager.Instance.Get("Projection"),
                    LocalizationManager.Instance.Get("ProjectionSelectMonitor"));
                return;
            }

            // The window lifetime token cancels the toggle when the window shuts down. Exceptions
            // are not caught here, unlike in RestoreProjectionsAsync.
            await viewModel.Projection.ToggleProjectionOnMonitorAsync(monitorId, _lifetimeCancellation.Token);
        }

        private async Task RestoreProjectionsAsync()
        {
            // Restoring is skipped once terminal canvas shutdown has started or the lifetime token
            // is cancelled. Cancellation during the restore is swallowed, and any other error is
            // logged without being rethrown.
            if (viewModel == null || _terminalCanvasShutdownStarted
                || _lifetimeCancellation.IsCancellationRequested) return;
            try
            {
                await viewModel.Projection.RestoreSavedProjectionsAsync(_lifetimeCancellation.Token);
            }
            catch (OperationCanceledException) { }
            catch (Exception exception)
            {
                Engine.Diagnostics.DiagnosticsLogger.Error("ProjectionRestore", exception);
            }
        }

        private void OnOpenSettingsClick(object? sender, RoutedEventArgs e) => OpenSettingsWindow();

        private void OnStreamingSettingsRequested(object? sender, EventArgs e)
            => OpenSettingsWindow(viewModel.Settings.Streaming);

        private void UpdateBrowserNav(Controls.SceneCanvas canvas)
        {
            var browser = canvas.ActiveBrowser;
            // Map browsers get no nav bar: the DataContext becomes null and the method returns
            // before repositioning.
            BrowserNav.DataContext = browser?.IsMap == true ? (BrowserProperties?)null : browser;

            // Anchor the nav bar to the top-left of the browser's output rect when known.
            var rect = (browser is null || browser.IsMap) ? (CallaVia.Studio.Domain.Rect2D?)null : canvas.ActiveBrowserBounds;
            if (rect is not { } r) return;
            var topLeftLocal = new Point(r.X, r.Y);
            // The browser's top-left corner is converted from RecordingArea into CanvasOverlayGrid
            // coordinates. TranslatePoint returns null when the two visuals share no tree, and
            // then the bar keeps its old margin.
            var topLeftInOverlay = RecordingArea.TranslatePoint(topLeftLocal, CanvasOverlayGrid);
            if (topLeftInOverlay is not { } pos) return;

            // The measured height is used once it exceeds 1, otherwise 40 is assumed before the
            // first layout. The bar sits 4 above the browser, or 4 below the browser's top edge if
            // it would go off-screen. For example, pos (−10, 20) with navH 40 gives y = −24, which
            // becomes 24, and x is clamped to 0.
            var navH = BrowserNav.Bounds.Height > 1 ? BrowserNav.Bounds.Height : 40;
            var y = pos.Y - navH - 4;
            if (y < 0) y = pos.Y + 4;
            var x = pos.X < 0 ? 0 : pos.X;
            BrowserNav.Margin = new Thickness(x, y, 0, 0);
        }

        private void OpenPresenterSettings()
            => OpenSettingsWindow(viewModel.Settings.StudioPage, showPresenterSettings: true);

        /// <summary>
        /// Switching the tool brings up the teleprompter editor. The focus call is posted so it
        /// runs on a later dispatcher pass, and it does nothing if no RightPanel is found.
        /// </summary>
        internal void OpenTeleprompterEditor()
        {
            viewModel.CurrentTool = InkTool.Teleprompter;
            Dispatcher.UIThread.Post(() =>
                    this.GetVisualDescendants().OfType<RightPanel>().FirstOrDefault()?.FocusTeleprompterText());
        }

        /// <summary>
        /// This is async void, so every exception is caught and logged here. Only one settings
        /// window exists at a time. A repeat call reuses the open window: it selects the page,
        /// brings the window to the front, posts tab selection and returns at once. The call that
        /// created the window waits for it to close and owns the cleanup.
        /// </summary>
        internal async void OpenSettingsWindow(
            object? selectedPage = null,
            bool showPresenterSettings = false,
            bool showTeleprompterSettings = false,
            bool showProjectionSettings = false)
        {
            // Nothing opens while workspaces are closing. The teleprompter flag redirects to the
            // editor instead of the settings window.
            if (_workspacesClosing) return;
            if (showTeleprompterSettings)
            {
                OpenTeleprompterEditor();
                return;
            }
            if (selectedPage is not null) viewModel.Settings.SelectPage(selectedPage);
            viewModel.Projection.RefreshMonitors();
            var settingsWindow = _settingsWindow;
            var alreadyOpen = settingsWindow is not null;
            // _settingsWindow is assigned before showing, so calls made while the window is open
            // find it and take the reuse path.
            settingsWindow ??= new SettingsWindow(viewModel.Settings);
            _settingsWindow = settingsWindow;
            try
            {
                if (!alreadyOpen)
                    _pointerInputBoundaryController.Attach(settingsWindow);
                var closing = alreadyOpen ? Task.CompletedTask : ShowOwnedWindowAsync(settingsWindow);
                WindowActivation.BringToFront(settingsWindow);
                if (showPresenterSettings)
                    Dispatcher.UIThread.Post(SelectPresenterSettingsTab, DispatcherPriority.Loaded);
                if (showProjectionSettings)
                    Dispatcher.UIThread.Post(SelectProjectionSettingsTab, DispatcherPriority.Loaded);
                await closing;
            }
            catch (Exception exception)
            {
                DiagnosticsLogger.Error(nameof(MainWindow), exception);
            }
            finally
            {
                // Only the creating call detaches the pointer boundary and clears the field. It
                // clears the field only if the field still holds this instance, so a replaced
                // window is left registered.
                if (!alreadyOpen)
                    _pointerInputBoundaryController.Detach(settingsWindow);
                if (!alreadyOpen && ReferenceEquals(_settingsWindow, settingsWindow))
                    _settingsWindow = null;
            }
        }

        private Task ShowOwnedWindowAsync(Window window)
        {
            // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
            // the Closed event handler. TrySetResult ignores a second Closed event.
            var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            window.Closed += (_, _) => closed.TrySetResult();
            window.Show(this);
            return closed.Task;
        }

        private void SelectPresenterSettingsTab()
        {
            // Does nothing if no settings window is open or its combined settings panel is not in
            // the visual tree yet.
            if (_settingsWindow?.GetVisualDescendants().OfType<StudioCombinedSettingsPanel>()
                .FirstOrDefault() is { } panel)
            {
                panel.SelectPresenterSettings();
            }
        }

        private void SelectProjectionSettingsTab()
        {
            // Same lookup as the presenter tab, selecting the projection section instead.
            if (_settingsWindow?.GetVisualDescendants().OfType<StudioCombinedSettingsPanel>()
                .FirstOrDefault() is { } panel)
            {
                panel.SelectProjectionSettings();
            }
        }

        private bool CanExecuteKeyBindingAction(KeyBindingAction action)
            => !WorkspaceHost.IsVisible
                && StudioModeKeyBindingPolicy.CanExecute(action, viewModel.IsStudioMode);

        private bool IsApplicationShortcutReserved(Key key, Avalonia.Input.KeyModifiers modifiers)
        {
            // Touch-menu test shortcuts count as reserved only when the workspace host is hidden
            // and both the setting and DebugOnlyFeatures allow them. In every other case the
            // result comes from the key binding service policy for the current mode.
            if (!WorkspaceHost.IsVisible
                && StudioModeKeyBindingPolicy.TryResolveTouchMenuTestShortcut(
                    key,
                    modifiers,
                    _appSettings.EnableTouchMenuTestShortcuts && DebugOnlyFeatures.IsAvailable,
                    out _))
            {
                return true;
            }

            return StudioModeKeyBindingPolicy.IsApplicationShortcutReserved(
                viewModel.KeyBindingService,
                key,
                modifiers,
                viewModel.IsStudioMode);
        }
    }
}
