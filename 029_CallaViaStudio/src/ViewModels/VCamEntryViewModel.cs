/*
 * Holds the editable state of one virtual camera and drives its start and stop lifecycle. Name,
 * device path, flip and crop edits are written straight into the wrapped entry, raise change
 * notifications and ask the manager to save settings. While the camera is registered and running,
 * content edits are also pushed live to the capture backend, and rejected pushes are reported
 * through the manager. The transition state, the backend channel id and the running flag together
 * decide which commands and edits are allowed. A nested host lets a filter editor show the entry's
 * filters plus synthetic flip and crop entries, then splits an edited list back into entry fields.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Commands;
using CallaVia.Studio.ViewModels.Filters;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Domain.Filters;
using CallaVia.Studio.Engine.VirtualCamera;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.ViewModels;

/// <summary>
/// Per-camera view model over a <see cref="VirtualCameraEntry"/>. Two orthogonal state
/// axes:
/// - <see cref="IsOn"/> — whether this camera is enabled at all.
/// - <see cref="IsRunning"/> — whether the camera is currently physically exposed. Only
///   the start/stop lifecycle methods and backend failures flip this.
/// </summary>
public sealed class VCamEntryViewModel : BaseViewModel
{
    /// <summary>
    /// Any value other than None makes CanChangeState false, which blocks toggling and name, path
    /// and content edits while an async start or stop is in flight.
    /// </summary>
    private enum VCamTransition
    {
        None,
        Starting,
        Stopping
    }

    private readonly VirtualCameraEntry _entry;
    private readonly VirtualCameraViewModel _manager;
    /// <summary>
    /// Changed only through SetChannelId; non-null means the backend holds a registration, which
    /// locks name and path editing and keeps the stop action visible even when IsOn is false.
    /// </summary>
    private string? _channelId;
    private bool _isRunning;
    private string? _errorReason;
    private VCamTransition _transition = VCamTransition.None;
    /// <summary>
    /// Commands are created lazily in their getters, so _toggleCommand stays null until
    /// ToggleCommand is first read; that is why the can-execute refresh calls use a
    /// null-conditional cast.
    /// </summary>
    private ICommand?           _openFiltersCommand;
    private ICommand?           _toggleCommand;
    private ICommand?           _removeCommand;

    public VCamEntryViewModel(VirtualCameraEntry entry, VirtualCameraViewModel manager)
    {
        _entry = entry ?? throw new ArgumentNullException(nameof(entry));
        _manager = manager ?? throw new ArgumentNullException(nameof(manager));
    }

    internal VirtualCameraEntry Entry => _entry;

    public string Name
    {
        get => _entry.Name;
        set
        {
            // The setter silently ignores writes while editing is locked rather than throwing, so
            // a bound control simply keeps its old value.
            if (!CanEditName)
            {
                return;
            }

            // The manager may alter the requested name to keep it unique; comparing the normalized
            // result means a duplicate that maps back to the current name causes no notification
            // and no save.
            var normalized = _manager.EnsureUniqueName(this, value ?? string.Empty);
            if (_entry.Name == normalized)
            {
                return;
            }

            _entry.Name = normalized;
            OnPropertyChanged(nameof(Name));
            _manager.SaveSettings();
        }
    }

    public bool ShowDevicePath => _manager.IsLinux || _manager.HasDeviceSetup;

    public ObservableCollection<VirtualCameraDeviceOption> SetupDeviceOptions => _manager.SetupDevices;

    /// <summary>
    /// Derived from DevicePath rather than stored: it is the first option whose path matches, or
    /// null when none does.
    /// </summary>
    public VirtualCameraDeviceOption? SelectedSetupDevice
    {
        get => SetupDeviceOptions.FirstOrDefault(device => device.DevicePath == DevicePath);
        set
        {
            // A null selection is ignored, so clearing the combo box does not wipe the stored
            // device path.
            if (value != null)
            {
                DevicePath = value.DevicePath;
            }
        }
    }

    /// <summary>
    /// Called after the option list changes, because the matching option may have appeared or
    /// disappeared while DevicePath stayed the same.
    /// </summary>
    internal void NotifySetupDevicesChanged() => OnPropertyChanged(nameof(SelectedSetupDevice));

    /// <summary>
    /// Shows the filters-update hint only while this camera is actively streaming.
    /// </summary>
    public bool ShowFilterUpdateHint => ShowRunning;

    public string DevicePath
    {
        get => _entry.DevicePath;
        set
        {
            if (!CanEditDevicePath)
            {
                return;
            }

            // Null is stored as an empty string, so the entry's path is never null after a write
            // through this setter.
            var normalized = value ?? string.Empty;
            if (_entry.DevicePath == normalized)
            {
                return;
            }

            _entry.DevicePath = normalized;
            OnPropertyChanged(nameof(DevicePath));
            // SelectedSetupDevice is computed from the path, so it must be re-raised whenever the
            // path changes.
            OnPropertyChanged(nameof(SelectedSetupDevice));
            _manager.SaveSettings();
        }
    }

    public string? ErrorReason
    {
        get => _errorReason;
        private set
        {
            // Follow-up notifications fire only when the message actually changes, and HasError
            // plus every status flag depend on it.
            if (!SetProperty(ref _errorReason, value)) return;
            OnPropertyChanged(nameof(HasError));
            RaiseStatus();
        }
    }

    public bool HasError => !string.IsNullOrEmpty(_errorReason);

    public bool CanChangeState => _transition == VCamTransition.None;

    /// <summary>True when a stop operation is required. A register that is still completing
    /// must remain disabled until it finishes and exposes its channel id.</summary>
    public bool ShowStopAction => IsOn || _channelId != null;

    /// <summary>
    /// When no transition is running, stopping is allowed whenever a stop is needed; starting
    /// additionally requires the manager to report that cameras can start. ShowToggleAction uses
    /// the same rule without the transition gate.
    /// </summary>
    public bool CanToggle => CanChangeState && (ShowStopAction || _manager.CanStartCameras);
    public bool ShowToggleAction => ShowStopAction || _manager.CanStartCameras;

    /// <summary>
    /// Path and name stay locked while running or while a channel id is held, for example after a
    /// failed removal left the registration in place.
    /// </summary>
    public bool CanEditDevicePath => CanChangeState && !_isRunning && _channelId == null;

    /// <summary>Opaque platform-backend channel id; null when unregistered.</summary>
    internal string? ChannelId => _channelId;

    internal void MarkFailedFromBackend(Exception error)
    {
        // Neither IsOn nor the channel id is changed here, so an enabled camera then shows as
        // failed and the toggle still performs a stop.
        ErrorReason = error.Message;
        IsRunning = false;
    }

    /// <summary>Re-evaluate can-execute after backend availability becomes known.</summary>
    internal void NotifyRegistrationChanged()
    {
        // Both flags read _manager.CanStartCameras, which this view model cannot observe itself,
        // so the manager calls in here after that changes.
        OnPropertyChanged(nameof(CanToggle));
        OnPropertyChanged(nameof(ShowToggleAction));
        (_toggleCommand as AsyncCommand)?.RaiseCanExecuteChanged();
    }

    private void SetChannelId(string? channelId)
    {
        // No equality check: every call refreshes editability and the stop action, including
        // setting null again.
        _channelId = channelId;
        RaiseEditability();
        OnPropertyChanged(nameof(ShowStopAction));
    }

    public bool IsOn
    {
        // Backed by the persisted Enabled flag; only StartAsync and StopAsync set it, and each
        // change is saved.
        get => _entry.Enabled;
        private set
        {
            if (_entry.Enabled == value) return;
            _entry.Enabled = value;
            OnPropertyChanged(nameof(IsOn));
            RaiseStatus();
            _manager.SaveSettings();
        }
    }

    public bool IsRunning
    {
        get => _isRunning;
        private set
        {
            // Only a real change triggers the refreshes and the manager callback, so repeated
            // writes of false in error paths are cheap.
            if (SetProperty(ref _isRunning, value))
            {
                RaiseEditability();
                RaiseStatus();
                _manager.OnChildRunningChanged();
            }
        }
    }

    public bool CanEditName => CanEditDevicePath;
    public bool ShowStarting => _transition == VCamTransition.Starting;
    public bool ShowStopping => _transition == VCamTransition.Stopping;
    /// <summary>
    /// Worked case: with no transition, Enabled true, not running and no error, ShowFailed is true
    /// and ShowRunning and ShowOff are false, which is how an enabled camera that has not started
    /// is shown.
    /// </summary>
    public bool ShowRunning => _transition == VCamTransition.None && _isRunning && !HasError;
    public bool ShowFailed => _transition == VCamTransition.None && (HasError || (_entry.Enabled && !_isRunning));
    public bool ShowOff => _transition == VCamTransition.None && !_entry.Enabled && !_isRunning && !HasError;

    private void SetTransition(VCamTransition t)
    {
        // Setting the same transition again is a no-op; otherwise command availability,
        // editability and status are all refreshed, since each reads _transition.
        if (_transition == t) return;
        _transition = t;
        OnPropertyChanged(nameof(CanChangeState));
        OnPropertyChanged(nameof(CanToggle));
        (_toggleCommand as AsyncCommand)?.RaiseCanExecuteChanged();
        RaiseEditability();
        RaiseStatus();
    }

    private void RaiseEditability()
    {
        OnPropertyChanged(nameof(CanEditName));
        OnPropertyChanged(nameof(CanEditContent));
        OnPropertyChanged(nameof(CanEditDevicePath));
    }

    private void RaiseStatus()
    {
        // Every derived status flag is re-raised together because each one combines transition,
        // running, enabled and error state.
        OnPropertyChanged(nameof(CanToggle));
        (_toggleCommand as AsyncCommand)?.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(ShowStopAction));
        OnPropertyChanged(nameof(ShowRunning));
        OnPropertyChanged(nameof(ShowFailed));
        OnPropertyChanged(nameof(ShowOff));
        OnPropertyChanged(nameof(ShowStarting));
        OnPropertyChanged(nameof(ShowStopping));
        OnPropertyChanged(nameof(ShowFilterUpdateHint));
    }

    public bool IsCrop
    {
        get => _entry.ContentSource == VCamContentSource.Crop;
        set
        {
            // True selects the crop source and false the default source; the setter itself does
            // not check CanEditContent.
            var source = value ? VCamContentSource.Crop : VCamContentSource.Default;
            if (_entry.ContentSource == source) return;
            _entry.ContentSource = source;
            OnPropertyChanged(nameof(IsCrop));
            ApplyContentLive();
            _manager.SaveSettings();
        }
    }

    public bool CanEditContent => CanChangeState;

    public bool IsFlipped
    {
        get => _entry.FlipHorizontal;
        set
        {
            if (_entry.FlipHorizontal == value) return;
            _entry.FlipHorizontal = value;
            OnPropertyChanged(nameof(IsFlipped));
            ApplyContentLive();
            _manager.SaveSettings();
        }
    }

    public double CropLeftPercent
    {
        get => _entry.CropX * 100d;
        set
        {
            // The UI works in percent while the entry stores a 0 to 1 fraction; for example, 150
            // becomes 1.5, is clamped to 1 and reads back as 100. There is no equality check, so
            // every write notifies, pushes and saves.
            _entry.CropX = Math.Clamp(value / 100d, 0d, 1d);
            OnPropertyChanged(nameof(CropLeftPercent));
            ApplyContentLive();
            _manager.SaveSettings();
        }
    }

    public double CropTopPercent
    {
        get => _entry.CropY * 100d;
        set
        {
            _entry.CropY = Math.Clamp(value / 100d, 0d, 1d);
            OnPropertyChanged(nameof(CropTopPercent));
            ApplyContentLive();
            _manager.SaveSettings();
        }
    }

    public double CropWidthPercent
    {
        get => _entry.CropWidth * 100d;
        set
        {
            _entry.CropWidth = Math.Clamp(value / 100d, 0d, 1d);
            OnPropertyChanged(nameof(CropWidthPercent));
            ApplyContentLive();
            _manager.SaveSettings();
        }
    }

    public double CropHeightPercent
    {
        get => _entry.CropHeight * 100d;
        set
        {
            _entry.CropHeight = Math.Clamp(value / 100d, 0d, 1d);
            OnPropertyChanged(nameof(CropHeightPercent));
            ApplyContentLive();
            _manager.SaveSettings();
        }
    }

    private void ApplyContentLive()
    {
        // Content is pushed only while running with a registered channel; otherwise the entry
        // change alone is applied at the next start through VCamContentSpec.FromEntry.
        if (!IsRunning || _channelId is not { } channelId)
        {
            return;
        }

        // A missing capture service and a false result both count as rejection. The entry keeps
        // the new values and the failure is only reported.
        if (_manager.Capture?.SetVirtualCameraContent(
                channelId,
                VCamContentSpec.FromEntry(_entry)) != true)
        {
            _manager.ReportCameraOperationFailed(
                this,
                LocalizationManager.Instance.Get("VirtualCameraFiltersUpdateRejected"));
        }
    }

    /// <summary>
    /// ReplaceFilters writes entry fields directly, bypassing the property setters, so this raises
    /// their notifications; that in turn fires the host's ContentChanged.
    /// </summary>
    private void RaiseContentTransformState()
    {
        OnPropertyChanged(nameof(IsFlipped));
        OnPropertyChanged(nameof(IsCrop));
        OnPropertyChanged(nameof(CropLeftPercent));
        OnPropertyChanged(nameof(CropTopPercent));
        OnPropertyChanged(nameof(CropWidthPercent));
        OnPropertyChanged(nameof(CropHeightPercent));
    }

    /// <summary>
    /// The launcher receives a factory, not a host instance, and nothing happens while the launcher
    /// is null.
    /// </summary>
    public ICommand OpenFiltersCommand => _openFiltersCommand ??=
        new Command(() => _manager.FilterLauncher?.OpenForHost(CreateFilterHost, _entry));

    internal IFilterChainHost CreateFilterHost() => new EntryFilterHost(this);

    /// <summary>
    /// Subscribes to the view model's notifications on construction; Dispose must be called to
    /// remove the handler. FiltersChanged has empty accessors, so its subscribers are never
    /// invoked.
    /// </summary>
    private sealed class EntryFilterHost : IFilterChainHost, IDisposable, IVirtualCameraFilterHost
    {
        private readonly VCamEntryViewModel _vm;

        public EntryFilterHost(VCamEntryViewModel vm)
        {
            _vm = vm;
            _vm.PropertyChanged += OnVmPropertyChanged;
        }

        public string DisplayName => _vm.Name;
        /// <summary>
        /// Rebuilt on every read from cloned entry filters, so editor changes to the returned list
        /// never touch the entry directly.
        /// </summary>
        public IReadOnlyList<FilterConfig> Filters => BuildEditorFilters();
        public bool CanEditContent => _vm.CanEditContent;
        public event Action? FiltersChanged { add { } remove { } }
        public event Action? ContentChanged;

        public void ReplaceFilters(IEnumerable<FilterConfig> filters)
        {
            // The input is cloned first. If the list holds several flip or crop entries, the last
            // one wins, and every content filter is removed from the list that is stored.
            var candidate = filters.Select(filter => filter.Clone()).ToList();
            FilterConfig? flip = candidate.LastOrDefault(filter => filter.Id == "virtual_camera_flip_horizontal");
            FilterConfig? crop = candidate.LastOrDefault(filter => filter.Id == "virtual_camera_crop");
            var actual = candidate
                .Where(filter => !FilterEditorViewModel.IsVirtualCameraContentFilter(filter.Id))
                .ToList();
            // A missing flip or crop entry turns that transform off, while missing crop values
            // fall back to the current percentages.
            bool isFlipped = flip?.Enabled ?? false;
            bool isCrop = crop?.Enabled ?? false;
            double cropLeft = ReadPercent(crop, "left", _vm.CropLeftPercent) / 100d;
            double cropTop = ReadPercent(crop, "top", _vm.CropTopPercent) / 100d;
            double cropWidth = ReadPercent(crop, "width", _vm.CropWidthPercent) / 100d;
            double cropHeight = ReadPercent(crop, "height", _vm.CropHeightPercent) / 100d;
            if (_vm._manager.IsLinux)
            {
                // Validation runs before anything is pushed to the backend or stored, so if it
                // throws the entry stays unchanged.
                ProgramFrameTransform.ValidateFilterSettings(actual);
            }

            // The tolerance of 0.0001 on fractions equals 0.01 percent; for example, 25.004
            // percent against 25 percent differs by 0.00004 and counts as unchanged.
            bool contentChanged =
                _vm._entry.FlipHorizontal != isFlipped ||
                (_vm._entry.ContentSource == VCamContentSource.Crop) != isCrop ||
                Math.Abs(_vm._entry.CropX - cropLeft) > 0.0001 ||
                Math.Abs(_vm._entry.CropY - cropTop) > 0.0001 ||
                Math.Abs(_vm._entry.CropWidth - cropWidth) > 0.0001 ||
                Math.Abs(_vm._entry.CropHeight - cropHeight) > 0.0001;
            var changed = !AreFiltersEqual(_vm._entry.Filters, actual);
            // The live path runs only when running, idle and registered; in any other state, for
            // example during a start, the new values are stored and applied on the next push or
            // start.
            if (_vm.IsRunning && _vm.CanChangeState && _vm._channelId is { } channelId)
            {
                var capture = _vm._manager.Capture;
                var content = new VCamContentSpec(
                    isCrop ? VCamContentSource.Crop : VCamContentSource.Default,
                    cropLeft,
                    cropTop,
                    cropWidth,
                    cropHeight,
                    isFlipped,
                    actual,
                    _vm._entry.DevicePath);
                // Content is pushed first, and a rejection throws before filters or entry fields
                // change. A null capture with a change also counts as rejection.
                if (contentChanged &&
                    capture?.SetVirtualCameraContent(channelId, content) != true)
                {
                    throw new InvalidOperationException(
                        LocalizationManager.Instance.Get("VirtualCameraFiltersUpdateRejected"));
                }

                if (changed &&
                    capture?.SetVirtualCameraFilters(channelId, actual) != true)
                {
                    // If the filters are rejected after content was accepted, the backend content
                    // is restored from the entry, which still holds the old values, before
                    // throwing.
                    if (contentChanged && capture != null)
                    {
                        capture.SetVirtualCameraContent(
                            channelId,
                            VCamContentSpec.FromEntry(_vm._entry));
                    }

                    throw new InvalidOperationException(
                        LocalizationManager.Instance.Get("VirtualCameraFiltersUpdateRejected"));
                }
            }

            // Entry fields are written only after every required backend push succeeded, then
            // saved and announced.
            _vm._entry.FlipHorizontal = isFlipped;
            _vm._entry.ContentSource = isCrop
                ? VCamContentSource.Crop
                : VCamContentSource.Default;
            _vm._entry.CropX = cropLeft;
            _vm._entry.CropY = cropTop;
            _vm._entry.CropWidth = cropWidth;
            _vm._entry.CropHeight = cropHeight;
            _vm._entry.Filters = actual;
            _vm._manager.SaveSettings();
            _vm.RaiseContentTransformState();
        }

        private static bool AreFiltersEqual(
            IReadOnlyList<FilterConfig> current,
            IReadOnlyList<FilterConfig> candidate)
        {
            // Comparison is order-sensitive and pairwise, so the same filters in a different order
            // count as changed.
            if (current.Count != candidate.Count)
            {
                return false;
            }

            for (var i = 0; i < current.Count; i++)
            {
                if (!current[i].ContentEquals(candidate[i]))
                {
                    return false;
                }
            }

            return true;
        }

        private IReadOnlyList<FilterConfig> BuildEditorFilters()
        {
            var editor = _vm._entry.Filters.Select(filter => filter.Clone()).ToList();
            // Synthetic flip and crop entries are appended after the real filters, and only when
            // enabled, so a list coming back without them turns those transforms off.
            if (_vm.IsFlipped)
            {
                editor.Add(new FilterConfig(
                    "virtual_camera_flip_horizontal",
                    LocalizationManager.Instance.Get("VirtualCameraFlip"),
                    true,
                    null));
            }

            if (_vm.IsCrop)
            {
                editor.Add(new FilterConfig(
                    "virtual_camera_crop",
                    LocalizationManager.Instance.Get("VirtualCameraContentCrop"),
                    true,
                    new Dictionary<string, object>
                    {
                        ["left"] = _vm.CropLeftPercent,
                        ["top"] = _vm.CropTopPercent,
                        ["width"] = _vm.CropWidthPercent,
                        ["height"] = _vm.CropHeightPercent
                    }));
            }

            return editor;
        }

        private static double ReadPercent(FilterConfig? filter, string key, double fallback)
        {
            // Only boxed doubles are accepted; a value of another type, or a missing one, uses the
            // fallback. For example, 120.0 becomes 100, while NaN or infinity falls back to the
            // current value, which is also clamped.
            if (filter?.Settings.TryGetValue(key, out var value) == true && value is double percent)
            {
                return double.IsFinite(percent) ? Math.Clamp(percent, 0d, 100d) : Math.Clamp(fallback, 0d, 100d);
            }

            return Math.Clamp(fallback, 0d, 100d);
        }

        private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only content-related property names are forwarded; these nameof strings match the
            // view model's property names, so editors refresh when flip, crop or editability
            // change.
            switch (e.PropertyName)
            {
                case nameof(CanEditContent):
                case nameof(IsFlipped):
                case nameof(IsCrop):
                case nameof(CropLeftPercent):
                case nameof(CropTopPercent):
                case nameof(CropWidthPercent):
                case nameof(CropHeightPercent):
                    ContentChanged?.Invoke();
                    break;
            }
        }

        public void Dispose() => _vm.PropertyChanged -= OnVmPropertyChanged;
    }

    public ICommand ToggleCommand => _toggleCommand ??= new AsyncCommand(
        ToggleAsync,
        () => CanToggle);

    public ICommand RemoveCommand => _removeCommand ??= new AsyncCommand(
        () => _manager.RemoveCameraAsync(this));

    /// <summary>
    /// Stop is chosen whenever the camera is enabled or still registered, so a failed start that
    /// left IsOn true is undone by the next toggle.
    /// </summary>
    public Task ToggleAsync() => ShowStopAction ? StopAsync() : StartAsync();

    public async Task StartAsync()
    {
        // Repeated calls are ignored while a transition runs, a channel is registered or the
        // camera is running.
        if (!CanChangeState || _channelId != null || IsRunning)
        {
            return;
        }

        // These early failures set and report an error but do not throw, and the transition state
        // is never entered.
        if (!_manager.CanStartCameras)
        {
            ErrorReason = LocalizationManager.Instance.Get("VirtualCameraServiceRequired");
            _manager.ReportCameraOperationFailed(this, ErrorReason);
            return;
        }

        var capture = _manager.Capture;
        var record = _manager.RecordSettings;
        if (capture == null || record == null)
        {
            ErrorReason = LocalizationManager.Instance.Get("VirtualCameraCaptureNotReady");
            _manager.ReportCameraOperationFailed(this, ErrorReason);
            return;
        }

        SetTransition(VCamTransition.Starting);
        try
        {
            ErrorReason = null;
            // Enabled is set and saved before the awaits, so the camera stays enabled if a later
            // step fails, and ShowFailed then applies.
            IsOn = true;
            await _manager.VerifyDeviceBeforeStartAsync(
                _entry.DevicePath);

            await capture.StartCaptureAsync(record.SelectedWidth, record.SelectedHeight, record.FrameRate);
            // This is 0 when the manager has no settings.
            var frameIntervalNs = _manager.Settings?.TargetFrameRate ?? 0;
            // Snapshot of the filter list reference: ReplaceFilters during the awaits only stores
            // a new list, because CanChangeState is false, and the check below pushes it after
            // registration.
            var submittedFilters = _entry.Filters;
            var channelId = await capture.AddVirtualCameraAsync(
                _entry.Name,
                frameIntervalNs,
                VCamContentSpec.FromEntry(_entry));
            SetChannelId(channelId);
            // A null channel id means the backend refused without throwing; IsRunning stays false
            // and the error is reported, while IsOn remains true.
            IsRunning = channelId != null;
            if (channelId == null)
            {
                ErrorReason = LocalizationManager.Instance.Get("VirtualCameraBackendUnavailable");
                _manager.ReportCameraOperationFailed(this, ErrorReason);
            }

            if (channelId != null)
            {
                _manager.NotifyStarted();
                if (IsRunning &&
                    _channelId == channelId &&
                    !ReferenceEquals(submittedFilters, _entry.Filters) &&
                    !capture.SetVirtualCameraFilters(channelId, _entry.Filters))
                {
                    throw new InvalidOperationException(
                        LocalizationManager.Instance.Get("VirtualCameraFiltersUpdateRejected"));
                }
            }
        }
        catch (Exception ex)
        {
            if (ex is VirtualCameraStartCleanupException cleanupFailure)
            {
                // This exception carries a channel id that is still registered, so it is kept and
                // the stop action stays available to remove it.
                SetChannelId(cleanupFailure.ChannelId);
            }
            ErrorReason = ex.Message;
            _manager.ReportCameraOperationFailed(this, ex.Message);
            // The error is reported and then rethrown to the caller; the finally block still
            // returns the transition to None.
            throw;
        }
        finally
        {
            SetTransition(VCamTransition.None);
        }
    }

    public async Task StopAsync()
    {
        // Stop needs no channel id, which lets it also clear an enabled camera that never
        // registered.
        if (!CanChangeState)
        {
            return;
        }

        SetTransition(VCamTransition.Stopping);
        try
        {
            ErrorReason = null;
            // Enabled is cleared and saved before removal is attempted.
            IsOn = false;
            var capture = _manager.Capture;
            var channelId = _channelId;
            if (capture != null && channelId != null)
            {
                await capture.RemoveVirtualCameraAsync(channelId);
            }
            // The channel id is cleared only after removal succeeds. On failure it is kept, so
            // ShowStopAction stays true and stop can be retried.
            SetChannelId(null);
            IsRunning = false;
        }
        catch (Exception ex)
        {
            ErrorReason = ex.Message;
            IsRunning = false;
            _manager.ReportCameraOperationFailed(this, ex.Message);
            throw;
        }
        finally
        {
            SetTransition(VCamTransition.None);
        }
    }
}
