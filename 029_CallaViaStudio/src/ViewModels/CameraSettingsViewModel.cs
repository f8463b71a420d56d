using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using CallaVia.Studio.Camera;
using CallaVia.Studio.Camera.FFmpeg;
using CallaVia.Studio.Controls.Dialogs;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Effects.Abstractions;
using CallaVia.Studio.Effects.Registry;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Models;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.CameraSources;
using ChromakeyControlService = CallaVia.Studio.Services.CameraSources.ChromakeyControlService;

namespace CallaVia.Studio.ViewModels;

public class CameraSettingsViewModel : BaseViewModel, IDisposable
{
    private readonly CameraBackgroundService _backgroundService;
    /// <summary>
    /// Set once the user demonstrably wants the device capability list — the
    /// binding was established (opened by double click) or the ribbon was
    /// clicked. The query runs a live capture enumeration that reports through
    /// logging, which corrupts the inspector TUI: merely selecting a camera
    /// must not trigger it.
    /// </summary>
    private bool _hardwareControlsObserved;
    private Device? selectedCamera;
    private Format? selectedFormat;
    private Device? _offlineCameraPlaceholder;
    private CameraConfiguration? cameraConfiguration;
    private CameraPreset? _selectedPreset;
    private readonly AsyncCommand _createPresetCommand;
    private readonly AsyncCommand _deletePresetCommand;
    private readonly Command _savePresetCommand;
    private bool _isSelectedPresetDirty;
    private bool _isApplyingPreset;
    private readonly Command<Device> _showPropertyCommand;
    private readonly AsyncCommand _refreshCameraFormatsCommand;
    private readonly Func<IReadOnlyList<Device>>? _cameraLoader;
    private readonly CameraCreationPreferences? _creationPreferences;
    private bool _rememberCameraChoice;
    private bool _isApplyingBoundProps;
    private bool _isCommittingBoundProps;
    private bool _disposed;
    private DispatcherTimer? _commitDebounce;
    private SceneElement? _boundElement;
    private CameraProperties? _boundProps;
    private readonly ICameraPropertyPageService _propertyPageService;
    private readonly CameraCaptureStatusHub? _captureStatus;
    private readonly CameraEffectsRuntimeService _effectsRuntime;
    private readonly RecordSettingsViewModel? _recordSettings;
    private CameraEffectProviderSelection _selectedAiProvider;
    private int _selectedDenoiseMode;
    private bool _updatingDenoise;
    private bool _synchronizingFormatChoices;
    private int _selectedKeyingMode;
    private bool _updatingKeying;

    public CameraControlsViewModel HardwareControls { get; }

    public Task InitializeHardwareControlsAsync()
    {
        _hardwareControlsObserved = true;
        return HardwareControls.LoadAsync(SelectedCamera?.Path);
    }

    /// <summary>Re-reads the controls only when someone observed them.</summary>
    private void RefreshHardwareControls(bool force = false)
    {
        if (_hardwareControlsObserved && !_disposed)
        {
            HardwareControls.LoadAsync(SelectedCamera?.Path, force);
        }
    }

    public CameraEffectsSettings Effects { get; }
    public CameraBackgroundViewModel CameraBackground { get; }
    public CameraHardwareSettings HardwareSettings { get; }
    public bool PropertyPageSupported => _propertyPageService.IsSupported;
    public bool IsCameraBackgroundReplacementSupported => _backgroundService.IsReplacementSupported;

    private ObservableCollection<Device> cameras = new();
    private ObservableCollection<CameraPreset> _cameraPresets = new();
    private bool _isInitializing = true;
    private string _aiProviderDiagnosticText = string.Empty;

    public IReadOnlyList<CameraRotationOption> CameraRotationOptions { get; } =
    [
        new CameraRotationOption(0),
        new CameraRotationOption(90),
        new CameraRotationOption(180),
        new CameraRotationOption(270)
    ];

    public CameraEffectsDto DefaultEffects { get; } = new();

    private int _lastDenoiseMask = 1;
    private IReadOnlyList<CameraResolutionOption> _resolutionChoices = Array.Empty<CameraResolutionOption>();
    private IReadOnlyList<Format> _frameRateChoices = Array.Empty<Format>();
    private int _lastKeyingMask = 1;

    public CameraSettingsViewModel(
        ICameraPropertyPageService propertyPageService,
        CameraEffectsRuntimeService effectsRuntime,
        CameraBackgroundService cameraBackgroundService,
        RecordSettingsViewModel? recordSettings = null,
        Func<IReadOnlyList<Device>>? cameraLoader = null,
        ChromakeyControlService? chromakeyControl = null,
        ICameraControlsService? cameraControls = null,
        CameraCaptureStatusHub? captureStatus = null,
        CameraCreationPreferences? creationPreferences = null)
    {
        _captureStatus = captureStatus;
        _backgroundService = cameraBackgroundService ?? throw new ArgumentNullException(nameof(cameraBackgroundService));
        HardwareControls = new CameraControlsViewModel(cameraControls);
        _cameraLoader = cameraLoader;
        _creationPreferences = creationPreferences;
        _propertyPageService = propertyPageService ?? throw new ArgumentNullException(nameof(propertyPageService));
        _effectsRuntime = effectsRuntime ?? throw new ArgumentNullException(nameof(effectsRuntime));
        _recordSettings = recordSettings;
        _createPresetCommand = new AsyncCommand(CreatePresetAsync);
        _deletePresetCommand = new AsyncCommand(DeletePresetAsync, () => SelectedPreset != null);
        _savePresetCommand = new(SavePreset, () => SelectedPreset != null && _isSelectedPresetDirty);
        _showPropertyCommand = new Command<Device>(ShowCameraConfiguration);
        _effectsRuntime.DependenciesChanged += OnDependencyAvailabilityChanged;
        _effectsRuntime.AiStatus.StatusChanged += OnAiRuntimeStatusChanged;

        _refreshCameraFormatsCommand = new AsyncCommand(
            RefreshCameraFormatsAsync,
            () => !_disposed);

        Effects = new();
        CameraBackground = new(cameraBackgroundService ?? throw new ArgumentNullException(nameof(cameraBackgroundService)));
        HardwareSettings = new();

        // Live commit: a per-element subset of user-driven property changes into CameraProperties,
        // so render reads insert.Properties later. Value changes raise the granular *Changed events —
        // the ValueChanged analog; Load-time / programmatic property sets deliberately do not.
        Effects.FiltersChanged += CommitEffectsToProps; // commits the full effect set, filters + all keyer/view settings
        Effects.AiSettingsChanged += CommitEffectsToProps;
        Effects.PropertyChanged += OnEffectsPropertyChanged;
        HardwareSettings.Changed += ScheduleCommit;
        if (_captureStatus != null)
        {
            _captureStatus.StatusChanged += OnCaptureStatusChanged;
        }
        HardwareSettings.PropertyChanged += OnHardwarePropertyChanged;

        Cameras = new();
        LoadCameras(cameraLoader);
        ColorPallete = new MaterialColorPalette();
        Effects.CompleteInitialization();
        RefreshAiProviderSelection();
        _isInitializing = false;
    }

    public bool HasBoundElement => _boundProps != null;

    /// <summary>The timeline element's own camera properties, or null when unbound.</summary>
    public CameraProperties? BoundCameraProperties => _boundProps;

    /// <summary>The bound timeline element, or null when unbound — the source of truth for resource-relative effect paths.</summary>
    public SceneElement? BoundElement => _boundElement;

    public bool IsCameraEnabled
    {
        get => _boundProps?.IsEnabled ?? false;
        set
        {
            var props = _boundProps;
            if (props == null || props.IsEnabled == value) return;
            props.IsEnabled = value;
            OnPropertyChanged(nameof(IsCameraEnabled));
        }
    }

    public CameraRotationOption SelectedCameraRotation
    {
        // The getter never returns null because NormalizeCameraRotation only yields 0, 90, 180 or
        // 270, and each of those has an option.
        get => CameraRotationOptions.First(option => option.Degrees == NormalizeCameraRotation(_boundProps?.Rotation ?? 0d));
        set
        {
            if (value == null || _boundProps is not { } properties || NormalizeCameraRotation(properties.Rotation) == value.Degrees) return;
            ApplyCameraRotation(properties, value.Degrees);
            _recordSettings?.SetPortraitOrientation(IsVerticalRotation(value.Degrees));
            OnPropertyChanged(nameof(SelectedCameraRotation));
            MarkSelectedPresetDirty();
        }
    }

    internal static void ApplyCameraRotation(CameraProperties properties, int rotation)
    {
        ArgumentNullException.ThrowIfNull(properties);
        // Only quarter turns are accepted, so a caller must normalize first.
        // NormalizeCameraRotation output always passes this check.
        if (rotation is not 0 and not 90 and not 180 and not 270)
        {
            throw new ArgumentOutOfRangeException(nameof(rotation));
        }

        properties.Rotation = rotation;
        // Each rotation also resets stretch to Uniform, so a turned frame keeps its aspect instead
        // of filling a box shaped for the other orientation.
        properties.Stretch = (int)Domain.ImageStretch.Uniform;
    }

    internal static int NormalizeCameraRotation(double rotation)
    {
        if (!double.IsFinite(rotation)) return 0;
        // Maps any finite angle to the nearest quarter turn in 0..270. Example: -90 becomes 270,
        // 359 becomes 0 (360 % 360), 135 rounds away from zero to 180. NaN and infinities give 0.
        return (int)Math.Round(((rotation % 360 + 360) % 360) / 90, MidpointRounding.AwayFromZero) * 90 % 360;
    }

    internal static bool IsVerticalRotation(int rotation) => rotation is 90 or 270;

    /// <summary>
    /// Bind the settings panel to a timeline <paramref name="element"/> — its own camera
    /// properties, with the live committed-list live feed. Unbind by passing null.
    /// </summary>
    public void BindToElement(SceneElement? element)
    {
        var props = element?.GetProperties<CameraProperties>();
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Rebinding the same properties instance does nothing. A pending edit is not flushed then,
        // and the controls are not reloaded.
        if (ReferenceEquals(_boundProps, props)) return;

        // Commit any pending filter/property edit into the element being left — its own
        // list/props, never the newly bound one. Switching clips before the debounce elapsed
        // must not drop that last edit.
        FlushPendingCommit();

        // Detaching first resets the keying and denoise selection and unhooks the old listener
        // before _boundElement changes. The old props must not receive events meant for the new
        // element.
        AttachBoundProperties(null);

        _boundElement = element;
        AttachBoundProperties(props);
        OnPropertyChanged(nameof(HasBoundElement));
        OnPropertyChanged(nameof(BoundCameraProperties));
        OnPropertyChanged(nameof(BoundElement));
        OnPropertyChanged(nameof(IsCameraEnabled));
        OnPropertyChanged(nameof(SelectedCameraRotation));
        if (props == null)
        {
            // When unbound the hardware controls are cleared even if nobody observed them, so no
            // stale device controls stay on screen.
            HardwareControls.LoadAsync(null);
            Effects.ResourceBasePath = string.Empty;
            RefreshCaptureStatus();
            return;
        }
        // Only a fresh binding may auto-pick a default camera. External refreshes and preset
        // applies pass false, so they never invent a device for a clip.
        ApplyBoundProperties(props, selectDefaultCamera: true);
    }

    /// <summary>
    /// Show what the live capture delivers for the bound device: its actual
    /// size and delivery, recorded by the source at open, and whether the host
    /// GPU will take the frames zero-copy. Only warnings are rendered — a
    /// format that GPU-imports and fills the preview says nothing worth
    /// interrupting the editor over.
    /// </summary>
    private void RefreshCaptureStatus()
    {
        string? deviceId = _boundProps?.DeviceId;
        HardwareSettings.ApplyCaptureStatus(_captureStatus != null && !string.IsNullOrEmpty(deviceId)
            ? _captureStatus.Get(deviceId)
            : CameraCaptureStatus.Idle);
        RefreshAiProviderSelection();
    }

    private void OnCaptureStatusChanged(string deviceId, CameraCaptureStatus status)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // The event can arrive from any thread and for any device. Posting to the UI thread
            // and re-checking the bound device drops updates for a camera the panel has since
            // left.
            if (!_disposed && string.Equals(_boundProps?.DeviceId, deviceId, StringComparison.Ordinal))
            {
                RefreshCaptureStatus();
            }
        });
    }

    private void AttachBoundProperties(CameraProperties? properties)
    {
        if (ReferenceEquals(_boundProps, properties)) return;

        ResetKeyingSelection();
        ResetDenoiseSelection();

        if (_boundProps != null)
        {
            _boundProps.PropertyChanged -= OnBoundPropertiesChanged;
        }

        _boundProps = properties;

        if (_boundProps != null)
        {
            _boundProps.PropertyChanged += OnBoundPropertiesChanged;
        }
    }

    private void OnBoundPropertiesChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A commit made by this panel raises PropertyChanged on the props as well. Without this
        // guard the panel would reload itself in the middle of its own commit.
        if (_disposed || _isCommittingBoundProps) return;
        if (sender is not CameraProperties properties) return;

        // External mutation: a structural element swap (clear/load), the copy
        // pipeline writing the shared Timeline document from a background
        // thread, or any code path bypassing these view models. Refresh only
        // while the sender is still the bound instance.
        if (Dispatcher.UIThread.CheckAccess())
        {
            if (ReferenceEquals(_boundProps, properties))
            {
                RefreshFromExternalBoundProperties(properties);
            }
        }
        else
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (!_disposed && ReferenceEquals(_boundProps, properties))
                {
                    RefreshFromExternalBoundProperties(properties);
                }
            });
        }
    }

    /// <summary>Mirrors <see cref="FlushPendingCommit"/> for the opposite direction:
    /// properties changed out from under the panel, so the displayed settings must
    /// follow the document rather than rendering the shared timeline with stale values.</summary>
    private void RefreshFromExternalBoundProperties(CameraProperties properties)
    {
        // A pending debounce holds the panel's older values. It is cancelled, not flushed, so it
        // cannot overwrite the document's newer state.
        CancelPendingCommit();
        ApplyBoundProperties(properties, selectDefaultCamera: false);
    }

    private void ApplyBoundProperties(CameraProperties props, bool selectDefaultCamera)
    {
        // While this flag is set, setters and commit paths return early. Loading the element into
        // the controls must never write back into the element or mark a preset dirty.
        _isApplyingBoundProps = true;
        try
        {
            OnPropertyChanged(nameof(IsCameraEnabled));
            OnPropertyChanged(nameof(SelectedCameraRotation));
            int rotation = NormalizeCameraRotation(props.Rotation);
            _recordSettings?.SetPortraitOrientation(IsVerticalRotation(rotation));
            HardwareSettings.LoadFrom(props.Hardware);
            RefreshCaptureStatus();

            Effects.ResourceBasePath = props.ResourceBasePath;
            Effects.LoadFrom(props.Effects);

            // Any placeholder from an earlier binding is dropped first, so at most one offline
            // entry is in the list at a time.
            if (_offlineCameraPlaceholder != null)
            {
                Cameras.Remove(_offlineCameraPlaceholder);
                _offlineCameraPlaceholder = null;
            }

            var deviceId = props.DeviceId;
            var cam = Cameras.FirstOrDefault(c => c.Path == deviceId);
            if (cam == null)
            {
                // Older records and moved devices do not share a reliable path across OS restarts.
                cam = Cameras.FirstOrDefault(c => c.Name == props.FriendlyName);
            }
            // A saved device that is not connected gets a placeholder entry. The clip then keeps
            // showing its own camera instead of jumping to another one, and nothing is committed
            // for it.
            if (cam == null && !string.IsNullOrWhiteSpace(deviceId))
            {
                // The name falls back to the device path, so the placeholder never shows a blank
                // entry in the picker.
                _offlineCameraPlaceholder = new Device
                {
                    Path = deviceId,
                    Name = string.IsNullOrWhiteSpace(props.FriendlyName) ? deviceId : props.FriendlyName
                };
                Cameras = SortedCameras([.. Cameras, _offlineCameraPlaceholder]);
                cam = _offlineCameraPlaceholder;
            }

            bool deviceResolved = false;
            // A default camera is only picked for a clip that has no device at all. A clip that
            // names a missing device keeps its placeholder.
            if (selectDefaultCamera && cam == null && string.IsNullOrEmpty(deviceId) && Cameras.Count > 0)
            {
                cam = CameraDeviceHeuristics.PickDefault(Cameras);
                deviceResolved = cam != null;
            }

            // The backing field is written directly because the SelectedCamera setter returns
            // early while _isApplyingBoundProps is set. It would also commit and remember the
            // choice.
            selectedCamera = cam;
            RefreshHardwareControls();
            OnPropertyChanged(nameof(SelectedCamera));
            UpdateAvailablePixelFormats();
            OnPropertyChanged(nameof(AvailableFormats));

            selectedFormat = ResolveFormatForBound(cam, props);
            OnPropertyChanged(nameof(SelectedFormat));
            NotifyFormatChoices();
            UpdateCameraConfiguration();

            // The fallback auto-selection deserves the same persist-and-fetch as an
            // explicit pick — deferred until the batch flag is back down.
            if (deviceResolved)
            {
                // The flag is lowered by hand before ScheduleCommit, because ScheduleCommit
                // returns early while it is set. The finally block lowers it again, which does no
                // harm.
                _isApplyingBoundProps = false;
                ScheduleCommit();
            }
        }
        finally { _isApplyingBoundProps = false; }
    }

    /// <summary>
    /// The persisted format for a clip, exposure included. Bindings saved before the
    /// format carried DeckLink attributes match on geometry and cadence alone, so a
    /// mode enumerated on a narrowly trusted private header must never veto them.
    /// </summary>
    internal static Format? ResolveFormatForBound(Device? device, CameraProperties props)
    {
        if (device?.AvailableFormats == null || device.AvailableFormats.Count == 0) return null;
        var hardware = props.Hardware;
        var strict = SharedCameraSource.ResolveFormat(
            device,
            props.FormatWidth,
            props.FormatHeight,
            props.FormatFps,
            hardware.PixelFormat,
            hardware.DeckLinkModeId,
            hardware.DeckLinkFieldDominance,
            hardware.FrameRateNumerator,
            hardware.FrameRateDenominator,
            hardware.InputConnection,
            hardware.ExactFrameRate);
        // A strict match wins. A clip saved with a DeckLink mode gets null, not a guess, when that
        // mode is gone. Only bindings with no mode fall through to the looser match.
        if (strict != null || hardware.DeckLinkModeId != null) return strict;

        var connection = SharedCameraSource.VideoConnectionOf(hardware.InputConnection);
        // Auto wiring resolves to the device's own connection, so the fallback search uses the
        // same rule as FormatsOnChosenConnection.
        if (hardware.InputConnection == CameraInputConnection.Auto) connection = device.ResolvedInputConnection;
        // Second attempt: geometry and fps with pixel format "Auto" and no DeckLink or
        // rational-rate constraints. When even that fails, the best format on the connection is
        // chosen.
        return SharedCameraSource.ResolveFormat(
                device,
                props.FormatWidth,
                props.FormatHeight,
                props.FormatFps,
                "Auto",
                null,
                null,
                null,
                null,
                hardware.InputConnection,
                hardware.ExactFrameRate)
            ?? SelectPreferredCameraFormat(device.AvailableFormats.Where(
                format => connection == CameraVideoConnection.Auto
                    || format.InputConnections == CameraVideoConnection.Auto
                    || (format.InputConnections & connection) != 0));
    }

    /// <summary>
    /// Returns null for null or empty input. Otherwise the order is: largest area, then highest
    /// MaxFPS, then MJPEG before NV12 before anything else.
    /// </summary>
    internal static Format? SelectPreferredCameraFormat(IEnumerable<Format> formats)
    {
        if (formats == null) return null;
        var candidates = formats.ToArray();
        return candidates.Length == 0
            ? null
            : candidates
                .OrderByDescending(format => (long)format.Width * format.Height)
                .ThenByDescending(format => format.MaxFPS)
                .ThenBy(GetCameraTransportPreference)
                .First();
    }

    private static int GetCameraTransportPreference(Format format) => Format.FormatDisplayName(format.PixelFormat) switch
    {
        "MJPEG" => 0,
        "NV12" => 1,
        _ => 2
    };

    private void CommitDeviceToProps()
    {
        // While bound props are being applied, the selected device and format came from the props.
        // Writing them back would be a no-op at best and a loop at worst.
        if (_isApplyingBoundProps) return;
        if (_boundProps is not { } p) return;
        // Device chosen but no format yet: committing now would store 0×0 at 0 fps over the clip's
        // real format.
        if (selectedCamera != null && selectedFormat == null) return; // format still resolving

        var deviceId = selectedCamera?.Path ?? string.Empty;
        var friendlyName = selectedCamera?.Name ?? string.Empty;
        var width = selectedFormat?.Width ?? 0;
        var height = selectedFormat?.Height ?? 0;
        // The fps is truncated for the legacy integer field. Example: 29.97 is stored as 29. The
        // exact rate goes into ExactFrameRate.
        var fps = (int)(selectedFormat?.MaxFPS ?? 0);
        // When nothing differs, no batch is opened and no hardware-changed event fires. A change
        // event here drives a full capture restart.
        if (p.DeviceId == deviceId &&
            p.FriendlyName == friendlyName &&
            p.FormatWidth == width &&
            p.FormatHeight == height &&
            p.FormatFps == fps &&
            p.Hardware.DeckLinkModeId == selectedFormat?.DeckLinkModeId &&
            p.Hardware.DeckLinkFieldDominance == selectedFormat?.DeckLinkFieldDominance &&
            p.Hardware.FrameRateNumerator == selectedFormat?.FrameRateNumerator &&
            p.Hardware.FrameRateDenominator == selectedFormat?.FrameRateDenominator &&
            p.Hardware.ExactFrameRate == selectedFormat?.MaxFPS) return; // same labels and the same exact cadence

        // One batch, so the listener sees a single change after all fields are set, not a restart
        // per field.
        using (p.BeginBatch())
        {
            p.DeviceId = deviceId;
            p.FriendlyName = friendlyName;
            p.FormatWidth = width;
            p.FormatHeight = height;
            p.FormatFps = fps;
            p.Hardware.DeckLinkModeId = selectedFormat?.DeckLinkModeId;
            p.Hardware.DeckLinkFieldDominance = selectedFormat?.DeckLinkFieldDominance;
            p.Hardware.FrameRateNumerator = selectedFormat?.FrameRateNumerator;
            p.Hardware.FrameRateDenominator = selectedFormat?.FrameRateDenominator;
            p.Hardware.ExactFrameRate = selectedFormat?.MaxFPS;
            p.RaiseHardwareChanged();
        }
    }

    private void CommitEffectsToProps()
    {
        // Effects fire FiltersChanged during initialization and Load. Both flags keep those
        // programmatic loads from being written back as edits.
        if (!_isApplyingBoundProps && !_isInitializing && _boundProps is { } p)
        {
            // Marks the write as the panel's own, so OnBoundPropertiesChanged does not reload the
            // controls from what was just saved.
            _isCommittingBoundProps = true;
            try
            {
                Effects.SaveTo(p.Effects);
                p.RaiseEffectsChanged();
            }
            finally
            {
                _isCommittingBoundProps = false;
            }
        }
    }

    private void CommitHardwareToProps()
    {
        if (!_isApplyingBoundProps && !_isInitializing && _boundProps is { } p)
        {
            HardwareSettings.SaveTo(p.Hardware);
            p.RaiseHardwareChanged();
        }
    }

    /// <summary>
    /// The commit drives the device switch — a full capture restart — so it must never
    /// run on every slider tick: each restart disposes the previous `CameraSource`, and
    /// two overlapping open→start→teardown cycles on one shared camera corrupt the D3D
    /// device (rendering freezes, then the GPU TDR-resets and the editor window vanishes).
    /// Debounce so a burst of edits collapses into one commit.
    /// </summary>
    private void ScheduleCommit()
    {
        // An unbound panel still starts the timer. CommitBoundState then returns early when there
        // are no props.
        if (_disposed || _isApplyingBoundProps || _isInitializing) return;
        if (_commitDebounce == null)
        {
            _commitDebounce = new(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(50) };
            _commitDebounce.Tick += OnCommitDebounceTick;
        }
        // Stop then Start restarts the 50 ms interval. Edits less than 50 ms apart keep pushing
        // the commit back until there is a pause.
        _commitDebounce.Stop();
        _commitDebounce.Start();
    }

    private void OnCommitDebounceTick(object? sender, EventArgs e)
    {
        ((DispatcherTimer)sender!).Stop();
        CommitBoundState();
    }

    /// <summary>
    /// Commit device + effects together under one batch, so the graph rebuilds once and
    /// the device switch applies with its own effect instances — _filterContext swaps to
    /// the new ones, and orphaned instances are disposed instead of leaking.
    /// </summary>
    private void CommitBoundState()
    {
        // With no bound props, _rememberCameraChoice is left untouched and stays set until the
        // next commit or cancel.
        if (_boundProps is not { } p) return;
        _isCommittingBoundProps = true;
        try
        {
            // The outer batch wraps both inner commits. CommitDeviceToProps opens a nested batch,
            // and both land as one change.
            using (p.BeginBatch())
            {
                CommitDeviceToProps();
                CommitHardwareToProps();
            }
        }
        finally { _isCommittingBoundProps = false; }
        // The status is re-read after the commit, because the bound DeviceId may have changed.
        RefreshCaptureStatus();

        // Only an explicit user choice travels with the timeline — batch syncs from
        // the panel's own resolution machinery must never claim one.
        if (_rememberCameraChoice && selectedCamera is { } device && selectedFormat is { } format)
        {
            _creationPreferences?.Remember(device, format, p.Hardware);
        }
        // The flag is cleared on every commit, so a remembered choice belongs to exactly one user
        // edit.
        _rememberCameraChoice = false;
    }

    /// <summary>
    /// Apply a pending debounced commit right now. Called before the bindings detach:
    /// the pending commit may target a different element's state and/or a different
    /// device, and dropping it would either cross-wire or lose the edit.
    /// </summary>
    private void FlushPendingCommit()
    {
        // Only a timer that is still running holds an unapplied edit. A stopped timer means the
        // last edit was already committed.
        if (_commitDebounce is { IsEnabled: true } timer)
        {
            timer.Stop();
            CommitBoundState();
        }
    }

    /// <summary>
    /// Drop a pending debounced commit without applying it.
    /// </summary>
    private void CancelPendingCommit()
    {
        _commitDebounce?.Stop();
        // A cancelled edit must not be remembered later by an unrelated commit.
        _rememberCameraChoice = false;
    }

    public ObservableCollection<Device> Cameras
    {
        get => cameras;
        set => SetProperty(ref cameras, value);
    }

    public Device? SelectedCamera
    {
        get { return selectedCamera; }
        set
        {
            // A camera is chosen from the full list; pixel-format and resolution choices
            // narrow AvailableFormats, never this picker.
            if (_isApplyingBoundProps || value == null || !Cameras.Contains(value)) return;
            if (!SetProperty(ref selectedCamera, value)) return;
            RefreshHardwareControls();
            _refreshCameraFormatsCommand.RaiseCanExecuteChanged();
            UpdateAvailablePixelFormats();
            OnPropertyChanged(nameof(AvailableFormats));
            // Every camera switch picks the best format from the filtered list. The old format may
            // not exist on the new device.
            selectedFormat = SelectPreferredCameraFormat(AvailableFormats);
            OnPropertyChanged(nameof(SelectedFormat));
            NotifyFormatChoices();
            UpdateCameraConfiguration();
            ScheduleCommit();
            // Set after ScheduleCommit but before the timer fires. CommitBoundState reads it at
            // tick time. Preset applies are never remembered.
            _rememberCameraChoice = _boundProps != null && !_isApplyingPreset;
            MarkSelectedPresetDirty();
        }
    }

    public ICommand ShowPropertyCommand => _showPropertyCommand;
    public ICommand RefreshCameraFormatsCommand => _refreshCameraFormatsCommand;

    private async Task RefreshCameraFormatsAsync()
    {
        var currentDevice = SelectedCamera;
        var currentProperties = _boundProps;

        // Enumeration drops and re-checks the whole pipeline, and can fail or
        // return nothing — so the current list and selection are committed only
        // once a usable result arrives.
        var devices = await Task.Run(() => _cameraLoader?.Invoke()
            ?? FFmpegCameraManager.GetCameraDevices(CameraDetectionMethod.DirectShow)
            ?? new List<Device>());
        // Disposal can happen while enumeration runs on the pool thread. After that, nothing may
        // touch state or raise events.
        if (_disposed) return;

        // Preferences learn the new device list even when the result is thrown away below.
        _creationPreferences?.UpdateDevices(devices);

        // Bail when the binding changed under the enumeration — and when the
        // user picked a different camera, or the device now under `currentDevice`
        // could be resolved from a list captured before that pick.
        if (!ReferenceEquals(currentProperties, _boundProps)
            || !ReferenceEquals(currentDevice, SelectedCamera))
        {
            return;
        }

        _isApplyingBoundProps = true;
        try
        {
            // With no camera selected the list is simply replaced. The early return still runs the
            // finally block that lowers the flag.
            if (currentDevice == null)
            {
                Cameras = SortedCameras(devices);
                return;
            }

            var currentFormat = SelectedFormat;
            // Device.Equals matches the device across enumerations. A reference match would always
            // fail against a new list.
            var refreshedDevice = devices.FirstOrDefault(device => device.Equals(currentDevice));
            bool refreshedPresent = refreshedDevice != null;
            Cameras = SortedCameras(devices);
            // The fresh list no longer holds the old placeholder, so the field is cleared before
            // one may be recreated.
            _offlineCameraPlaceholder = null;
            if (refreshedDevice == null)
            {
                _offlineCameraPlaceholder = new()
                {
                    Name = currentDevice.Name,
                    Path = currentDevice.Path
                };
                Cameras = SortedCameras([.. Cameras, _offlineCameraPlaceholder]);
                refreshedDevice = _offlineCameraPlaceholder;
            }

            selectedCamera = refreshedDevice;
            // Explicit user action: forcing a re-query also clears a sticky
            // failure entry, which is the point of this button.
            RefreshHardwareControls(force: true);
            OnPropertyChanged(nameof(SelectedCamera));
            // Force refresh of format lists & selection
            UpdateAvailablePixelFormats();
            OnPropertyChanged(nameof(AvailableFormats));

            // The previous format is matched by equality in the refreshed device's list. A format
            // that vanished falls through to the preference below.
            selectedFormat = currentFormat == null
                ? null
                : refreshedDevice.AvailableFormats.FirstOrDefault(f => f.Equals(currentFormat));

            // Try to restore previous selection if possible, or pick default
            if (selectedFormat == null)
            {
                // The count check reads the raw device formats, but the pick reads the filtered
                // AvailableFormats. That can still give null when the filter removes everything.
                selectedFormat = refreshedDevice.AvailableFormats.Count > 0
                    ? SelectPreferredCameraFormat(AvailableFormats)
                    : null;
            }

            OnPropertyChanged(nameof(SelectedFormat));

            NotifyFormatChoices();
            UpdateCameraConfiguration();
            if (refreshedPresent)
            {
                // A now-missing camera may only be reconnecting — never replace
                // the persisted choice until the same name appears again.
                _isApplyingBoundProps = false;
                ScheduleCommit();
            }
        }
        finally
        {
            _isApplyingBoundProps = false;
        }
    }

    public ObservableCollection<Format> AvailableFormats
    {
        get
        {
            var formats = SelectedCamera?.AvailableFormats;
            if (formats == null || formats.Count == 0)
                return new ObservableCollection<Format>();

            IEnumerable<Format> filtered = FormatsOnChosenConnection(formats);

            var overridePixelFormat = HardwareSettings.SelectedPixelFormat;
            if (!string.IsNullOrEmpty(overridePixelFormat) && overridePixelFormat != "Auto")
            {
                // The "Auto" pixel format means no filter. Any other value keeps only formats
                // whose display name matches it.
                filtered = filtered.Where(f => f.DisplayName == overridePixelFormat);
            }

            // Order matches SelectedFormat's preference exactly — resolution, then
            // cadence, then transport — so the combobox and the preference always
            // agree on which format is the best one.
            return new ObservableCollection<Format>(
                filtered
                    .OrderByDescending(f => f.Width * f.Height)
                    .ThenByDescending(f => f.MaxFPS)
                    .ThenBy(GetCameraTransportPreference));
        }
    }

    public Format? SelectedFormat
    {
        get { return selectedFormat; }
        set
        {
            // A null from a combobox that is clearing its list is ignored, so an existing format
            // is never dropped by a UI reset.
            if (_isApplyingBoundProps || value == null) return;
            if (SetProperty(ref selectedFormat, value))
            {
                NotifyFormatChoices();
                UpdateCameraConfiguration();
                ScheduleCommit();
                _rememberCameraChoice = _boundProps != null && !_isApplyingPreset;
                MarkSelectedPresetDirty();
            }
        }
    }

    public CameraConfiguration? CameraConfiguration
    {
        get { return cameraConfiguration; }
        private set { SetProperty(ref cameraConfiguration, value); }
    }

    public IColorPalette ColorPallete { get; }

    public ObservableCollection<CameraPreset> CameraPresets
    {
        get => _cameraPresets;
        set => SetProperty(ref _cameraPresets, value);
    }

    public CameraPreset? SelectedPreset
    {
        get => _selectedPreset;
        set
        {
            // Reselecting the same preset does nothing, so it does not re-apply the preset. Any
            // selection change clears the dirty flag before the apply.
            if (SetProperty(ref _selectedPreset, value))
            {
                _deletePresetCommand.RaiseCanExecuteChanged();
                SetSelectedPresetDirty(false);
                if (value != null)
                {
                    ApplyPreset(value);
                }
            }
        }
    }

    public ICommand CreatePresetCommand => _createPresetCommand;
    public ICommand SavePresetCommand => _savePresetCommand;
    public ICommand DeletePresetCommand => _deletePresetCommand;

    public event Action<ObservableCollection<CameraPreset>>? PresetsChanged;

    private async Task CreatePresetAsync()
    {
        var name = await PromptPresetName();
        // Names are unique regardless of case and surrounding whitespace. A duplicate or cancelled
        // prompt adds nothing.
        if (string.IsNullOrWhiteSpace(name) || HasPresetNamed(name)) return;

        var preset = CaptureCurrentPreset(name.Trim(), DateTime.UtcNow);
        CameraPresets.Add(preset);
        SelectedPreset = preset;
        PresetsChanged?.Invoke(CameraPresets);
    }

    private void SavePreset()
    {
        if (SelectedPreset is not { } preset || !_isSelectedPresetDirty) return;

        // The existing instance is overwritten in place, keeping its name and creation time, so
        // references in CameraPresets stay valid.
        CopyPreset(CaptureCurrentPreset(preset.Name, preset.CreatedAt), preset);
        SetSelectedPresetDirty(false);
        PresetsChanged?.Invoke(CameraPresets);
    }

    private async Task DeletePresetAsync()
    {
        // With no desktop main window, confirmation returns false and nothing is deleted.
        if (SelectedPreset is not { } preset || !await ConfirmPresetDeletionAsync(preset.Name)) return;

        CameraPresets.Remove(preset);
        SelectedPreset = null;
        PresetsChanged?.Invoke(CameraPresets);
    }

    private CameraPreset CaptureCurrentPreset(string name, DateTime createdAt)
    {
        var effects = new CameraEffectsDto();
        Effects.SaveTo(effects);
        // The active device's format only — *Choices hold every mode the device
        // offers, stable across live commits, where a choice-indexed export
        // would shift under the reader mid-session.
        return new()
        {
            Name = name,
            Effects = effects,
            Rotation = NormalizeCameraRotation(_boundProps?.Rotation ?? 0),
            DeviceId = SelectedCamera?.Path ?? _boundProps?.DeviceId ?? string.Empty,
            FriendlyName = SelectedCamera?.Name ?? _boundProps?.FriendlyName ?? string.Empty,
            FormatWidth = SelectedFormat?.Width ?? _boundProps?.FormatWidth ?? 0,
            FormatHeight = SelectedFormat?.Height ?? _boundProps?.FormatHeight ?? 0,
            FormatFps = (int)(SelectedFormat?.MaxFPS ?? _boundProps?.FormatFps ?? 0),
            DeckLinkModeId = SelectedFormat?.DeckLinkModeId ?? _boundProps?.Hardware.DeckLinkModeId,
            DeckLinkFieldDominance = SelectedFormat?.DeckLinkFieldDominance ?? _boundProps?.Hardware.DeckLinkFieldDominance,
            FrameRateNumerator = SelectedFormat?.FrameRateNumerator ?? _boundProps?.Hardware.FrameRateNumerator,
            FrameRateDenominator = SelectedFormat?.FrameRateDenominator ?? _boundProps?.Hardware.FrameRateDenominator,
            ExactFrameRate = SelectedFormat?.MaxFPS ?? _boundProps?.Hardware.ExactFrameRate,
            PixelFormat = SelectedFormat?.DisplayName ?? _boundProps?.Hardware.PixelFormat ?? "Auto",
            CreatedAt = createdAt
        };
    }

    private static void CopyPreset(CameraPreset source, CameraPreset target)
    {
        target.Name = source.Name;
        // The Effects object is shared by reference, not cloned. CaptureCurrentPreset always
        // builds a fresh one, so nothing else holds it.
        target.Effects = source.Effects;
        target.Rotation = source.Rotation;
        target.DeviceId = source.DeviceId;
        target.FriendlyName = source.FriendlyName;
        target.FormatWidth = source.FormatWidth;
        target.FormatHeight = source.FormatHeight;
        target.FormatFps = source.FormatFps;
        target.DeckLinkModeId = source.DeckLinkModeId;
        target.DeckLinkFieldDominance = source.DeckLinkFieldDominance;
        target.FrameRateNumerator = source.FrameRateNumerator;
        target.FrameRateDenominator = source.FrameRateDenominator;
        target.ExactFrameRate = source.ExactFrameRate;
        target.PixelFormat = source.PixelFormat;
        target.CreatedAt = source.CreatedAt;
    }

    private bool HasPresetNamed(string name)
    {
        var normalizedName = name.Trim();
        return CameraPresets.Any(preset =>
            string.Equals(preset.Name.Trim(), normalizedName, StringComparison.OrdinalIgnoreCase));
    }

    private void MarkSelectedPresetDirty()
    {
        if (SelectedPreset != null && !_isApplyingPreset && !_isApplyingBoundProps)
        {
            SetSelectedPresetDirty(true);
        }
    }

    private void SetSelectedPresetDirty(bool value)
    {
        if (_isSelectedPresetDirty == value) return;

        _isSelectedPresetDirty = value;
        _savePresetCommand.RaiseCanExecuteChanged();
    }

    private void ApplyPreset(CameraPreset preset)
    {
        // A preset that changes the device must not let a pending debounced commit of the
        // previous binding fire afterwards against the preset's device -- that would commit
        // the old camera's format over the preset's choice.
        if (preset.DeviceId != null) CancelPendingCommit();

        _isApplyingPreset = true;
        try
        {
            Effects.LoadFrom(preset.Effects);
            // Effects are committed even when unbound or when the preset carries no device or
            // rotation. CommitEffectsToProps itself returns early when unbound.
            CommitEffectsToProps();
            if (_boundProps is not { } p)
            {
                return;
            }

            var appliesDevice = preset.DeviceId != null;
            var appliesRotation = preset.Rotation is int;
            if (!appliesDevice && !appliesRotation)
            {
                return;
            }

            // Suppresses the reload from the props' own change events. The controls are reloaded
            // once, explicitly, after the batch.
            _isCommittingBoundProps = true;
            try
            {
                using (p.BeginBatch())
                {
                    if (appliesDevice)
                    {
                        p.DeviceId = preset.DeviceId!;
                        p.FriendlyName = preset.FriendlyName ?? string.Empty;
                        p.FormatWidth = preset.FormatWidth ?? 0;
                        p.FormatHeight = preset.FormatHeight ?? 0;
                        p.FormatFps = preset.FormatFps ?? 0;
                        p.Hardware.DeckLinkModeId = preset.DeckLinkModeId;
                        p.Hardware.DeckLinkFieldDominance = preset.DeckLinkFieldDominance;
                        p.Hardware.FrameRateNumerator = preset.FrameRateNumerator;
                        p.Hardware.FrameRateDenominator = preset.FrameRateDenominator;
                        p.Hardware.ExactFrameRate = preset.ExactFrameRate;
                        p.RaiseHardwareChanged();
                        if (preset.PixelFormat != null)
                        {
                            // The hardware settings are replaced with a modified clone instead of
                            // being mutated, so the setter on p raises its own change for the
                            // pixel format.
                            var hardware = p.Hardware.Clone();
                            hardware.PixelFormat = preset.PixelFormat;
                            p.Hardware = hardware;
                        }
                    }
                    if (preset.Rotation is { } rotation)
                    {
                        ApplyCameraRotation(p, NormalizeCameraRotation(rotation));
                    }
                }
            }
            finally { _isCommittingBoundProps = false; }

            // The committed values -- possibly normalized or clamped by the binding setter --
            // must feed back into the controls; without this the panel keeps the preset's raw
            // values until something else re-applies the element. Resolves the format for a
            // device change exactly like a binding.
            ApplyBoundProperties(p, selectDefaultCamera: false);
        }
        finally
        {
            _isApplyingPreset = false;
            // Applying a preset always leaves it clean, even when a step above threw.
            SetSelectedPresetDirty(false);
        }
    }

    public void LoadPresets(List<CameraPresetDto>? presetDtos)
    {
        CameraPresets.Clear();

        if (presetDtos != null)
        {
            foreach (var dto in presetDtos)
            {
                var preset = CameraPreset.FromDto(dto);
                // Blank names and duplicates are skipped; the first occurrence of a name wins.
                if (string.IsNullOrWhiteSpace(preset.Name) || HasPresetNamed(preset.Name))
                {
                    continue;
                }
                CameraPresets.Add(preset);
            }
        }

        // Nothing is selected after loading, so loading presets never applies one to the bound
        // clip.
        SelectedPreset = null;
    }

    private async Task<string?> PromptPresetName()
    {
        var dialog = new PresetNameDialog(CameraPresets.Select(preset => preset.Name));
        if (Avalonia.Application.Current?.ApplicationLifetime is
            Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime
            {
                MainWindow: { } owner
            })
        {
            return await dialog.ShowDialog<bool>(owner) ? dialog.PresetName : null;
        }

        return null;
    }

    private async Task<bool> ConfirmPresetDeletionAsync(string presetName)
    {
        if (Avalonia.Application.Current?.ApplicationLifetime is not
            Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime
            {
                MainWindow: { } owner
            })
        {
            return false;
        }

        return await new ConfirmDialog(
                GetLocalizedString("DeleteCameraPresetTitle", "Удаление пресета"),
                string.Format(GetLocalizedString("DeleteCameraPresetMessage", "Удалить пресет «{0}»?"), presetName),
                GetLocalizedString("DeletePreset", "Удалить"),
                GetLocalizedString("Cancel", "Отмена"))
            .ShowDialog<bool>(owner);
    }

    private static string GetLocalizedString(string key, string fallback)
    {
        var app = Avalonia.Application.Current;
        if (app?.Resources.TryGetResource(key, app.ActualThemeVariant, out var resource) == true &&
            resource is string value)
        {
            return value;
        }

        return fallback;
    }

    public bool CanInstallMaxine => _effectsRuntime.CanInstallMaxine;
    public bool IsMaxineInstalled => _effectsRuntime.IsMaxineInstalled;
    /// <summary>
    /// Whether an AI effect will actually run with the current selection. When false the AI
    /// settings panel shows the provider's diagnostic instead of the blend/size controls,
    /// which otherwise would promise an effect that silently does nothing.
    /// </summary>
    public bool IsAiProviderAvailable => _selectedAiProvider.IsSelected;
    public bool AreAiSettingsEnabled => IsAiProviderAvailable && Effects.HasAiEffects;
    public bool IsAiDenoiseAvailable => _effectsRuntime.SelectDenoiseProvider().IsSelected;
    public string AiDenoiseDiagnosticText
    {
        get
        {
            if (Effects.EnableAiDenoise && !string.IsNullOrEmpty(_boundProps?.DeviceId))
            {
                var selected = _effectsRuntime.AiStatus.Get(_boundProps.DeviceId, CameraAiEffectChannel.CameraDenoise);
                if (!string.IsNullOrWhiteSpace(selected.Detail))
                {
                    return selected.Detail!;
                }
            }
            return _effectsRuntime.SelectDenoiseProvider().Detail ?? string.Empty;
        }
    }
    public bool HasAiDenoiseDiagnostic => !string.IsNullOrWhiteSpace(AiDenoiseDiagnosticText);
    private CameraAiRuntimeStatus CurrentAiRuntimeStatus
    {
        get
        {
            if (!Effects.HasAiEffects || string.IsNullOrEmpty(_boundProps?.DeviceId))
            {
                return CameraAiRuntimeStatus.Idle;
            }
            var status = _effectsRuntime.AiStatus.Get(_boundProps.DeviceId, CameraAiEffectChannel.BackgroundMask);
            // The runtime status is shown only when it belongs to the chosen provider, or when the
            // choice is "auto". Otherwise the Idle status is shown.
            return Effects.AiProvider == "auto"
                || status.ProviderId == Effects.AiProvider
                ? status
                : CameraAiRuntimeStatus.Idle;
        }
    }
    public bool HasAiProviderDiagnostic =>
        !_selectedAiProvider.IsSelected || CurrentAiRuntimeStatus.Status == CameraEffectStatus.Unavailable;
    public bool HasAiRuntimeStatus =>
        _selectedAiProvider.IsSelected && CurrentAiRuntimeStatus.Status == CameraEffectStatus.Error;
    public CameraEffectProviderSelectionDiagnostic AiProviderDiagnostic => _selectedAiProvider.Diagnostic;
    public CameraEffectStatus? AiProviderAvailability
    {
        get
        {
            // Once the runtime has tried the provider, its result overrides the static
            // availability of the selection.
            if (CurrentAiRuntimeStatus.Status != CameraEffectStatus.NotAttempted)
            {
                return CurrentAiRuntimeStatus.Status;
            }
            return _selectedAiProvider.Availability;
        }
    }
    public string? AiProviderDiagnosticDetail => CurrentAiRuntimeStatus.Detail ?? _selectedAiProvider.Detail;

    /// <summary>
    /// The text the provider panel shows: the live runtime diagnostic while effects are
    /// running, the selection diagnostic otherwise. Bound by the view as a fallback for
    /// the three separately-bound texts, which never change together — so the runtime
    /// update must notify this composite for the display to follow.
    /// </summary>
    public string AiProviderDiagnosticText => CurrentAiRuntimeStatus.Detail ?? _aiProviderDiagnosticText;
    public bool IsMaxineAiProviderSelected => _selectedAiProvider.IsSelected && string.Equals(_selectedAiProvider.Provider?.Id, "maxine", StringComparison.Ordinal);
    /// <summary>True while the CPU/ONNX provider is selected — the case where raw tensor masks
    /// run on the CPU between the inference hop and the GPU, so the CPU-side mask operations
    /// (smoothing, temporal smoothing, guided refinement) are meaningful. Maxine produces and
    /// consumes GPU textures that never visit the CPU, so the same settings can neither run —
    /// see CameraAiCore.ProcessMask's GPU path — nor take effect, and the panel hides them then.</summary>
    public bool IsCpuAiMaskOpsApplicable => _selectedAiProvider.IsSelected && string.Equals(_selectedAiProvider.Provider?.Id, "onnx", StringComparison.Ordinal);
    public bool IsOnnxOptionAvailable => _effectsRuntime.SelectProvider(CameraEffectCapabilities.BackgroundMask, "onnx", FrameSurfaceCapabilities.Cpu).IsSelected;
    public bool IsMaxineOptionAvailable => _effectsRuntime.SelectProvider(CameraEffectCapabilities.BackgroundMask, "maxine", FrameSurfaceCapabilities.Cpu).IsSelected;

    private void OnDependencyAvailabilityChanged() => Dispatcher.UIThread.Post(() =>
    {
        if (_disposed) return;
        OnPropertyChanged(nameof(IsOnnxOptionAvailable));
        OnPropertyChanged(nameof(IsMaxineOptionAvailable));
        RefreshAiProviderSelection();
        Effects.NotifyAiRuntimeChanged();
    });

    private void OnAiRuntimeStatusChanged(string deviceId) => Dispatcher.UIThread.Post(() =>
    {
        if (!_disposed && string.Equals(_boundProps?.DeviceId, deviceId, StringComparison.Ordinal))
        {
            RefreshAiProviderSelection();
        }
    });

    private void OnEffectsPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(Effects.EnableGpuDenoise) or nameof(Effects.EnableAiDenoise))
        {
            SyncDenoiseSelection();
        }
        MarkSelectedPresetDirty();
        // Sync the mode combo for every path that flips the flags — keys pressed in the
        // viewer and preset loads never route through the combo's own toggle handler.
        if (e.PropertyName is nameof(Effects.EnableChromakey)
            or nameof(Effects.EnableColorKey)
            or nameof(Effects.EnableAiBackgroundRemoval))
        {
            SyncKeyingSelection();
        }
        if (e.PropertyName == nameof(Effects.EnableAiDenoise))
        {
            OnPropertyChanged(nameof(AiDenoiseDiagnosticText));
            OnPropertyChanged(nameof(HasAiDenoiseDiagnostic));
        }
        if (e.PropertyName is nameof(Effects.EnableAiBackgroundRemoval) or nameof(Effects.EnableAiAutoFrame))
        {
            OnPropertyChanged(nameof(AreAiSettingsEnabled));
        }
        else if (e.PropertyName == nameof(Effects.AiProvider))
        {
            RefreshAiProviderSelection();
        }
    }

    private void OnHardwarePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        MarkSelectedPresetDirty();
        // Only a user edit of the format or the video wiring is remembered —
        // the panel's own device/binding sync also refreshes AvailablePixelFormats
        // and arrives here, and persisting that would defeat the defaults.
        if (!_isApplyingBoundProps && !_isInitializing && !_isApplyingPreset && _boundProps != null
            && e.PropertyName is nameof(CameraHardwareSettings.SelectedPixelFormat)
            or nameof(CameraHardwareSettings.InputConnection))
        {
            _rememberCameraChoice = true;
        }
        if (e.PropertyName == nameof(CameraHardwareSettings.SelectedPixelFormat))
        {
            OnPixelFormatChanged();
        }
        else if (e.PropertyName == nameof(CameraHardwareSettings.InputConnection))
        {
            OnInputConnectionChanged();
        }
    }

    private void OnInputConnectionChanged()
    {
        if (_isApplyingBoundProps) return;
        // The protocol narrows both AvailableFormats and the combobox ItemsSource
        // to the chosen connection, so the format must be re-derived from the
        // narrowed list - otherwise the pick can fall outside ItemsSource and the
        // selector silently shows its first item.
        UpdateAvailablePixelFormats();
        OnPropertyChanged(nameof(AvailableFormats));
        NotifyFormatChoices();
        var formats = AvailableFormats;
        var current = SelectedFormat;
        // The format is kept when it is still valid on the new connection. Otherwise a format with
        // the same size is preferred, then the first one in the list.
        if (formats.Count == 0 || (current != null && formats.Contains(current))) return;
        var sameLine = current != null
            ? formats.FirstOrDefault(f => f.Width == current.Width && f.Height == current.Height)
            : null;
        SelectedFormat = sameLine ?? formats.First();
    }

    private void RefreshAiProviderSelection()
    {
        _selectedAiProvider = _effectsRuntime.SelectProvider(
            CameraEffectCapabilities.BackgroundMask,
            string.Equals(Effects.AiProvider, "auto", StringComparison.Ordinal) ? null : Effects.AiProvider,
            FrameSurfaceCapabilities.Cpu);
        // The provider's Detail is preferred. Without it the text shows the diagnostic, with the
        // availability appended when there is one.
        _aiProviderDiagnosticText = string.IsNullOrWhiteSpace(_selectedAiProvider.Detail)
            ? _selectedAiProvider.Availability is { } availability
                ? $"{_selectedAiProvider.Diagnostic}: {availability}"
                : _selectedAiProvider.Diagnostic.ToString()
            : _selectedAiProvider.Detail!;
        OnPropertyChanged(nameof(IsAiProviderAvailable));
        OnPropertyChanged(nameof(AreAiSettingsEnabled));
        OnPropertyChanged(nameof(HasAiProviderDiagnostic));
        OnPropertyChanged(nameof(HasAiRuntimeStatus));
        OnPropertyChanged(nameof(AiProviderDiagnostic));
        OnPropertyChanged(nameof(AiProviderAvailability));
        OnPropertyChanged(nameof(AiProviderDiagnosticDetail));
        OnPropertyChanged(nameof(AiProviderDiagnosticText));
        OnPropertyChanged(nameof(IsMaxineAiProviderSelected));
        OnPropertyChanged(nameof(IsCpuAiMaskOpsApplicable));
        OnPropertyChanged(nameof(IsAiDenoiseAvailable));
        OnPropertyChanged(nameof(AiDenoiseDiagnosticText));
        OnPropertyChanged(nameof(HasAiDenoiseDiagnostic));
    }

    private void LoadCameras(Func<IReadOnlyList<Device>?>? cameraLoader)
    {
        var devices = cameraLoader?.Invoke() ?? FFmpegCameraManager.GetCameraDevices(CameraDetectionMethod.DirectShow);
        // Persisted choices must resolve back to this machine's camera even
        // when the app restarts and the live device paths change meaning.
        _creationPreferences?.UpdateDevices(devices ?? Array.Empty<Device>());
        if (devices != null)
        {
            Cameras = SortedCameras(devices);
        }
    }

    private async void ShowCameraConfiguration(Device device)
    {
        if (device != null && !string.IsNullOrWhiteSpace(device.Name) && _propertyPageService.IsSupported)
        {
            try
            {
                // Zero means no owner window. The page is still shown when there is no desktop
                // main window.
                IntPtr parentWindowHandle = 0;
                if ((Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)
                    ?.MainWindow?.TryGetPlatformHandle()?.Handle is { } h)
                {
                    parentWindowHandle = h;
                }
                await _propertyPageService.TryShowAsync(device.Name, parentWindowHandle);
            }
            catch (Exception ex)
            {
                DiagnosticsLogger.Error(nameof(CameraSettingsViewModel), ex);
            }
        }
    }

    private void UpdateCameraConfiguration()
    {
        CameraConfiguration = new CameraConfiguration(SelectedCamera, SelectedFormat);
    }

    /// <summary>
    /// The formats valid on the chosen connection — the one predicate both the
    /// combobox list and the format preference derive from, so they can never
    /// disagree. Auto means any.
    /// </summary>
    private IEnumerable<Format> FormatsOnChosenConnection(IEnumerable<Format> formats)
    {
        var connection = SharedCameraSource.VideoConnectionOf(HardwareSettings.InputConnection);
        if (HardwareSettings.InputConnection == CameraInputConnection.Auto)
            connection = SelectedCamera?.ResolvedInputConnection ?? CameraVideoConnection.Auto;
        return connection == CameraVideoConnection.Auto
            ? formats
            : formats.Where(f => f.InputConnections == CameraVideoConnection.Auto
                || (f.InputConnections & connection) != 0);
    }

    private void UpdateAvailablePixelFormats()
    {
        var unique = new ObservableCollection<string>();
        // "Auto" is always the first entry, so the reset below always has a valid value.
        unique.Add("Auto");

        if (SelectedCamera?.AvailableFormats != null)
        {
            // Only modes valid on the chosen connection are pickable.
            var distinctFormats = FormatsOnChosenConnection(SelectedCamera.AvailableFormats)
                .Select(f => f.DisplayName)
                .Distinct()
                .OrderBy(f => f);
            foreach (var format in distinctFormats)
            {
                unique.Add(format);
            }
        }

        HardwareSettings.AvailablePixelFormats = unique;
        // A pixel format that is not valid for the new device or connection falls back to Auto.
        // That change also refreshes AvailableFormats through OnHardwarePropertyChanged.
        if (!unique.Contains(HardwareSettings.SelectedPixelFormat))
        {
            HardwareSettings.SelectedPixelFormat = "Auto";
        }
        HardwareSettings.SetDeviceConnections(SelectedCamera?.InputConnections ?? CameraVideoConnection.Auto);
        HardwareSettings.SetDeviceAudioCapabilities(
            SelectedCamera?.MaximumAudioChannels,
            SelectedCamera?.ResolvedInputConnection ?? CameraVideoConnection.Auto,
            SelectedCamera?.Path?.StartsWith("decklink://", StringComparison.OrdinalIgnoreCase) == true);
    }

    private void OnPixelFormatChanged()
    {
        if (_isApplyingBoundProps) return;
        OnPropertyChanged(nameof(AvailableFormats));
        NotifyFormatChoices();

        var formats = AvailableFormats;
        if (formats.Count > 0)
        {
            var current = SelectedFormat;
            var betterMatch = current != null 
                ? formats.FirstOrDefault(f => f.Width == current.Width && f.Height == current.Height && SameCadence(f, current)
                      && (current.DeckLinkModeId == 0 ||
                          (f.DeckLinkModeId == current.DeckLinkModeId &&
                           f.DeckLinkFieldDominance == current.DeckLinkFieldDominance &&
                           f.FrameRateNumerator == current.FrameRateNumerator &&
                           f.FrameRateDenominator == current.FrameRateDenominator)))
                : null;
            betterMatch ??= current != null
                ? formats.FirstOrDefault(f => f.Width == current.Width && f.Height == current.Height)
                : null;

            SelectedFormat = betterMatch ?? formats.First();
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flush runs before _disposed is set. CommitBoundState does not check the flag, but
        // RefreshCaptureStatus and the listeners still expect a live panel.
        FlushPendingCommit(); // apply the last edit before unbinding
        _disposed = true;
        _effectsRuntime.DependenciesChanged -= OnDependencyAvailabilityChanged;
        _effectsRuntime.AiStatus.StatusChanged -= OnAiRuntimeStatusChanged;
        HardwareControls.Dispose();
        AttachBoundProperties(null);
        _boundElement = null;
        Effects.FiltersChanged -= CommitEffectsToProps;
        Effects.AiSettingsChanged -= CommitEffectsToProps;
        Effects.PropertyChanged -= OnEffectsPropertyChanged;
        HardwareSettings.Changed -= ScheduleCommit;
        if (_captureStatus != null)
        {
            _captureStatus.StatusChanged -= OnCaptureStatusChanged;
        }
        HardwareSettings.PropertyChanged -= OnHardwarePropertyChanged;
        CameraBackground.Dispose();
        if (_commitDebounce != null)
        {
            _commitDebounce.Stop();
            _commitDebounce.Tick -= OnCommitDebounceTick;
            _commitDebounce = null;
        }
    }

    #region Encoder-style row controls: denoise • resolution • fps • keying •
    // These own the Apply plumbing the per-panel selectors used to carry: each
    // setter commits the panel's full settings snapshot and relies on the live
    // forward (commit -> bind listener -> host rebuild) to apply it.

    public bool IsDenoiseEnabled
    {
        get => DenoiseMask != 0;
        set
        {
            if (_disposed || _updatingDenoise || value == IsDenoiseEnabled) return;
            // Switching off remembers which strategies were on, so switching on restores them.
            if (!value) _lastDenoiseMask = DenoiseMask;
            ApplyDenoiseMask(value ? _lastDenoiseMask : 0);
        }
    }

    public int SelectedDenoiseMode
    {
        get => _selectedDenoiseMode;
        set
        {
            // Mode 0 is GPU denoise (bit 1) and mode 1 is AI denoise (bit 2), matching
            // DenoiseMask.
            if (_disposed || _updatingDenoise || value is < 0 or > 1 || value == _selectedDenoiseMode) return;
            _selectedDenoiseMode = value;
            OnPropertyChanged(nameof(SelectedDenoiseMode));
            _lastDenoiseMask = 1 << value; // picking a strategy arms the toggle
            if (IsDenoiseEnabled) ApplyDenoiseMask(_lastDenoiseMask);
        }
    }

    private int DenoiseMask =>
        (Effects.EnableGpuDenoise ? 1 : 0) | (Effects.EnableAiDenoise ? 2 : 0);

    private void ResetDenoiseSelection()
    {
        _selectedDenoiseMode = 0;
        _lastDenoiseMask = 1;
    }

    private void SyncDenoiseSelection()
    {
        if (_updatingDenoise) return;
        var mask = DenoiseMask;
        if (mask != 0)
        {
            _lastDenoiseMask = mask;
            if ((mask & (1 << _selectedDenoiseMode)) == 0)
            {
                // When the selected mode is not active, the active one is picked, with GPU first.
                // Example: mask 2 selects mode 1, mask 3 keeps the current mode.
                _selectedDenoiseMode = (mask & 1) == 0 ? 1 : 0;
            }
        }
        OnPropertyChanged(nameof(SelectedDenoiseMode));
        OnPropertyChanged(nameof(IsDenoiseEnabled));
    }

    private void ApplyDenoiseMask(int mask)
    {
        var snapshot = new CameraEffectsDto();
        // The full current effect set is captured, so only the two denoise flags change in the
        // reload.
        Effects.SaveTo(snapshot);
        snapshot.EnableGpuDenoise = (mask & 1) != 0;
        snapshot.EnableAiDenoise = (mask & 2) != 0;
        // Loading raises flag changes. This guard stops SyncDenoiseSelection from acting on a
        // half-applied mask; it runs once in the finally block.
        _updatingDenoise = true;
        try
        {
            Effects.LoadFrom(snapshot);
            CommitEffectsToProps();
        }
        finally
        {
            _updatingDenoise = false;
            SyncDenoiseSelection();
        }
    }

    public IReadOnlyList<CameraResolutionOption> AvailableResolutions => _resolutionChoices;

    public CameraResolutionOption? SelectedResolution
    {
        get => selectedFormat is { } format ? ResolutionOf(format) : null;
        set
        {
            // Re-entrant sets from the change notifications in NotifyFormatChoices are ignored, so
            // raising SelectedResolution cannot change the format.
            if (_isApplyingBoundProps || _synchronizingFormatChoices || value is not { } target || target == SelectedResolution)
                return;
            var candidates = AvailableFormats
                .Where(format => ResolutionOf(format) == target)
                .ToArray();
            // A format with the same cadence at the new size is preferred, otherwise the best
            // format at that size.
            SelectedFormat = candidates.FirstOrDefault(format => SameCadence(format, selectedFormat))
                ?? SelectPreferredCameraFormat(candidates);
        }
    }

    public IReadOnlyList<Format> AvailableFrameRates => _frameRateChoices;

    public Format? SelectedFrameRate
    {
        get => selectedFormat;
        set
        {
            if (!_isApplyingBoundProps && !_synchronizingFormatChoices && value is not null
                && AvailableFrameRates.Contains(value)) SelectedFormat = value;
        }
    }

    public int SelectedFrameRateIndex
    {
        get
        {
            // Equals, not reference, so an equal format from another enumeration still finds its
            // row. Returns -1 when there is none.
            for (var index = 0; index < _frameRateChoices.Count; ++index)
                if (_frameRateChoices[index].Equals(selectedFormat)) return index;
            return -1;
        }
        set
        {
            if (!_isApplyingBoundProps && !_synchronizingFormatChoices && value >= 0
                && value < _frameRateChoices.Count) SelectedFormat = _frameRateChoices[value];
        }
    }

    private static CameraResolutionOption ResolutionOf(Format format) =>
        new(format.Width, format.Height, format.DeckLinkFieldDominance);

    private static bool SameCadence(Format format, Format? current) =>
        current is not null && format.MaxFPS == current.MaxFPS
        && format.MinFPS == current.MinFPS && format.FrameRateNumerator == current.FrameRateNumerator
        && format.FrameRateDenominator == current.FrameRateDenominator;

    private static ObservableCollection<Device> SortedCameras(IEnumerable<Device> devices) =>
        new(devices.OrderBy(device => device.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(device => device.Path, StringComparer.Ordinal));

    private void NotifyFormatChoices()
    {
        if (_synchronizingFormatChoices) return;
        var formats = AvailableFormats.ToArray();
        var resolutions = formats.Select(ResolutionOf).Distinct().ToArray();
        var selected = selectedFormat;
        // Frame-rate choices are limited to the selected size, and formats differing only in pixel
        // format are merged into one row. Within a group the selected format itself is preferred,
        // so the row matches SelectedFrameRate.
        var rates = selected is null ? Array.Empty<Format>() : formats
            .Where(format => ResolutionOf(format) == ResolutionOf(selected))
            .GroupBy(format => (format.MinFPS, format.MaxFPS, format.DeckLinkModeId,
                format.DeckLinkFieldDominance, format.FrameRateNumerator, format.FrameRateDenominator))
            .Select(group => group.FirstOrDefault(format => format.Equals(selected)) ?? group.First())
            .ToArray();
        var resolutionsChanged = !_resolutionChoices.SequenceEqual(resolutions);
        // Compared by reference, so the items a combobox holds only change when the grouping
        // really produced other instances.
        var ratesChanged = !_frameRateChoices.SequenceEqual<object>(rates, ReferenceEqualityComparer.Instance);
        _resolutionChoices = resolutionsChanged ? resolutions : _resolutionChoices;
        _frameRateChoices = ratesChanged ? rates : _frameRateChoices;
        _synchronizingFormatChoices = true;
        try
        {
            if (resolutionsChanged) OnPropertyChanged(nameof(AvailableResolutions));
            if (ratesChanged) OnPropertyChanged(nameof(AvailableFrameRates));
            OnPropertyChanged(nameof(SelectedResolution));
            OnPropertyChanged(nameof(SelectedFrameRate));
            OnPropertyChanged(nameof(SelectedFrameRateIndex));
        }
        finally { _synchronizingFormatChoices = false; }
    }

    public bool IsKeyingEnabled
    {
        get => KeyingMask != 0;
        set
        {
            if (_disposed || _updatingKeying || value == IsKeyingEnabled) return;
            if (!value) _lastKeyingMask = KeyingMask;
            ApplyKeyingMask(value ? _lastKeyingMask : 0);
        }
    }

    public int SelectedKeyingMode
    {
        get => _selectedKeyingMode;
        set
        {
            // Mode 0 is chromakey (bit 1), 1 is color key (bit 2) and 2 is AI background removal
            // (bit 4), matching KeyingMask.
            if (_disposed || _updatingKeying || value is < 0 or > 2 || value == _selectedKeyingMode) return;
            _selectedKeyingMode = value;
            OnPropertyChanged(nameof(SelectedKeyingMode));
            _lastKeyingMask = 1 << value; // arm the toggle for the picked strategy
            if (IsKeyingEnabled) ApplyKeyingMask(_lastKeyingMask);
        }
    }

    private int KeyingMask =>
        (Effects.EnableChromakey ? 1 : 0) | (Effects.EnableColorKey ? 2 : 0) |
        (Effects.EnableAiBackgroundRemoval ? 4 : 0);

    /// <summary>New camera — mirrors the panel's single-device lifetime.</summary>
    private void ResetKeyingSelection()
    {
        _selectedKeyingMode = 0;
        _lastKeyingMask = 1;
    }

    /// <summary>Follow flag changes the combo did not make (viewer keys, preset load):
    /// without this the toggle would show off while a keyer runs, and the next flip
    /// would stomp the external setting.</summary>
    private void SyncKeyingSelection()
    {
        if (_updatingKeying) return;
        var mask = KeyingMask;
        if (mask != 0)
        {
            _lastKeyingMask = mask;
            if ((mask & (1 << _selectedKeyingMode)) == 0)
            {
                // Prefer the off-means-Chromakey control the footer keys drive.
                _selectedKeyingMode = (mask & 1) != 0 ? 0 : (mask & 2) != 0 ? 1 : 2;
            }
        }
        OnPropertyChanged(nameof(SelectedKeyingMode));
        OnPropertyChanged(nameof(IsKeyingEnabled));
    }

    private void ApplyKeyingMask(int mask)
    {
        var snapshot = new CameraEffectsDto();
        Effects.SaveTo(snapshot);
        snapshot.EnableChromakey = (mask & 1) != 0;
        snapshot.EnableColorKey = (mask & 2) != 0;
        snapshot.EnableAiBackgroundRemoval = (mask & 4) != 0;
        _updatingKeying = true;
        try
        {
            Effects.LoadFrom(snapshot);
            CommitEffectsToProps();
        }
        finally
        {
            _updatingKeying = false;
            SyncKeyingSelection();
        }
    }

    #endregion
}
