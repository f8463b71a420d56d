/*
 * Code-behind for a workstation settings panel. It sends button clicks to the
 * WorkstationSettingsViewModel found in DataContext. It also briefly styles the touch-broker retry
 * button as checking, success or failure, and it starts and tears down a projection calibration
 * session. Retry feedback listens to PropertyChanged on one view model at a time, and a
 * three-second DispatcherTimer clears the styling; a DataContext change or unload resets it.
 * Starting calibration acquires a projection lease, builds a session and disables hit testing on
 * the settings window. The session's Closed event, unload or a failed start restore the window and
 * end the session in the view model.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services.Notifications;
using CallaVia.Studio.ViewModels;
using CallaVia.Studio.ViewModels.Managers;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.Input;
using System;
using System.ComponentModel;
using System.Threading;

namespace CallaVia.Studio.Controls.Properties;

public partial class WorkstationSettingsPanel : UserControl
{
    /// <summary>
    /// The running calibration session. While it is non-null, a second start is refused; the Closed
    /// handler or the failed-start cleanup sets it back to null.
    /// </summary>
    private ICalibrationSession? _calibrationOverlay;
    /// <summary>
    /// Non-null only while OnStartCalibration is running; unload cancels it, and its presence also
    /// blocks a concurrent start.
    /// </summary>
    private CancellationTokenSource? _calibrationStartCancellation;
    /// <summary>
    /// Window whose IsHitTestVisible was turned off during calibration, paired with the value to
    /// put back.
    /// </summary>
    private Window? _calibrationOwner;
    private bool _calibrationOwnerHitTestVisible;
    /// <summary>
    /// One-shot delay after which the retry button's feedback classes are removed.
    /// </summary>
    private readonly DispatcherTimer _touchBrokerFeedbackTimer = new()
    {
        Interval = TimeSpan.FromSeconds(3)
    };
    /// <summary>
    /// The single view model whose PropertyChanged is subscribed; ResetTouchBrokerFeedback
    /// unsubscribes it.
    /// </summary>
    private WorkstationSettingsViewModel? _touchBrokerFeedbackViewModel;
    /// <summary>
    /// Last state shown: 0 none, 1 checking, 2 success, 3 failure. It lets unforced updates skip
    /// restyling when nothing changed.
    /// </summary>
    private int _touchBrokerFeedbackState;

    public WorkstationSettingsPanel()
    {
        InitializeComponent();
        _touchBrokerFeedbackTimer.Tick += OnTouchBrokerFeedbackElapsed;
        // A new DataContext drops any subscription held on the previous view model.
        DataContextChanged += OnFeedbackDataContextChanged;
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not WorkstationSettingsViewModel viewModel)
            return;
        viewModel.RefreshSystemTouchState();

        viewModel.RefreshDisplays(persistDefault: true);
    }

    private async void OnToggleSystemTouchIsolation(object? sender, RoutedEventArgs e)
    {
        if (DataContext is WorkstationSettingsViewModel viewModel)
            await viewModel.SetSystemTouchIsolationAsync(!viewModel.IsSystemTouchIsolationEnabled);
    }

    private async void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        // Drops feedback first, so that no handler stays attached to a view model after unload.
        ResetTouchBrokerFeedback();
        // Cancel a still-pending Start before awaiting close. Otherwise it can
        // finish after this unload continuation and rearm a calibration session
        // nobody owns.
        _calibrationStartCancellation?.Cancel();
        var viewModel = DataContext as WorkstationSettingsViewModel;
        try
        {
            // If closing throws, the method returns after logging, and the owner restore and
            // view-model cleanup below are not reached.
            if (_calibrationOverlay is { } overlay)
                await overlay.CloseAsync();
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("WorkstationSettingsPanel", ex);
            return;
        }
        RestoreCalibrationOwner();
        if (viewModel is not null)
        {
            // Stops any pending device capture and ends the calibration session in the view model.
            viewModel.CancelInputDeviceCapture();
            viewModel.EndCalibrationSession();
        }
    }

    private void OnRetryTouchBroker(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not WorkstationSettingsViewModel viewModel
            || !viewModel.CanRetryTouchBroker)
            return;

        // Subscribes only when the view model differs from the tracked one, so repeated clicks on
        // the same view model keep a single handler.
        if (!ReferenceEquals(_touchBrokerFeedbackViewModel, viewModel))
        {
            ResetTouchBrokerFeedback();
            _touchBrokerFeedbackViewModel = viewModel;
            viewModel.PropertyChanged += OnTouchBrokerFeedbackChanged;
        }

        viewModel.RetryTouchBroker();
        // force redraws the classes and restarts the timer even when the state is unchanged. For
        // example, a second click while failure (3) is already shown starts a fresh three-second
        // window.
        ShowTouchBrokerFeedback(viewModel, force: true);
    }

    private void OnTouchBrokerFeedbackChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Reacts only to IsTouchBrokerStarting changes raised by the tracked view model.
        if (e.PropertyName != nameof(WorkstationSettingsViewModel.IsTouchBrokerStarting)
            || sender is not WorkstationSettingsViewModel viewModel
            || !ReferenceEquals(_touchBrokerFeedbackViewModel, viewModel))
        {
            return;
        }

        // Feedback is dropped when the DataContext has moved on or retry is no longer allowed.
        if (!ReferenceEquals(DataContext, viewModel) || !viewModel.CanRetryTouchBroker)
        {
            ResetTouchBrokerFeedback();
            return;
        }

        ShowTouchBrokerFeedback(viewModel);
    }

    private void ShowTouchBrokerFeedback(
        WorkstationSettingsViewModel viewModel,
        bool force = false)
    {
        const int checking = 1, success = 2, failure = 3;
        // Starting wins over everything else. Otherwise inactive gives failure and anything else
        // gives success; for example, starting=false and inactive=true gives 3.
        int state = viewModel.IsTouchBrokerStarting
            ? checking
            : viewModel.IsTouchBrokerInactive
                ? failure
                : success;
        // Unforced calls restyle only on a real state change, so a repeated notification with the
        // same value leaves the timer running.
        if (!force && _touchBrokerFeedbackState == state)
            return;
        _touchBrokerFeedbackState = state;

        var button = this.FindControl<Button>(nameof(RetryTouchBrokerButton))!;
        // The three classes are set from the same flags, so at most one of them is on at a time.
        button.Classes.Set("checking", viewModel.IsTouchBrokerStarting);
        button.Classes.Set(
            "check-success",
            !viewModel.IsTouchBrokerStarting && !viewModel.IsTouchBrokerInactive);
        button.Classes.Set(
            "check-failure",
            !viewModel.IsTouchBrokerStarting && viewModel.IsTouchBrokerInactive);

        // Stop then Start restarts the full three-second countdown.
        _touchBrokerFeedbackTimer.Stop();
        _touchBrokerFeedbackTimer.Start();
    }

    private void OnTouchBrokerFeedbackElapsed(object? sender, EventArgs e)
    {
        // Stopping here makes the timer fire only once per Show.
        _touchBrokerFeedbackTimer.Stop();
        ClearTouchBrokerFeedbackClasses();
        // While the broker is still starting, the subscription and state 1 are kept. When starting
        // ends, the new state (2 or 3) differs from 1 and is shown; otherwise everything is reset.
        if (_touchBrokerFeedbackViewModel?.IsTouchBrokerStarting != true)
            ResetTouchBrokerFeedback();
    }

    private void ClearTouchBrokerFeedbackClasses()
    {
        var button = this.FindControl<Button>(nameof(RetryTouchBrokerButton))!;
        button.Classes.Remove("checking");
        button.Classes.Remove("check-success");
        button.Classes.Remove("check-failure");
    }

    private void ResetTouchBrokerFeedback()
    {
        _touchBrokerFeedbackTimer.Stop();
        if (_touchBrokerFeedbackViewModel is { } viewModel)
            viewModel.PropertyChanged -= OnTouchBrokerFeedbackChanged;
        _touchBrokerFeedbackViewModel = null;
        // Zero matches no real state, so the next Show always restyles.
        _touchBrokerFeedbackState = 0;
        ClearTouchBrokerFeedbackClasses();
    }

    private void OnFeedbackDataContextChanged(object? sender, EventArgs e)
        => ResetTouchBrokerFeedback();

    private void OnBoardInputAction(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not WorkstationSettingsViewModel viewModel
            || !viewModel.CanUseBoardInputAction)
            return;

        // One button cycles through three actions: a running capture is cancelled, an existing
        // assignment is cleared, and otherwise a new capture begins.
        if (viewModel.IsCapturingBoardInput)
            viewModel.CancelInputDeviceCapture();
        else if (viewModel.IsBoardInputAssigned)
            viewModel.ClearBoardInputAssignment();
        else
            viewModel.BeginBoardInputCapture();
    }

    private void OnTouchMonitorInputAction(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not WorkstationSettingsViewModel viewModel
            || !viewModel.CanUseTouchMonitorInputAction)
            return;

        // Same three-way action as the board input, applied to the touch monitor.
        if (viewModel.IsCapturingTouchMonitorInput)
            viewModel.CancelInputDeviceCapture();
        else if (viewModel.IsTouchMonitorInputAssigned)
            viewModel.ClearTouchMonitorInputAssignment();
        else
            viewModel.BeginTouchMonitorInputCapture();
    }

    private async void OnStartCalibration(object? sender, RoutedEventArgs e)
    {
        // Only one calibration session may start at a time; the ViewModel's
        // start gate decides whether calibration can begin.
        if (_calibrationOverlay is not null || _calibrationStartCancellation is not null
            || DataContext is not WorkstationSettingsViewModel viewModel
            || !viewModel.TryBeginCalibration(out var request) || request is null)
        {
            return;
        }

        // The source is disposed when the method ends; finally clears the field that points to it.
        using var cancellation = new CancellationTokenSource();
        _calibrationStartCancellation = cancellation;
        CalibrationProjectionLease? projection = null;
        try
        {
            var services = App.Services
                ?? throw new InvalidOperationException("Application services are unavailable for calibration.");
            // The lease is for the target monitor's path. The token lets unload abandon the wait.
            projection = await services.GetRequiredService<MainViewModel>()
                .Projection.AcquireCalibrationProjectionAsync(
                    request.TargetMonitor.Path,
                    cancellation.Token);
            // Catches a cancel that arrived after the lease was returned; the catch then disposes
            // the lease, because projection is still set.
            cancellation.Token.ThrowIfCancellationRequested();

            // May be null when the panel is not hosted in a Window; hit testing is then left
            // alone.
            var settingsWindow = TopLevel.GetTopLevel(this) as Window;
            var overlay = new ProjectionCalibrationSession(
                projection,
                services.GetRequiredService<ITouchCalibrationService>(),
                services.GetRequiredService<AppSettings>(), services.GetRequiredService<IPointerSourceTracker>(),
                request.TargetMonitor, request.Columns, request.Rows,
                services.GetService<WindowsTouchBrokerClient>(),
                message =>
                    services.GetService<INotificationService>()?.ShowError(
                        LocalizationManager.Instance.Get("CalibrationOverlay_Title"), message));
            // Stored before Start so the catch block can close a session whose Start threw.
            _calibrationOverlay = overlay;
            overlay.Closed += OnCalibrationOverlayClosed;
            if (settingsWindow is not null)
                SuppressCalibrationOwner(settingsWindow);
            overlay.Start();
            // Once Start succeeds, the overlay owns projection disposal. Do not
            // release it a second time if a subsequent UI wiring step throws.
            projection = null;
        }
        catch (Exception exception)
        {
            DiagnosticsLogger.Error("WorkstationSettingsPanel", exception);
            // Closed is detached before closing, so closing here does not also run
            // OnCalibrationOverlayClosed; the view model is updated once, at the end of this
            // block.
            if (_calibrationOverlay is { } failedOverlay)
            {
                failedOverlay.Closed -= OnCalibrationOverlayClosed;
                try { await failedOverlay.CloseAsync(); }
                catch (Exception nested)
                { DiagnosticsLogger.Error("WorkstationSettingsPanel", nested); }
                _calibrationOverlay = null;
            }
            // Still non-null only if the failure happened before Start returned, so the lease is
            // released exactly once.
            if (projection is not null)
            {
                try { await projection.DisposeAsync(); }
                catch (Exception nested)
                { DiagnosticsLogger.Error("WorkstationSettingsPanel", nested); }
            }
            RestoreCalibrationOwner();
            // Cancellation is quiet; other failures are reported.
            if (exception is OperationCanceledException)
                viewModel.EndCalibrationSession();
            else
                viewModel.ReportCalibrationLaunchFailure();
        }
        finally
        {
            // Allows a later start and stops unload from cancelling a source that has been
            // disposed.
            _calibrationStartCancellation = null;
        }
    }

    internal static void ShowCalibrationOverlay(
        CalibrationOverlay overlay,
        Window? settingsOwner,
        Window? projectionOwner)
    {
        // Prefers a visible projection window as the overlay owner, then the settings window, and
        // otherwise shows it unowned.
        var owner = projectionOwner is { IsVisible: true } ? projectionOwner : settingsOwner;
        if (owner is not null)
            overlay.Show(owner);
        else
            overlay.Show();
    }

    /// <summary>
    /// Runs when the session closes on its own: it detaches, clears the field, re-enables the
    /// window and ends the session.
    /// </summary>
    private void OnCalibrationOverlayClosed(object? sender, EventArgs e)
    {
        if (sender is ICalibrationSession overlay)
            overlay.Closed -= OnCalibrationOverlayClosed;
        _calibrationOverlay = null;
        RestoreCalibrationOwner();
        if (DataContext is WorkstationSettingsViewModel viewModel)
            viewModel.EndCalibrationSession();
    }

    private void SuppressCalibrationOwner(Window owner)
    {
        // Any earlier owner gets its saved value back before this one is recorded, so that value
        // is not lost.
        RestoreCalibrationOwner();
        _calibrationOwner = owner;
        _calibrationOwnerHitTestVisible = owner.IsHitTestVisible;
        owner.IsHitTestVisible = false;
    }

    private void RestoreCalibrationOwner()
    {
        // Does nothing when no window is suppressed, so repeated calls change nothing.
        if (_calibrationOwner is null)
            return;

        _calibrationOwner.IsHitTestVisible = _calibrationOwnerHitTestVisible;
        _calibrationOwner = null;
    }

    private async void OnResetCalibrationConfirmed(object? sender, RoutedEventArgs e)
    {
        // Closes the confirmation flyout before the reset is awaited.
        ResetCalibrationButton.Flyout?.Hide();
        if (DataContext is WorkstationSettingsViewModel viewModel)
            await viewModel.ResetCalibrationAsync();
    }

    /// <summary>
    /// Cancelling only closes the flyout; calibration is left unchanged.
    /// </summary>
    private void OnResetCalibrationCanceled(object? sender, RoutedEventArgs e)
        => ResetCalibrationButton.Flyout?.Hide();
}
