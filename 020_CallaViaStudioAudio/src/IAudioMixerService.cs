using System.Collections.Specialized;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Audio;

/// <summary>The mixer's roster of channels, its master settings and monitoring output.</summary>
public interface IAudioMixerService
{
    IReadOnlyList<IAudioChannel> Channels { get; }
    event NotifyCollectionChangedEventHandler? ChannelsChanged;
    event Action<IAudioChannel>? ChannelRemoving;
    float MasterVolume { get; set; }
    float MasterSyncOffsetSeconds { get; set; }
    int SampleRate { get; set; }
    string? MonitoringDeviceId { get; set; }
    event Action? MonitoringDeviceChanged;
    bool SupportsSystemAudio { get; }
    IAudioChannel AddMicrophone(AudioDevice device);
    IAudioChannel AddDesktopAudio(AudioDevice device);
    Task<IAudioChannel> AddMicrophoneAsync(AudioDevice device, CancellationToken ct = default);
    Task<IAudioChannel> AddDesktopAudioAsync(AudioDevice device, CancellationToken ct = default);
    Task<IAudioChannel> AddSystemAudioAsync(string name, CancellationToken ct = default);
    void RemoveChannel(string channelId);
    IAudioChannel RegisterElementChannel(object sceneElement);
    void UnregisterElementChannel(SceneElement expectedOwner);
    IReadOnlyList<IAudioChannel> GetActiveAudioChannels();
    IReadOnlyList<IAudioChannel> GetActiveStandaloneChannels();
    void Save();
}

/// <summary>Tells listeners when the master fader moves.</summary>
public interface IAudioMixerMasterVolumeNotifier
{
    event Action<float>? MasterVolumeChanged;
}

/// <summary>Program-bus switches: limiter, program monitoring and the loudness window.</summary>
public interface IAudioMixerMasterBus
{
    bool ProgramLimiterEnabled { get; set; }
    bool MonitorProgram { get; set; }
    event Action<bool>? ProgramLimiterEnabledChanged;
    event Action<bool>? MonitorProgramChanged;
    event Action? ProgramLoudnessResetRequested;
    void ResetProgramLoudness();
}

/// <summary>Routes each scene element's audio through its channel's effect chain.</summary>
public interface IElementAudioChains
{
    IAudioProvider? Resolve(SceneElement element, IAudioProvider? raw);
    void ReleaseRetired();
}

/// <summary>Camera microphones that join and leave the mixer with their cameras.</summary>
public interface ICameraAudioChannels
{
    IAudioChannel Register(string deviceId, string name, IAudioCaptureHandle handle);
    void Unregister(string deviceId);
}

/// <summary>Capture of single applications' audio.</summary>
public interface IApplicationAudioMixer
{
    bool SupportsApplicationAudio { get; }
    Task<ApplicationAudioCatalogSnapshot> GetApplicationsAsync(CancellationToken cancellationToken = default);
    Task<IAudioChannel> AddApplicationAudioAsync(string executablePath, string name, CancellationToken cancellationToken = default);
}
