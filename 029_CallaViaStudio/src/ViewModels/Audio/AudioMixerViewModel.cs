using System.Collections.ObjectModel;
using System.Collections.Specialized;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Services;
using CallaVia.Studio.ViewModels.Project;

namespace CallaVia.Studio.ViewModels.Audio;

/// <summary>
/// The audio mixer as the dock, the advanced audio dialog and the diagnostics window show it: one
/// row per mixer source, source adding and removing (not while recording), the loudness target and
/// the routing editor.
/// </summary>
public sealed class AudioMixerViewModel : BaseViewModel, IDisposable
{
    private readonly IAudioMixerService _mixer;
    private readonly IAudioMixerSettingsStore _settings;
    private readonly AppSettings _appSettings;
    private readonly RecordingStatusViewModel? _recording;
    private readonly ProjectViewModel _project;
    private readonly Func<string, bool>? _canRemoveBus;
    private bool _disposed;

    public AudioMixerViewModel(
        IAudioMixerService mixer,
        IAudioDeviceService devices,
        AppSettings appSettings,
        RecordingStatusViewModel? recording,
        ProjectViewModel project,
        Func<string, bool>? canRemoveBus = null)
    {
        _mixer = mixer ?? throw new ArgumentNullException(nameof(mixer));
        Devices = devices ?? throw new ArgumentNullException(nameof(devices));
        _settings = new AppSettingsAudioMixerStore(appSettings ?? throw new ArgumentNullException(nameof(appSettings)));
        _appSettings = appSettings;
        _recording = recording;
        _project = project ?? throw new ArgumentNullException(nameof(project));
        _canRemoveBus = canRemoveBus;
        _mixer.ChannelsChanged += OnChannelsChanged;
        if (_recording is not null) _recording.PropertyChanged += OnRecordingChanged;
        RebuildChannels();
    }

    public IAudioDeviceService Devices { get; }

    public ObservableCollection<AudioChannelViewModel> Channels { get; } = [];

    public bool HasChannels => Channels.Count > 0;

    public bool HasNoChannels => Channels.Count == 0;

    /// <summary>Sources are fixed while a recording runs, so its tracks keep their inputs.</summary>
    public bool CanEditSources => _recording?.IsRecording != true;

    /// <summary>The program loudness target (LUFS) kept with the mixer settings.</summary>
    public float TargetLoudnessLufs
    {
        get => _settings.Current.TargetLoudnessLufs;
        set
        {
            if (!float.IsFinite(value) || _settings.Current.TargetLoudnessLufs == value) return;
            _settings.Current.TargetLoudnessLufs = value;
            _settings.Save();
            OnPropertyChanged();
            OnPropertyChanged(nameof(ProgramTargetLufs));
        }
    }

    /// <summary>The diagnostics window's editable form of <see cref="TargetLoudnessLufs"/>.</summary>
    public double ProgramTargetLufs
    {
        get => TargetLoudnessLufs;
        set => TargetLoudnessLufs = (float)value;
    }

    /// <summary>
    /// The master meter follows the loudest source, since the sources' levels are what the mixer
    /// publishes to the interface.
    /// </summary>
    public float MasterPeakLDb => Channels.Count == 0 ? AudioChannelViewModel.MeterFloorDb : Channels.Max(channel => channel.DisplayPeakLDb);

    public float MasterPeakRDb => Channels.Count == 0 ? AudioChannelViewModel.MeterFloorDb : Channels.Max(channel => channel.DisplayPeakRDb);

    public float MasterPeakHoldLDb => Channels.Count == 0 ? AudioChannelViewModel.MeterFloorDb : Channels.Max(channel => channel.PeakHoldLDb);

    public float MasterPeakHoldRDb => Channels.Count == 0 ? AudioChannelViewModel.MeterFloorDb : Channels.Max(channel => channel.PeakHoldRDb);

    public Task AddMicrophoneAsync(AudioDevice device) => AddAsync(() => _mixer.AddMicrophoneAsync(device));

    public Task AddDesktopAudioAsync(AudioDevice device) => AddAsync(() => _mixer.AddDesktopAudioAsync(device));

    public Task AddSystemAudioAsync(string name) => AddAsync(() => _mixer.AddSystemAudioAsync(name));

    /// <summary>An application's own sound; mixers without per-application capture refuse it.</summary>
    public Task AddApplicationAudioAsync(ApplicationAudioTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);
        if (_mixer is not IApplicationAudioMixer { SupportsApplicationAudio: true } applications)
            throw new NotSupportedException("Application audio capture is not supported on this system.");
        return AddAsync(() => applications.AddApplicationAudioAsync(target.ExecutablePath, target.Name));
    }

    /// <summary>The running applications whose sound can be added; refused where the mixer has no per-application capture.</summary>
    public Task<ApplicationAudioCatalogSnapshot> GetApplicationsAsync(CancellationToken cancellationToken)
        => _mixer is IApplicationAudioMixer { SupportsApplicationAudio: true } applications
            ? applications.GetApplicationsAsync(cancellationToken)
            : Task.FromException<ApplicationAudioCatalogSnapshot>(
                new NotSupportedException("Application audio capture is not supported on this system."));

    public void RemoveChannel(string channelId)
    {
        if (!CanEditSources) return;
        _mixer.RemoveChannel(channelId);
    }

    /// <summary>A routing editor over the mixer and the open presentation's buses.</summary>
    public AudioRoutingViewModel CreateRoutingEditor() => new(_mixer, _project.Project, _canRemoveBus);

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _mixer.ChannelsChanged -= OnChannelsChanged;
        if (_recording is not null) _recording.PropertyChanged -= OnRecordingChanged;
    }

    private async Task AddAsync(Func<Task<IAudioChannel>> add)
    {
        if (!CanEditSources) return;
        await add().ConfigureAwait(true);
        _mixer.Save();
    }

    private void OnChannelsChanged(object? sender, NotifyCollectionChangedEventArgs e) => RebuildChannels();

    private void RebuildChannels()
    {
        var existing = Channels.ToDictionary(row => row.UnderlyingChannel);
        Channels.Clear();
        foreach (var channel in _mixer.Channels)
            Channels.Add(existing.GetValueOrDefault(channel) ?? new AudioChannelViewModel(channel, _mixer, () => _appSettings.RecordingAudioTrackCount));
        foreach (var row in Channels) row.RefreshSidechainSources();
        OnPropertyChanged(nameof(HasChannels));
        OnPropertyChanged(nameof(HasNoChannels));
    }

    private void OnRecordingChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(RecordingStatusViewModel.IsRecording) or nameof(RecordingStatusViewModel.Status) or null)
            OnPropertyChanged(nameof(CanEditSources));
    }
}
