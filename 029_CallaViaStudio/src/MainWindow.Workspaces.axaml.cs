/*
 * Manages the takes workspace, which is a separate TakesWindow opened on demand from the main
 * window. It also routes key-binding actions and shows the post-recording menu on the current
 * scene canvas. Debug-only test shortcuts can open the canvas touch menus. The fields
 * _takesWindow, _takesWorkspace and _takesWorkspaceActive are read and changed under
 * _workspaceGate, so opening, suspending, resuming and closing do not interleave.
 * _workspacesClosing is set first during shutdown, and most handlers check it and stop early.
 * InitializeWorkspaces and UnsubscribeWorkspaces must stay mirror images of each other.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Input.Platform;
using Material.Icons;
using CallaVia.Studio.Controls;
using CallaVia.Studio.Controls.Project;
using CallaVia.Studio.Models;
using CallaVia.Studio.ViewModels;
using CallaVia.Studio.Services;
using CallaVia.Studio.Localization;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Data;
using Avalonia.Threading;
using CallaVia.Studio.Services.Notifications;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.CrashRecovery;
using Microsoft.Extensions.DependencyInjection;
using CallaVia.Studio.Subtitles;
using CallaVia.Studio.Effects;
using CallaVia.Studio.Effects.Maxine;
using CallaVia.Studio.Ndi;
using CallaVia.Studio.WebRtc;
using CallaVia.Studio.Alice;
using CallaVia.Studio.Controls.Dialogs;
using CallaVia.Studio.Controls.Takes;
using CallaVia.Studio.Services.Windows;

namespace CallaVia.Studio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Every subscription here has a matching removal in UnsubscribeWorkspaces, so a handler added
    /// here must also be removed there.
    /// </summary>
    private void InitializeWorkspaces()
    {
        viewModel.KeyBindingService.ActionTriggered += OnWindowKeyBindingActionTriggered;
        WorkspaceHost.EditorRequested += OnWorkspaceEditorRequested;
        WorkspaceHost.TakesRequested += OnWorkspaceTakesRequested;
        WorkspaceHost.SettingsRequested += OnWorkspaceSettingsRequested;
        WorkspaceHost.DialogClosed += OnWorkspaceDialogClosed;
        // Key-up events may never arrive once the window loses focus, so deactivation clears the
        // held-key set instead.
        Deactivated += OnTouchMenuTestDeactivated;
        // Tunnel routing with handledEventsToo sees every key-up, even ones a child control
        // already handled, so held test keys are always released.
        AddHandler(KeyUpEvent, OnTouchMenuTestKeyUp, RoutingStrategies.Tunnel, handledEventsToo: true);
        viewModel.RecordedTakes.PreviewRequested += OnTakePreviewRequested;
        viewModel.RecordedTakes.RecordingTakeRegistered += OnTakeRegistered;
    }

    /// <summary>
    /// Fire-and-forget: this returns before the window is shown, and failures are reported inside
    /// SwitchWorkspaceAsync rather than thrown to the caller.
    /// </summary>
    public async void OpenTakesWorkspace() => await SwitchWorkspaceAsync(true);

    private async void OnWindowKeyBindingActionTriggered(object? sender, KeyBindingAction action)
    {
        // Once shutdown has begun, hotkeys are ignored.
        if (_workspacesClosing)
            return;

        if (action == KeyBindingAction.OpenSettings)
        {
            OpenSettingsWindow();
            return;
        }

        if (action == KeyBindingAction.ToggleProjection)
        {
            // Cancellation is dropped silently and other failures are only logged, so no exception
            // leaves this async void handler.
            try
            {
                await ToggleProjectionAsync();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                DiagnosticsLogger.Error("ProjectionHotkey", exception);
            }
            return;
        }

        // Actions not listed here map to null, and for them nothing happens.
        var command = action switch
        {
            KeyBindingAction.NewPresentation => viewModel.NewPresentationCommand,
            KeyBindingAction.OpenPresentation => viewModel.OpenProjectCommand,
            KeyBindingAction.ClosePresentation => viewModel.ClosePresentationCommand,
            KeyBindingAction.SavePresentation => viewModel.SaveProjectCommand,
            KeyBindingAction.SavePresentationAs => viewModel.SaveProjectAsCommand,
            _ => null
        };

        // A command that reports it cannot execute is skipped rather than run.
        if (command?.CanExecute(null) == true)
            command.Execute(null);
    }

    /// <summary>
    /// Looks up the take by exact, case-sensitive path. If there is no match, it registers the path
    /// with a zero duration and searches again. If registration still yields no match, the
    /// workspace opens without playback.
    /// </summary>
    public void PreviewRecording(string path)
    {
        var takes = viewModel.RecordedTakes;
        var take = takes.Takes.FirstOrDefault(item =>
            string.Equals(item.FilePath, path, StringComparison.Ordinal));

        if (take == null)
        {
            takes.RegisterTake(path, TimeSpan.Zero);
            take = takes.Takes.FirstOrDefault(item =>
                string.Equals(item.FilePath, path, StringComparison.Ordinal));
        }

        // The workspace opens asynchronously, so Play may run before the window is actually
        // visible.
        OpenTakesWorkspace();
        if (take != null)
            takes.Play(take);
    }

    /// <summary>
    /// Requires an open takes window that is not closing, and throws otherwise. The dialog is shown
    /// first, and then the workspace is suspended in the background.
    /// </summary>
    public void ShowWorkspaceDialog(Control content, Action onClosed)
    {
        if (_workspacesClosing)
            throw new InvalidOperationException("The application is shutting down.");

        var window = _takesWindow;
        if (window == null || window.IsClosing)
            throw new InvalidOperationException("Open the takes workspace before starting a recording action.");

        window.WorkspaceHost.ShowDialog(content, onClosed);
        SuspendWorkspaceForDialog();
    }

    /// <summary>
    /// Does nothing when no takes window exists.
    /// </summary>
    public void CloseWorkspaceDialog(Control content)
        => _takesWindow?.WorkspaceHost.CloseDialog(content);

    /// <summary>
    /// Starts suspension before waiting on the gate, then awaits it while holding the gate so it
    /// cannot overlap a switch or resume. Errors are reported, not thrown.
    /// </summary>
    private async void SuspendWorkspaceForDialog()
    {
        var suspension = _takesWorkspace?.SuspendAsync() ?? Task.CompletedTask;
        await _workspaceGate.WaitAsync();
        try
        {
            await suspension;
        }
        catch (Exception exception)
        {
            ReportWorkspaceError(exception);
        }
        finally
        {
            _workspaceGate.Release();
        }
    }

    /// <summary>
    /// A null argument closes the takes window and true opens or focuses it. False matches neither
    /// branch and only takes and releases the gate.
    /// </summary>
    private async Task SwitchWorkspaceAsync(bool? showTakes)
    {
        await _workspaceGate.WaitAsync();
        try
        {
            if (_workspacesClosing) return;

            if (showTakes == null)
            {
                // The fields are cleared later by OnTakesWindowClosed, not here.
                var window = _takesWindow;
                if (window != null)
                    await window.CloseAsync();
                return;
            }

            if (showTakes == true)
            {
                var window = _takesWindow;
                if (window != null)
                {
                    // A window that is already closing is neither focused nor replaced by a new
                    // one.
                    if (!window.IsClosing)
                        WindowActivation.BringToFront(window);
                    return;
                }

                var workspace = new TakesWorkspace();
                workspace.Bind(viewModel.RecordedTakes);
                window = new TakesWindow(workspace);
                // The fields are set before Show and ResumeAsync, so that OnTakesWindowClosed and
                // ReportWorkspaceError can recognise this window as the current one.
                _takesWorkspace = workspace;
                _takesWindow = window;
                window.WorkspaceHost.DialogClosed += OnWorkspaceDialogClosed;
                window.Closed += OnTakesWindowClosed;
                _takesWorkspaceActive = true;
                window.Show(this);
                await workspace.ResumeAsync(refreshVisibleTakes: true);
            }
        }
        catch (Exception exception)
        {
            ReportWorkspaceError(exception);
        }
        finally
        {
            _workspaceGate.Release();
        }
    }

    /// <summary>
    /// Always detaches from the closed window. The shared fields are cleared only if it is still
    /// the current one, so an older window closing late cannot clear a newer one.
    /// </summary>
    private void OnTakesWindowClosed(object? sender, EventArgs e)
    {
        if (sender is not TakesWindow window)
            return;

        window.Closed -= OnTakesWindowClosed;
        window.WorkspaceHost.DialogClosed -= OnWorkspaceDialogClosed;

        if (!ReferenceEquals(_takesWindow, window))
            return;

        _takesWindow = null;
        _takesWorkspace = null;
        _takesWorkspaceActive = false;
    }

    /// <summary>
    /// A null argument to SwitchWorkspaceAsync closes the takes window.
    /// </summary>
    private async void OnWorkspaceEditorRequested(object? sender, EventArgs e)
        => await SwitchWorkspaceAsync(null);

    private void OnWorkspaceTakesRequested(object? sender, EventArgs e)
        => OpenTakesWorkspace();

    private void OnWorkspaceSettingsRequested(object? sender, EventArgs e)
        => OpenSettingsWindow();

    /// <summary>
    /// Opens the workspace only when it is not already active. An already open window is left as it
    /// is.
    /// </summary>
    private void OnTakePreviewRequested(RecordedTakeItem take)
    {
        if (!_takesWorkspaceActive)
            OpenTakesWorkspace();
    }

    private void OnTakeRegistered(RecordedTakeItem take)
    {
        // Posted to the UI thread so that the selection and canvas menu changes run there,
        // whichever thread raised the event.
        Dispatcher.UIThread.Post(() =>
        {
            if (_workspacesClosing)
                return;

            viewModel.RecordedTakes.SelectedTake = take;
            DetachPostRecordingMenu();

            // The stop origin is read each time a take is registered, even when no menu is shown
            // afterwards.
            if (RecordingTakeMenuRouting.Resolve(
                    _appSettings.OpenTakesMenuAfterRecording,
                    viewModel.ConsumeRecordingStopOrigin()) == RecordingTakeMenuKind.None)
                return;

            // With no current scene canvas, the take stays selected but no menu appears.
            if (SceneNavigator?.GetCurrentSceneCanvas() is not { } canvas)
                return;

            ShowPostRecordingMenu(canvas, take);
        });
    }

    /// <summary>
    /// Detaches any earlier menu first, so only one canvas at a time is wired to
    /// OnPostRecordingActionRequested. It then stores the take and canvas for that handler to use.
    /// </summary>
    private void ShowPostRecordingMenu(SceneCanvas canvas, RecordedTakeItem take)
    {
        DetachPostRecordingMenu();
        viewModel.RecordedTakes.SelectedTake = take;
        _postRecordingMenuTake = take;
        _postRecordingMenuCanvas = canvas;
        canvas.PostRecordingActionRequested += OnPostRecordingActionRequested;
        canvas.ShowPostRecordingMenu();
    }

    /// <summary>
    /// Returns false only when the key is not a test shortcut, or the shortcuts are disabled. A
    /// recognised shortcut is always marked handled and returns true, even when nothing is shown.
    /// </summary>
    private bool TryHandleTouchMenuTestShortcut(KeyEventArgs e)
    {
        if (!StudioModeKeyBindingPolicy.TryResolveTouchMenuTestShortcut(
            e.Key,
            e.KeyModifiers,
            _appSettings.EnableTouchMenuTestShortcuts && DebugOnlyFeatures.IsAvailable,
            out bool backstageLongPress))
        {
            return false;
        }

        e.Handled = true;
        // Add fails while the key is still held, so auto-repeat does not fire again until
        // OnTouchMenuTestKeyUp removes it.
        if (!_pressedTouchMenuTestKeys.Add(e.Key) ||
            _workspacesClosing ||
            _postRecordingActionBusy)
        {
            return true;
        }

        // The canvas must be visible, free of an active gesture and have a positive size;
        // otherwise the key is consumed without effect.
        if (SceneNavigator?.GetCurrentSceneCanvas() is not { } canvas ||
            !canvas.IsEffectivelyVisible ||
            canvas.HasActiveGesture ||
            canvas.Bounds.Width <= 0 ||
            canvas.Bounds.Height <= 0)
        {
            return true;
        }

        if (!backstageLongPress)
        {
            DetachPostRecordingMenu();
            canvas.ShowDrawingMenu();
            return true;
        }

        // The post-recording menu test is refused while the recorder is changing state or
        // recording.
        if (_recordingService.IsChangingState || _recordingService.IsPrimaryRecording)
        {
            ShowTouchMenuTestHint("Gestures_MenuTestRecordingBusy");
            return true;
        }

        // The first take in the list serves as the sample for the menu.
        RecordedTakeItem? take = viewModel.RecordedTakes.Takes.FirstOrDefault();
        if (take == null)
        {
            ShowTouchMenuTestHint("Gestures_MenuTestNoTake");
            return true;
        }

        ShowPostRecordingMenu(canvas, take);
        return true;
    }

    /// <summary>
    /// Does nothing if the services are not built or no notification service is registered.
    /// </summary>
    private static void ShowTouchMenuTestHint(string messageKey)
    {
        var services = App.Services;
        if (services == null) return;
        services.GetService<INotificationService>()?.ShowInfo(
            LocalizationManager.Instance.Get("Gestures_MenuTestTitle"),
            LocalizationManager.Instance.Get(messageKey));
    }

    private void OnTouchMenuTestKeyUp(object? sender, KeyEventArgs e)
    {
        // Only keys this window tracked as held are marked handled on release.
        if (!_pressedTouchMenuTestKeys.Remove(e.Key)) return;
        e.Handled = true;
    }

    private void OnTouchMenuTestDeactivated(object? sender, EventArgs e)
        => _pressedTouchMenuTestKeys.Clear();

    /// <summary>
    /// The busy flag blocks a second action while one is running, and the take comes from the
    /// menu's stored field.
    /// </summary>
    private async void OnPostRecordingActionRequested(
        Controls.SceneCanvasHelpers.PostRecordingMenuAction action)
    {
        if (_postRecordingActionBusy || _postRecordingMenuTake is not { } take) return;
        _postRecordingActionBusy = true;
        try
        {
            if (action == Controls.SceneCanvasHelpers.PostRecordingMenuAction.KeepAndSee)
            {
                DetachPostRecordingMenu();
                viewModel.RecordedTakes.SelectedTake = take;
                OpenTakesWorkspace();
                viewModel.RecordedTakes.Play(take);
                return;
            }

            // For example, RejectAndRecord gives reject=true and startNext=true, while
            // KeepAndRecord gives false and true. Any other non-KeepAndSee action accepts the take
            // without starting a new recording.
            bool reject = action is
                Controls.SceneCanvasHelpers.PostRecordingMenuAction.Reject or
                Controls.SceneCanvasHelpers.PostRecordingMenuAction.RejectAndRecord;
            bool startNext = action is
                Controls.SceneCanvasHelpers.PostRecordingMenuAction.KeepAndRecord or
                Controls.SceneCanvasHelpers.PostRecordingMenuAction.RejectAndRecord;

            await CompleteTakeAsync(take, reject, startNext, closeWorkspace: false);
            // The menu is detached only after success. On failure it stays open and the error is
            // reported.
            DetachPostRecordingMenu();
        }
        catch (Exception exception)
        {
            ReportWorkspaceError(exception);
        }
        finally
        {
            _postRecordingActionBusy = false;
        }
    }

    /// <summary>
    /// Can safely be called repeatedly: it unsubscribes and hides only when a canvas is stored,
    /// then clears both fields.
    /// </summary>
    private void DetachPostRecordingMenu()
    {
        if (_postRecordingMenuCanvas != null)
        {
            _postRecordingMenuCanvas.PostRecordingActionRequested -= OnPostRecordingActionRequested;
            _postRecordingMenuCanvas.HidePostRecordingMenu();
        }
        _postRecordingMenuCanvas = null;
        _postRecordingMenuTake = null;
    }

    /// <summary>
    /// Unlike the canvas menu path, this variant also closes the takes window before recording
    /// starts again.
    /// </summary>
    internal async Task CompleteTakeAndRecordAsync(RecordedTakeItem take, bool reject)
        => await CompleteTakeAsync(take, reject, startNext: true, closeWorkspace: true);

    private async Task CompleteTakeAsync(
        RecordedTakeItem take, bool reject, bool startNext, bool closeWorkspace)
    {
        ArgumentNullException.ThrowIfNull(take);
        // Rejection counts as failed if the take is still in the list. The throw then stops the
        // method before it closes the window or starts recording.
        if (reject)
        {
            viewModel.RecordedTakes.Reject(take);
            if (viewModel.RecordedTakes.Takes.Contains(take))
            {
                throw new InvalidOperationException(
                    take.HasRejectError
                        ? take.RejectErrorText
                        : LocalizationManager.Instance.Get("TakesReject"));
            }
        }
        else
        {
            viewModel.RecordedTakes.Accept(take);
        }

        if (closeWorkspace)
            await SwitchWorkspaceAsync(null);

        if (!startNext)
            return;
        // Recording is not started while the recorder is changing state or already recording, and
        // this is not reported as an error.
        if (_recordingService.IsChangingState || _recordingService.IsPrimaryRecording)
            return;

        viewModel.RecordingStatus.HideLastRecordingActions();
        await _recordingService.StartRecordingAsync();
    }

    /// <summary>
    /// Yielding first lets the host finish its own close processing before this code runs.
    /// </summary>
    private async void OnWorkspaceDialogClosed(object? sender, EventArgs e)
    {
        await Task.Yield();
        await _workspaceGate.WaitAsync();
        try
        {
            if (!_workspacesClosing && _takesWorkspaceActive)
            {
                var window = _takesWindow;
                // Resumes only when the window is still open and no further dialog is showing, for
                // example when one of two stacked dialogs has closed.
                if (window is { IsClosing: false, WorkspaceHost.HasDialog: false } &&
                    _takesWorkspace != null)
                {
                    await _takesWorkspace.ResumeAsync(refreshVisibleTakes: true);
                }
            }
        }
        catch (Exception exception)
        {
            ReportWorkspaceError(exception);
        }
        finally
        {
            _workspaceGate.Release();
        }
    }

    /// <summary>
    /// Setting the flag first makes the other handlers stop early. Suspension starts before the
    /// gate is taken, and inside the gate the workspace is marked inactive before the window
    /// closes. Exceptions reach the caller, but the gate is always released.
    /// </summary>
    private async Task CloseWorkspacesAsync()
    {
        _workspacesClosing = true;
        if (_presenterWorkspace != null)
            await _presenterWorkspace.CloseAsync();
        _taskbarToolbar?.Refresh();
        _pressedTouchMenuTestKeys.Clear();
        DetachPostRecordingMenu();
        var suspension = _takesWorkspace?.SuspendAsync() ?? Task.CompletedTask;
        await _workspaceGate.WaitAsync();
        try
        {
            _takesWorkspaceActive = false;
            await suspension;
            WorkspaceHost.HideWorkspace();
            var window = _takesWindow;
            if (window != null)
                await window.CloseAsync();
        }
        finally
        {
            _workspaceGate.Release();
        }
    }

    /// <summary>
    /// Removes exactly the handlers added in InitializeWorkspaces.
    /// </summary>
    private void UnsubscribeWorkspaces()
    {
        viewModel.KeyBindingService.ActionTriggered -= OnWindowKeyBindingActionTriggered;
        WorkspaceHost.EditorRequested -= OnWorkspaceEditorRequested;
        WorkspaceHost.TakesRequested -= OnWorkspaceTakesRequested;
        WorkspaceHost.SettingsRequested -= OnWorkspaceSettingsRequested;
        WorkspaceHost.DialogClosed -= OnWorkspaceDialogClosed;
        RemoveHandler(KeyUpEvent, OnTouchMenuTestKeyUp);
        Deactivated -= OnTouchMenuTestDeactivated;
        viewModel.RecordedTakes.PreviewRequested -= OnTakePreviewRequested;
        viewModel.RecordedTakes.RecordingTakeRegistered -= OnTakeRegistered;
    }

    /// <summary>
    /// Always logs the error. It is then shown in the takes window if one exists; otherwise it goes
    /// to a notification, which is skipped during shutdown.
    /// </summary>
    private void ReportWorkspaceError(Exception exception)
    {
        DiagnosticsLogger.Error("MainWindow", exception);
        if (_takesWindow != null)
        {
            _takesWindow.WorkspaceHost.ShowError(exception.Message);
            return;
        }

        if (!_workspacesClosing)
        {
            var services = App.Services;
            if (services == null) return;
            services.GetService<INotificationService>()?.ShowError(
                LocalizationManager.Instance.Get("TakesWindowTitle"), exception.Message);
        }
    }

    private static readonly TimeSpan SharedScenarioRefreshInterval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Awaits the delegate and returns its disposable unchanged. The caller owns disposing it, and
    /// exceptions from the delegate propagate.
    /// </summary>
    internal static async Task<IDisposable> AcquireAsync(Func<Task<IDisposable>> acquire)
        => await acquire();
}
