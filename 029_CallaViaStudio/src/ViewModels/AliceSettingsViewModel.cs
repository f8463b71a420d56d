/*
 * A view model that shows the Alice integration's settings and connection status to a UI. It reads
 * every value live from AliceIntegrationController, forwards edits to it, and raises change
 * notifications. Controller state changes are posted to the UI thread and handled by RaiseStatus,
 * which re-announces every derived property. A culture change rebuilds the localized command list
 * built from the registry's intents. Device unbinding is tracked through _unbindingDeviceId, which
 * blocks other unbinds while one runs, and through _unbindDevicesFailed, which records the outcome
 * of the last attempt.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services.Alice;
using Avalonia.Threading;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Alice;

namespace CallaVia.Studio.ViewModels;

/// <summary>
/// One row of the bound-device list, with its text already localized; CanUnbind is a snapshot taken
/// when the list was built.
/// </summary>
public sealed record AliceBoundDeviceDisplayItem(
    string Id,
    string Name,
    string BoundAtText,
    bool CanUnbind);

public class AliceSettingsViewModel : BaseViewModel
{
    private readonly AliceIntegrationController _controller;
    private readonly AliceCommandRegistry _commands;
    /// <summary>
    /// Set when an unbind throws or the controller reports false, and cleared at the start of the
    /// next attempt.
    /// </summary>
    private bool _unbindDevicesFailed;
    /// <summary>
    /// Non-null while an unbind is in flight, which disables unbinding for every device.
    /// </summary>
    private string? _unbindingDeviceId;

    public AliceSettingsViewModel(
        AliceIntegrationController controller,
        AliceCommandRegistry commands)
    {
        _controller = controller ?? throw new ArgumentNullException(nameof(controller));
        _commands = commands ?? throw new ArgumentNullException(nameof(commands));
        // StateChanged may be raised off the UI thread, so its handler only posts work to the
        // dispatcher.
        _controller.StateChanged += OnControllerStateChanged;
        LocalizationManager.Instance.CultureChanged += OnCultureChanged;
        AvailableCommands = BuildAvailableCommands();
    }

    public IReadOnlyList<AliceCommandDisplayItem> AvailableCommands { get; private set; }

    public bool IsEnabled
    {
        get => _controller.IsEnabled;
        set
        {
            if (_controller.IsEnabled == value) return;
            // The task is not awaited, so the notifications below fire at once with whatever
            // IsEnabled the controller reports at that moment.
            _ = _controller.SetEnabledAsync(value);
            OnPropertyChanged(nameof(IsEnabled));
            RaiseStatus();
        }
    }

    public bool SoundOnly
    {
        get => _controller.SoundOnly;
        set
        {
            if (_controller.SoundOnly == value) return;
            _controller.SetSoundOnly(value);
            OnPropertyChanged(nameof(SoundOnly));
        }
    }

    public string StudioName
    {
        get => _controller.StudioName;
        // There is no equality guard, so every set is forwarded to the controller and raises a
        // notification, even when the value is unchanged.
        set
        {
            _controller.SetStudioName(value);
            OnPropertyChanged(nameof(StudioName));
        }
    }

    public string PairingCodeDisplay => _controller.PairingCode ?? string.Empty;

    public bool HasPairingCode => !string.IsNullOrEmpty(_controller.PairingCode);

    public int BoundDeviceCount => _controller.BoundDeviceCount;

    public bool HasBoundDevices => BoundDeviceCount > 0;

    /// <summary>
    /// Rebuilt on each read, so every get returns a new array with the current localized text and
    /// unbind flags.
    /// </summary>
    public IReadOnlyList<AliceBoundDeviceDisplayItem> BoundDevices => BuildBoundDevices();

    /// <summary>
    /// The localized resource is used as a composite format, and the count is substituted for {0}.
    /// </summary>
    public string BoundDevicesText => string.Format(LocalizationManager.Instance.Get("Alice_BoundDevices"), BoundDeviceCount);

    public bool CanRequestPairingCode => ShowConnected;

    public bool UnbindDevicesFailed => _unbindDevicesFailed;

    public Task RequestPairingCodeAsync(CancellationToken cancellationToken = default) =>
        _controller.RequestPairingCodeAsync(cancellationToken);

    /// <summary>
    /// A row is matched by ordinal Id against the controller's current list, so a stale row whose
    /// device has gone returns false.
    /// </summary>
    public bool CanUnbindDevice(AliceBoundDeviceDisplayItem device) =>
        ShowConnected && _unbindingDeviceId == null &&
        _controller.BoundDevices.Any(bound => string.Equals(bound.Id, device.Id, StringComparison.Ordinal));

    public async Task UnbindDeviceAsync(AliceBoundDeviceDisplayItem device, CancellationToken cancellationToken = default)
    {
        if (!CanUnbindDevice(device)) return;

        // These are set before the await so that RaiseStatus can disable every unbind action and
        // clear the previous failure while the call runs.
        _unbindingDeviceId = device.Id;
        _unbindDevicesFailed = false;
        RaiseStatus();
        try
        {
            // A false result is turned into an exception, so callers see one failure path for both
            // outcomes.
            if (!await _controller.UnbindDeviceAsync(device.Id, cancellationToken))
                throw new InvalidOperationException("Привязка устройства уже отсутствует");
        }
        catch
        {
            // The flag is recorded and the exception is rethrown, so the caller still receives it.
            _unbindDevicesFailed = true;
            throw;
        }
        finally
        {
            // Cleared on success and on failure alike, which enables unbinding again.
            _unbindingDeviceId = null;
            RaiseStatus();
        }
    }

    /// <summary>
    /// Each of these flags except ShowIdle requires IsEnabled, so when the integration is disabled,
    /// ShowIdle is the only one that is true.
    /// </summary>
    public bool ShowConnected => IsEnabled && _controller.State == AliceConnectionState.Connected;
    public bool ShowConnecting => IsEnabled && _controller.State == AliceConnectionState.Connecting;
    public bool ShowStandby => IsEnabled && _controller.State == AliceConnectionState.Standby;
    public bool ShowNotAuth => IsEnabled && _controller.State == AliceConnectionState.NotAuthenticated;
    public bool ShowError => IsEnabled && _controller.State == AliceConnectionState.Error;
    public bool ShowIdle => !IsEnabled || _controller.State == AliceConnectionState.Idle;

    private void OnControllerStateChanged()
    {
        // Post queues RaiseStatus on the UI thread rather than raising PropertyChanged from the
        // controller's thread.
        Dispatcher.UIThread.Post(RaiseStatus);
    }

    private void OnCultureChanged()
    {
        // The items hold resolved strings rather than resource keys, so the list must be rebuilt
        // for the new culture.
        AvailableCommands = BuildAvailableCommands();
        OnPropertyChanged(nameof(AvailableCommands));
        OnPropertyChanged(nameof(BoundDevices));
    }

    /// <summary>
    /// "studio.binding" is appended and then Distinct is applied, so the binding entry appears
    /// exactly once. If the registry already lists it, it keeps its registry position; otherwise it
    /// comes last.
    /// </summary>
    private IReadOnlyList<AliceCommandDisplayItem> BuildAvailableCommands() =>
        _commands.AvailableIntents
            .Append("studio.binding")
            .Distinct(StringComparer.Ordinal)
            .Select(intent => new AliceCommandDisplayItem(
                LocalizationManager.Instance.Get(GetCommandTitleResourceKey(intent)),
                LocalizationManager.Instance.Get(GetCommandDescriptionResourceKey(intent)),
                ParseCommandExamples(LocalizationManager.Instance.Get(GetCommandExamplesResourceKey(intent)))))
            .ToArray();

    /// <summary>
    /// For example, "A; B;;C " becomes ["A", "B", "C"]: empty pieces are dropped and each piece is
    /// trimmed.
    /// </summary>
    private static IReadOnlyList<string> ParseCommandExamples(string examples) =>
        examples.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// The format strings are looked up once per build. BoundAt is converted to local time and
    /// rendered with the current culture's short date/time pattern "g".
    /// </summary>
    private IReadOnlyList<AliceBoundDeviceDisplayItem> BuildBoundDevices()
    {
        string nameFormat = LocalizationManager.Instance.Get("Alice_DeviceName");
        string boundAtFormat = LocalizationManager.Instance.Get("Alice_DeviceBoundAt");
        return _controller.BoundDevices
            .Select(device => new AliceBoundDeviceDisplayItem(
                device.Id,
                string.Format(System.Globalization.CultureInfo.CurrentCulture, nameFormat, device.Identifier),
                string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    boundAtFormat,
                    device.BoundAt.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture)),
                ShowConnected && _unbindingDeviceId == null))
            .ToArray();
    }

    /// <summary>
    /// An unknown intent falls through to the Other keys; a new intent needs a case in each of the
    /// three switches.
    /// </summary>
    private static string GetCommandTitleResourceKey(string intent) => intent switch
    {
        "slide.control" => "Alice_Command_Slides_Title",
        "recording.control" => "Alice_Command_Recording_Title",
        "streaming.control" => "Alice_Command_Streaming_Title",
        "microphone.control" => "Alice_Command_Microphone_Title",
        "volume.set" => "Alice_Command_Volume_Title",
        "background.control" => "Alice_Command_Background_Title",
        "light.control" => "Alice_Command_Light_Title",
        "chromakey.control" => "Alice_Command_Chromakey_Title",
        "studio.control" => "Alice_Command_Studio_Title",
        "studio.binding" => "Alice_Command_Binding_Title",
        _ => "Alice_Command_Other_Title"
    };

    private static string GetCommandDescriptionResourceKey(string intent) => intent switch
    {
        "slide.control" => "Alice_Command_Slides_Description",
        "recording.control" => "Alice_Command_Recording_Description",
        "streaming.control" => "Alice_Command_Streaming_Description",
        "microphone.control" => "Alice_Command_Microphone_Description",
        "volume.set" => "Alice_Command_Volume_Description",
        "background.control" => "Alice_Command_Background_Description",
        "light.control" => "Alice_Command_Light_Description",
        "chromakey.control" => "Alice_Command_Chromakey_Description",
        "studio.control" => "Alice_Command_Studio_Description",
        "studio.binding" => "Alice_Command_Binding_Description",
        _ => "Alice_Command_Other_Description"
    };

    private static string GetCommandExamplesResourceKey(string intent) => intent switch
    {
        "slide.control" => "Alice_Command_SlideControl",
        "recording.control" => "Alice_Command_RecordingControl",
        "streaming.control" => "Alice_Command_StreamingControl",
        "microphone.control" => "Alice_Command_MicrophoneControl",
        "volume.set" => "Alice_Command_VolumeSet",
        "background.control" => "Alice_Command_BackgroundControl",
        "light.control" => "Alice_Command_LightControl",
        "chromakey.control" => "Alice_Command_ChromakeyControl",
        "studio.control" => "Alice_Command_StudioControl",
        "studio.binding" => "Alice_Command_StudioBinding",
        _ => "Alice_Command_Other_Examples"
    };

    /// <summary>
    /// Every property is re-announced because all of them read the controller directly, and the
    /// view model keeps no previous values to compare against.
    /// </summary>
    private void RaiseStatus()
    {
        OnPropertyChanged(nameof(IsEnabled));
        OnPropertyChanged(nameof(ShowConnected));
        OnPropertyChanged(nameof(ShowConnecting));
        OnPropertyChanged(nameof(ShowStandby));
        OnPropertyChanged(nameof(ShowNotAuth));
        OnPropertyChanged(nameof(ShowError));
        OnPropertyChanged(nameof(ShowIdle));
        OnPropertyChanged(nameof(StudioName));
        OnPropertyChanged(nameof(PairingCodeDisplay));
        OnPropertyChanged(nameof(HasPairingCode));
        OnPropertyChanged(nameof(BoundDeviceCount));
        OnPropertyChanged(nameof(HasBoundDevices));
        OnPropertyChanged(nameof(BoundDevices));
        OnPropertyChanged(nameof(BoundDevicesText));
        OnPropertyChanged(nameof(CanRequestPairingCode));
        OnPropertyChanged(nameof(UnbindDevicesFailed));
    }
}
