/*
 * Wraps one mixer channel for binding. Each setter writes to the channel, calls the mixer's Save
 * and raises change notifications, and returns early when the value is unchanged. Filter edits
 * work on the channel's Filters collection and also save. Meter properties turn linear peaks into
 * dBFS clamped at -60, and the peak-hold getters keep per-side state that changes as they are
 * read. Sidechain choices are built from the mixer's other channels at construction and rebuilt by
 * RefreshSidechainSources.
 */
using System.Collections.ObjectModel;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Audio.Channels;
using CallaVia.Studio.Audio.Denoise;
using CallaVia.Studio.Audio.Filters;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.ViewModels.Audio;

/// <summary>
/// One mixer source as the mixer dock, its meter and the filter editor show it: its settings, its
/// ordered filter chain and its level in dBFS.
/// </summary>
public sealed class AudioChannelViewModel : BaseViewModel
{
    /// <summary>
    /// The lowest meter reading. Silence, invalid peaks and anything quieter than -60 dBFS all read
    /// as this value.
    /// </summary>
    internal const float MeterFloorDb = -60f;
    private static readonly TimeSpan PeakHoldTime = TimeSpan.FromSeconds(1.5);
    private readonly IAudioMixerService _mixer;
    private readonly Func<int> _usedTrackCount;
    /// <summary>
    /// Starting at the floor with the earliest time, so the first reading always replaces the hold.
    /// </summary>
    private (float Db, DateTime At) _holdL = (MeterFloorDb, DateTime.MinValue);
    private (float Db, DateTime At) _holdR = (MeterFloorDb, DateTime.MinValue);

    public AudioChannelViewModel(IAudioChannel channel, IAudioMixerService mixer, Func<int> usedTrackCount)
    {
        UnderlyingChannel = channel ?? throw new ArgumentNullException(nameof(channel));
        _mixer = mixer ?? throw new ArgumentNullException(nameof(mixer));
        _usedTrackCount = usedTrackCount;
        RefreshSidechainSources();
    }

    public IAudioChannel UnderlyingChannel { get; }

    public string Id => UnderlyingChannel.Id;

    public string Name
    {
        get => UnderlyingChannel.Name;
        set
        {
            if (UnderlyingChannel.Name == value) return;
            UnderlyingChannel.Name = value;
            _mixer.Save();
            OnPropertyChanged();
            OnPropertyChanged(nameof(ChannelLabel));
        }
    }

    public string ChannelLabel => UnderlyingChannel.Name;

    public AudioMonitoring Monitoring
    {
        get => UnderlyingChannel.Monitoring;
        set
        {
            if (UnderlyingChannel.Monitoring == value) return;
            UnderlyingChannel.Monitoring = value;
            _mixer.Save();
            OnPropertyChanged();
        }
    }

    public double SyncOffsetSeconds
    {
        get => UnderlyingChannel.SyncOffsetSeconds;
        set
        {
            // NaN and infinities are ignored. Because the comparison happens after the float cast,
            // a value that rounds to the stored float does not save again.
            if (!double.IsFinite(value) || UnderlyingChannel.SyncOffsetSeconds == (float)value) return;
            UnderlyingChannel.SyncOffsetSeconds = (float)value;
            _mixer.Save();
            OnPropertyChanged();
        }
    }

    public bool IsUnavailable => !UnderlyingChannel.IsAvailable;

    public bool IsSystemAudioUnavailable => IsUnavailable && UnderlyingChannel.Kind == AudioChannelKind.DesktopAudio;

    public static IReadOnlyList<AudioMonitoring> MonitoringValues { get; } =
        [AudioMonitoring.Off, AudioMonitoring.MonitorOnly, AudioMonitoring.MonitorAndOutput];

    public static IReadOnlyList<AudioInputChannelMode> InputChannelModeValues { get; } =
        [AudioInputChannelMode.Stereo, AudioInputChannelMode.Input1Mono, AudioInputChannelMode.Input2Mono, AudioInputChannelMode.MixMono];

    /// <summary>Only a microphone has an input mode.</summary>
    public bool ShowInputChannelMode => UnderlyingChannel is MicrophoneAudioChannel;

    public AudioInputChannelMode InputChannelMode
    {
        // Non-microphone channels report Mono, a value not in InputChannelModeValues, and
        // ShowInputChannelMode hides the control for them.
        get => (UnderlyingChannel as MicrophoneAudioChannel)?.InputChannelMode ?? AudioInputChannelMode.Mono;
        set
        {
            // Writes to a non-microphone channel are ignored.
            if (UnderlyingChannel is not MicrophoneAudioChannel microphone || microphone.InputChannelMode == value) return;
            microphone.InputChannelMode = value;
            _mixer.Save();
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The channel's Filters collection; the helpers below edit it through this property and then
    /// save.
    /// </summary>
    public ObservableCollection<IAudioFilter> FilterChain => UnderlyingChannel.Filters;

    /// <summary>The six recording tracks, each a bit of the source's track mask.</summary>
    public IReadOnlyList<AudioTrackSlotViewModel> TrackSlots =>
        field ??= [.. Enumerable.Range(0, 6).Select(i => new AudioTrackSlotViewModel(UnderlyingChannel, i, _mixer.Save, _usedTrackCount))];

    /// <summary>The other sources a ducking compressor can follow.</summary>
    public ObservableCollection<AudioSidechainSourceOption> SidechainSources { get; } = [];

    /// <summary>
    /// False when the mixer has no other channel.
    /// </summary>
    public bool CanAddDuckingCompressor => SidechainSources.Count > 0;

    public float DisplayPeakLDb => ToDb(UnderlyingChannel.CurrentLevel.PeakL);

    public float DisplayPeakRDb => ToDb(UnderlyingChannel.CurrentLevel.PeakR);

    /// <summary>The highest level of the last 1.5 seconds, read as the meter polls it.</summary>
    public float PeakHoldLDb => Hold(ref _holdL, DisplayPeakLDb);

    /// <summary>
    /// Reading these getters updates the hold, so the value depends on when the meter polls.
    /// </summary>
    public float PeakHoldRDb => Hold(ref _holdR, DisplayPeakRDb);

    public void AddGainFilter() => Add(new GainFilter());

    public void AddNoiseGateFilter(float openThresholdDb, float closeThresholdDb) => Add(new NoiseGateFilter
    {
        OpenThresholdDb = openThresholdDb,
        CloseThresholdDb = closeThresholdDb,
    });

    public void AddCompressorFilter(float thresholdDb, float ratio, int attackMs, int releaseMs, float makeupDb) => Add(new CompressorFilter
    {
        ThresholdDb = thresholdDb,
        Ratio = ratio,
        AttackTimeMs = attackMs,
        ReleaseTimeMs = releaseMs,
        OutputGainDb = makeupDb,
    });

    /// <summary>A compressor keyed on the first other source, so this one dips while that one sounds.</summary>
    public void AddDuckingCompressor()
    {
        if (!CanAddDuckingCompressor) return;
        // The compressor follows the first other source in mixer order, and only its sidechain is
        // set.
        Add(new CompressorFilter { SidechainSourceId = SidechainSources[0].Id });
    }

    public void AddThreeBandEqFilter(float lowDb, float midDb, float highDb) => Add(new ThreeBandEqFilter
    {
        LowGainDb = lowDb,
        MidGainDb = midDb,
        HighGainDb = highDb,
    });

    public void AddDenoiseFilter() => Add(new DenoiseFilter(DenoiseBackendKind.Auto));

    public void MoveFilterUp(IAudioFilter filter) => Move(filter, -1);

    public void MoveFilterDown(IAudioFilter filter) => Move(filter, +1);

    public void RemoveFilter(IAudioFilter filter)
    {
        // A filter not in the chain is left alone and not disposed. A removed one is disposed
        // before saving.
        if (!FilterChain.Remove(filter)) return;
        filter.Dispose();
        _mixer.Save();
    }

    /// <summary>Rebuilds the sidechain choices from the mixer's current sources.</summary>
    internal void RefreshSidechainSources()
    {
        SidechainSources.Clear();
        // Every mixer channel except this one, compared by ordinal Id, becomes an option.
        foreach (var channel in _mixer.Channels)
            if (!string.Equals(channel.Id, Id, StringComparison.Ordinal))
                SidechainSources.Add(new AudioSidechainSourceOption(channel.Id, channel.Name));
        OnPropertyChanged(nameof(CanAddDuckingCompressor));
    }

    private void Add(IAudioFilter filter)
    {
        FilterChain.Add(filter);
        _mixer.Save();
    }

    private void Move(IAudioFilter filter, int step)
    {
        var index = FilterChain.IndexOf(filter);
        var target = index + step;
        // Moves past either end are ignored. Index 0 with step -1 gives target -1 and returns, and
        // an unknown filter gives index -1.
        if (index < 0 || target < 0 || target >= FilterChain.Count) return;
        FilterChain.Move(index, target);
        _mixer.Save();
    }

    /// <summary>
    /// Takes 20·log10 of the linear peak: 1.0 gives 0 dB, 0.5 about -6 dB, and 0.0005 about -66,
    /// clamped to -60. Zero, negative or non-finite peaks read -60.
    /// </summary>
    private static float ToDb(float peak) =>
        peak > 0 && float.IsFinite(peak) ? Math.Max(MeterFloorDb, 20f * MathF.Log10(peak)) : MeterFloorDb;

    private static float Hold(ref (float Db, DateTime At) hold, float current)
    {
        var now = DateTime.UtcNow;
        // A reading at or above the hold replaces it, and a lower one replaces it only once the
        // hold is older than 1.5 s. Holding -3 dB, a -10 dB reading one second later returns -3,
        // and two seconds later -10.
        if (current >= hold.Db || now - hold.At > PeakHoldTime) hold = (current, now);
        return hold.Db;
    }
}

/// <summary>A source a ducking compressor can listen to.</summary>
public sealed record AudioSidechainSourceOption(string Id, string Name)
{
    /// <summary>
    /// Lets controls that show an item's text display the channel name.
    /// </summary>
    public override string ToString() => Name;
}
