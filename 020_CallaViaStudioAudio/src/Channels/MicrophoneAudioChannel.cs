/*
 * Captures an input endpoint and wraps each consumer in InputChannelMapper, so stereo reads are
 * rewritten according to InputChannelMode. Detection spans threads: the reading thread calls
 * MapStereo, which feeds the current InputChannelDetection. Once that detection has seen enough
 * signal, it posts CompleteDetection to the owner context. CompleteDetection clears the detection
 * only if it is still current and switches the mode only from Mono.
 */
namespace CallaVia.Studio.Audio.Channels;

/// <summary>
/// Input-endpoint source. <see cref="InputChannelMode"/> picks which device inputs become the
/// channel's signal; a newly added microphone may detect that only one input carries sound.
/// </summary>
public sealed class MicrophoneAudioChannel : CaptureAudioChannel
{
    /// <summary>An input quieter than this fraction (-40 dB) of the other one counts as unused.</summary>
    private const float UnusedInputRatio = 0.01f;
    /// <summary>
    /// A frame whose two inputs are both below this level counts as silence: it neither adds to
    /// DetectionFrames nor raises a peak.
    /// </summary>
    private const float SignalThreshold = 0.001f;
    /// <summary>Frames carrying signal that detection waits for before it decides.</summary>
    private const int DetectionFrames = 48000;

    private AudioInputChannelMode _inputChannelMode;
    /// <summary>
    /// Accessed with Volatile and Interlocked because the reading thread observes it while other
    /// threads start, cancel or complete detection.
    /// </summary>
    private InputChannelDetection? _detection;

    public MicrophoneAudioChannel(string id, string name, AudioDevice device,
        IAudioCaptureHandle handle = null, string persistentDeviceId = null)
        : base(id, name, device, handle, persistentDeviceId) { }

    public override AudioChannelKind Kind => AudioChannelKind.Microphone;

    /// <summary>
    /// Without a persistent device id the channel has no capture identity.
    /// </summary>
    internal override AudioEndpointIdentity? CaptureIdentity =>
        string.IsNullOrEmpty(PersistentDeviceId)
            ? null
            : new(PersistentDeviceId, AudioEndpointCaptureKind.Input);

    public AudioInputChannelMode InputChannelMode
    {
        get => _inputChannelMode;
        set => SetField(ref _inputChannelMode, value);
    }

    /// <summary>
    /// Watches the next reads for an unused input; when one is found while the mode is still the
    /// default, the mode switches to the used input on <paramref name="owner"/> and
    /// <paramref name="detected"/> runs there.
    /// </summary>
    internal void BeginAutomaticInputChannelDetection(SynchronizationContext owner, Action detected) =>
        Volatile.Write(ref _detection, new InputChannelDetection(this, owner, detected));

    public void CancelAutomaticInputChannelDetection() => Volatile.Write(ref _detection, null);

    /// <summary>
    /// Wraps the raw consumer so every read passes through MapStereo.
    /// </summary>
    protected override IAudioProvider MapConsumer(IAudioProvider raw) => new InputChannelMapper(this, raw);

    private void CompleteDetection(InputChannelDetection detection, AudioInputChannelMode? mode, Action detected)
    {
        // Clears the detection only if this instance is still current, so a cancelled or replaced
        // detection ends here without effect.
        if (Interlocked.CompareExchange(ref _detection, null, detection) != detection) return;
        // A null mode (both inputs carry sound) or a mode already changed away from Mono leaves
        // the mode alone and skips the callback.
        if (mode is not { } detectedMode || InputChannelMode != AudioInputChannelMode.Mono) return;
        InputChannelMode = detectedMode;
        detected();
    }

    /// <summary>Applies the input mode to interleaved stereo reads.</summary>
    private void MapStereo(Span<float> samples)
    {
        Volatile.Read(ref _detection)?.Observe(samples);
        // The mode is read once per block, so a change during the loop cannot mix two mappings.
        var mode = _inputChannelMode;
        if (mode is AudioInputChannelMode.Mono or AudioInputChannelMode.Stereo) return;
        // Walks left/right pairs and leaves a trailing odd sample as is. With left 0.4 and right
        // 0.2, Input1Mono writes 0.4 to both, Input2Mono writes 0.2 and MixMono writes 0.3.
        for (var i = 0; i + 1 < samples.Length; i += 2)
        {
            var value = mode switch
            {
                AudioInputChannelMode.Input1Mono => samples[i],
                AudioInputChannelMode.Input2Mono => samples[i + 1],
                _ => (samples[i] + samples[i + 1]) * 0.5f,
            };
            samples[i] = value;
            samples[i + 1] = value;
        }
    }

    private sealed class InputChannelDetection(
        MicrophoneAudioChannel channel, SynchronizationContext owner, Action detected)
    {
        private float _peakLeft, _peakRight;
        private int _signalFrames;
        private int _posted;

        internal void Observe(ReadOnlySpan<float> samples)
        {
            for (var i = 0; i + 1 < samples.Length; i += 2)
            {
                float left = Math.Abs(samples[i]), right = Math.Abs(samples[i + 1]);
                if (Math.Max(left, right) < SignalThreshold) continue;
                _peakLeft = Math.Max(_peakLeft, left);
                _peakRight = Math.Max(_peakRight, right);
                _signalFrames++;
            }

            // Decides once: the counter must reach DetectionFrames (one second of signal at 48
            // kHz), and the exchange lets only the first call past.
            if (_signalFrames < DetectionFrames || Interlocked.Exchange(ref _posted, 1) != 0) return;
            // An input is unused when its peak is under 1% of the other's. Peaks of 0.5 left and
            // 0.004 right give Input1Mono, since 0.004 < 0.005.
            AudioInputChannelMode? mode = _peakRight < _peakLeft * UnusedInputRatio ? AudioInputChannelMode.Input1Mono
                : _peakLeft < _peakRight * UnusedInputRatio ? AudioInputChannelMode.Input2Mono
                : null;
            // Posting makes CompleteDetection, which sets the mode and invokes the callback, run
            // on the owner context rather than the reading thread.
            owner.Post(_ => channel.CompleteDetection(this, mode, detected), null);
        }
    }

    private sealed class InputChannelMapper(MicrophoneAudioChannel channel, IAudioProvider inner) :
        IAudioBufferedProviderTimestamped, IAudioReadDiscontinuitySource, IAudioReaderEpochSource,
        IAudioProviderContinuationState, IDisposable
    {
        public bool IsActive => inner.IsActive;

        /// <summary>
        /// Optional capabilities of the inner provider are forwarded, falling back to Unavailable,
        /// false or a no-op when it lacks them.
        /// </summary>
        public AudioBufferPositionStatus BufferPositionStatus =>
            (inner as IAudioBufferedProviderTimestamped)?.BufferPositionStatus ?? AudioBufferPositionStatus.Unavailable;

        public bool IsContinuationSuspended => (inner as IAudioProviderContinuationState)?.IsContinuationSuspended == true;

        public int ReadSamples(Span<float> buffer, int sampleRate, int channels)
        {
            var read = inner.ReadSamples(buffer, sampleRate, channels);
            // Only two-channel reads are remapped, and only over the samples actually returned.
            if (read > 0 && channels == 2) channel.MapStereo(buffer[..read]);
            return read;
        }

        public AudioReadResult ReadSamples(Span<float> buffer, Span<AudioPacketTiming> packets, int sampleRate, int channels)
        {
            // An untimestamped inner provider is read plainly and reports zero packets.
            if (inner is not IAudioProviderTimestamped timestamped)
                return new AudioReadResult(ReadSamples(buffer, sampleRate, channels), 0);
            var result = timestamped.ReadSamples(buffer, packets, sampleRate, channels);
            if (result.InterleavedSampleCount > 0 && channels == 2)
                channel.MapStereo(buffer[..result.InterleavedSampleCount]);
            return result;
        }

        public bool TryConsumeReadDiscontinuity() =>
            (inner as IAudioReadDiscontinuitySource)?.TryConsumeReadDiscontinuity() == true;

        public void BeginReaderEpoch() => (inner as IAudioReaderEpochSource)?.BeginReaderEpoch();

        public void Dispose() => (inner as IDisposable)?.Dispose();
    }
}
