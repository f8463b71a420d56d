namespace CallaVia.Studio.Audio;

/// <summary>Pull source of interleaved float PCM.</summary>
public interface IAudioProvider
{
    /// <summary>True while the source delivers audio.</summary>
    bool IsActive { get; }

    /// <summary>Fills <paramref name="buffer"/> with interleaved samples and returns how many were written.</summary>
    int ReadSamples(Span<float> buffer, int sampleRate, int channels);
}

/// <summary>Provider that also reports per-packet timing for what it reads.</summary>
public interface IAudioProviderTimestamped : IAudioProvider
{
    AudioReadResult ReadSamples(Span<float> buffer, Span<AudioPacketTiming> packets, int sampleRate, int channels);
}

/// <summary>Timestamped provider backed by a buffer whose position it may report.</summary>
public interface IAudioBufferedProviderTimestamped : IAudioProviderTimestamped
{
    AudioBufferPositionStatus BufferPositionStatus { get; }
}

/// <summary>Reports, once, that the stream broke between reads.</summary>
public interface IAudioReadDiscontinuitySource
{
    bool TryConsumeReadDiscontinuity();
}

/// <summary>Provider that a new reader restarts, dropping what the previous reader left.</summary>
public interface IAudioReaderEpochSource
{
    void BeginReaderEpoch();
}

/// <summary>Provider whose output lags its input by a fixed number of frames.</summary>
public interface IAudioProviderLatency
{
    int LatencyFrames { get; }
}

/// <summary>Provider that can ask its reader to stop expecting continuous audio.</summary>
public interface IAudioProviderContinuationState
{
    bool IsContinuationSuspended { get; }
}

/// <summary>Counts of non-finite samples a processing chain replaced, and the filter resets that caused.</summary>
public interface IAudioNonFiniteReport
{
    long NonFiniteSamplesReplaced { get; }
    long FilterRecoveries { get; }
}

/// <summary>One running capture of an endpoint; each consumer reads its own copy of the stream.</summary>
public interface IAudioCaptureHandle : IDisposable
{
    bool IsRunning { get; }
    void Start();
    void Stop();
    IAudioProvider CreateConsumer(string consumerName);
}

/// <summary>Optional on a capture handle: reports that only part of the requested sources is captured.</summary>
public interface IAudioCaptureCoverage
{
    bool HasPartialCapture { get; }
}

/// <summary>Opens capture handles for endpoint identities.</summary>
public interface IAudioProviderFactory
{
    IAudioCaptureHandle CreateCaptureProvider(AudioEndpointIdentity identity);
    bool SupportsCaptureKind(AudioEndpointCaptureKind captureKind);
}

/// <summary>Lists input and output devices.</summary>
public interface IAudioDeviceEnumerator
{
    IReadOnlyList<AudioDevice> EnumerateInput();
    IReadOnlyList<AudioDevice> EnumerateOutput();
}

/// <summary>Finds the running instances of the applications whose audio may be captured.</summary>
public interface IApplicationAudioCatalog
{
    ApplicationAudioCatalogSnapshot ReadSnapshot(IReadOnlyList<string> watchedExecutablePaths);
}

/// <summary>Where the mixer's settings live; <see cref="Current"/> is edited in place and written by <see cref="Save"/>.</summary>
public interface IAudioMixerSettingsStore
{
    AudioMixerSettings Current { get; }
    void Save();
}
