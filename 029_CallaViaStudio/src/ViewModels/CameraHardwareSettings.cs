/*
 * Holds the camera hardware settings a user edits (buffering, frame rate, colour, decode mode,
 * backend, input connector, audio channels and stereo pair, rotation, pixel format) and exposes
 * integer index views of them for list binding. Device facts arrive through SetDeviceConnections,
 * SetDeviceAudioCapabilities and ApplyCaptureStatus, which refresh derived flags and may reset the
 * connector to Auto. RefreshAudioChoices rebuilds the stereo-pair list whenever the channel count,
 * connector or audio capabilities change. LoadFrom copies a CameraHardwareDto into the fields and
 * SaveTo writes them back. Changed stays silent until the first LoadFrom has finished, so that
 * load must run before edits are reported.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Services.CameraSources;
using CallaVia.Studio.Camera.Abstractions;

namespace CallaVia.Studio.ViewModels;

/// <summary>
/// One selectable stereo pair: Index is the zero-based pair number stored in SelectedAudioPair, and
/// Name is its label, such as "3–4" for index 1.
/// </summary>
public sealed record CameraAudioPairChoice(int Index, string Name)
{
    /// <summary>
    /// Returning Name lets a list that falls back to ToString show the label instead of the
    /// record's generated text.
    /// </summary>
    public override string ToString() => Name;
}

public sealed class CameraHardwareSettings : BaseViewModel
{
    /// <summary>
    /// The capture capabilities that this section's controls depend on; HasIneffectiveSettings
    /// requires the backend to report every one of these flags.
    /// </summary>
    private const CameraCaptureSettings SectionSettings =
        CameraCaptureSettings.Buffering
        | CameraCaptureSettings.FrameRate
        | CameraCaptureSettings.ColorSpace
        | CameraCaptureSettings.ColorRange
        | CameraCaptureSettings.DecodeMode
        | CameraCaptureSettings.AutoRotation;

    /// <summary>
    /// Raised only through NotifyChanged after a user-facing setting actually changes. It is not
    /// raised by ApplyCaptureStatus or SetDeviceAudioCapabilities, and SetDeviceConnections raises
    /// it only when it resets the connector.
    /// </summary>
    public event Action? Changed;

    private int _capturedAudioChannels = 2;
    private int _selectedAudioPair;
    /// <summary>
    /// Null when no maximum was passed in; it is forwarded unchanged to
    /// CameraAudioChannelSelection.
    /// </summary>
    private int? _maximumAudioChannels;
    /// <summary>
    /// The audio connection used while InputConnection is Auto, as given to
    /// SetDeviceAudioCapabilities.
    /// </summary>
    private CameraVideoConnection _resolvedAudioConnection;
    private bool _hasDeckLinkAudio;
    private IReadOnlyList<CameraAudioPairChoice> _availableAudioPairs = Array.Empty<CameraAudioPairChoice>();
    private int _bufferingMode;
    private int _fpsMode;
    private CameraDecodeMode _decodeMode;
    private CameraBackendPreference _captureBackend;
    private CameraInputConnection _inputConnection;
    /// <summary>
    /// Bitmask of the connectors the current device offers, set by SetDeviceConnections and read by
    /// HasConnection.
    /// </summary>
    private CameraVideoConnection _deviceConnections;

    public CameraHardwareSettings()
    {
        // Builds the initial pair list from the field initialisers, with a channel count of 2 and
        // no device capabilities; Changed cannot fire here because _isInitializing starts true.
        RefreshAudioChoices();
    }

    public int BufferingMode { get => _bufferingMode; set { if (SetProperty(ref _bufferingMode, value)) NotifyChanged(); } }
    public int FpsMode { get => _fpsMode; set { if (SetProperty(ref _fpsMode, value)) NotifyChanged(); } }

    public string ColorSpaceSetting
    {
        get => _colorSpace;
        set { if (SetProperty(ref _colorSpace, value)) { OnPropertyChanged(nameof(ColorSpaceIndex)); NotifyChanged(); } }
    }

    public int ColorSpaceIndex
    {
        // Any stored string other than "601" or "709", including one loaded from a DTO, reads as
        // index 0 while ColorSpaceSetting keeps the original text.
        get => _colorSpace switch { "601" => 1, "709" => 2, _ => 0 };
        // Index 0 and any out-of-range index write "default"; for example, 5 stores "default".
        set => ColorSpaceSetting = value switch { 1 => "601", 2 => "709", _ => "default" };
    }

    public string ColorRangeSetting
    {
        get => _colorRange;
        set { if (SetProperty(ref _colorRange, value)) { OnPropertyChanged(nameof(ColorRangeIndex)); NotifyChanged(); } }
    }

    public int ColorRangeIndex
    {
        // Same mapping as the colour-space index: an unknown stored range reads as 0, and unknown
        // indices write "default".
        get => _colorRange switch { "full" => 1, "partial" => 2, _ => 0 };
        set => ColorRangeSetting = value switch { 1 => "full", 2 => "partial", _ => "default" };
    }

    public CameraDecodeMode DecodeMode
    {
        get => _decodeMode;
        set
        {
            // An undefined value, such as an out-of-range index cast in DecodeModeIndex, is stored
            // as Auto instead.
            if (!Enum.IsDefined(value))
                value = CameraDecodeMode.Auto;
            if (SetProperty(ref _decodeMode, value))
            {
                OnPropertyChanged(nameof(DecodeModeIndex));
                // Hardware decode availability depends on the chosen mode as well as the frame
                // route, so it is re-evaluated here.
                OnPropertyChanged(nameof(IsHardwareDecodeUnavailable));
                NotifyChanged();
            }
        }
    }

    /// <summary>
    /// The index is the enum's numeric value cast directly, so list order must follow the enum
    /// values; an index with no member falls back to Auto.
    /// </summary>
    public int DecodeModeIndex { get => (int)_decodeMode; set => DecodeMode = (CameraDecodeMode)value; }

    public CameraBackendPreference CaptureBackend
    {
        get => _captureBackend;
        set
        {
            // Undefined values fall back to AutoSafest, mirroring the decode-mode setter.
            if (!Enum.IsDefined(value))
                value = CameraBackendPreference.AutoSafest;
            if (SetProperty(ref _captureBackend, value))
            {
                OnPropertyChanged(nameof(CaptureBackendIndex));
                NotifyChanged();
            }
        }
    }

    public int CaptureBackendIndex { get => (int)_captureBackend; set => CaptureBackend = (CameraBackendPreference)value; }
    /// <summary>
    /// The backend choice is offered only when running on Windows.
    /// </summary>
    public bool IsCaptureBackendChoiceAvailable => OperatingSystem.IsWindows();

    public string SelectedPixelFormat
    {
        get => _selectedPixelFormat;
        set { if (SetProperty(ref _selectedPixelFormat, value)) NotifyChanged(); }
    }

    // The connector the camera is captured from. Meaningful only when the
    // device has several input connectors.
    public CameraInputConnection InputConnection
    {
        get => _inputConnection;
        set
        {
            if (!Enum.IsDefined(value))
                value = CameraInputConnection.Auto;
            if (SetProperty(ref _inputConnection, value))
            {
                OnPropertyChanged(nameof(InputConnectionIndex));
                // AudioConnection follows the chosen connector, so the offered channel counts and
                // pairs must be recomputed.
                RefreshAudioChoices();
                NotifyChanged();
            }
        }
    }

    public int InputConnectionIndex { get => (int)_inputConnection; set => InputConnection = (CameraInputConnection)value; }

    // Whether the selected device offers more than one input connector.
    public bool IsInputConnectionChoiceAvailable =>
        _deviceConnections != CameraVideoConnection.Unspecified
        && (_deviceConnections & (_deviceConnections - 1)) != 0;

    // Whether the device offers a given connection.
    public bool HasInputSdi => HasConnection(CameraVideoConnection.Sdi);
    public bool HasInputHdmi => HasConnection(CameraVideoConnection.Hdmi);
    public bool HasInputOpticalSdi => HasConnection(CameraVideoConnection.OpticalSdi);
    public bool HasInputComponent => HasConnection(CameraVideoConnection.Component);
    public bool HasInputComposite => HasConnection(CameraVideoConnection.Composite);
    public bool HasInputSVideo => HasConnection(CameraVideoConnection.SVideo);

    /// <summary>
    /// Non-zero overlap with the device mask; with an Unspecified mask the result depends on that
    /// member's bits.
    /// </summary>
    private bool HasConnection(CameraVideoConnection connection) => (_deviceConnections & connection) != 0;

    // Updates the connectors the selected device offers and falls back to
    // automatic selection when the chosen connector is no longer available.
    public void SetDeviceConnections(CameraVideoConnection connections)
    {
        // Stored directly without raising Changed: the connector set describes the device, not a
        // user choice.
        _deviceConnections = connections;
        OnPropertyChanged(nameof(IsInputConnectionChoiceAvailable));
        OnPropertyChanged(nameof(HasInputSdi));
        OnPropertyChanged(nameof(HasInputHdmi));
        OnPropertyChanged(nameof(HasInputOpticalSdi));
        OnPropertyChanged(nameof(HasInputComponent));
        OnPropertyChanged(nameof(HasInputComposite));
        OnPropertyChanged(nameof(HasInputSVideo));
        // A specific connector falls back to Auto when the device has zero or one connector, or
        // lacks that connector. Because this goes through the InputConnection setter, it also
        // refreshes audio choices and raises Changed after initialisation.
        if (_inputConnection != CameraInputConnection.Auto
            && (!IsInputConnectionChoiceAvailable
                || !HasConnection(SharedCameraSource.VideoConnectionOf(_inputConnection))))
        {
            InputConnection = CameraInputConnection.Auto;
        }
    }

    /// <summary>
    /// With Auto, the connection the device resolved is used; otherwise the chosen connector is
    /// mapped to its video connection.
    /// </summary>
    private CameraVideoConnection AudioConnection =>
        InputConnection == CameraInputConnection.Auto
            ? _resolvedAudioConnection
            : SharedCameraSource.VideoConnectionOf(InputConnection);

    // Whether the selected device is a configurable DeckLink.
    public bool HasDeckLinkAudioSettings => _hasDeckLinkAudio;

    // The audio channel counts the device accepts for the resolved connection.
    public IReadOnlyList<int> AvailableAudioChannelCounts =>
        CameraAudioChannelSelection.AvailableCounts(_maximumAudioChannels, AudioConnection);

    // Stereo pairs of the current channel count, empty whenever it is not a
    // legal, offered count (see CameraAudioChannelSelection.IsLegalCount).
    public IReadOnlyList<CameraAudioPairChoice> AvailableAudioPairs => _availableAudioPairs;

    // True when the saved captured channel count is no longer offered or the
    // pair no longer fits it.
    public bool IsAudioSelectionInvalid =>
        !CameraAudioChannelSelection.IsValidPair(CapturedAudioChannels, SelectedAudioPair)
        || !AvailableAudioChannelCounts.Contains(CapturedAudioChannels);

    // True when stereo is the captured selection but the configuration carries
    // no device-reported capacity, i.e. the displayed 2 is an assumption
    // rather than a confirmed setting.
    public bool IsAudioDefaultUnqualified =>
        CapturedAudioChannels == 2
        && !CameraAudioChannelSelection.IsCapacityReported(
            2, _maximumAudioChannels, AudioConnection);

    // Updates the per-device audio capabilities.
    public void SetDeviceAudioCapabilities(int? maximumChannels, CameraVideoConnection resolvedConnection, bool isDeckLink)
    {
        // Capabilities are stored without correcting CapturedAudioChannels; a count that no longer
        // fits shows up through IsAudioSelectionInvalid instead.
        _maximumAudioChannels = maximumChannels;
        _resolvedAudioConnection = resolvedConnection;
        _hasDeckLinkAudio = isDeckLink;
        OnPropertyChanged(nameof(HasDeckLinkAudioSettings));
        RefreshAudioChoices();
    }

    private void RefreshAudioChoices()
    {
        // Yields one pair per two channels, but only for a legal, offered count. For example, 8
        // channels gives pairs 0–3 named "1–2", "3–4", "5–6" and "7–8", while an unoffered count
        // gives an empty list.
        var pairChoices = new List<CameraAudioPairChoice>();
        if (CameraAudioChannelSelection.IsLegalCount(CapturedAudioChannels)
            && AvailableAudioChannelCounts.Contains(CapturedAudioChannels))
        {
            for (var pairIndex = 0; pairIndex < CapturedAudioChannels / 2; pairIndex++)
            {
                var firstChannel = pairIndex * 2 + 1;
                var secondChannel = pairIndex * 2 + 2;
                pairChoices.Add(new CameraAudioPairChoice(
                    pairIndex, $"{firstChannel}–{secondChannel}"));
            }
        }

        // The list is replaced rather than mutated, so bindings pick it up from the
        // AvailableAudioPairs notification.
        _availableAudioPairs = pairChoices.AsReadOnly();
        // Every audio-derived property depends on the count, connection or capabilities, so all of
        // them are re-announced together.
        OnPropertyChanged(nameof(CapturedAudioChannels));
        OnPropertyChanged(nameof(SelectedAudioPair));
        OnPropertyChanged(nameof(AvailableAudioChannelCounts));
        OnPropertyChanged(nameof(AvailableAudioPairs));
        OnPropertyChanged(nameof(SelectedAudioChannelCount));
        OnPropertyChanged(nameof(SelectedAudioPairChoice));
        OnPropertyChanged(nameof(IsAudioSelectionInvalid));
        OnPropertyChanged(nameof(IsAudioDefaultUnqualified));
    }

    public int CapturedAudioChannels
    {
        get => _capturedAudioChannels;
        set
        {
            // An unchanged count returns early, skipping the rebuild and the Changed event.
            if (!SetProperty(ref _capturedAudioChannels, value))
                return;
            // SelectedAudioPair is not clamped here; if it no longer fits, SelectedAudioPairChoice
            // becomes null and IsAudioSelectionInvalid turns true.
            RefreshAudioChoices();
            NotifyChanged();
        }
    }

    public int SelectedAudioPair
    {
        get => _selectedAudioPair;
        set
        {
            if (!SetProperty(ref _selectedAudioPair, value))
                return;
            OnPropertyChanged(nameof(SelectedAudioPairChoice));
            OnPropertyChanged(nameof(IsAudioSelectionInvalid));
            NotifyChanged();
        }
    }

    public int? SelectedAudioChannelCount
    {
        // Null when the stored count is not offered, so a list shows no selection instead of a
        // value that is missing from it.
        get => AvailableAudioChannelCounts.Contains(CapturedAudioChannels)
            ? CapturedAudioChannels
            : null;
        set
        {
            // A null write is ignored, which keeps the stored count unchanged.
            if (value is { } channelCount)
                CapturedAudioChannels = channelCount;
        }
    }

    public CameraAudioPairChoice? SelectedAudioPairChoice
    {
        // Null when the stored pair is outside the current list; for example, pair 3 with 4
        // channels only offers indices 0 and 1.
        get => _availableAudioPairs.FirstOrDefault(pair => pair.Index == SelectedAudioPair);
        set
        {
            if (value is { } pair)
                SelectedAudioPair = pair.Index;
        }
    }

    // The status reported by the open device.
    public CameraCaptureStatus CaptureStatus => _captureStatus;

    // The backend display name, empty until a device has been opened.
    public string CaptureBackendName => BackendName(_captureStatus.Backend);
    /// <summary>
    /// While the backend is Unknown, nearly every status-derived flag below reads false.
    /// </summary>
    public bool HasCaptureBackend => _captureStatus.Backend != CameraCaptureBackend.Unknown;

    // True when this session moved off a backend that would not run.
    public bool HasCaptureFailover => HasCaptureBackend && _captureStatus.FailedOverFrom != CameraCaptureBackend.Unknown;
    /// <summary>
    /// Empty unless a failover is reported for a known backend.
    /// </summary>
    public string CaptureFailedOverFromName => HasCaptureFailover ? BackendName(_captureStatus.FailedOverFrom) : string.Empty;

    /// <summary>
    /// Unknown and any backend not listed map to an empty name.
    /// </summary>
    private static string BackendName(CameraCaptureBackend backend) => backend switch
    {
        CameraCaptureBackend.DirectShow => "DirectShow",
        CameraCaptureBackend.FFmpeg => "FFmpeg",
        CameraCaptureBackend.V4L2 => "V4L2",
        CameraCaptureBackend.AVFoundation => "AVFoundation",
        CameraCaptureBackend.DeckLink => "DeckLink",
        CameraCaptureBackend.MediaFoundation => "Media Foundation",
        _ => string.Empty,
    };

    // True when the backend cannot honour one of this section's settings.
    public bool HasIneffectiveSettings => HasCaptureBackend && (_captureStatus.SupportedSettings & SectionSettings) != SectionSettings;

    public bool IsBufferingSupported => Supports(CameraCaptureSettings.Buffering);
    public bool IsFpsModeSupported => Supports(CameraCaptureSettings.FrameRate);
    public bool IsColorSpaceSupported => Supports(CameraCaptureSettings.ColorSpace);
    public bool IsColorRangeSupported => Supports(CameraCaptureSettings.ColorRange);
    public bool IsDecodeModeSupported => Supports(CameraCaptureSettings.DecodeMode);
    public bool IsAutoRotationSupported => Supports(CameraCaptureSettings.AutoRotation);
    /// <summary>
    /// Unlike HasIneffectiveSettings, this does not check HasCaptureBackend and tests for any
    /// overlap with the given flag.
    /// </summary>
    private bool Supports(CameraCaptureSettings setting) => (_captureStatus.SupportedSettings & setting) != 0;

    // The frame route the open device uses, unknown before one has been opened.
    public bool HasFrameRoute => HasCaptureBackend && _captureStatus.Ingest.Processing != CameraFrameProcessing.Unknown;
    /// <summary>
    /// A missing input format is shown as an empty string.
    /// </summary>
    public string FrameInputFormat => _captureStatus.Ingest.InputFormat ?? string.Empty;
    public bool IsFrameRouteCpuCopy => IsFrameRoute(CameraFrameProcessing.CpuCopy);
    public bool IsFrameRouteCpuConversion => IsFrameRoute(CameraFrameProcessing.CpuConversion);
    public bool IsFrameRouteCpuDecode => IsFrameRoute(CameraFrameProcessing.CpuDecode);
    public bool IsFrameRouteGpuDecode => IsFrameRoute(CameraFrameProcessing.GpuDecode);
    public bool IsFrameRouteGpuConversion => IsFrameRoute(CameraFrameProcessing.GpuConversion);
    public bool IsFrameRouteGpuResident => IsFrameRoute(CameraFrameProcessing.GpuResident);

    // True when hardware decoding was chosen but the device decodes on the CPU.
    public bool IsHardwareDecodeUnavailable =>
        _decodeMode == CameraDecodeMode.Hardware && IsFrameRoute(CameraFrameProcessing.CpuDecode);

    /// <summary>
    /// All route flags stay false until a backend is known, whatever Processing holds.
    /// </summary>
    private bool IsFrameRoute(CameraFrameProcessing processing) =>
        HasCaptureBackend && _captureStatus.Ingest.Processing == processing;

    public void ApplyCaptureStatus(CameraCaptureStatus status)
    {
        // An equal status skips every notification below.
        if (_captureStatus == status)
            return;
        _captureStatus = status;
        OnPropertyChanged(nameof(CaptureStatus));
        OnPropertyChanged(nameof(CaptureBackendName));
        OnPropertyChanged(nameof(HasCaptureBackend));
        OnPropertyChanged(nameof(HasCaptureFailover));
        OnPropertyChanged(nameof(CaptureFailedOverFromName));
        OnPropertyChanged(nameof(HasIneffectiveSettings));
        OnPropertyChanged(nameof(IsBufferingSupported));
        OnPropertyChanged(nameof(IsFpsModeSupported));
        OnPropertyChanged(nameof(IsColorSpaceSupported));
        OnPropertyChanged(nameof(IsColorRangeSupported));
        OnPropertyChanged(nameof(IsDecodeModeSupported));
        OnPropertyChanged(nameof(IsAutoRotationSupported));
        OnPropertyChanged(nameof(HasFrameRoute));
        OnPropertyChanged(nameof(FrameInputFormat));
        OnPropertyChanged(nameof(IsFrameRouteCpuCopy));
        OnPropertyChanged(nameof(IsFrameRouteCpuConversion));
        OnPropertyChanged(nameof(IsFrameRouteCpuDecode));
        OnPropertyChanged(nameof(IsFrameRouteGpuDecode));
        OnPropertyChanged(nameof(IsFrameRouteGpuConversion));
        OnPropertyChanged(nameof(IsFrameRouteGpuResident));
        OnPropertyChanged(nameof(IsHardwareDecodeUnavailable));
    }

    public bool AutoRotation
    {
        get => _autoRotation;
        set { if (SetProperty(ref _autoRotation, value)) NotifyChanged(); }
    }

    /// <summary>
    /// Starts with only "Auto". Replacing the collection neither raises Changed nor adjusts
    /// SelectedPixelFormat.
    /// </summary>
    private ObservableCollection<string> _availablePixelFormats = new(["Auto"]);
    public ObservableCollection<string> AvailablePixelFormats { get => _availablePixelFormats; set => SetProperty(ref _availablePixelFormats, value); }

    private string _colorSpace = "default";
    private string _colorRange = "default";
    private bool _autoRotation = true;
    private CameraCaptureStatus _captureStatus = CameraCaptureStatus.Idle;
    private string _selectedPixelFormat = "Auto";

    /// <summary>
    /// Starts true, so Changed stays silent until the end of the first LoadFrom.
    /// </summary>
    private bool _isInitializing = true;

    private void NotifyChanged()
    {
        if (_isInitializing) return;
        Changed?.Invoke();
    }

    public void LoadFrom(CameraHardwareDto dto)
    {
        // Fields are written directly rather than through the setters, so no Changed fires during
        // the load and the connector is not checked against the device.
        _isInitializing = true;
        _bufferingMode = dto.BufferingMode;
        _fpsMode = dto.FpsMode;
        // Empty strings become the same defaults the index setters write.
        _colorSpace = string.IsNullOrEmpty(dto.ColorSpace) ? "default" : dto.ColorSpace;
        _colorRange = string.IsNullOrEmpty(dto.ColorRange) ? "default" : dto.ColorRange;
        // Undefined enum values get the same fallbacks the property setters apply.
        _decodeMode = Enum.IsDefined(dto.DecodeMode) ? dto.DecodeMode : CameraDecodeMode.Auto;
        _captureBackend = Enum.IsDefined(dto.CaptureBackend) ? dto.CaptureBackend : CameraBackendPreference.AutoSafest;
        _inputConnection = Enum.IsDefined(dto.InputConnection) ? dto.InputConnection : CameraInputConnection.Auto;
        // The channel count and pair are taken as they are; any mismatch is surfaced through
        // IsAudioSelectionInvalid rather than corrected.
        _capturedAudioChannels = dto.CapturedAudioChannels;
        _selectedAudioPair = dto.SelectedAudioPair;
        _autoRotation = dto.AutoRotation;
        _selectedPixelFormat = string.IsNullOrEmpty(dto.PixelFormat) ? "Auto" : dto.PixelFormat;
        OnPropertyChanged(nameof(BufferingMode));
        OnPropertyChanged(nameof(FpsMode));
        OnPropertyChanged(nameof(ColorSpaceSetting));
        OnPropertyChanged(nameof(ColorSpaceIndex));
        OnPropertyChanged(nameof(ColorRangeSetting));
        OnPropertyChanged(nameof(ColorRangeIndex));
        OnPropertyChanged(nameof(DecodeMode));
        OnPropertyChanged(nameof(DecodeModeIndex));
        OnPropertyChanged(nameof(IsHardwareDecodeUnavailable));
        OnPropertyChanged(nameof(CaptureBackend));
        OnPropertyChanged(nameof(CaptureBackendIndex));
        OnPropertyChanged(nameof(InputConnection));
        OnPropertyChanged(nameof(InputConnectionIndex));
        OnPropertyChanged(nameof(AutoRotation));
        OnPropertyChanged(nameof(SelectedPixelFormat));
        // Rebuilds the pairs for the loaded count and raises the audio notifications, which is why
        // those properties are not listed above.
        RefreshAudioChoices();
        _isInitializing = false;
    }

    public void SaveTo(CameraHardwareDto dto)
    {
        // Current values are written as they are, including an unoffered channel count or an
        // out-of-range pair; device state and capture status are not saved.
        dto.BufferingMode = BufferingMode;
        dto.FpsMode = FpsMode;
        dto.ColorSpace = ColorSpaceSetting;
        dto.ColorRange = ColorRangeSetting;
        dto.DecodeMode = DecodeMode;
        dto.CaptureBackend = CaptureBackend;
        dto.InputConnection = InputConnection;
        dto.CapturedAudioChannels = CapturedAudioChannels;
        dto.SelectedAudioPair = SelectedAudioPair;
        dto.AutoRotation = AutoRotation;
        dto.PixelFormat = SelectedPixelFormat;
    }
}
