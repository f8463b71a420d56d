using System.ComponentModel;
using CallaVia.Studio.Audio.Filters;
using CallaVia.Studio.Domain.Audio;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Audio.Channels;

/// <summary>
/// Базовый класс для каналов звука. Concrete-наследники (DesktopAudioChannel,
/// MicrophoneAudioChannel, CameraAudioChannel, ElementAudioChannel) выставляют свои
/// тип, семантику IsRemovable и factory для recording-engine consumer'а.
/// </summary>
public abstract class AudioChannelBase : IAudioChannel, INotifyPropertyChanged
{
    // ---- Immutable identity -------------------------------------------------

    public string Id { get; }

    public AudioDevice Device { get; protected set; }

    /// <summary>
    /// Fixed at construction; falls back to the device path when no explicit id is given.
    /// SetResolvedDevice rejects any device whose path differs from it.
    /// </summary>
    internal string PersistentDeviceId { get; }

    // ---- UI-кнопки ----------------------------------------------------------

    private string _name;
    public string Name
    {
        get => _name;
        set => SetField(ref _name, value);
    }

    /// <summary>
    /// Linear amplitude multiplier. 1 keeps the source level, values above 1 amplify, and 0 mutes.
    /// </summary>
    private float _volume = 1f;
    public virtual float Volume
    {
        get => _volume;
        set => SetField(ref _volume,
            AudioValueValidation.RequireLinearGain(value, nameof(Volume)));
    }

    private bool _muted;
    public virtual bool Muted
    {
        get => _muted;
        set => SetField(ref _muted, value);
    }

    /// <summary>
    /// Monitoring is a view of AudioRouting, so setting it replaces the routing and raises
    /// AudioRouting, AudioTrackMask and Monitoring together.
    /// </summary>
    public virtual AudioMonitoring Monitoring
    {
        get => AudioRouting.MonitoringMode;
        set => AudioRouting = AudioRouting.WithLegacyMonitoring(value);
    }

    /// <summary>
    /// Canonical multi-destination routing policy. Never null.
    /// </summary>
    private AudioSourceRouting _audioRouting = AudioSourceRouting.CreateDefault();
    public virtual AudioSourceRouting AudioRouting
    {
        get => _audioRouting;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            // Content comparison, not reference comparison, so assigning an equal routing raises
            // no events.
            if (_audioRouting.ContentEquals(value)) return;
            _audioRouting = value;
            RaisePropertyChanged(nameof(AudioRouting));
            // AudioTrackMask and Monitoring are derived from the routing, so listeners of those
            // properties are told as well.
            RaisePropertyChanged(nameof(AudioTrackMask));
            RaisePropertyChanged(nameof(Monitoring));
        }
    }

    /// <summary>Legacy v2 subset of <see cref="AudioRouting"/>.</summary>
    public virtual byte AudioTrackMask
    {
        // Derived from AudioRouting; setting it rebuilds the routing rather than storing a
        // separate mask.
        get => AudioRouting.GetLegacyTrackMask();
        set => AudioRouting = AudioRouting.WithLegacyTrackMask(value);
    }

    // ---- Type + capabilities ------------------------------------------------

    public abstract AudioChannelKind Kind { get; }

    public abstract bool IsRemovable { get; }

    // ---- Sync ---------------------------------------------------------------

    private float _syncOffsetSeconds;
    public virtual float SyncOffsetSeconds
    {
        get => _syncOffsetSeconds;
        // Non-finite offsets are rejected before storing, so the field stays finite.
        set => SetField(ref _syncOffsetSeconds,
            AudioValueValidation.RequireFiniteSeconds(value, nameof(SyncOffsetSeconds)));
    }

    // ---- IsAvailable --------------------------------------------------------

    private bool _isAvailable;
    public bool IsAvailable
    {
        get => _isAvailable;
        // Only the assembly can change availability; subclasses set it as capture handles start or
        // stop.
        internal set => SetField(ref _isAvailable, value);
    }

    public abstract SourcePeakLevel CurrentLevel { get; }

    public abstract IAudioProvider CreateRecordingProvider(string consumerName);

    protected AudioChannelBase(string id, string name, AudioDevice device,
        string persistentDeviceId = null)
    {
        Id = id;
        _name = name;
        Device = device;
        // When no persistent id is given and the device is null, the id stays null.
        PersistentDeviceId = persistentDeviceId ?? device?.Path;
    }

    protected void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propName = null) => NotifyChanged(propName);

    /// <summary>
    /// Ordered local-effect descriptors of this source.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<IAudioFilter> Filters { get; } = new();

    /// <summary>Dedicated analysis tap consumed by source-local sidechain gates.</summary>
    public AudioSidechainTap Sidechain { get; } = new();

    /// <summary>
    /// Keeps the sidechain tap's mute state in step with <see cref="Muted"/> before
    /// notifying listeners.
    /// </summary>
    private void NotifyChanged(string propName)
    {
        // The sidechain tap mirrors the mute flag so source-local gates see the same state as
        // listeners. It is updated before the event is raised.
        if (propName == nameof(Muted))
            Sidechain.SourceMuted = Muted;

        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
    }

    /// <summary>
    /// Persistent WASAPI id is immutable audible ownership. A refresh may update
    /// presentation metadata such as friendly name, but may never replace it with
    /// another endpoint without destroying and recreating the channel/owner.
    /// </summary>
    internal void SetResolvedDevice(AudioDevice device)
    {
        // A null device is accepted and clears the presentation device. A different endpoint path
        // throws, because identity is tied to the persisted id.
        if (device is not null
            && !string.Equals(PersistentDeviceId, device.Path, StringComparison.Ordinal))
            throw new InvalidOperationException(
                $"Endpoint '{device.Path}' does not match persisted endpoint '{PersistentDeviceId}'.");
        // Reference check only: the same instance raises nothing, while a new instance for the
        // same path still raises Device.
        if (ReferenceEquals(Device, device)) return;
        Device = device;
        RaisePropertyChanged(nameof(Device));
    }

    public event PropertyChangedEventHandler PropertyChanged;

    protected bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string propName = null)
    {
        // Returns false without notifying when the value is equal, so callers can tell whether
        // anything changed.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        NotifyChanged(propName);
        return true;
    }
}
