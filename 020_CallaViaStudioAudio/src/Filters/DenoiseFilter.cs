using System;
using System.Threading;
using CallaVia.Studio.Audio.Denoise;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;

namespace CallaVia.Studio.Audio.Filters;

/// <summary>
/// Real-time noise suppression through a resolved backend. The backend's fixed frames are represented by
/// the adapter as a small sample stream, preserving block continuity across small render buffers.
/// </summary>
public sealed class DenoiseFilter : AudioFilterBase
{
    // Adapter-owned reserve for backends whose latency is not fixed. Backends from 0 to 3360 frames then
    // share one graph latency, so changing backends never shears a live mix.
    internal const int ModelLatencyReserveFrames = 3360;

    private readonly ConcurrentQueue<IAudioDenoiseBackend> _retiredPendingBackends = new();

    private IAudioDenoiseBackend _backend;
    private IAudioDenoiseBackend? _pendingBackend;
    private DenoiseBackendKind _backendKind;
    private volatile bool _rateUnsupported;
    private float _intensity = 1f;  // Mix of processed audio over latency-aligned dry: 1 = full suppression, 0 = transparent.

    private int _channels = -1;
    private int _blockSize;
    private int _blockFill;
    private int _historyPosition;
    private int _outputHead;
    private ParameterRamp _mix;
    private int _warmupFrames;
    private bool _backendRunning;
    private int _wetDelayFrames = ModelLatencyReserveFrames;
    private float[][] _block = Array.Empty<float[]>();
    private float[][] _dryBlock = Array.Empty<float[]>();
    private float[][] _dryHistory = Array.Empty<float[]>();
    private float[][] _wetHistory = Array.Empty<float[]>();
    private float[][] _output = Array.Empty<float[]>();

    /// <summary>Creates a filter over a resolved backend (resolution stays in the owning element).</summary>
    public DenoiseFilter(IAudioDenoiseBackend backend)
    {
        _backend = backend ?? throw new ArgumentNullException(nameof(backend));
        // Chooser value for this instance; a backend swapping its identity afterwards cannot change which option appears selected.
        _backendKind = DenoiseBackendKind.Auto;
        Subscribe(_backend);
    }

    /// <summary>
    /// Convenience over the registry: resolves the backend for <paramref name="kind"/> through
    /// <see cref="AudioDenoiseBackendRegistry"/>.
    /// </summary>
    public DenoiseFilter(DenoiseBackendKind kind)
    {
        _backendKind = kind;
        _backend = AudioDenoiseBackendRegistry.Resolve(kind);
        Subscribe(_backend);
    }

    public override string Kind => "denoise";
    public override string DisplayName => "Noise Suppression";

    /// <summary>One adapter block plus the shared model latency reserve.</summary>
    public override int LatencyFrames =>
        (_channels > 0 ? _blockSize : Volatile.Read(ref _backend).FrameSize)
        + ModelLatencyReserveFrames;

    /// <summary>The backend the chooser and meter should describe: the pending one while a swap brews,
    /// the running one otherwise.</summary>
    private IAudioDenoiseBackend DisplayedBackend =>
        Volatile.Read(ref _pendingBackend) ?? Volatile.Read(ref _backend);

    /// <summary>Runtime backend name for the chooser label; unlike the static <see cref="DenoiseBackendKind"/> name, this reflects what is actually loaded.</summary>
    public string BackendName => DisplayedBackend.Name;

    /// <summary>True while a deferred backend is still loading — the element shows a placeholder in this window.</summary>
    public bool IsLoading => DisplayedBackend is DeferredAudioDenoiseBackend { IsLoading: true };

    /// <summary>Why a deferred backend failed (its native runtime is absent), or null while it is healthy or still loading.</summary>
    public string? FailureReason => (DisplayedBackend as DeferredAudioDenoiseBackend)?.FailureReason;

    /// <summary>A backend was requested but never became ready — the card shows "Unavailable" and offers a retry.</summary>
    public bool IsUnavailable => BackendKind != DenoiseBackendKind.Auto && !IsLoading && !IsActive;

    /// <summary>Gates the "native backend active" status shown by the element (false for pass-through or a deferred backend that is not ready).</summary>
    public bool IsActive => DisplayedBackend is not DeferredAudioDenoiseBackend { IsReady: false } and not PassThroughDenoiseBackend;

    /// <summary>Bindable backend chooser value; selecting another value recreates only the backend (no filter restart).</summary>
    public DenoiseBackendKind BackendKind
    {
        get => _backendKind;
        set
        {
            if (!SetField(ref _backendKind, value)) return;
            ReloadBackend();
        }
    }

    /// <summary>
    /// Re-resolves the backend after it settles into an unavailable state — the action behind
    /// the Retry button. A loading backend is left alone.
    /// </summary>
    public void RetryBackend()
    {
        if (!IsUnavailable || IsLoading) return;
        ReloadBackend();
    }

    /// <summary>
    /// Resolves a fresh backend for the stored <see cref="BackendKind"/> and publishes it as
    /// pending. The audio thread takes it at its next gate. Never disposes the running backend;
    /// a superseded pending backend is retired and disposed on the audio thread.
    /// </summary>
    private void ReloadBackend()
    {
        var replacement = AudioDenoiseBackendRegistry.Resolve(_backendKind);
        Subscribe(replacement);
        // A pending backend that was superseded may still be read by the audio thread, so it is
        // queued for disposal there instead of being disposed on this thread.
        var superseded = Interlocked.Exchange(ref _pendingBackend, replacement);
        if (superseded is not null && !ReferenceEquals(superseded, replacement))
        {
            Unsubscribe(superseded);
            _retiredPendingBackends.Enqueue(superseded);
        }
        NotifyBackendStatus();
    }

    /// <summary>Dry/wet "noise suppression amount" 0..1 (1 = fully suppressed, 0 = dry passthrough); the UI exposes it as a percentage.</summary>
    public float Intensity
    {
        get => Volatile.Read(ref _intensity);
        set
        {
            // NaN fails both comparisons and passes through unclamped.
            var safe = value < 0 ? 0 : (value > 1 ? 1 : value);   // Clamp up front to keep the async path stable.
            if (Volatile.Read(ref _intensity) == safe) return;     // Skip when nothing changed; no point raising an equal-value event.
            Volatile.Write(ref _intensity, safe);
            RaisePropertyChanged();
        }
    }

    /// <summary>True when the render rate differs from the backend's model rate; such audio passes through unsuppressed. Set per block, read by the UI after render.</summary>
    public bool IsRateUnsupported => _rateUnsupported;

    public override void Process(Span<float> samples, int sampleRate, int channels)
    {
        if (channels <= 0) return;

        DrainRetiredPendingBackends();
        if (_channels > 0)
        {
            // Pending dimensions drive the rebuild: a queued replacement can bring a new frame size
            // while the running backend still lives.
            var pendingBackend = Volatile.Read(ref _pendingBackend);
            var observedBackend = pendingBackend ?? _backend;
            var observedFrame = observedBackend.FrameSize;
            // A deferred backend reports a pre-load default, so its placeholder window would otherwise
            // rebuild the adapter on every block. Only once ready is the frame size a settled fact.
            var observedReady = observedBackend is not DeferredAudioDenoiseBackend deferred || deferred.IsReady;
            // A frame size that differs from the adapter forces a rebuild. A pending backend is
            // swapped first so that EnsureAdapter configures the new one.
            if (observedReady && observedFrame != _blockSize)
            {
                Trace.TraceWarning($"[DenoiseFilter] Backend frame {observedFrame} differs from {_blockSize}; rebuilding the adapter");
                if (pendingBackend is not null) SwapBackend();
                _channels = -1;
            }
        }

        EnsureAdapter(channels);
        _rateUnsupported = sampleRate != _backend.ModelSampleRate;

        var frames = samples.Length / channels;
        // The output ring is one frame longer than a block. A block written at the next read head
        // is therefore not overwritten before every frame has been read.
        var outputFrames = _blockSize + 1;
        for (var frame = 0; frame < frames; frame++)
        {
            var direct = frame * channels;
            for (var channel = 0; channel < channels; channel++)
                _block[channel][_blockFill] = samples[direct + channel];

            // A full block is processed before the current frame is read out, so output runs
            // exactly one block behind input, which matches LatencyFrames.
            if (++_blockFill == _blockSize)
            {
                ProcessBlock(sampleRate);
                _blockFill = 0;
            }

            for (var channel = 0; channel < channels; channel++)
                samples[direct + channel] = _output[channel][_outputHead];

            _outputHead = _outputHead + 1 == outputFrames ? 0 : _outputHead + 1;
        }
    }

    public override void Reset()
    {
        if (_channels > 0) ClearAdapter();
        _backend.Reset();
        // A pending backend is configured when it is swapped in, not here.
    }

    public override void Dispose()
    {
        Unsubscribe(_backend);
        _backend.Dispose();
        var superseded = Interlocked.Exchange(ref _pendingBackend, null);
        if (superseded is not null && !ReferenceEquals(superseded, _backend))
        {
            Unsubscribe(superseded);
            superseded.Dispose();
        }
        DrainRetiredPendingBackends();
    }

    private void ProcessBlock(int sampleRate)
    {
        var active = BeginBlock(sampleRate, out var wantWet);
        var processed = false;

        for (var channel = 0; channel < _channels; channel++)
            _block[channel].AsSpan(0, _blockSize).CopyTo(_dryBlock[channel]);
        if (active)
        {
            for (var channel = 0; channel < _channels; channel++)
                _backend.ProcessFrame(_block[channel].AsSpan(0, _blockSize), channel);
            processed = !IsBackendFailed();
            if (!processed)
            {
                _backendRunning = false;
            }
            else if (_warmupFrames > 0)
            {
                _warmupFrames = Math.Max(0, _warmupFrames - _blockSize);
            }
        }

        // The history rings hold reserve + 1 slots. Reading the slot after the write slot gives a
        // delay of exactly ModelLatencyReserveFrames frames.
        var longDelay = ModelLatencyReserveFrames + 1;
        // The dry path is delayed by the reserve, and the wet path by the reserve minus the
        // backend latency. Bypassed wet reads dry this much earlier, so both paths stay aligned.
        var alignmentDelay = ModelLatencyReserveFrames - _wetDelayFrames;
        var outputFrames = _blockSize + 1;
        var readHead = _outputHead + 1 == outputFrames ? 0 : _outputHead + 1;
        for (var frame = 0; frame < _blockSize; frame++)
        {
            var mix = _mix.Next();
            var write = _historyPosition;
            var read = write + 1 == longDelay ? 0 : write + 1;
            var wetRead = write - _wetDelayFrames;
            if (wetRead < 0) wetRead += longDelay;
            var dryRead = write - alignmentDelay;
            if (dryRead < 0) dryRead += longDelay;

            for (var channel = 0; channel < _channels; channel++)
            {
                var drySamples = _dryHistory[channel];
                var wetSamples = _wetHistory[channel];
                drySamples[write] = _dryBlock[channel][frame];
                // When the backend fails, the wet history is filled with time-aligned dry audio,
                // so the mix crossfades without a jump or doubled echo.
                wetSamples[write] = processed ? _block[channel][frame] : drySamples[dryRead];
                var dry = drySamples[read];
                var suppressed = wetSamples[wetRead];
                // Linear dry/wet crossfade: a mix of 0 outputs pure delayed dry, and 1 outputs
                // pure suppressed audio.
                _output[channel][readHead] = dry + (suppressed - dry) * mix;
            }

            _historyPosition = read;
            readHead = readHead + 1 == outputFrames ? 0 : readHead + 1;
        }

        // The backend stops only once the ramp has fully settled at zero; stopping earlier would
        // cut off the fade-out.
        if (!wantWet && _mix is { IsSteady: true, Target: 0f })
            _backendRunning = false;
    }

    private bool BeginBlock(int sampleRate, out bool wantWet)
    {
        // A pending backend is promoted only while the mix rests at zero, so nothing audible reads the swap.
        var inert = _mix.IsSteady && _mix.Target == 0f;
        if (Volatile.Read(ref _pendingBackend) is not null && inert) SwapBackend();
        var hasPending = Volatile.Read(ref _pendingBackend) != null;

        // Zero intensity is transparent, so it skips the DSP exactly like a disabled filter.
        var usable = !_rateUnsupported
            && !IsBackendFailed();
        var intensity = Intensity;
        // While a swap is pending, wet is not wanted; the mix fades to zero, which makes the swap
        // possible.
        wantWet = usable && !hasPending && Enabled && intensity > 0f;
        // An active backend keeps running while the mix is still fading out, even after wet is no
        // longer wanted.
        var active = usable && (wantWet || !inert);

        if (active && !_backendRunning)
        {
            _backendRunning = true;
            _wetDelayFrames = WetDelayFor(_backend);
            // After a (re)start, the wet history holds no valid output for one reserve's worth of
            // frames. The mix is kept from rising until warmup reaches 0.
            _warmupFrames = ModelLatencyReserveFrames;
        }

        // During warmup the mix target is frozen unless wet is unwanted, so a fade-out is never
        // delayed.
        if (_warmupFrames == 0 || !wantWet)
            _mix.Follow(wantWet ? intensity : 0f, ParameterRamp.FramesFor(sampleRate));
        return active;
    }

    /// <summary>A deferred backend that is not ready (still loading or failed to load) produces no usable output.</summary>
    private bool IsBackendFailed() => _backend is DeferredAudioDenoiseBackend { IsReady: false };

    /// <summary>Promotes the pending backend: disposes the superseded one and configures the replacement when its frame size matches.</summary>
    private void SwapBackend()
    {
        var replacement = Volatile.Read(ref _pendingBackend);
        // The compare-exchange ensures that only the pending backend observed here is taken; a
        // replacement published concurrently stays pending.
        if (replacement is null || Interlocked.CompareExchange(ref _pendingBackend, null, replacement) != replacement) return;
        var outgoing = _backend;
        Volatile.Write(ref _backend, replacement);
        if (!ReferenceEquals(outgoing, replacement))
        {
            Unsubscribe(outgoing);
            outgoing.Dispose();
        }
        var frame = replacement.FrameSize;
        // When the frame size differs, configuration is left to EnsureAdapter after the rebuild in
        // Process.
        if (_channels > 0 && frame == _blockSize) replacement.Configure(_channels);
        _backendRunning = false;
    }

    /// <summary>Adapter wet delay for a backend: the shared reserve minus its own algorithmic latency, so every backend lines up with the dry path.</summary>
    private static int WetDelayFor(IAudioDenoiseBackend backend)
    {
        var latency = backend.AlgorithmicLatencyFrames;
        // Latency outside 0..reserve would give a negative or oversized delay into the history
        // rings, so it is rejected.
        if (latency < 0 || latency > ModelLatencyReserveFrames)
            throw new NotSupportedException($"Backend {backend.Name} latency {latency} exceeds the {ModelLatencyReserveFrames}-frame reserve");
        return ModelLatencyReserveFrames - latency;
    }

    private void EnsureAdapter(int channels)
    {
        if (_channels == channels) return;

        // Changing the channel count reallocates every buffer and clears the ring state. The first
        // block after a change therefore starts from silence.
        _backend.Configure(channels);
        _channels = channels;
        _blockSize = _backend.FrameSize;
        _block = NewChannelBuffers(channels, _blockSize);
        _dryBlock = NewChannelBuffers(channels, _blockSize);
        _dryHistory = NewChannelBuffers(channels, ModelLatencyReserveFrames + 1);
        _wetHistory = NewChannelBuffers(channels, ModelLatencyReserveFrames + 1);
        _output = NewChannelBuffers(channels, _blockSize + 1);
        ClearAdapter();
    }

    private void ClearAdapter()
    {
        foreach (var channel in _block) Array.Clear(channel);
        foreach (var channel in _dryBlock) Array.Clear(channel);
        foreach (var channel in _dryHistory) Array.Clear(channel);
        foreach (var channel in _wetHistory) Array.Clear(channel);
        foreach (var channel in _output) Array.Clear(channel);
        _blockFill = 0;
        _historyPosition = 0;
        _outputHead = 0;
        _mix = default;
        _backendRunning = false;
        _warmupFrames = 0;
    }

    private static float[][] NewChannelBuffers(int channels, int length)
    {
        var buffers = new float[channels][];
        for (var channel = 0; channel < channels; channel++) buffers[channel] = new float[length];
        return buffers;
    }

    private void DrainRetiredPendingBackends()
    {
        while (_retiredPendingBackends.TryDequeue(out var backend))
        {
            // The backend that is currently running is never disposed here.
            if (!ReferenceEquals(backend, _backend)) backend.Dispose();
        }
    }

    private void Subscribe(IAudioDenoiseBackend backend)
    {
        if (backend is INotifyPropertyChanged changed)
            changed.PropertyChanged += OnBackendStatusChanged;
    }

    private void Unsubscribe(IAudioDenoiseBackend backend)
    {
        if (backend is INotifyPropertyChanged changed)
            changed.PropertyChanged -= OnBackendStatusChanged;
    }

    private void OnBackendStatusChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (ReferenceEquals(sender, DisplayedBackend)) NotifyBackendStatus();
    }

    private void NotifyBackendStatus()
    {
        RaisePropertyChanged(nameof(BackendName));
        RaisePropertyChanged(nameof(IsActive));
        RaisePropertyChanged(nameof(IsLoading));
        RaisePropertyChanged(nameof(IsUnavailable));
        RaisePropertyChanged(nameof(FailureReason));
    }

    /// <summary>Every backend kind, for a chooser.</summary>
    public static DenoiseBackendKind[] BackendKinds { get; } = Enum.GetValues<DenoiseBackendKind>().Distinct().ToArray();
}
