/*
 * Gets the window's display surfaces out of the way for portable export, tears the window down on
 * close, and handles file drops, global hotkeys, GPU device-loss notices, the presenter workspace
 * and the Windows taskbar toolbar. For export, the instance method closes calibration overlays and
 * passes the canvas, preview and projection manager to the static chain. That chain starts the
 * canvas/preview suspension and the projection suspension together and joins them into one scope,
 * or releases whichever half succeeded when the other fails. CompleteWindowClosing runs once,
 * guarded by _windowClosingCompleted. That flag and _workspacesClosing and _exitConfirmationOpen
 * are also read by the drop, hotkey and taskbar checks.
 */
using Avalonia.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Rendering.Composition;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using CallaVia.Studio.Controls.Dialogs;

namespace CallaVia.Studio;
public partial class MainWindow : Window
{
    /// <summary>
    /// Closes open calibration overlays, then suspends the editor canvas, the scene preview
    /// and the projections for the duration of the returned scope.
    /// </summary>
    private async Task<IDisposable> AcquirePortablePreviewDetachScopeAsync()
    {
        // Throws unless called on the UI thread, because the overlays, the window list and the
        // controls looked up below are UI objects.
        Dispatcher.UIThread.VerifyAccess();
        // Under the classic desktop lifetime every application window is searched, so calibration
        // overlays not owned by this window are closed too; otherwise only owned windows are
        // checked.
        var windows = Application.Current?.ApplicationLifetime
            is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop
            ? desktop.Windows
            : OwnedWindows;
        // ToArray takes a snapshot before closing, so the loop never enumerates a window list that
        // closing may change; overlays close one at a time, each awaited.
        foreach (var calibration in windows.OfType<CallaVia.Studio.Controls.CalibrationOverlay>().ToArray())
            await calibration.CloseAsync();
        // A missing scene canvas or preview control arrives as null and the static overload skips
        // that surface.
        return await AcquirePortablePreviewDetachScopeAsync(
            SceneNavigator?.GetCurrentSceneCanvas(),
            this.FindControl<CallaVia.Studio.Controls.ScenePreviewControl>("ScenePreview"),
            viewModel.Projection);
    }

    /// <summary>
    /// Suspends the editor canvas and the preview and, when a projection manager is given,
    /// its projections as well; disposing the returned scope resumes them.
    /// </summary>
    internal static Task<IDisposable> AcquirePortablePreviewDetachScopeAsync(
        CallaVia.Studio.Controls.SceneCanvas? canvas,
        CallaVia.Studio.Controls.ScenePreviewControl? preview,
        CallaVia.Studio.ViewModels.Managers.ProjectionManager? projection = null)
    {
        Dispatcher.UIThread.VerifyAccess();
        // The projection delegate is passed only when a manager exists; with null, the display
        // scope returns the canvas scope alone without wrapping it.
        return AcquirePortableDisplayDetachScopeAsync(
            () => AcquirePortableCanvasDetachScopeAsync(canvas, preview),
            projection is null ? null : projection.SuspendPortableProjectionsAsync);
    }

    /// <summary>
    /// Starts the preview acquisition and then the projection acquisition before awaiting either,
    /// so both suspensions overlap. On success it returns a combined scope; on failure the half
    /// that succeeded is released and the failure propagates.
    /// </summary>
    internal static async Task<IDisposable> AcquirePortableDisplayDetachScopeAsync(
        Func<Task<IDisposable>> acquirePreview,
        Func<Task<IDisposable>>? acquireProjections)
    {
        Dispatcher.UIThread.VerifyAccess();
        ArgumentNullException.ThrowIfNull(acquirePreview);
        var preview = acquirePreview();
        if (acquireProjections is null)
            return await preview;
        var projections = acquireProjections();
        // Awaiting WhenAll rethrows only the first inner exception, so all.Exception is read in
        // the handler to see whether both acquisitions failed.
        Task all = Task.WhenAll<IDisposable>([preview, projections]);
        try { await all; }
        catch (Exception failure)
        {
            // After WhenAll, either individual task may already have failed. Observe both
            // outcomes before deciding whether one or several scopes remain to release.
            IDisposable? previewResult = preview.IsCompletedSuccessfully ? await preview : null;
            // Only a successfully completed task yields a scope to release; a faulted or cancelled
            // one gives null and is skipped. Both tasks are finished here, so these awaits do not
            // wait.
            IDisposable? projectionResult = projections.IsCompletedSuccessfully ? await projections : null;
            AggregateException? aggregate = all.Exception;
            // A failure is always passed here, so the release call itself throws after disposing.
            // Example: preview failed and projections succeeded, so the projection scope is
            // disposed and the single preview exception is rethrown. If both failed, the aggregate
            // with its two inner exceptions is passed instead.
            ReleasePortableDisplayScopes(
                previewResult,
                projectionResult,
                aggregate?.InnerExceptions is { Count: > 1 } ? aggregate : failure);
            throw;
        }
        // Both tasks have already completed successfully, so these awaits only unwrap the two
        // scopes for the combined scope.
        return new PortableDisplayDetachScope(await preview, await projections);
    }

    /// <summary>
    /// Disposes preview then projections, each in its own try so one throwing Dispose never skips
    /// the other, and adds dispose errors to any earlier failure. Zero exceptions returns normally.
    /// One is rethrown with its original stack trace. Example: an acquisition failure plus a
    /// throwing projection Dispose gives two, so an AggregateException is thrown.
    /// </summary>
    private static void ReleasePortableDisplayScopes(
        IDisposable? preview,
        IDisposable? projections,
        Exception? failure = null)
    {
        // The list is created only when a failure exists or a Dispose throws, so the common path
        // allocates nothing.
        List<Exception>? failures = failure is null ? null : [failure];
        try { preview?.Dispose(); }
        catch (Exception e) { (failures ??= []).Add(e); }
        try { projections?.Dispose(); }
        catch (Exception e) { (failures ??= []).Add(e); }
        if (failures?.Count > 1)
            throw new AggregateException("Portable display suspension and resumption failed.", failures);
        if (failures?.Count == 1)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failures[0]).Throw();
    }

    /// <summary>
    /// Suspends the canvas's drawable producers, makes sure its device is usable, then suspends the
    /// preview. It returns a scope whose callback undoes all of this, recording each step's failure
    /// instead of stopping at the first one.
    /// </summary>
    private static async Task<IDisposable> AcquirePortableCanvasDetachScopeAsync(
        CallaVia.Studio.Controls.SceneCanvas? canvas,
        CallaVia.Studio.Controls.ScenePreviewControl? preview)
    {
        Dispatcher.UIThread.VerifyAccess();

        // Drawable UI surfaces keep GPU pipelines active without a Studio device-loss event.
        if (canvas is not null && !canvas.SuspendDrawableSurfaceProducers())
            throw new InvalidOperationException(
                Localization.LocalizationManager.Instance.Get("PortableExportCanvasBusy"));

        // A canvas whose device is no longer current must recover first; if recovery fails, the
        // export is refused with the same busy message as a refused suspension.
        if (canvas is not null && !canvas.IsDeviceCurrent
            && !canvas.TryRecoverDeviceLossAfterRecordingLease())
            throw new InvalidOperationException(
                Localization.LocalizationManager.Instance.Get("PortableExportCanvasBusy"));

        // The preview is suppressed only after both canvas checks pass, so a busy canvas is
        // refused before the preview is touched.
        var previewSuppression = preview is null
            ? null
            : await preview.BeginPortableExportSuppressionAsync();
        // Both targets are captured now, so the resume callback works on the same objects even if
        // the canvas or preview later report different ones.
        var target = canvas?.Target;
        var previewTarget = previewSuppression?.Target;
        // Each resume step below sits in its own try and adds to resumeFailures, so one failing
        // step never prevents the later producer resumption and device-loss handoff.
        return new PortableDetachScope(previewSuppression ?? (IDisposable?)null, async () =>
        {
            // Runs from every normal capture and failure cleanup before culture restoration.
            var resumeFailures = new List<Exception>();
            if (previewSuppression is not null)
            {
                // The preview resumes without rebuilding its font.
                try { await previewSuppression.ResumeAsync(rebuildFont: false); }
                catch (Exception e) { resumeFailures.Add(e); }
            }

            // Composition resources, vector-asset/font tasks and text caches outlive
            // the preview detach operation. Recover them before the finally-driven
            // export epilogue restores culture and releases the recording fence.
            if (target is not null)
            {
                try { target.InvalidateComposition(); }
                catch (Exception e) { resumeFailures.Add(e); }
            }

            // Discarded splat atlases can schedule device-loss recovery; destroy its stale
            // snapshots while still inside the suspension window rather than after culture
            // restoration.
            if (target is not null)
            {
                try { target.DrainDeferredResources(); }
                catch (Exception e) { resumeFailures.Add(e); }
            }
            else if (canvas is not null)
            {
                // Without a composition target, the canvas itself drains its deferred resources.
                try { canvas.DrainDeferredResources(); }
                catch (Exception e) { resumeFailures.Add(e); }
            }
            // Resume all GPU producers before culture is restored, using the same
            // abandoned D3D snapshots as the preview resources the UI already observed.
            if (canvas is not null)
            {
                try { canvas.ResumeDrawableSurfaceProducers(); }
                catch (Exception e) { resumeFailures.Add(e); }
            }

            // A clean suspension target cannot observe a later device recreation.
            // Now that all valid snapshots are rendering, transfer that responsibility
            // back to the canvas before the recording fence can close.
            if (canvas is not null)
            {
                try { canvas.PrepareDeviceLossRecovery(); }
                catch (Exception e) { resumeFailures.Add(e); }
            }

            // A second invalidate-and-drain pass runs after producers resume and device-loss
            // recovery is handed back, catching resources scheduled by those steps.
            Dispatcher.UIThread.VerifyAccess();
            try { target?.InvalidateComposition(); }
            catch (Exception e) { resumeFailures.Add(e); }
            if (target is not null)
                try { target.DrainDeferredResources(); }
                catch (Exception e) { resumeFailures.Add(e); }
            else if (canvas is not null)
                try { canvas.DrainDeferredResources(); }
                catch (Exception e) { resumeFailures.Add(e); }
            // The preview's own composition is invalidated last, after all canvas work.
            if (previewTarget is not null)
                previewTarget.InvalidateComposition();
            Dispatcher.UIThread.VerifyAccess();
            // One failure is rethrown with its original stack trace, several are wrapped in an
            // AggregateException, and none lets the callback complete normally.
            if (resumeFailures.Count == 1)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(resumeFailures[0]).Throw();
            if (resumeFailures.Count > 1)
                throw new AggregateException(resumeFailures);
        });
    }

    /// <summary>
    /// Interlocked.Exchange makes the teardown run once: the first caller swaps 0 for 1 and
    /// proceeds, and every later caller sees 1 and returns. The nonzero flag also makes
    /// CanAcceptFileDrop refuse drops.
    /// </summary>
    private void CompleteWindowClosing()
    {
        if (Interlocked.Exchange(ref _windowClosingCompleted, 1) != 0) return;

        _globalHotkeys.Dispose();
        DetachGpuDeviceLossNotification();
        DisposeTaskbarToolbar();

        // Clears the active document's detach and close scopes.
        viewModel.Workspace.ConfigureActiveDocumentDetachScope(null);
        viewModel.Workspace.ConfigureActiveDocumentCloseScope(null);
        UnsubscribeFileDrop();
        UnsubscribeWorkspaces();

        // Cancel lifetime-bound work before touch routing is stopped.
        _lifetimeCancellation.Cancel();
        // The source is disposed right after cancellation, so work bound to the window's lifetime
        // cannot register on it again.
        _lifetimeCancellation.Dispose();

        // Stop touch routing and report the stage if it is slow.
        var touchBrokerTiming = System.Diagnostics.Stopwatch.GetTimestamp();
        try
        {
            _touchBroker.SetRouting(false, null);
        }
        finally
        {
            App.ReportSlowShutdownStage("touch-broker", touchBrokerTiming);
        }
        _pointerInputBoundaryController.Dispose();
        _accountSession.Detach(this);
        // Projections are closed before the projection-state handler is removed below.
        viewModel.Projection.CloseAllProjectionsForShutdown();
        viewModel.StudioModeToggleRequested -= OnStudioModeToggleRequested;
        viewModel.OpenKioskScenariosRequested -= OnOpenKioskScenariosRequested;
        viewModel.StudioModeExitRequested -= OnStudioModeExitRequested;
        viewModel.TeleprompterToggleRequested -= OnTeleprompterToggleRequested;
        viewModel.Projection.ProjectionStateChanged -= OnProjectionStateChanged;
        _sceneInteractionGate.SceneChangeRejected -= OnSceneChangeRejected;
        // Touch calibration handlers and the device-change hook were installed only when this flag
        // is set. Resetting it keeps the unhooking from running again.
        if (_isTouchCalibrationWired)
        {
            _touchCalibrationService.CalibrationChanged -= OnTouchCalibrationChanged;
            if (Screens is not null) Screens.Changed -= OnTouchCalibrationScreensChanged;
            // The WndProc hook exists only on Windows, so it is removed only there.
            if (_deviceChangeHook is not null && OperatingSystem.IsWindows())
            {
                Win32Properties.RemoveWndProcHookCallback(this, _deviceChangeHook);
                _deviceChangeHook = null;
            }
            _isTouchCalibrationWired = false;
            (App.Services?.GetService(typeof(CallaVia.Studio.ViewModels.WorkstationSettingsViewModel))
                as CallaVia.Studio.ViewModels.WorkstationSettingsViewModel)?.AttachTouchBroker(null);
        }
        SceneNavigator?.WireInteractionGate(null);
        SceneNavigator?.SetCalibrationTransform(null);
        // Input routing errors are logged, not thrown, so the rest of the teardown still runs.
        try
        {
            SceneNavigator?.SetStudioInputRouting(false);
            SceneNavigator?.SetBoardInputRouting(false);
        }
        catch (Exception ex)
        {
            Engine.Diagnostics.DiagnosticsLogger.Error(
                nameof(MainWindow), $"Studio input shutdown failed: {ex.Message}");
        }
        SceneNavigator?.WirePointerSourceTracker(null);
        _recordingService.AudioLevelUpdated -= OnRecordingAudioLevelUpdated;
        if (_miniKioskRuntime is not null)
            _miniKioskRuntime.TakeStateChanged -= OnMiniKioskTakeStateChanged;
        viewModel.RecordingStatus.PropertyChanged -= OnStudioRecordingStatusPropertyChanged;
        _appSettings.PropertyChanged -= OnStudioAppSettingsPropertyChanged;
        if (_studioTeleprompterSafeArea is not null)
            _studioTeleprompterSafeArea.SizeChanged -= OnStudioTeleprompterSafeAreaSizeChanged;
        if (_studioToolbar is not null)
            _studioToolbar.SizeChanged -= OnStudioToolbarSizeChanged;
        if (_studioPanelViewModel is not null)
            _studioPanelViewModel.PropertyChanged -= OnStudioPanelPropertyChanged;
        // Each timer is stopped and unhooked before the field is cleared, so no tick reaches a
        // closed window.
        if (_studioAudioLevelTimer is not null)
        {
            _studioAudioLevelTimer.Stop();
            _studioTeleprompterClock.Reset();
            _studioAudioLevelTimer.Tick -= OnStudioAudioLevelTick;
            _studioAudioLevelTimer = null;
        }
        if (_studioSettingsSaveTimer is not null)
        {
            _studioSettingsSaveTimer.Stop();
            _studioSettingsSaveTimer.Tick -= OnStudioSettingsSaveTick;
            _studioSettingsSaveTimer = null;
        }
        // The pending-save flag is dropped here; the timer that would save studio settings was
        // stopped above.
        _studioSettingsSavePending = false;
        _studioPanelViewModel?.Dispose();
        // Clearing each DataContext detaches these controls from the panel view model disposed on
        // the previous line.
        if (_studioToolbar is not null) _studioToolbar.DataContext = null;
        if (_studioRecordingIndicator is not null) _studioRecordingIndicator.DataContext = null;
        if (_studioKioskControls is not null) _studioKioskControls.DataContext = null;
        if (_studioTeleprompter is not null) _studioTeleprompter.DataContext = null;
        _studioPanelViewModel = null;
        _slidesWidthSub?.Dispose(); _slidesWidthSub = null;
        _rightPanelWidthSub?.Dispose(); _rightPanelWidthSub = null;
        _bottomDockHeightSub?.Dispose(); _bottomDockHeightSub = null;
        // Stop debounced timer & flush pending width to disk
        if (_slidesWidthSaveTimer is not null) { _slidesWidthSaveTimer.Stop(); _slidesWidthSaveTimer = null; }
        if (_rightPanelWidthSaveTimer is not null) { _rightPanelWidthSaveTimer.Stop(); _rightPanelWidthSaveTimer = null; }
        // The pending widths are written whether or not a save timer was still running, so the
        // last known panel widths are saved on every completed close.
        if (_appSettings is not null)
        {
            _appSettings.SlidesPanelWidth = _pendingSlidesWidth;
            _appSettings.RightPanelWidth = _pendingRightPanelWidth;
            _appSettings.Save();
        }
    }

    // ── File Drop: Add media files as background image/video layers ──

    private void InitializeFileDrop()
    {
        // The same handler serves DragEnter and DragOver, so the drag is checked again on every
        // move.
        SubscribeFileDropEvents(
            this, OnFileDragOver, OnFileDragLeave, OnFileDrop);

        // Pending drop state is cleared when the window loses activation.
        Deactivated += OnFileDropDeactivated;
    }

    /// <summary>
    /// handledEventsToo lets these bubbling handlers still run when a child control has already
    /// marked the drag event handled.
    /// </summary>
    internal static void SubscribeFileDropEvents(
        Interactive target, EventHandler<DragEventArgs> over,
        EventHandler<DragEventArgs> leave, EventHandler<DragEventArgs> drop)
    {
        DragDrop.SetAllowDrop(target, true);
        target.AddHandler(DragDrop.DragEnterEvent, over, RoutingStrategies.Bubble, handledEventsToo: true);
        target.AddHandler(DragDrop.DragOverEvent, over, RoutingStrategies.Bubble, handledEventsToo: true);
        target.AddHandler(DragDrop.DragLeaveEvent, leave, RoutingStrategies.Bubble, handledEventsToo: true);
        target.AddHandler(DragDrop.DropEvent, drop, RoutingStrategies.Bubble, handledEventsToo: true);
    }

    /// <summary>
    /// Removes exactly the handlers InitializeFileDrop added and then drops the overlay and any
    /// cached drag.
    /// </summary>
    private void UnsubscribeFileDrop()
    {
        RemoveHandler(DragDrop.DragEnterEvent, OnFileDragOver);
        RemoveHandler(DragDrop.DragOverEvent, OnFileDragOver);
        RemoveHandler(DragDrop.DragLeaveEvent, OnFileDragLeave);
        RemoveHandler(DragDrop.DropEvent, OnFileDrop);
        Deactivated -= OnFileDropDeactivated;
        ClearFileDrop();
    }

    /// <summary>
    /// A drop is accepted only while the window is enabled and not closing or confirming exit. It
    /// also needs the workspace host hidden, the active document not loading, no sync-conflict
    /// dialog open and no gesture in progress.
    /// </summary>
    private bool CanAcceptFileDrop() =>
        !_fileDropBusy
        && !_workspacesClosing
        && !_exitConfirmationOpen
        && _windowClosingCompleted == 0
        && IsEnabled
        && !WorkspaceHost.IsVisible
        && viewModel.Workspace.ActiveDocument?.IsLoading != true
        && !viewModel.CloudSyncStatus.IsConflictDialogOpen
        && !SceneNavigator.IsGestureActive;

    /// <summary>
    /// Results are cached per DataTransfer, so the many DragOver events of one drag reuse the first
    /// read: the first call classifies the files, and later calls only check that the cached list
    /// is non-empty.
    /// </summary>
    private bool ReadFileDrop(DragEventArgs e)
    {
        if (ReferenceEquals(_fileDropData, e.DataTransfer))
            return _fileDropFiles.Length > 0;

        // A new drag is read once; a read failure is logged and the drag is rejected.
        _fileDropData = e.DataTransfer;
        _fileDropFiles = [];
        try
        {
            var files = e.DataTransfer.TryGetFiles();
            // When no files are present, a browser address is tried instead and becomes a single
            // Browser entry; without one the drag is rejected.
            if (files is not { Length: > 0 })
            {
                var address = Services.BrowserDropRouting.ReadAddress(e.DataTransfer);
                if (address is null) return false;
                _fileDropFiles = [(address, Services.FileDropKind.Browser)];
                return true;
            }
            var tokens = files
                .Select(item =>
                {
                    // Only storage files with a local path are classified; folders and non-local
                    // items get an empty path and the Unsupported kind.
                    var localPath = item is Avalonia.Platform.Storage.IStorageFile
                        ? item.TryGetLocalPath()
                        : null;
                    return (localPath ?? string.Empty, localPath is null
                        ? Services.FileDropKind.Unsupported
                        : Services.FileDropRouting.Classify(localPath));
                })
                .ToArray();
            // One unsupported item rejects the whole drag, and the cache stays empty. Example: an
            // image dropped together with a folder is refused as a whole.
            if (tokens.Any(file => file.Item2 == Services.FileDropKind.Unsupported)) return false;
            _fileDropFiles = tokens;
            return true;
        }
        catch (Exception exception)
        {
            Engine.Diagnostics.DiagnosticsLogger.Warn("FileDrop", $"Cannot read file drag: {exception.Message}");
            // _fileDropData still holds this transfer, so later events of the same drag return
            // false without reading it again.
            return false;
        }
    }

    /// <summary>
    /// Yields a scene point only when the hit test lands on the current canvas or one of its
    /// descendants. A pointer over a side panel gives null.
    /// </summary>
    private Domain.Vector2D? GetFileDropScenePoint(Avalonia.Point point, Domain.Size2D sceneSize) =>
        SceneNavigator.GetCurrentSceneCanvas() is { } canvas &&
        this.InputHitTest(point) is Visual hit &&
        (ReferenceEquals(hit, canvas) || hit.GetVisualAncestors().Contains(canvas))
            ? Services.FileDropRouting.GetScenePoint(this, canvas, point, sceneSize)
            : null;

    private void OnFileDragLeave(object? sender, DragEventArgs e) => ClearFileDrop();

    private void OnFileDropDeactivated(object? sender, EventArgs e) => ClearFileDrop();

    /// <summary>
    /// Called when the drag leaves, the window deactivates or the drop handlers are removed; it
    /// hides the overlay and clears the cache so the next drag is read fresh.
    /// </summary>
    private void ClearFileDrop()
    {
        FileDropOverlay.IsVisible = false;
        _fileDropData = null;
        _fileDropFiles = [];
    }


    /// <summary>
    /// A failed attach is logged and, when a notification service resolves, shown to the user; the
    /// window keeps running without global hotkeys.
    /// </summary>
    private void AttachGlobalHotkeys()
    {
        try
        {
            _globalHotkeys.Attach(this, CanExecuteGlobalHotkey, IsGlobalHotkeyInputBlocked);
        }
        catch (Exception exception)
        {
            Engine.Diagnostics.DiagnosticsLogger.Error(nameof(CallaVia.Studio.Services.Hotkeys.GlobalHotkeyService), exception);
            var notifications = App.Services?.GetService(typeof(CallaVia.Studio.Services.Notifications.INotificationService))
                as CallaVia.Studio.Services.Notifications.INotificationService;
            notifications?.ShowError(Localization.LocalizationManager.Instance.Get("KeyBindingGlobalFailed"), exception.Message);
        }
    }

    /// <summary>
    /// Blocked input, an ongoing key-binding capture or an active canvas gesture each suppress the
    /// hotkey before the action-specific check runs.
    /// </summary>
    private bool CanExecuteGlobalHotkey(Models.KeyBindingAction action) =>
        !IsGlobalHotkeyInputBlocked()
        && !viewModel.Settings.KeyBindings.IsCapturing
        && SceneNavigator?.GetCurrentSceneCanvas()?.HasActiveGesture != true
        && CanExecuteKeyBindingAction(action);

    /// <summary>
    /// Closing, exit confirmation and terminal shutdown always block. Because &amp;&amp; binds
    /// tighter than ||, text editing or a keyboard lease blocks only while this window is active;
    /// with the window inactive and the canvas editing text, hotkeys still pass.
    /// </summary>
    private bool IsGlobalHotkeyInputBlocked()
    {
        var canvas = SceneNavigator?.GetCurrentSceneCanvas();
        return _workspacesClosing || _exitConfirmationOpen || _terminalCanvasShutdownStarted
            || IsActive
                && (canvas?.IsTextEditing == true
                    || canvas?.HasExternalKeyboardInputLease == true);
    }

    private void AttachGpuDeviceLossNotification()
    {
        // The binding is created once and only when a service provider exists; GetRequiredService
        // throws if either service is not registered.
        if (_gpuDeviceLossNotification is not null || App.Services is not { } services) return;
        _gpuDeviceLossNotification = new Services.Notifications.GpuDeviceLossNotificationBinding(
            services.GetRequiredService<Services.GpuDeviceLossDetectionService>(),
            services.GetRequiredService<Services.Notifications.INotificationService>());
    }

    private void DetachGpuDeviceLossNotification()
    {
        _gpuDeviceLossNotification?.Dispose();
        _gpuDeviceLossNotification = null;
    }

    /// <summary>
    /// Opens the presenter workspace with the scenario catalog and a pool-execution callback,
    /// or brings the already open workspace to the front.
    /// </summary>
    internal async void OpenPresenterWorkspace()
    {
        // The field is set before the owned window is awaited, so a second call during that await
        // brings the same window to the front instead of opening another.
        if (_workspacesClosing)
            return;
        if (_presenterWorkspace is { } existing)
        {
            Controls.WindowActivation.BringToFront(existing);
            return;
        }

        var window = new PresenterWorkspaceWindow(
            _miniScenarioCatalog,
            ExecutePresenterScenarioAsync);
        _presenterWorkspace = window;
        _pointerInputBoundaryController.Attach(window);
        try
        {
            await ShowOwnedWindowAsync(window);
        }
        catch (Exception exception)
        {
            Engine.Diagnostics.DiagnosticsLogger.Error(nameof(MainWindow), exception);
        }
        finally
        {
            _pointerInputBoundaryController.Detach(window);
            // The field is cleared only if it still refers to this window.
            if (ReferenceEquals(_presenterWorkspace, window))
                _presenterWorkspace = null;
        }
    }

    /// <summary>
    /// Hands the selection to the kiosk runtime and, after a successful activation in the same
    /// document, loads the current scenario's text into the global teleprompter.
    /// </summary>
    private async Task ExecutePresenterScenarioAsync(
        Avalonia.Controls.Window owner,
        MiniScenarioPoolSelection selection)
    {
        // The document is captured before the await, so a document switch during the selection can
        // be detected afterwards.
        var runtime = _miniKioskRuntime
            ?? throw new InvalidOperationException("Scenario runtime is unavailable.");
        var document = viewModel.Workspace.ActiveDocument;
        bool activated = await HandleScenarioPoolSelectionAsync(owner, runtime, selection);
        _studioPanelViewModel?.RefreshKioskState();

        // Only a successful Activate selection goes on to load teleprompter text; other actions
        // return after the kiosk state refresh.
        if (selection.Action != MiniScenarioPoolAction.Activate || !activated)
            return;
        // If another document became active during the await, a localized error is thrown instead
        // of loading text for a scenario that no longer matches.
        if (!ReferenceEquals(document, viewModel.Workspace.ActiveDocument))
        {
            throw new InvalidOperationException(
                Localization.LocalizationManager.Instance.Get("PresenterDocumentChanged"));
        }
        if (document is null) return;

        var scenario = runtime.CurrentScenario;
        if (scenario is null) return;
        var teleprompter = viewModel.Settings.Presentation.GlobalTeleprompter;
        // Playback stops before the text is swapped, and the scroll resets so the new text starts
        // from the top.
        teleprompter.IsPlaying = false;
        teleprompter.Text = scenario.Text;
        teleprompter.ResetScroll();
    }

    private void InitializeTaskbarToolbar()
    {
        // The toolbar exists only on Windows. If construction throws, the error is logged and none
        // of the handlers below are subscribed.
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            _taskbarToolbar = new CallaVia.Studio.Services.Windows.WindowsTaskbarToolbar(
                this, GetTaskbarToolbarState, ExecuteTaskbarToolbarAction);
            viewModel.PropertyChanged += OnTaskbarStateChanged;
            viewModel.RecordingStatus.PropertyChanged += OnTaskbarStateChanged;
            viewModel.ToggleRecordingCommand.CanExecuteChanged += OnTaskbarCommandChanged;
            viewModel.ToggleStreamingCommand.CanExecuteChanged += OnTaskbarCommandChanged;
        }
        catch (Exception exception)
        {
            Engine.Diagnostics.DiagnosticsLogger.Error(nameof(CallaVia.Studio.Services.Windows.WindowsTaskbarToolbar), exception);
        }
    }

    private CallaVia.Studio.Services.Windows.TaskbarToolbarState GetTaskbarToolbarState()
    {
        var status = viewModel.RecordingStatus;
        // Starting, Recording and Paused count as active, so the toolbar offers stopping in those
        // states.
        bool recordingActive = status.Status is Engine.RecordingStatus.Recording
            or Engine.RecordingStatus.Paused or Engine.RecordingStatus.Starting;
        bool workspaceAvailable = !_workspacesClosing && !_exitConfirmationOpen && !WorkspaceHost.HasDialog;
        // An active recording may be toggled even with no open presentation, which lets it be
        // stopped. Preparing, Starting, Stopping, Finalizing or a pending state change disable the
        // button.
        bool canRecord = workspaceAvailable && (recordingActive || viewModel.HasOpenPresentation)
            && !status.IsChangingState
            && status.Status is not (Engine.RecordingStatus.Preparing or Engine.RecordingStatus.Starting
                or Engine.RecordingStatus.Stopping or Engine.RecordingStatus.Finalizing)
            && viewModel.ToggleRecordingCommand.CanExecute(null);
        return new CallaVia.Studio.Services.Windows.TaskbarToolbarState(
            recordingActive,
            canRecord,
            viewModel.StreamingStatus.IsStreaming,
            workspaceAvailable && viewModel.CanToggleStreaming && viewModel.ToggleStreamingCommand.CanExecute(null),
            workspaceAvailable);
    }

    private void ExecuteTaskbarToolbarAction(CallaVia.Studio.Services.Windows.TaskbarToolbarAction action)
    {
        // State is recomputed at click time, so a stale toolbar button cannot run an action that
        // is no longer allowed.
        if (!GetTaskbarToolbarState().CanExecute(action)) return;
        switch (action)
        {
            case CallaVia.Studio.Services.Windows.TaskbarToolbarAction.Recording:
                viewModel.ToggleRecordingCommand.Execute(null);
                break;
            case CallaVia.Studio.Services.Windows.TaskbarToolbarAction.Streaming:
                viewModel.ToggleStreamingCommand.Execute(null);
                break;
            case CallaVia.Studio.Services.Windows.TaskbarToolbarAction.Settings:
                // A minimized window is restored and activated before the settings window opens.
                if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
                Activate();
                OpenSettingsWindow();
                break;
        }
    }

    private void OnTaskbarStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        // viewModel and RecordingStatus share this handler, so names are matched regardless of
        // sender. A null or empty name means all properties changed, and that also refreshes the
        // toolbar.
        if (e.PropertyName is nameof(viewModel.RecordingStatus.Status) or nameof(viewModel.RecordingStatus.IsChangingState)
            or nameof(viewModel.CanToggleStreaming) or nameof(viewModel.HasOpenPresentation) or null or "")
            _taskbarToolbar?.Refresh();
    }

    private void OnTaskbarCommandChanged(object? sender, EventArgs e) => _taskbarToolbar?.Refresh();

    private void DisposeTaskbarToolbar()
    {
        viewModel.PropertyChanged -= OnTaskbarStateChanged;
        viewModel.RecordingStatus.PropertyChanged -= OnTaskbarStateChanged;
        viewModel.ToggleRecordingCommand.CanExecuteChanged -= OnTaskbarCommandChanged;
        viewModel.ToggleStreamingCommand.CanExecuteChanged -= OnTaskbarCommandChanged;
        _taskbarToolbar?.Dispose();
        _taskbarToolbar = null;
    }

    /// <summary>
    /// OR only sets the 0x8000_0000 bit and keeps every other style bit, so a style that already
    /// has it comes back unchanged; for example 0x00CF0000 becomes 0x80CF0000.
    /// </summary>
    internal static (uint Style, uint ExStyle) GetCaptureCompatibleWindowStyles(
        uint style, uint exStyle) =>
        // Adds WS_POPUP to the window style; the extended style is returned unchanged.
        (style | 0x8000_0000, exStyle);
}
