/*
 * Backs the workstation settings screen. It lists usable monitors and cameras, records which
 * pointer devices act as the board and the touch monitor, starts and resets touch calibration, and
 * switches system touch isolation. Every change to the stored station profile goes through
 * TryCommitStationProfileMutation. That method recovers persistence, snapshots the profile,
 * applies the change and saves durably, rolling back on failure, and runs an optional follow-up
 * only after a successful save. Events from AppSettings, the calibration service, the pointer
 * observation source and the touch broker become property-change notifications, mostly through
 * PublishSetupState. Board rebinding is held back while a calibration session or reset runs and
 * retried when it ends.
 */
using CallaVia.Studio.Domain.Input;
using CallaVia.Studio.Camera;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Services.Input;
using CallaVia.Studio.Services;
using CallaVia.Studio.Localization;
using System.Collections.ObjectModel;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace CallaVia.Studio.ViewModels;

public sealed class WorkstationSettingsViewModel : BaseViewModel
{
    private readonly AppSettings _appSettings;
    private readonly ITouchCalibrationService _touchCalibrationService;
    private readonly IPointerDeviceObservationSource _pointerDeviceObservationSource;
    private readonly ISystemTouchGate _systemTouchGate;
    /// <summary>
    /// Cached copy of the gate's state, read once in the constructor and read again after each
    /// change attempt and in RefreshSystemTouchState.
    /// </summary>
    private bool _isSystemTouchIsolationEnabled;
    /// <summary>
    /// Set for the whole of SetSystemTouchIsolationAsync, so CanChangeSystemTouchIsolation turns
    /// false and a second call returns at once.
    /// </summary>
    private bool _isSystemTouchChangeInProgress;
    private bool _hasSystemTouchChangeError;
    /// <summary>
    /// Looks up the screens through the main window of the Avalonia desktop lifetime. It yields
    /// null when there is no desktop lifetime, no main window, or
    /// CalibrationSurfaceDescriptorFactory.TryCreate fails.
    /// </summary>
    private static CalibrationSurfaceDescriptor? CreateCurrentSurfaceDescriptor(CallaVia.Studio.Camera.Monitor monitor)
        => CalibrationSurfaceDescriptorFactory.TryCreate(monitor, (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow?.Screens, out var descriptor)
            ? descriptor
            : null;
    /// <summary>
    /// Maps a monitor to its calibration surface. It is used by RestoreSelectedCalibration and
    /// CalibrationInvalidReason, and the internal constructor can supply it in place of the
    /// Avalonia screen lookup.
    /// </summary>
    private readonly Func<CallaVia.Studio.Camera.Monitor, CalibrationSurfaceDescriptor?> _surfaceDescriptorProvider;
    private StudioDisplayOption? _selectedStudioDisplay;
    private StudioDisplayOption? _selectedCalibrationDisplay;
    /// <summary>
    /// Rebuilt by RefreshDisplays with the same entries as StudioDisplays. It holds only monitors
    /// whose stable id is unique and whose rectangle has positive width and height, and keys are
    /// compared case-insensitively.
    /// </summary>
    private readonly Dictionary<string, CallaVia.Studio.Camera.Monitor> _studioMonitorsById = new(StringComparer.OrdinalIgnoreCase);
    private CallaVia.Studio.Camera.Monitor? _resolvedStudioMonitor;
    private StudioDisplayResolutionStatus _resolutionStatus;
    private CalibrationCameraOption? _selectedCalibrationCamera;
    /// <summary>
    /// None means observed pointers are not captured. Board or TouchMonitor names the setting that
    /// the next observed device is written to.
    /// </summary>
    private InputDeviceCaptureTarget _inputDeviceCaptureTarget;
    private bool _hasInputAssignmentConflict;
    private bool _hasInputIdentityError;
    private bool _isCalibrationSessionActive;
    private bool _isCalibrationResetInProgress;
    private bool _hasCalibrationLaunchError;
    private bool _hasCalibrationProfileResetError;
    private bool _hasStationProfilePersistenceError;
    /// <summary>
    /// True while TryCommitStationProfileMutation mutates, saves or rolls back. It keeps the
    /// AppSettings and calibration handlers from reacting to half-applied state; one
    /// PublishSetupState call follows at the end instead.
    /// </summary>
    private bool _isStationProfileTransactionActive;
    /// <summary>
    /// Records a rebind request that arrived during a calibration session or reset, so
    /// RebindPendingBoard can run it once both have finished.
    /// </summary>
    private bool _boardRebindPending;
    /// <summary>
    /// Supplies the currently present board interfaces to TryBeginCalibration and
    /// RebindPendingBoard; by default it is BoardDevicePort.EnumeratePresentHidInterfaces.
    /// </summary>
    private readonly Func<IReadOnlyCollection<string>> _presentBoardInterfaces;
    private string? _persistenceFailureDetail;
    /// <summary>
    /// Optional broker set through AttachTouchBroker; when it is null, the broker properties report
    /// Stopped and false.
    /// </summary>
    private WindowsTouchBrokerClient? _touchBroker;

    /// <summary>
    /// Uses the main window's screens to build calibration surface descriptors.
    /// </summary>
    public WorkstationSettingsViewModel(
        AppSettings appSettings,
        ITouchCalibrationService touchCalibrationService,
        IPointerDeviceObservationSource pointerDeviceObservationSource,
        ISystemTouchGate? systemTouchGate = null)
        : this(appSettings, touchCalibrationService, pointerDeviceObservationSource, CreateCurrentSurfaceDescriptor, systemTouchGate)
    {
    }

    internal WorkstationSettingsViewModel(
        AppSettings appSettings,
        ITouchCalibrationService touchCalibrationService,
        IPointerDeviceObservationSource pointerDeviceObservationSource,
        Func<CallaVia.Studio.Camera.Monitor, CalibrationSurfaceDescriptor?> surfaceDescriptorProvider,
        ISystemTouchGate? systemTouchGate = null,
        Func<IReadOnlyCollection<string>>? presentBoardInterfaces = null)
    {
        // The gate is set first so its disabled state can seed the isolation flag before anything
        // else runs.
        _systemTouchGate = systemTouchGate ?? new SystemTouchGate();
        _isSystemTouchIsolationEnabled = _systemTouchGate.IsSystemTouchDisabled;
        _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
        _touchCalibrationService = touchCalibrationService
            ?? throw new ArgumentNullException(nameof(touchCalibrationService));
        _pointerDeviceObservationSource = pointerDeviceObservationSource
            ?? throw new ArgumentNullException(nameof(pointerDeviceObservationSource));
        _surfaceDescriptorProvider = surfaceDescriptorProvider
            ?? throw new ArgumentNullException(nameof(surfaceDescriptorProvider));
        _presentBoardInterfaces = presentBoardInterfaces ?? BoardDevicePort.EnumeratePresentHidInterfaces;

        // These subscriptions are never removed in this class, so the view model stays reachable
        // from each of these sources.
        _pointerDeviceObservationSource.PhysicalPointerDeviceObserved += OnPhysicalPointerDeviceObserved;
        _pointerDeviceObservationSource.DeviceCaptureStateChanged += OnDeviceCaptureStateChanged;
        _appSettings.PropertyChanged += OnAppSettingsPropertyChanged;
        _touchCalibrationService.CalibrationChanged += OnCalibrationChanged;
        // Both collections must exist before RefreshDisplays runs, because it clears and fills
        // StudioDisplays.
        StudioDisplays = new ObservableCollection<StudioDisplayOption>();
        CalibrationCameras = new ObservableCollection<CalibrationCameraOption>();
        // With persistDefault false, building the view model resolves displays without writing
        // default display ids to the settings.
        RefreshDisplays(persistDefault: false);
    }

    public ObservableCollection<StudioDisplayOption> StudioDisplays { get; }
    public ObservableCollection<CalibrationCameraOption> CalibrationCameras { get; }
    /// <summary>
    /// Binds the calibration background camera.
    /// </summary>
    public CalibrationCameraOption? SelectedCalibrationCamera
    {
        get => _selectedCalibrationCamera;
        set
        {
            // Null is ignored here, so clearing the camera has to go through
            // ClearCalibrationBackgroundCamera; options not in CalibrationCameras are ignored too.
            if (value is null) return;
            if (value is not null && !CalibrationCameras.Any(option => string.Equals(option.DeviceId, value.DeviceId, StringComparison.OrdinalIgnoreCase)))
                return;
            var deviceId = value?.DeviceId;
            // When the saved id already matches, nothing is saved. Only the reference is synced,
            // for example to the new instance created for the same device after
            // RefreshCalibrationCameras rebuilt the list.
            if (string.Equals(_appSettings.CalibrationBackgroundCameraDeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
            {
                if (!ReferenceEquals(_selectedCalibrationCamera, value))
                {
                    _selectedCalibrationCamera = value;
                    OnPropertyChanged(nameof(SelectedCalibrationCamera));
                }
                return;
            }

            // Choosing a camera by hand turns auto-select off, so a later
            // RefreshCalibrationCameras will not pick a different one.
            TryCommitStationProfileMutation(() =>
            {
                _selectedCalibrationCamera = value;
                _appSettings.CalibrationBackgroundCameraDeviceId = deviceId;
                _appSettings.CalibrationCameraAutoSelect = false;
            });
        }
    }
    public bool HasCalibrationCameras => CalibrationCameras.Count > 0;
    public bool IsCalibrationBackgroundCameraSelected =>
        !string.IsNullOrWhiteSpace(_appSettings.CalibrationBackgroundCameraDeviceId);
    /// <summary>
    /// True when a camera id is saved but no listed option matches it, or the matching option is
    /// not available.
    /// </summary>
    public bool IsCalibrationBackgroundCameraUnavailable =>
        IsCalibrationBackgroundCameraSelected && _selectedCalibrationCamera?.IsAvailable != true;

    public StudioDisplayOption? SelectedCalibrationDisplay
    {
        get => _selectedCalibrationDisplay;
        set
        {
            // The calibration display is locked while a session runs.
            if (IsCalibrationSessionActive)
                return;
            // The incoming value is matched by id against the current list, so an option object
            // from an older list maps to its current instance.
            var selected = value is null ? null : StudioDisplays.FirstOrDefault(option =>
                string.Equals(option.Id, value.Id, StringComparison.OrdinalIgnoreCase));
            if (selected is null || ReferenceEquals(selected, _selectedCalibrationDisplay))
                return;

            // After the save, RefreshDisplays resolves the new selection again and
            // RestoreSelectedCalibration reloads the transform for that monitor.
            TryCommitStationProfileMutation(
                () => _appSettings.CalibrationDisplayId = selected.Id,
                () =>
                {
                    RefreshDisplays(persistDefault: false);
                    RestoreSelectedCalibration();
                });
        }
    }

    /// <summary>
    /// Requires a selected option whose monitor is still in the map and has a non-blank Path.
    /// </summary>
    public bool IsCalibrationDisplayAvailable =>
        _selectedCalibrationDisplay is not null
        && _studioMonitorsById.TryGetValue(_selectedCalibrationDisplay.Id, out var monitor)
        && !string.IsNullOrWhiteSpace(monitor.Path);

    public StudioDisplayOption? SelectedStudioDisplay
    {
        get => _selectedStudioDisplay;
        set
        {
            if (value is null)
                return;

            // Like the calibration setter, the incoming value is matched by id against the current
            // list, and an unknown id is ignored.
            var currentOption = StudioDisplays.FirstOrDefault(option =>
                string.Equals(option.Id, value.Id, StringComparison.OrdinalIgnoreCase));
            if (currentOption is null)
                return;

            // When the saved id already matches, only the selected reference is synced and nothing
            // is saved.
            if (string.Equals(_appSettings.StudioDisplayId, currentOption.Id, StringComparison.OrdinalIgnoreCase))
            {
                if (!ReferenceEquals(_selectedStudioDisplay, currentOption))
                {
                    _selectedStudioDisplay = currentOption;
                    OnPropertyChanged(nameof(SelectedStudioDisplay));
                }
                return;
            }

            TryCommitStationProfileMutation(
                () =>
                {
                    // These view-model fields are part of the station profile snapshot, so a
                    // failed save restores them together with the settings.
                    _selectedStudioDisplay = currentOption;
                    // StudioDisplays and _studioMonitorsById are filled together in
                    // RefreshDisplays, so an option found in the list has an entry in the map.
                    _resolvedStudioMonitor = _studioMonitorsById[currentOption.Id];
                    _resolutionStatus = StudioDisplayResolutionStatus.Available;
                    _appSettings.StudioDisplayId = currentOption.Id;
                },
                RestoreSelectedCalibration);
        }
    }

    /// <summary>
    /// Revokes first so that no earlier transform stays active. A new calibration is loaded only
    /// when the selected calibration display still maps to a monitor, and the descriptor passed may
    /// be null.
    /// </summary>
    private void RestoreSelectedCalibration()
    {
        _touchCalibrationService.RevokeCalibration();
        if (_selectedCalibrationDisplay is not null
            && _studioMonitorsById.TryGetValue(_selectedCalibrationDisplay.Id, out var monitor))
        {
            _touchCalibrationService.LoadCalibration(_appSettings, _surfaceDescriptorProvider(monitor));
        }
    }

    public bool IsStudioDisplayAvailable =>
        _resolutionStatus == StudioDisplayResolutionStatus.Available && _resolvedStudioMonitor is not null;
    public bool IsStudioDisplayUnassigned =>
        _resolutionStatus == StudioDisplayResolutionStatus.Unassigned;
    /// <summary>
    /// Disconnected, Duplicate and Invalid all count as unavailable; Unassigned is reported on its
    /// own.
    /// </summary>
    public bool IsStudioDisplayUnavailable =>
        _resolutionStatus is StudioDisplayResolutionStatus.Disconnected
            or StudioDisplayResolutionStatus.Duplicate
            or StudioDisplayResolutionStatus.Invalid;
    public string? BoardInputDeviceId => _appSettings.BoardInputDeviceId;
    public string? TouchMonitorInputDeviceId => _appSettings.TouchMonitorInputDeviceId;
    /// <summary>
    /// Exposes the density enum as an int for index-based binding. Values outside the enum and the
    /// current value are ignored, so they cause no save.
    /// </summary>
    public int TouchCalibrationDensityIndex
    {
        get => (int)_appSettings.TouchCalibrationDensity;
        set
        {
            if (!Enum.IsDefined(typeof(TouchCalibrationDensity), value))
                return;

            var density = (TouchCalibrationDensity)value;
            if (_appSettings.TouchCalibrationDensity == density)
                return;

            TryCommitStationProfileMutation(() => _appSettings.TouchCalibrationDensity = density);
        }
    }
    public bool IsBoardInputAssigned => !string.IsNullOrWhiteSpace(BoardInputDeviceId);
    public bool IsTouchMonitorInputAssigned => !string.IsNullOrWhiteSpace(TouchMonitorInputDeviceId);
    public bool IsBoardInputUnassigned => !IsBoardInputAssigned;
    public bool IsTouchMonitorInputUnassigned => !IsTouchMonitorInputAssigned;
    public bool IsCapturingBoardInput => _inputDeviceCaptureTarget == InputDeviceCaptureTarget.Board;
    public bool IsCapturingTouchMonitorInput => _inputDeviceCaptureTarget == InputDeviceCaptureTarget.TouchMonitor;
    public bool IsInputDeviceCaptureActive => _inputDeviceCaptureTarget != InputDeviceCaptureTarget.None;
    /// <summary>
    /// During a capture, only the action of the role being captured is enabled. Otherwise an action
    /// is enabled when its role is assigned or the other role is not. For example, with only the
    /// touch monitor assigned, the board action is false and the touch monitor action is true; with
    /// both or neither assigned, both are true.
    /// </summary>
    public bool CanUseBoardInputAction =>
        IsCapturingBoardInput || (!IsInputDeviceCaptureActive && (IsBoardInputAssigned || !IsTouchMonitorInputAssigned));
    public bool CanUseTouchMonitorInputAction =>
        IsCapturingTouchMonitorInput
        || (!IsInputDeviceCaptureActive && (IsTouchMonitorInputAssigned || !IsBoardInputAssigned));
    public bool HasInputAssignmentConflict => _hasInputAssignmentConflict;
    public bool HasInputIdentityError => _hasInputIdentityError;
    public bool HasCalibrationLaunchError => _hasCalibrationLaunchError;
    public bool HasCalibrationProfileResetError => _hasCalibrationProfileResetError;
    /// <summary>
    /// A saved monitor path for a pending system reset counts as cleanup still to do, but it is
    /// hidden while a reset is running.
    /// </summary>
    public bool HasPendingCalibrationCleanup =>
        !IsCalibrationResetInProgress
        && !string.IsNullOrWhiteSpace(_appSettings.PendingCalibrationSystemResetMonitorPath);
    public bool HasStationProfilePersistenceError => _hasStationProfilePersistenceError;
    public string? PersistenceFailureDetail => _persistenceFailureDetail;
    public bool HasPersistenceFailureDetail => !string.IsNullOrWhiteSpace(_persistenceFailureDetail);
    public string? DeviceCaptureFailure => _pointerDeviceObservationSource.DeviceCaptureFailure;
    /// <summary>
    /// A failure from the observation source is shown only while a capture is active.
    /// </summary>
    public bool HasDeviceCaptureFailure => IsInputDeviceCaptureActive && DeviceCaptureFailure is not null;
    public bool CanRetryTouchBroker => IsBoardInputAssigned && _touchBroker is not null;
    public bool IsTouchBrokerStarting => _touchBroker?.Status.State == TouchBrokerState.Starting;
    public bool IsTouchBrokerInactive =>
        IsBoardInputAssigned && _touchBroker is not null && _touchBroker.Status.State != TouchBrokerState.Ready;
    /// <summary>
    /// The key is built from the state's enum name, for example "Workstation_TouchBrokerReady";
    /// with no broker it uses Stopped.
    /// </summary>
    public string TouchBrokerStatusText =>
        LocalizationManager.Instance.Get("Workstation_TouchBroker" + (_touchBroker?.Status.State ?? TouchBrokerState.Stopped));
    /// <summary>
    /// Picks the first cause that applies, in this order: a profile that is not current, a profile
    /// recorded for a different board, a calibration display that is missing or has no surface
    /// descriptor, and otherwise a generic invalid message.
    /// </summary>
    public string CalibrationInvalidReason
    {
        get
        {
            var calibration = _appSettings.TouchCalibration;
            var key = !TouchCalibrationProfileContract.IsCurrentProfile(calibration)
                ? "Workstation_CalibrationProfileIncompatible"
                : !IsCalibrationForAssignedBoard(calibration)
                ? "Workstation_CalibrationBoardChanged"
                : _selectedCalibrationDisplay is null
                    || !_studioMonitorsById.TryGetValue(_selectedCalibrationDisplay.Id, out var monitor)
                    || _surfaceDescriptorProvider(monitor) is null
                    ? "Workstation_CalibrationDisplayUnavailable"
                    : "Workstation_CalibrationInvalid";
            return LocalizationManager.Instance.Get(key);
        }
    }
    public bool IsCalibrationSessionActive => _isCalibrationSessionActive;
    public bool IsCalibrationResetInProgress => _isCalibrationResetInProgress;
    public bool IsCalibrationFeatureAvailable => _touchCalibrationService.IsAvailable;
    public bool HasStoredCalibration => _appSettings.TouchCalibration is not null;
    public bool IsCalibrationMissing => !HasStoredCalibration;
    /// <summary>
    /// The transform check counts only when the calibration display is available, so a disconnected
    /// display is not reported as bad stored data.
    /// </summary>
    public bool IsCalibrationDataInvalid =>
        HasStoredCalibration
        && (!IsCalibrationDataShapeValid(_appSettings.TouchCalibration)
            || !IsCalibrationForAssignedBoard(_appSettings.TouchCalibration)
            || (IsCalibrationDisplayAvailable && _touchCalibrationService.CurrentTransform?.IsValid != true));
    /// <summary>
    /// Requires current profile data for the assigned board, an available calibration display and a
    /// valid transform from the service.
    /// </summary>
    public bool IsCalibrationConfiguredForStudioDisplay =>
        IsCalibrationDataShapeValid(_appSettings.TouchCalibration)
        && IsCalibrationDisplayAvailable
        && IsCalibrationForAssignedBoard(_appSettings.TouchCalibration)
        && _touchCalibrationService.CurrentTransform?.IsValid == true;
    public bool IsCalibrationCameraSpaceVerified =>
        IsCalibrationConfiguredForStudioDisplay
        && _appSettings.TouchCalibration.Verification?.Status == CalibrationVerificationStatus.CameraSpaceVerified;
    public bool IsCalibrationTouchOnlyVerified =>
        IsCalibrationConfiguredForStudioDisplay
        && _appSettings.TouchCalibration.Verification?.Status == CalibrationVerificationStatus.TouchOnlyVerified;
    public bool IsCalibrationForAnotherDisplay => false;
    /// <summary>
    /// Calibration needs the feature, an available display and an assigned board. No capture,
    /// session or reset may be running.
    /// </summary>
    public bool CanStartCalibration =>
        IsCalibrationFeatureAvailable
        && IsCalibrationDisplayAvailable
        && IsBoardInputAssigned
        && !IsInputDeviceCaptureActive
        && !IsCalibrationSessionActive
        && !IsCalibrationResetInProgress;
    public bool IsResetCalibrationVisible =>
        HasStoredCalibration || HasPendingCalibrationCleanup || IsCalibrationResetInProgress;
    /// <summary>
    /// Reset is offered for a stored calibration or a pending cleanup, but not during a session or
    /// while a reset is already running.
    /// </summary>
    public bool CanResetCalibration =>
        (HasStoredCalibration || HasPendingCalibrationCleanup)
        && !IsCalibrationSessionActive
        && !IsCalibrationResetInProgress;
    public bool IsBaseStudioSetupConfigured => IsBoardInputAssigned && IsCalibrationConfiguredForStudioDisplay;
    public bool IsBaseStudioSetupIncomplete => !IsBaseStudioSetupConfigured;

    /// <summary>
    /// On success the session is marked active, and the caller must later call
    /// EndCalibrationSession or ReportCalibrationLaunchFailure to clear it. The preferred camera is
    /// the selected option, or failing that the saved id, which may be null.
    /// </summary>
    public bool TryBeginCalibration(out TouchCalibrationLaunchRequest? request)
    {
        request = null;
        // The board rebind runs before the CanStartCalibration check, because a board moved to
        // another port changes the assigned id that the check and the calibration depend on.
        TryRebindMovedBoard(_presentBoardInterfaces());
        if (!CanStartCalibration)
            return false;

        // The display is resolved again against a fresh monitor list, since it may have gone away
        // after the last refresh. The null-forgiving access holds because CanStartCalibration
        // requires IsCalibrationDisplayAvailable, which requires a selection.
        var target = StudioDisplayResolver.Resolve(_selectedCalibrationDisplay!.Id, _touchCalibrationService.GetMonitors());
        if (!target.IsAvailable || string.IsNullOrWhiteSpace(target.Monitor.Path))
        {
            // A failed resolution refreshes the lists so the UI shows the display as gone.
            RefreshDisplays(persistDefault: false);
            return false;
        }

        _hasCalibrationLaunchError = false;
        _isCalibrationSessionActive = true;
        // The grid size comes from the saved density, so a change to the density affects only the
        // next launch.
        var (columns, rows) = TouchCalibrationGrid.GetDimensions(_appSettings.TouchCalibrationDensity);
        var preferredCameraId = _selectedCalibrationCamera?.DeviceId
            ?? _appSettings.CalibrationBackgroundCameraDeviceId;
        request = new TouchCalibrationLaunchRequest(
            target.Monitor,
            columns,
            rows,
            preferredCameraId);
        PublishSetupState();
        return true;
    }

    public void EndCalibrationSession()
    {
        // Extra calls do nothing; the first one clears the session and runs any deferred board
        // rebind.
        if (!_isCalibrationSessionActive)
            return;

        _isCalibrationSessionActive = false;
        RebindPendingBoard();
        PublishSetupState();
    }

    /// <summary>
    /// Unlike EndCalibrationSession, this clears the session without checking it first and sets the
    /// launch error that the UI shows.
    /// </summary>
    public void ReportCalibrationLaunchFailure()
    {
        _isCalibrationSessionActive = false;
        _hasCalibrationLaunchError = true;
        RebindPendingBoard();
        PublishSetupState();
    }

    public async Task ResetCalibrationAsync(CancellationToken cancellationToken = default)
    {
        if (!CanResetCalibration)
            return;
        // Cancellation is checked before any state changes, so a cancelled call leaves no flags
        // set.
        cancellationToken.ThrowIfCancellationRequested();

        // Persistence is recovered before the reset. If it fails, the failure is shown and the
        // reset does not start.
        var staged = _appSettings.RecoverPersistence();
        if (!staged.Succeeded)
        {
            ReportPersistenceFailure(staged);
            PublishSetupState();
            return;
        }

        // The in-progress flag also defers board rebinds and disables start and reset until the
        // finally block clears it.
        _isCalibrationResetInProgress = true;
        _hasCalibrationProfileResetError = false;
        _persistenceFailureDetail = null;
        PublishSetupState();
        try
        {
            var result = await _touchCalibrationService.ResetAsync(null, _appSettings, cancellationToken);
            _hasCalibrationProfileResetError = !result.ProfileCleared;
            // When the service could not clear the profile, its reason is shown as the failure
            // detail and the pending path is left in place.
            if (!result.ProfileCleared)
            {
                _persistenceFailureDetail = result.FailureReason;
                return;
            }
            // The pending cleanup path is cleared only after a successful profile clear, and it is
            // saved through the normal commit.
            if (!string.IsNullOrWhiteSpace(_appSettings.PendingCalibrationSystemResetMonitorPath))
                TryCommitStationProfileMutation(() => _appSettings.PendingCalibrationSystemResetMonitorPath = null);
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error(nameof(WorkstationSettingsViewModel), ex);
            // After an exception, an error is shown only when a calibration is still stored.
            _hasCalibrationProfileResetError = HasStoredCalibration;
        }
        finally
        {
            // Clearing the flag comes before RebindPendingBoard, which would otherwise defer
            // again.
            _isCalibrationResetInProgress = false;
            RebindPendingBoard();
            PublishSetupState();
        }
    }

    /// <summary>
    /// Each capture method sets the target through SetInputDeviceCaptureTarget, so starting one
    /// capture replaces any other.
    /// </summary>
    public void BeginBoardInputCapture()
    {
        SetInputDeviceCaptureTarget(InputDeviceCaptureTarget.Board);
    }

    public void BeginTouchMonitorInputCapture()
    {
        SetInputDeviceCaptureTarget(InputDeviceCaptureTarget.TouchMonitor);
    }

    public void CancelInputDeviceCapture()
    {
        SetInputDeviceCaptureTarget(InputDeviceCaptureTarget.None);
    }

    /// <summary>
    /// Calibration belongs to the board, so once the cleared assignment has been saved, the active
    /// transform is revoked.
    /// </summary>
    public void ClearBoardInputAssignment()
    {
        if (string.IsNullOrWhiteSpace(_appSettings.BoardInputDeviceId))
            return;

        TryCommitStationProfileMutation(
            () => _appSettings.BoardInputDeviceId = null,
            _touchCalibrationService.RevokeCalibration);
    }

    /// <summary>
    /// A blank assignment returns without saving; the touch monitor has no calibration to revoke.
    /// </summary>
    public void ClearTouchMonitorInputAssignment()
    {
        if (string.IsNullOrWhiteSpace(_appSettings.TouchMonitorInputDeviceId))
            return;

        TryCommitStationProfileMutation(() => _appSettings.TouchMonitorInputDeviceId = null);
    }

    /// <summary>
    /// Rebuilds the display list and both selections from the calibration service's monitors. With
    /// persistDefault true, it also saves default studio and calibration display ids when the saved
    /// ones are blank.
    /// </summary>
    public void RefreshDisplays(bool persistDefault = true)
    {
        var monitors = _touchCalibrationService.GetMonitors();
        // Ids are counted before filtering so that every monitor sharing a stable id is left out.
        // For example, ids A, A and B list only B.
        var idCounts = CountMonitorIds(monitors);
        var savedCalibrationDisplayId = _appSettings.CalibrationDisplayId;
        StudioDisplays.Clear();
        _studioMonitorsById.Clear();
        for (var index = 0; index < monitors.Count; index++)
        {
            var monitor = monitors[index];
            // The stable id keys both the map and the option, so the selections below can find
            // their option by that id.
            var monitorId = MonitorIdentity.GetStableId(monitor);
            if (idCounts[monitorId] != 1)
                continue;
            // Monitors with zero or negative width or height are skipped.
            if (monitor.Rect.Width <= 0 || monitor.Rect.Height <= 0)
                continue;
            _studioMonitorsById.Add(monitorId, monitor);
            StudioDisplays.Add(new StudioDisplayOption(
                monitorId,
                MonitorIdentity.GetDisplayName(monitor, index),
                monitor.Rect.Width,
                monitor.Rect.Height,
                monitor.Primary));
        }

        var calibrationResolution = StudioDisplayResolver.ResolveCalibration(
            savedCalibrationDisplayId,
            monitors);
        // The resolved calibration monitor is mapped back to a listed option; if its id is not in
        // the filtered list, the selection stays null.
        _selectedCalibrationDisplay = calibrationResolution.IsAvailable
            ? StudioDisplays.FirstOrDefault(option => string.Equals(
                option.Id,
                MonitorIdentity.GetStableId(calibrationResolution.Monitor),
                StringComparison.OrdinalIgnoreCase))
            : null;

        var resolution = StudioDisplayResolver.Resolve(_appSettings.StudioDisplayId, monitors);
        _resolvedStudioMonitor = resolution.IsAvailable ? resolution.Monitor : null;
        _selectedStudioDisplay = resolution.IsAvailable
            ? StudioDisplays.FirstOrDefault(option =>
                string.Equals(option.Id, MonitorIdentity.GetStableId(resolution.Monitor), StringComparison.OrdinalIgnoreCase))
            : null;
        // The field is set directly, so the change is raised here. SetResolutionStatus raises its
        // own properties only when the status actually changes.
        OnPropertyChanged(nameof(SelectedStudioDisplay));
        SetResolutionStatus(resolution.Status);
        PublishSetupState();

        // Defaults apply only where no id is saved yet and there is something to save. An
        // unavailable studio display gives no studio default.
        var needsStudioDefault = string.IsNullOrWhiteSpace(_appSettings.StudioDisplayId) && resolution.IsAvailable;
        var needsCalibrationDefault =
            string.IsNullOrWhiteSpace(_appSettings.CalibrationDisplayId)
            && _selectedCalibrationDisplay is not null;
        if (persistDefault && (needsStudioDefault || needsCalibrationDefault))
        {
            // The default ids are taken as locals before the commit, because the follow-up's
            // RefreshDisplays reassigns the selection fields.
            var defaultId = resolution.IsAvailable ? MonitorIdentity.GetStableId(resolution.Monitor) : null;
            var defaultCalibrationId = _selectedCalibrationDisplay?.Id;
            if (!TryCommitStationProfileMutation(() =>
                {
                    // Each id is checked for blankness again inside the mutation, so an id saved
                    // in between is not overwritten.
                    if (needsStudioDefault && string.IsNullOrWhiteSpace(_appSettings.StudioDisplayId))
                        _appSettings.StudioDisplayId = defaultId;
                    if (needsCalibrationDefault && string.IsNullOrWhiteSpace(_appSettings.CalibrationDisplayId))
                        _appSettings.CalibrationDisplayId = defaultCalibrationId;
                },
                () =>
                {
                    // Running with persistDefault false means the follow-up cannot recurse into
                    // another save. Calibration is reloaded when a studio default was saved, or
                    // when a calibration default was saved and no valid transform exists yet.
                    RefreshDisplays(persistDefault: false);
                    if (needsStudioDefault
                        || (needsCalibrationDefault && _touchCalibrationService.CurrentTransform?.IsValid != true))
                    {
                        RestoreSelectedCalibration();
                    }
                }))
            {
                // After a failed save, the lists are refreshed again to match the rolled-back
                // settings.
                RefreshDisplays(persistDefault: false);
            }
        }
    }

    /// <summary>
    /// Rebuilds the camera list and keeps the current selection by device id. With auto-select on
    /// and no saved id, it picks and saves an available camera.
    /// </summary>
    public void RefreshCalibrationCameras(IEnumerable<CalibrationCameraOption> cameras, string? preferredDeviceId = null)
    {
        ArgumentNullException.ThrowIfNull(cameras);
        // The current option's id wins over the saved id, so a selection survives a list rebuild.
        var selectedDeviceId = _selectedCalibrationCamera?.DeviceId
            ?? _appSettings.CalibrationBackgroundCameraDeviceId;
        // Blank ids are dropped, duplicates are merged by case-insensitive id keeping the first,
        // and the rest are sorted by display name in the current culture.
        var ordered = cameras
            .Where(option => !string.IsNullOrWhiteSpace(option.DeviceId))
            .GroupBy(option => option.DeviceId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(option => option.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        CalibrationCameras.Clear();
        foreach (var option in ordered)
            CalibrationCameras.Add(option);
        _selectedCalibrationCamera = CalibrationCameras.FirstOrDefault(option =>
            string.Equals(option.DeviceId, selectedDeviceId, StringComparison.OrdinalIgnoreCase));

        if (_appSettings.CalibrationCameraAutoSelect
            && string.IsNullOrWhiteSpace(_appSettings.CalibrationBackgroundCameraDeviceId))
        {
            // Picks the current selection if it is available, otherwise the available camera with
            // preferredDeviceId, otherwise the first available one. For example, with X
            // unavailable and Y and Z available: preferredDeviceId Z gives Z, and null gives Y.
            var preferred =
                _selectedCalibrationCamera?.IsAvailable == true
                    ? _selectedCalibrationCamera
                    : CalibrationCameras.FirstOrDefault(option =>
                        option.IsAvailable
                        && string.Equals(option.DeviceId, preferredDeviceId, StringComparison.OrdinalIgnoreCase))
                    ?? CalibrationCameras.FirstOrDefault(option => option.IsAvailable);
            if (preferred is not null)
            {
                TryCommitStationProfileMutation(() =>
                {
                    // The settings are checked again inside the mutation. If a camera was saved or
                    // auto-select was turned off meanwhile, only the selection is synced to the
                    // saved id.
                    if (!_appSettings.CalibrationCameraAutoSelect
                        || !string.IsNullOrWhiteSpace(_appSettings.CalibrationBackgroundCameraDeviceId))
                    {
                        _selectedCalibrationCamera = CalibrationCameras.FirstOrDefault(option =>
                            string.Equals(option.DeviceId, _appSettings.CalibrationBackgroundCameraDeviceId, StringComparison.OrdinalIgnoreCase));
                        return;
                    }
                    _selectedCalibrationCamera = preferred;
                    _appSettings.CalibrationBackgroundCameraDeviceId = preferred.DeviceId;
                    _appSettings.CalibrationCameraAutoSelect = false;
                });
            }
        }
        // The selection field was set directly, so the camera properties are raised here whether
        // or not anything was saved.
        OnPropertyChanged(nameof(SelectedCalibrationCamera));
        OnPropertyChanged(nameof(HasCalibrationCameras));
        OnPropertyChanged(nameof(IsCalibrationBackgroundCameraSelected));
        OnPropertyChanged(nameof(IsCalibrationBackgroundCameraUnavailable));
    }

    /// <summary>
    /// Clearing also turns auto-select off, so the next camera refresh will not choose one again.
    /// When nothing is saved and auto-select is already off, no save happens.
    /// </summary>
    public void ClearCalibrationBackgroundCamera()
    {
        if (!IsCalibrationBackgroundCameraSelected && !_appSettings.CalibrationCameraAutoSelect)
            return;
        TryCommitStationProfileMutation(() =>
        {
            _selectedCalibrationCamera = null;
            _appSettings.CalibrationBackgroundCameraDeviceId = null;
            _appSettings.CalibrationCameraAutoSelect = false;
        });
    }

    /// <summary>
    /// Counts each stable id case-insensitively. For example, ids "a", "A" and "b" give a count of
    /// 2 for "a" and 1 for "b".
    /// </summary>
    private static Dictionary<string, int> CountMonitorIds(IReadOnlyList<CallaVia.Studio.Camera.Monitor> monitors)
    {
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < monitors.Count; index++)
        {
            var monitorId = MonitorIdentity.GetStableId(monitors[index]);
            counts[monitorId] = counts.TryGetValue(monitorId, out var count) ? count + 1 : 1;
        }
        return counts;
    }

    /// <summary>
    /// Only a real change raises the three status properties and the setup state.
    /// </summary>
    private void SetResolutionStatus(StudioDisplayResolutionStatus status)
    {
        if (_resolutionStatus == status)
            return;
        _resolutionStatus = status;
        OnPropertyChanged(nameof(IsStudioDisplayAvailable));
        OnPropertyChanged(nameof(IsStudioDisplayUnassigned));
        OnPropertyChanged(nameof(IsStudioDisplayUnavailable));
        PublishSetupState();
    }

    private void OnPhysicalPointerDeviceObserved(
        object? sender,
        PhysicalPointerDeviceObservedEventArgs e)
    {
        // Observations are ignored unless a capture is active and the pointer has a kind.
        if (_inputDeviceCaptureTarget == InputDeviceCaptureTarget.None
            || e.PointerKind == ScenePointerKind.None)
        {
            return;
        }

        // During device capture the observed contact is reserved for this screen.
        e.ReserveContact = true;
        // Errors from an earlier observation are cleared before this one is judged.
        ClearInputAssignmentErrors();

        var persistentId = e.Identity.PersistentId;
        // A device without a persistent id cannot be stored, so the error is shown and the capture
        // stays active for another try.
        if (string.IsNullOrWhiteSpace(persistentId))
        {
            _hasInputIdentityError = true;
            OnPropertyChanged(nameof(HasInputIdentityError));
            return;
        }

        // A device already assigned to the other role is refused, so one device never holds both
        // roles.
        var otherTargetId = _inputDeviceCaptureTarget == InputDeviceCaptureTarget.Board
            ? _appSettings.TouchMonitorInputDeviceId
            : _appSettings.BoardInputDeviceId;
        if (DeviceIdsEqual(persistentId, otherTargetId))
        {
            _hasInputAssignmentConflict = true;
            OnPropertyChanged(nameof(HasInputAssignmentConflict));
            return;
        }

        var saved = _inputDeviceCaptureTarget == InputDeviceCaptureTarget.Board
            ? PersistBoardInputDevice(persistentId)
            : PersistTouchMonitorInputDevice(persistentId);
        // The capture ends only once the id has been saved, or was already saved. A failed save
        // keeps the capture active.
        if (saved)
            SetInputDeviceCaptureTarget(InputDeviceCaptureTarget.None);
    }

    /// <summary>
    /// A device already assigned counts as saved without writing anything. A stored calibration
    /// recorded for a different board is cleared in the same mutation, and after the save the
    /// calibration is reloaded.
    /// </summary>
    private bool PersistBoardInputDevice(string persistentDeviceId)
    {
        if (DeviceIdsEqual(_appSettings.BoardInputDeviceId, persistentDeviceId))
        {
            return true;
        }

        return TryCommitStationProfileMutation(
            () =>
        {
            _appSettings.BoardInputDeviceId = persistentDeviceId;
            if (!DeviceIdsEqual(_appSettings.TouchCalibration?.BoardInputDeviceId, persistentDeviceId))
                _appSettings.TouchCalibration = null;
        },
            RestoreSelectedCalibration);
    }

    private bool PersistTouchMonitorInputDevice(string persistentDeviceId)
    {
        if (DeviceIdsEqual(_appSettings.TouchMonitorInputDeviceId, persistentDeviceId))
        {
            return true;
        }

        // As with the board, an unchanged id returns true without saving.
        return TryCommitStationProfileMutation(() => _appSettings.TouchMonitorInputDeviceId = persistentDeviceId);
    }

    private void SetInputDeviceCaptureTarget(InputDeviceCaptureTarget target)
    {
        _inputDeviceCaptureTarget = target;
        // The observation source is told whether a capture is active, so it can start or stop
        // collecting devices.
        _pointerDeviceObservationSource.SetDeviceCaptureActive(target != InputDeviceCaptureTarget.None);
        ClearInputAssignmentErrors();
        OnPropertyChanged(nameof(IsCapturingBoardInput));
        OnPropertyChanged(nameof(IsCapturingTouchMonitorInput));
        OnPropertyChanged(nameof(IsInputDeviceCaptureActive));
        OnPropertyChanged(nameof(CanUseBoardInputAction));
        OnPropertyChanged(nameof(CanUseTouchMonitorInputAction));
        OnPropertyChanged(nameof(CanStartCalibration));
        // Called directly so the capture failure properties update together with the target
        // change.
        OnDeviceCaptureStateChanged(this, EventArgs.Empty);
    }

    private void ClearInputAssignmentErrors()
    {
        _hasInputAssignmentConflict = false;
        _hasInputIdentityError = false;
        OnPropertyChanged(nameof(HasInputAssignmentConflict));
        OnPropertyChanged(nameof(HasInputIdentityError));
    }

    /// <summary>
    /// Blank ids never match, not even each other. For example, null and null give false, and
    /// "Dev1" and "dev1" give true.
    /// </summary>
    private static bool DeviceIdsEqual(string? first, string? second)
    {
        return !string.IsNullOrWhiteSpace(first)
            && !string.IsNullOrWhiteSpace(second)
            && string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
    }

    public bool IsSystemTouchIsolationEnabled => _isSystemTouchIsolationEnabled;

    /// <summary>
    /// True when the current isolation state differs from the state the gate recorded at startup.
    /// </summary>
    public bool IsSystemTouchRestartRequired =>
        _isSystemTouchIsolationEnabled != _systemTouchGate.WasSystemTouchDisabledAtStartup;

    public bool IsSystemTouchIsolationWithoutBoard =>
        _isSystemTouchIsolationEnabled && !IsBoardInputAssigned;

    public bool HasSystemTouchChangeError => _hasSystemTouchChangeError;

    /// <summary>
    /// Isolation can be changed only on Windows and only when no change is running.
    /// </summary>
    public bool CanChangeSystemTouchIsolation =>
        !_isSystemTouchChangeInProgress && OperatingSystem.IsWindows();

    /// <summary>
    /// Changes the system touch gate. The resulting state is read back from
    /// the gate, so a failed change is a visible state instead of a silently
    /// failed setting.
    /// </summary>
    public async Task SetSystemTouchIsolationAsync(bool enabled)
    {
        if (!CanChangeSystemTouchIsolation)
            return;
        // The flag is set and published before the await, so the UI disables the switch and
        // overlapping calls return early.
        _isSystemTouchChangeInProgress = true;
        _hasSystemTouchChangeError = false;
        PublishSystemTouchState();
        try
        {
            var result = await _systemTouchGate.SetSystemTouchDisabledAsync(enabled);
            // Only a Failed result is shown as an error; other results clear it.
            _hasSystemTouchChangeError = result == SystemTouchGateChangeResult.Failed;
        }
        finally
        {
            _isSystemTouchChangeInProgress = false;
            _isSystemTouchIsolationEnabled = _systemTouchGate.IsSystemTouchDisabled;
            PublishSystemTouchState();
        }
    }

    /// <summary>
    /// Reads the gate again without changing it, for example after the gate's state was changed
    /// outside this view model.
    /// </summary>
    public void RefreshSystemTouchState()
    {
        _isSystemTouchIsolationEnabled = _systemTouchGate.IsSystemTouchDisabled;
        PublishSystemTouchState();
    }

    private void PublishSystemTouchState()
    {
        OnPropertyChanged(nameof(IsSystemTouchIsolationEnabled));
        OnPropertyChanged(nameof(IsSystemTouchRestartRequired));
        OnPropertyChanged(nameof(IsSystemTouchIsolationWithoutBoard));
        OnPropertyChanged(nameof(HasSystemTouchChangeError));
        OnPropertyChanged(nameof(CanChangeSystemTouchIsolation));
    }

    /// <summary>
    /// Re-binds a moved assigned board from the present digitizer interfaces.
    /// A moved board's calibration profile is re-keyed to the new identity in
    /// the same profile mutation, so nothing is recalibrated. Deferred while a
    /// calibration session or reset is running; resumed when it ends.
    /// </summary>
    public bool TryRebindMovedBoard(IReadOnlyCollection<string> presentInterfaces)
    {
        if (IsCalibrationSessionActive || IsCalibrationResetInProgress)
        {
            _boardRebindPending = true;
            return false;
        }
        // Persistence is recovered before the lookup. If it fails, the failure is reported and
        // nothing is rebound.
        var stagingRecovery = _appSettings.RecoverPersistence();
        if (!stagingRecovery.Succeeded)
        {
            ReportPersistenceFailure(stagingRecovery);
            PublishSetupState();
            return false;
        }
        // When BoardDevicePort.TryResolveMoved yields no new id, nothing is saved and false is
        // returned.
        if (!BoardDevicePort.TryResolveMoved(
                _appSettings.BoardInputDeviceId, presentInterfaces, out var movedId))
        {
            return false;
        }
        // The old id is kept so RebindCalibration can tell whether the stored calibration belongs
        // to the board being moved.
        var previousId = _appSettings.BoardInputDeviceId;
        DiagnosticsLogger.Log(nameof(WorkstationSettingsViewModel),
            "Assigned IR board moved to another USB port; rebinding board and " +
            "calibration profiles.");
        return TryCommitStationProfileMutation(() =>
        {
            // Migration, the new board id and the rebound calibration are applied in one mutation,
            // so all three share one durable save.
            _appSettings.MigrateCalibrationProfiles();
            _appSettings.BoardInputDeviceId = movedId;
            _appSettings.TouchCalibration =
                RebindCalibration(_appSettings.TouchCalibration, previousId, movedId);
        });
    }

    /// <summary>
    /// Returns the data unchanged when it is null or recorded for another board. Otherwise a JSON
    /// round-trip makes a separate copy carrying the new id. The original object, which the profile
    /// snapshot still holds, keeps the old id, so a rollback restores it.
    /// </summary>
    internal static CalibrationData? RebindCalibration(
        CalibrationData? data, string previousId, string movedId)
    {
        if (data is null || !DeviceIdsEqual(data.BoardInputDeviceId, previousId))
            return data;
        var rebind = JsonSerializer.Deserialize<CalibrationData>(
            JsonSerializer.Serialize(data));
        rebind!.BoardInputDeviceId = movedId;
        return rebind;
    }

    private void RebindPendingBoard()
    {
        // Runs only when a rebind was deferred and neither a session nor a reset is still active.
        if (!_boardRebindPending || IsCalibrationSessionActive || IsCalibrationResetInProgress)
            return;
        _boardRebindPending = false;
        TryRebindMovedBoard(_presentBoardInterfaces());
    }

    /// <summary>
    /// Moves the status subscription from the old broker to the new one. Passing null detaches the
    /// broker, and the broker properties are raised at once either way.
    /// </summary>
    internal void AttachTouchBroker(WindowsTouchBrokerClient? broker)
    {
        if (_touchBroker is not null)
            _touchBroker.StatusChanged -= OnTouchBrokerStatusChanged;
        _touchBroker = broker;
        if (_touchBroker is not null)
            _touchBroker.StatusChanged += OnTouchBrokerStatusChanged;
        OnTouchBrokerStatusChanged(this, EventArgs.Empty);
    }

    public void RetryTouchBroker()
    {
        _touchBroker?.RetryRouting();
    }

    private void OnTouchBrokerStatusChanged(object? sender, EventArgs args)
    {
        OnPropertyChanged(nameof(TouchBrokerStatusText));
        OnPropertyChanged(nameof(IsTouchBrokerInactive));
        OnPropertyChanged(nameof(CanRetryTouchBroker));
        OnPropertyChanged(nameof(IsTouchBrokerStarting));
    }

    private void OnDeviceCaptureStateChanged(object? sender, EventArgs args)
    {
        OnPropertyChanged(nameof(DeviceCaptureFailure));
        OnPropertyChanged(nameof(HasDeviceCaptureFailure));
    }

    /// <summary>
    /// Builds the detail as "code: message" and logs the code, exception type and HRESULT. Nothing
    /// is published here; each caller publishes afterwards.
    /// </summary>
    private void ReportPersistenceFailure(AppSettingsSaveResult result)
    {
        _hasStationProfilePersistenceError = true;
        _persistenceFailureDetail = result.DiagnosticCode + ": " + result.Failure?.Message;
        DiagnosticsLogger.Error(
            nameof(WorkstationSettingsViewModel),
            $"Station profile persistence failed: code={result.DiagnosticCode}, type={result.Failure?.GetType().Name}, hresult=0x{result.Failure?.HResult:X8}");
    }

    /// <summary>
    /// Recovers persistence, snapshots the profile, runs the mutation and saves durably. A failed
    /// save or an exception restores the snapshot and sets the persistence error. The follow-up
    /// runs only after a successful save, and the method returns whether the save succeeded.
    /// </summary>
    private bool TryCommitStationProfileMutation(Action mutation, Action? afterDurableSuccess = null)
    {
        ArgumentNullException.ThrowIfNull(mutation);
        var stagingRecovery = _appSettings.RecoverPersistence();
        if (!stagingRecovery.Succeeded)
        {
            ReportPersistenceFailure(stagingRecovery);
            PublishSetupState();
            return false;
        }

        // The snapshot is taken after recovery, so a rollback returns to the recovered state.
        var previous = CaptureStationProfileSnapshot();
        var saved = false;
        // Set before the mutation so that changes raised by the mutation and by any rollback do
        // not trigger the settings and calibration handlers.
        _isStationProfileTransactionActive = true;
        try
        {
            mutation();
            var saveResult = _appSettings.SaveDurably();
            saved = saveResult.Succeeded;
            if (saved)
            {
                _hasStationProfilePersistenceError = false;
                _persistenceFailureDetail = null;
            }
            else
            {
                RestoreStationProfileSnapshot(previous);
                ReportPersistenceFailure(saveResult);
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the mutation or the save are logged and rolled back the same way as
            // a failed save, with an exception-based detail.
            DiagnosticsLogger.Error(nameof(WorkstationSettingsViewModel), ex);
            RestoreStationProfileSnapshot(previous);
            _hasStationProfilePersistenceError = true;
            _persistenceFailureDetail = "settings_save_exception: " + ex.Message;
        }
        // The follow-up runs outside the rollback scope: its changes are not undone, and its
        // exceptions propagate only after the flag is cleared and the state is published.
        try
        {
            if (saved)
                afterDurableSuccess?.Invoke();
        }
        finally
        {
            _isStationProfileTransactionActive = false;
            PublishSetupState();
        }
        return saved;
    }

    /// <summary>
    /// Covers the saved settings and also the view model's studio display fields, so a rollback
    /// restores both together.
    /// </summary>
    private StationProfileSnapshot CaptureStationProfileSnapshot() => new(
        _appSettings.StudioDisplayId,
        _appSettings.CalibrationDisplayId,
        _appSettings.BoardInputDeviceId,
        _appSettings.TouchMonitorInputDeviceId,
        _appSettings.CalibrationBackgroundCameraDeviceId,
        _appSettings.CalibrationCameraAutoSelect,
        _appSettings.TouchCalibrationDensity,
        _appSettings.TouchCalibration,
        _appSettings.TouchCalibrationProfiles,
        _appSettings.PendingCalibrationSystemResetMonitorPath,
        _selectedStudioDisplay,
        _resolvedStudioMonitor,
        _resolutionStatus);

    /// <summary>
    /// Runs while the transaction flag is set, so the property changes it raises are ignored by
    /// OnAppSettingsPropertyChanged.
    /// </summary>
    private void RestoreStationProfileSnapshot(StationProfileSnapshot snapshot)
    {
        _appSettings.StudioDisplayId = snapshot.StudioDisplayId;
        _appSettings.CalibrationDisplayId = snapshot.CalibrationDisplayId;
        _appSettings.BoardInputDeviceId = snapshot.BoardInputDeviceId;
        _appSettings.TouchMonitorInputDeviceId = snapshot.TouchMonitorInputDeviceId;
        _appSettings.CalibrationBackgroundCameraDeviceId = snapshot.CalibrationBackgroundCameraDeviceId;
        _appSettings.CalibrationCameraAutoSelect = snapshot.CalibrationCameraAutoSelect;
        _appSettings.TouchCalibrationDensity = snapshot.TouchCalibrationDensity;
        _appSettings.TouchCalibration = snapshot.TouchCalibration;
        _appSettings.TouchCalibrationProfiles = snapshot.TouchCalibrationProfiles;
        _appSettings.PendingCalibrationSystemResetMonitorPath = snapshot.PendingCalibrationSystemResetMonitorPath;
        _selectedStudioDisplay = snapshot.SelectedStudioDisplay;
        _resolvedStudioMonitor = snapshot.ResolvedStudioMonitor;
        _resolutionStatus = snapshot.ResolutionStatus;
    }

    private void OnAppSettingsPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Changes made during a commit are published once when the commit finishes.
        if (_isStationProfileTransactionActive)
            return;
        // A calibration display changed from outside needs the lists and selections resolved
        // again, not only republished.
        if (e.PropertyName == nameof(AppSettings.CalibrationDisplayId))
        {
            RefreshDisplays(persistDefault: false);
            return;
        }
        if (e.PropertyName is nameof(AppSettings.TouchCalibration)
            or nameof(AppSettings.BoardInputDeviceId)
            or nameof(AppSettings.TouchMonitorInputDeviceId)
            or nameof(AppSettings.CalibrationBackgroundCameraDeviceId)
            or nameof(AppSettings.TouchCalibrationDensity)
            or nameof(AppSettings.StudioDisplayId)
            or nameof(AppSettings.PendingCalibrationSystemResetMonitorPath))
        {
            PublishSetupState();
        }
    }

    /// <summary>
    /// Transform changes made during a commit, such as those from RestoreSelectedCalibration, are
    /// published at the end of the commit.
    /// </summary>
    private void OnCalibrationChanged(ICalibrationTransform? _)
    {
        if (_isStationProfileTransactionActive)
            return;
        PublishSetupState();
    }

    /// <summary>
    /// Raises every setup-dependent property, because most of them are computed from shared
    /// settings and flags with no backing fields of their own to compare.
    /// </summary>
    private void PublishSetupState()
    {
        OnPropertyChanged(nameof(SelectedCalibrationDisplay));
        OnPropertyChanged(nameof(IsCalibrationDisplayAvailable));
        OnPropertyChanged(nameof(IsStudioDisplayAvailable));
        OnPropertyChanged(nameof(IsStudioDisplayUnassigned));
        OnPropertyChanged(nameof(IsStudioDisplayUnavailable));
        OnPropertyChanged(nameof(SelectedStudioDisplay));
        OnPropertyChanged(nameof(BoardInputDeviceId));
        OnPropertyChanged(nameof(TouchMonitorInputDeviceId));
        OnPropertyChanged(nameof(SelectedCalibrationCamera));
        OnPropertyChanged(nameof(HasCalibrationCameras));
        OnPropertyChanged(nameof(IsCalibrationBackgroundCameraSelected));
        OnPropertyChanged(nameof(IsCalibrationBackgroundCameraUnavailable));
        OnPropertyChanged(nameof(TouchCalibrationDensityIndex));
        OnPropertyChanged(nameof(IsBoardInputAssigned));
        OnPropertyChanged(nameof(IsSystemTouchIsolationWithoutBoard));
        OnPropertyChanged(nameof(IsTouchMonitorInputAssigned));
        OnPropertyChanged(nameof(IsBoardInputUnassigned));
        OnPropertyChanged(nameof(IsTouchMonitorInputUnassigned));
        OnPropertyChanged(nameof(CanUseBoardInputAction));
        OnPropertyChanged(nameof(CanUseTouchMonitorInputAction));
        OnPropertyChanged(nameof(IsCalibrationSessionActive));
        OnPropertyChanged(nameof(IsCalibrationResetInProgress));
        OnPropertyChanged(nameof(HasCalibrationLaunchError));
        OnPropertyChanged(nameof(HasCalibrationProfileResetError));
        OnPropertyChanged(nameof(HasPendingCalibrationCleanup));
        OnPropertyChanged(nameof(HasStationProfilePersistenceError));
        OnPropertyChanged(nameof(IsCalibrationFeatureAvailable));
        OnPropertyChanged(nameof(HasStoredCalibration));
        OnPropertyChanged(nameof(IsCalibrationMissing));
        OnPropertyChanged(nameof(IsCalibrationDataInvalid));
        OnPropertyChanged(nameof(CalibrationInvalidReason));
        OnPropertyChanged(nameof(PersistenceFailureDetail));
        OnPropertyChanged(nameof(HasPersistenceFailureDetail));
        OnPropertyChanged(nameof(DeviceCaptureFailure));
        OnPropertyChanged(nameof(HasDeviceCaptureFailure));
        // The broker properties are raised through the broker handler so that list is kept in one
        // place.
        OnTouchBrokerStatusChanged(this, EventArgs.Empty);
        OnPropertyChanged(nameof(IsCalibrationConfiguredForStudioDisplay));
        OnPropertyChanged(nameof(IsCalibrationCameraSpaceVerified));
        OnPropertyChanged(nameof(IsCalibrationTouchOnlyVerified));
        OnPropertyChanged(nameof(IsCalibrationForAnotherDisplay));
        OnPropertyChanged(nameof(CanStartCalibration));
        OnPropertyChanged(nameof(IsResetCalibrationVisible));
        OnPropertyChanged(nameof(CanResetCalibration));
        OnPropertyChanged(nameof(IsBaseStudioSetupConfigured));
        OnPropertyChanged(nameof(IsBaseStudioSetupIncomplete));
    }

    private static bool IsCalibrationDataShapeValid(CalibrationData? data)
        => TouchCalibrationProfileContract.IsCurrentProfile(data);

    /// <summary>
    /// A null calibration never belongs to the board, and a blank board id never matches.
    /// </summary>
    private bool IsCalibrationForAssignedBoard(CalibrationData? data)
        => data is not null && DeviceIdsEqual(data.BoardInputDeviceId, _appSettings.BoardInputDeviceId);

    /// <summary>
    /// Holds the profile settings and studio display fields that a failed commit restores.
    /// </summary>
    private sealed record StationProfileSnapshot(
        string? StudioDisplayId,
        string? CalibrationDisplayId,
        string? BoardInputDeviceId,
        string? TouchMonitorInputDeviceId,
        string? CalibrationBackgroundCameraDeviceId,
        bool CalibrationCameraAutoSelect,
        TouchCalibrationDensity TouchCalibrationDensity,
        CalibrationData? TouchCalibration,
        Dictionary<string, CalibrationData> TouchCalibrationProfiles,
        string? PendingCalibrationSystemResetMonitorPath,
        StudioDisplayOption? SelectedStudioDisplay,
        CallaVia.Studio.Camera.Monitor? ResolvedStudioMonitor,
        StudioDisplayResolutionStatus ResolutionStatus);

    /// <summary>
    /// Names which device role, if any, the current capture writes to.
    /// </summary>
    private enum InputDeviceCaptureTarget
    {
        None,
        Board,
        TouchMonitor
    }
}
