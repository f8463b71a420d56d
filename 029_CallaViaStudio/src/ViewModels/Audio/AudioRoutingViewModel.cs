/*
 * Edits a project's audio routing: it manages the project's mix buses and the sends from each
 * mixer channel to those buses, and shows live health text for the selected bus. The constructor
 * builds the commands, subscribes to channel, culture and project notifications, loads buses and
 * sources, then starts a 250 ms timer that polls diagnostics. Every edit runs through Change,
 * which clears the previous error and turns argument or invalid-operation failures into a
 * localized error key. Bus edits assign a new routing value to the project, and send edits assign
 * one to the channel and then call the service's Save. Notifications are moved onto the UI thread
 * by Dispatch, and the _disposed flag stops all work once Dispose has run.
 */
using Avalonia.Threading;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Domain.Audio;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Localization;

namespace CallaVia.Studio.ViewModels.Audio;

/// <summary>
/// Dispose must be called to stop the health timer and to detach the handlers on the service, the
/// localization manager, the project and the selected channel.
/// </summary>
public sealed class AudioRoutingViewModel : BaseViewModel, System.IDisposable
{
    private readonly IAudioMixerService _service;
    private readonly Project.ProjectViewModel? _projectViewModel;
    /// <summary>
    /// Optional veto that is called with a bus id before removal. Only an explicit false blocks
    /// removal, so a null delegate allows it.
    /// </summary>
    private readonly System.Func<string, bool>? _canRemoveBus;
    private readonly DispatcherTimer _healthTimer;
    private Domain.Project.Project? _project;
    /// <summary>
    /// Volatile because Dispatch can be entered from event handlers on non-UI threads, and posted
    /// callbacks read the flag later.
    /// </summary>
    private volatile bool _disposed;
    private string _busName = "";
    private string _busVolume = "1";
    private string _sendGain = "1";
    /// <summary>
    /// Holds a localization key rather than text, so Error is translated again on every read and
    /// follows culture changes.
    /// </summary>
    private string _errorKey = "";
    private bool _busLimiter = true;
    private string _excludedSourceIds = "";
    private string _busHealth = "";
    private AudioRoutingBusRow? _selectedBus;
    private IAudioChannel? _selectedSource;
    private AudioRoutingSendRow? _selectedSend;
    private AudioRoutingBusRow? _destination;
    private bool _busMuted;
    private bool _preFader;

    public ObservableCollection<AudioRoutingBusRow> Buses { get; } = new();
    public ObservableCollection<IAudioChannel> Sources { get; } = new();
    public ObservableCollection<AudioRoutingSendRow> Sends { get; } = new();
    public Commands.Command AddBusCommand { get; }
    public Commands.Command ApplyBusCommand { get; }
    public Commands.Command RemoveBusCommand { get; }
    public Commands.Command ApplySendCommand { get; }
    public Commands.Command NewSendCommand { get; }
    public Commands.Command RemoveSendCommand { get; }
    public bool HasProject => _project is not null;
    public bool HasSources => Sources.Count > 0;
    public bool HasSelectedSource => SelectedSource is not null && HasProject;
    public bool HasSelectedBus => SelectedBus is not null && HasProject;
    /// <summary>
    /// Only aux buses can be renamed. The same test also gates removal and the aux policy and
    /// excluded-source edits.
    /// </summary>
    public bool CanRenameBus => SelectedBus is { Definition.Role: AudioBusRole.Aux };
    public bool HasError => _errorKey.Length > 0;
    public string Error => _errorKey.Length == 0 ? "" : Text(_errorKey);
    public string BusHealth => _busHealth;
    /// <summary>
    /// The order matches AuxPolicyIndex: 0 is Explicit and 1 is ProgramSources.
    /// </summary>
    public string[] AuxPolicyOptions => [Text("AudioRouting_AuxExplicit"), Text("AudioRouting_AuxProgramSources")];
    private int _auxPolicyIndex;
    public int AuxPolicyIndex { get => _auxPolicyIndex; set => SetProperty(ref _auxPolicyIndex, value); }
    public string ExcludedSourceIds { get => _excludedSourceIds; set => SetProperty(ref _excludedSourceIds, value); }
    public string[] MonitoringOptions =>
        [Text("AudioMixer_Monitor_Off"), Text("AudioMixer_Monitor_MonitorOnly"), Text("AudioMixer_Monitor_MonitorAndOutput")];
    public int MonitoringIndex
    {
        // A null source or any unlisted monitoring value shows as index 0 (Off).
        get => SelectedSource?.Monitoring switch
        {
            AudioMonitoring.MonitorOnly => 1,
            AudioMonitoring.MonitorAndOutput => 2,
            _ => 0
        };
        set => Change(() =>
        {
            // An out-of-range index is ignored without setting an error.
            if (!HasSelectedSource || value is < 0 or > 2) return;
            SelectedSource!.Monitoring = value switch
            {
                1 => AudioMonitoring.MonitorOnly,
                2 => AudioMonitoring.MonitorAndOutput,
                _ => AudioMonitoring.Off
            };
            _service.Save();
            // Raised after saving so the bound control reads back the value now stored on the
            // channel.
            OnPropertyChanged(nameof(MonitoringIndex));
        });
    }

    public AudioRoutingBusRow? SelectedBus
    {
        get => _selectedBus;
        set
        {
            // Assigning the same row changes nothing, so unapplied edits stay in the fields.
            // RefreshBuses creates new row objects, though, so a rebuild always reloads them.
            if (!SetProperty(ref _selectedBus, value)) return;
            BusName = value?.Definition.Name ?? "";
            // Formatted with the current culture, which is the culture TryGain parses with, so the
            // text round-trips.
            BusVolume = (value?.Definition.Volume ?? 1f).ToString(CultureInfo.CurrentCulture);
            BusMuted = value?.Definition.Muted ?? false;
            BusLimiter = value?.Definition.LimiterEnabled ?? true;
            AuxPolicyIndex = value?.Definition.AuxMixPolicy == AudioAuxMixPolicy.ProgramSources ? 1 : 0;
            // Excluded ids are shown one per line and only for aux buses, and ApplyBus splits them
            // again.
            ExcludedSourceIds = value?.Definition is { Role: AudioBusRole.Aux } bus
                ? string.Join(System.Environment.NewLine, bus.ExcludedSourceIds)
                : "";
            OnPropertyChanged(nameof(HasSelectedBus));
            OnPropertyChanged(nameof(CanRenameBus));
            UpdateCommands();
            RefreshLiveHealth();
        }
    }
    public IAudioChannel? SelectedSource
    {
        get => _selectedSource;
        set
        {
            // Uses a reference check instead of the SetProperty result so the old channel's
            // handler is removed before the new one is attached.
            if (ReferenceEquals(_selectedSource, value)) return;
            if (_selectedSource is not null) _selectedSource.PropertyChanged -= OnSourceChanged;
            SetProperty(ref _selectedSource, value);
            if (_selectedSource is not null) _selectedSource.PropertyChanged += OnSourceChanged;
            // The send list belongs to the selected channel, so it is rebuilt for the new one.
            RefreshSends();
            OnPropertyChanged(nameof(HasSelectedSource));
            OnPropertyChanged(nameof(MonitoringIndex));
        }
    }
    public AudioRoutingSendRow? SelectedSend
    {
        get => _selectedSend;
        set
        {
            if (!SetProperty(ref _selectedSend, value)) return;
            // The destination is looked up by the send's bus id. If that bus is not listed,
            // Destination becomes null and ApplySend is disabled.
            Destination = Buses.FirstOrDefault(bus => bus.Id == value?.Send.BusId);
            PreFader = value?.Send.Tap == AudioSendTap.PreFader;
            SendGain = (value?.Send.Gain ?? 1f).ToString(CultureInfo.CurrentCulture);
            UpdateCommands();
        }
    }
    /// <summary>
    /// ApplySendCommand depends on Destination, so every change refreshes the commands.
    /// </summary>
    public AudioRoutingBusRow? Destination { get => _destination; set { SetProperty(ref _destination, value); UpdateCommands(); } }
    public string BusName { get => _busName; set => SetProperty(ref _busName, value); }
    public string BusVolume { get => _busVolume; set => SetProperty(ref _busVolume, value); }
    public bool BusMuted { get => _busMuted; set => SetProperty(ref _busMuted, value); }
    public bool BusLimiter { get => _busLimiter; set => SetProperty(ref _busLimiter, value); }
    public string SendGain { get => _sendGain; set => SetProperty(ref _sendGain, value); }
    public bool PreFader { get => _preFader; set => SetProperty(ref _preFader, value); }

    public AudioRoutingViewModel(IAudioMixerService service, Domain.Project.Project? project, System.Func<string, bool>? canRemoveBus = null)
    {
        _service = service ?? throw new System.ArgumentNullException(nameof(service));
        _canRemoveBus = canRemoveBus;
        // A cap of 32 buses. With no project the lifted comparison against null is false, so the
        // command is disabled.
        AddBusCommand = new Commands.Command(AddBus, () => !_disposed && _project?.AudioRouting.Buses.Count < 32);
        ApplyBusCommand = new Commands.Command(ApplyBus, () => !_disposed && HasSelectedBus);
        // Removal uses the same aux-only test as renaming.
        RemoveBusCommand = new Commands.Command(RemoveBus, () => !_disposed && HasProject && CanRenameBus);
        ApplySendCommand = new Commands.Command(ApplySend, () => !_disposed && HasSelectedSource && Destination is not null);
        NewSendCommand = new Commands.Command(NewSend, () => !_disposed && HasSelectedSource);
        RemoveSendCommand = new Commands.Command(RemoveSend, () => !_disposed && HasSelectedSource && SelectedSend is not null);
        _service.ChannelsChanged += OnChannelsChanged;
        LocalizationManager.Instance.CultureChanged += OnCultureChanged;
        AttachProject(project);
        RefreshSources();
        // Background priority keeps the polling from competing with input and rendering work.
        _healthTimer = new DispatcherTimer(System.TimeSpan.FromMilliseconds(250), DispatcherPriority.Background, (_, _) => RefreshLiveHealth());
        _healthTimer.Start();
    }

    /// <summary>
    /// Follows the owner's active document. The first project comes from ActiveDocument, and later
    /// switches arrive through OnProjectOwnerChanged.
    /// </summary>
    internal AudioRoutingViewModel(IAudioMixerService service,
        Project.ProjectViewModel projectViewModel,
        System.Func<string, bool>? canRemoveBus = null)
        : this(service, projectViewModel.ActiveDocument?.Project, canRemoveBus)
    {
        _projectViewModel = projectViewModel;
        _projectViewModel.PropertyChanged += OnProjectOwnerChanged;
    }

    /// <summary>
    /// The handler moves from the old project to the new one before anything is rebuilt, and any
    /// error left from the previous project is cleared.
    /// </summary>
    private void AttachProject(Domain.Project.Project? project)
    {
        if (_project is not null) _project.PropertyChanged -= OnProjectChanged;
        _project = project;
        if (_project is not null) _project.PropertyChanged += OnProjectChanged;
        SetError("");
        RefreshBuses();
        OnPropertyChanged(nameof(HasProject));
        OnPropertyChanged(nameof(HasSelectedSource));
    }

    private void RefreshBuses()
    {
        // Rows are recreated on every rebuild, so the selection is remembered by id and restored
        // afterwards.
        var selected = SelectedBus?.Id;
        var destination = Destination?.Id;
        Buses.Clear();
        if (_project is not null)
            foreach (var bus in _project.AudioRouting.Buses) Buses.Add(new AudioRoutingBusRow(bus));
        // If the previously selected bus is gone, the first bus is selected, or none when the list
        // is empty.
        SelectedBus = Buses.FirstOrDefault(bus => bus.Id == selected) ?? Buses.FirstOrDefault();
        RefreshSends();
        // The previous destination is kept if it still exists. Otherwise the bus of the reselected
        // send is used.
        Destination = Buses.FirstOrDefault(bus => bus.Id == destination)
                      ?? Buses.FirstOrDefault(bus => bus.Id == SelectedSend?.Send.BusId);
        UpdateCommands();
    }

    private void RefreshSources()
    {
        // The sources are the service's channel objects themselves, so edits made here apply to
        // them directly.
        var selected = SelectedSource?.Id;
        Sources.Clear();
        foreach (var channel in _service.Channels) Sources.Add(channel);
        SelectedSource = Sources.FirstOrDefault(channel => channel.Id == selected) ?? Sources.FirstOrDefault();
        OnPropertyChanged(nameof(HasSources));
        UpdateCommands();
    }

    private void RefreshSends()
    {
        // ApplySend refuses a second send to the same bus, so the bus id identifies a send within
        // one source. If no send matches, nothing is selected.
        var selected = SelectedSend?.Send.BusId;
        Sends.Clear();
        if (SelectedSource is not null)
            foreach (var send in SelectedSource.AudioRouting.Sends)
                Sends.Add(new AudioRoutingSendRow(send, _project?.AudioRouting.FindBus(send.BusId)));
        SelectedSend = Sends.FirstOrDefault(send => send.Send.BusId == selected);
        OnPropertyChanged(nameof(MonitoringIndex));
        UpdateCommands();
    }

    private void AddBus() => Change(() =>
    {
        if (_project is null) return;
        // A new aux bus gets a random 32-hex-digit id ("N" format) and a localized default name.
        var bus = new AudioBusDefinition(System.Guid.NewGuid().ToString("N"), Text("AudioRouting_NewAux"), AudioBusRole.Aux);
        _project.AudioRouting = _project.AudioRouting.AddBus(bus);
        // The row is found only if Buses has already been rebuilt by the project's change
        // notification. Otherwise the selection is left unchanged.
        SelectedBus = Buses.FirstOrDefault(row => row.Id == bus.Id);
    });

    private void ApplyBus() => Change(() =>
    {
        if (_project is null || SelectedBus is null) return;
        // Volume must parse as a finite value from 0 to 1. For example "1.5" and "-1" are
        // rejected.
        if (!TryGain(BusVolume, out var volume) || volume > 1)
        {
            SetError("AudioRouting_InvalidVolume");
            return;
        }
        if (CanRenameBus && string.IsNullOrWhiteSpace(BusName))
        {
            SetError("AudioRouting_InvalidName");
            return;
        }
        // Non-aux buses keep their name. Only volume, mute and limiter settings are applied to
        // them.
        var updated = SelectedBus.Definition.WithVolume(volume).WithMuted(BusMuted).WithLimiterEnabled(BusLimiter);
        if (CanRenameBus) updated = updated.WithName(BusName.Trim());
        if (CanRenameBus)
        {
            if (AuxPolicyIndex is < 0 or > 1)
            {
                SetError("AudioRouting_EditFailed");
                return;
            }
            // Ids may be separated by commas, semicolons or line breaks. They are trimmed, empty
            // entries are dropped and duplicates are removed with an ordinal comparison, so "a,
            // b;a" gives ["a", "b"].
            var exceptions = ExcludedSourceIds
                .Split([',', ';', '\r', '\n'], System.StringSplitOptions.TrimEntries | System.StringSplitOptions.RemoveEmptyEntries)
                .Distinct(System.StringComparer.Ordinal)
                .ToArray();
            updated = updated.WithAuxMixPolicy(AuxPolicyIndex == 1
                    ? AudioAuxMixPolicy.ProgramSources
                    : AudioAuxMixPolicy.Explicit)
                .WithExcludedSourceIds(exceptions);
        }
        _project.AudioRouting = _project.AudioRouting.ReplaceBus(updated);
    });

    private void RemoveBus() => Change(() =>
    {
        if (_project is null || SelectedBus?.Definition is not { Role: AudioBusRole.Aux }) return;
        var id = SelectedBus!.Id;
        // Removal is refused while any live channel, or any element in a scene or pinned to the
        // project, still sends to this bus.
        if (_service.Channels.Any(channel => channel.AudioRouting.Sends.Any(send => send.BusId == id)) ||
            _project.Scenes.SelectMany(scene => scene.Elements).Concat(_project.PinnedElements)
                .Any(element => element.AudioRouting.Sends.Any(send => send.BusId == id)))
        {
            SetError("AudioRouting_BusHasSends");
            return;
        }
        // The veto is checked only after the send checks pass, so BusHasSends takes priority over
        // BusInUse.
        if (_canRemoveBus?.Invoke(SelectedBus.Id) == false)
        {
            SetError("AudioRouting_BusInUse");
            return;
        }
        _project.AudioRouting = _project.AudioRouting.RemoveBus(SelectedBus.Id);
    });

    private void ApplySend() => Change(() =>
    {
        if (!HasSelectedSource || Destination is null) return;
        // The destination row can be out of date, so the bus must still exist in the project's
        // routing.
        if (_project?.AudioRouting.FindBus(Destination.Id) is null)
        {
            SetError("AudioRouting_EditFailed");
            return;
        }
        if (!TryGain(SendGain, out var gain) || gain > 1)
        {
            SetError("AudioRouting_InvalidSendGain");
            return;
        }
        var routing = SelectedSource!.AudioRouting;
        // Retargeting a send, or creating one, toward a bus that already gets a send from this
        // source is rejected. For example, with sends to A and B, the send to A is selected and
        // the destination is B, so the duplicate error is set.
        if (SelectedSend?.Send.BusId != Destination.Id && routing.Sends.Any(send => send.BusId == Destination.Id))
        {
            SetError("AudioRouting_DuplicateSend");
            return;
        }
        // When the destination changes, the old send is removed first, so the send moves instead
        // of being copied.
        if (SelectedSend is not null && SelectedSend.Send.BusId != Destination.Id) routing = routing.RemoveSend(SelectedSend.Send.BusId);
        SelectedSource.AudioRouting = routing.SetSend(new AudioSend(
            Destination.Id,
            PreFader ? AudioSendTap.PreFader : AudioSendTap.PostFader,
            gain));
        _service.Save();
    });

    private void RemoveSend() => Change(() =>
    {
        if (!HasSelectedSource || SelectedSend is null) return;
        SelectedSource!.AudioRouting = SelectedSource.AudioRouting.RemoveSend(SelectedSend.Send.BusId);
        _service.Save();
    });

    /// <summary>
    /// Prepares a new send: it clears the send selection and picks the first bus that this source
    /// does not yet send to. Destination becomes null if every bus is used or no source is
    /// selected.
    /// </summary>
    private void NewSend()
    {
        SelectedSend = null;
        Destination = Buses.FirstOrDefault(bus =>
            SelectedSource?.AudioRouting.Sends.All(send => send.BusId != bus.Id) ?? false);
        PreFader = false;
        SendGain = "1";
        SetError("");
    }

    private void Change(System.Action mutation)
    {
        // After disposal no edit runs. Clearing the error first means only the current failure is
        // shown, and exception types other than the two listed propagate.
        if (_disposed) return;
        SetError("");
        try { mutation(); }
        catch (System.Exception exception) when (exception is System.ArgumentException or System.InvalidOperationException)
        { SetError("AudioRouting_EditFailed"); }
    }

    /// <summary>
    /// Rejects NaN, infinity and negative values. Each caller checks the upper bound itself.
    /// </summary>
    private static bool TryGain(string text, out float gain) =>
        float.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out gain) && float.IsFinite(gain) && gain >= 0;
    private static string Text(string key) => LocalizationManager.Instance.Get(key);

    /// <summary>
    /// Builds one text block for each diagnostics snapshot whose latest frame contains the selected
    /// bus, separated by blank lines. Without a selected bus or a match, the text says health is
    /// unavailable. SetProperty raises a notification only when the text changes.
    /// </summary>
    private void RefreshLiveHealth()
    {
        if (_disposed) return;
        var result = Text("AudioRouting_HealthUnavailable");
        var selected = SelectedBus;
        if (selected is not null)
        {
            var lines = Engine.Diagnostics.MetricsExporter.GetAudioDiagnosticsSnapshots(false)
                .Where(snapshot => snapshot.Latest is { } frame &&
                                    frame.Buses.Any(bus => bus.BusId == selected.Id))
                .Select(snapshot => FormatBusHealth(snapshot, selected.Id))
                .ToArray();
            if (lines.Length > 0)
                result = string.Join(System.Environment.NewLine + System.Environment.NewLine, lines);
        }
        SetProperty(ref _busHealth, result, nameof(BusHealth));
    }

    internal static string FormatBusHealth(
        Engine.Output.AudioDiagnosticsSnapshot snapshot,
        string busId)
    {
        var frame = snapshot.Latest;
        // The health is reported as stale if the loop is inactive, the frame is missing or from
        // another loop generation, the program has no output, or the frame is negative or more
        // than 500 ms (500,000,000 ns) older than the snapshot.
        if (!snapshot.LoopActive ||
            frame is null ||
            frame.LoopGeneration != snapshot.LoopGeneration ||
            !frame.Program.HasOutput ||
            snapshot.CapturedAtNs - frame.CapturedAtNs is < 0 or > 500_000_000L)
            return string.Format(CultureInfo.CurrentCulture,
                Text("AudioRouting_HealthStale"), snapshot.DriverId);
        // The nullable cast lets a missing bus show up as null in the pattern check below.
        var match = frame.Buses.Where(bus => bus.BusId == busId)
            .Select(bus => (Engine.Output.AudioBusMetrics?)bus)
            .FirstOrDefault();
        if (match is not { } bus) return Text("AudioRouting_HealthUnavailable");
        // Non-finite readings are shown as a dash instead of NaN or infinity text.
        string Number(double value) => double.IsFinite(value)
            ? value.ToString("F1", CultureInfo.CurrentCulture)
            : "—";
        // Peak in dBFS is 20·log10(peak), so a peak of 0.5 gives about −6.0. Zero is shown as −∞,
        // and the overflow flag takes priority over both.
        var peak = bus.PeakOverflow ? Text("AudioRouting_PeakOverflow")
            : bus.Peak == 0 ? "−∞" : Number(20 * System.Math.Log10(bus.Peak));
        // The arguments must follow the indices in the localized template. Limiter reduction is
        // −20·log10(gain), so a gain of 0.5 gives 6.0 dB. Latency is converted from ns to ms, so
        // 2,500,000 ns gives 2.5.
        return string.Format(CultureInfo.CurrentCulture, Text("AudioRouting_HealthValues"),
            snapshot.DriverId, bus.Epoch,
            peak,
            Number(bus.Loudness.MomentaryLufs), Number(bus.Loudness.ShortTermLufs),
            Number(bus.Loudness.IntegratedLufs), Number(bus.Loudness.TruePeakDbtp),
            Number(-20 * System.Math.Log10(bus.LimiterGain)), bus.ClippedSamples,
            bus.NonFiniteSamples, bus.OutputLatencyNs / 1_000_000.0,
            frame.UnresolvedSendCount);
    }

    private void SetError(string key) { _errorKey = key; OnPropertyChanged(nameof(Error)); OnPropertyChanged(nameof(HasError)); }
    private void UpdateCommands()
    {
        AddBusCommand.RaiseCanExecuteChanged(); ApplyBusCommand.RaiseCanExecuteChanged();
        RemoveBusCommand.RaiseCanExecuteChanged(); ApplySendCommand.RaiseCanExecuteChanged(); NewSendCommand.RaiseCanExecuteChanged();
        RemoveSendCommand.RaiseCanExecuteChanged();
    }
    private void OnProjectOwnerChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    { if (e.PropertyName is nameof(Project.ProjectViewModel.Project) or nameof(Project.ProjectViewModel.ActiveDocument)) Dispatch(() => AttachProject(_projectViewModel?.ActiveDocument?.Project)); }
    private void OnProjectChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    { if (e.PropertyName == nameof(Domain.Project.Project.AudioRouting)) Dispatch(RefreshBuses); }
    private void OnSourceChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    { if (e.PropertyName == nameof(IAudioChannel.AudioRouting)) Dispatch(RefreshSends); }
    private void OnChannelsChanged(object? sender, System.EventArgs e) => Dispatch(RefreshSources);
    /// <summary>
    /// After a culture change, the buses are rebuilt and the translated properties are raised again
    /// so the bindings fetch the new text.
    /// </summary>
    private void OnCultureChanged() => Dispatch(() =>
    { RefreshBuses(); OnPropertyChanged(nameof(Error)); OnPropertyChanged(nameof(MonitoringOptions)); OnPropertyChanged(nameof(AuxPolicyOptions)); });
    private void Dispatch(System.Action action)
    {
        if (_disposed) return;
        // Runs the action inline on the UI thread and posts it otherwise. The posted callback
        // checks _disposed again because disposal may happen before it runs.
        if (Dispatcher.UIThread.CheckAccess()) action();
        else Dispatcher.UIThread.Post(() => { if (!_disposed) action(); });
    }

    public void Dispose()
    {
        // Calling Dispose again does nothing. The final UpdateCommands disables every bound
        // command, since each CanExecute tests _disposed.
        if (_disposed) return;
        _disposed = true;
        _healthTimer.Stop();
        _service.ChannelsChanged -= OnChannelsChanged;
        LocalizationManager.Instance.CultureChanged -= OnCultureChanged;
        if (_projectViewModel is not null) _projectViewModel.PropertyChanged -= OnProjectOwnerChanged;
        if (_project is not null) _project.PropertyChanged -= OnProjectChanged;
        if (_selectedSource is not null) _selectedSource.PropertyChanged -= OnSourceChanged;
        UpdateCommands();
    }
}
