/*
 * Owns one PCM capture source that must be stopped when passed in, starts it, and copies each
 * callback's interleaved 48 kHz stereo samples into the ring buffer of every connected consumer.
 * Consumers read under their own gate and get one timing record per read with Missing status,
 * because the source supplies no clock. Generation changes, overflows, flushes and pauses mark
 * that record as a discontinuity. The source's Generation is checked on push and before and after
 * each read, so samples from an older generation are never returned. If disposing the source
 * throws, the session is kept in a static set and a later Dispose can retry.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.MediaPlayer;

namespace CallaVia.Studio.Engine.Components.Audio;

/// <summary>
/// Live microphone subscriber over a 48 kHz/stereo PCM source. It copies
/// decoded samples and exposes no receive payload memory.
/// </summary>
public sealed class PcmAudioCaptureSession : IAudioCaptureSession
{
    private const int SampleRate = 48_000;
    private const int Channels = 2;

    private readonly IAudioCaptureSource _source;
    /// <summary>
    /// _lifecycleGate serializes start, volume changes and disposal; _consumersLock guards only the
    /// swap of the consumer array.
    /// </summary>
    private readonly Lock _lifecycleGate = new();
    private readonly Lock _consumersLock = new();
    private PcmAudioConsumer[] _consumers = [];
    private static readonly Lock RetainedGate = new();
    /// <summary>
    /// Sessions whose source teardown threw stay referenced here until a later Dispose succeeds and
    /// removes them.
    /// </summary>
    private static readonly HashSet<PcmAudioCaptureSession> RetainedOwners = [];
    /// <summary>
    /// _closing marks the start of teardown and stops callbacks, volume changes and new connects;
    /// _disposed is set only once teardown finishes, so a failed Dispose can be repeated.
    /// </summary>
    private volatile bool _closing;
    private volatile bool _disposed;
    private long _droppedSamples;

    public PcmAudioCaptureSession(AudioEndpointIdentity identity, IAudioCaptureSource source, double volume = 1d)
    {
        AudioEndpointIdentity.ThrowIfInvalid(identity);
        ArgumentNullException.ThrowIfNull(source);
        Identity = identity;
        _source = source;
        // The session needs exclusive ownership of a stopped source, so the source is never
        // started twice or shared with another subscriber; a running source is refused untouched.
        if (_source.IsCapturing) throw new InvalidOperationException("PCM session requires a stopped capture source.");
        try
        {
            _source.Volume = volume;
            _source.SamplesReady += OnSamplesReady;
            _source.Start();
        }
        catch (Exception startup)
        {
            // Set before cleanup so any callback racing the failed start is ignored by
            // OnSamplesReady.
            _closing = true;
            try
            {
                _source.Dispose();
            }
            catch (Exception cleanup)
            {
                // Preserve the original start error and retain this unshared source owner until
                // its native callback queue can be drained by a future explicit disposal.
                RetainOwner(cleanup);
                // The session travels inside the exception so the caller can keep it and call
                // Dispose again later.
                throw new StartupCleanupException(this, startup, cleanup);
            }

            // Only after a clean dispose is the handler removed and the session marked disposed;
            // the original start error is then rethrown.
            _source.SamplesReady -= OnSamplesReady;
            _disposed = true;
            throw;
        }
    }

    public AudioEndpointIdentity Identity { get; }
    /// <summary>
    /// Reports false once teardown begins, even if the source still reports that it is capturing.
    /// </summary>
    public bool IsActive => !_closing && _source.IsCapturing;
    public Exception? Failure => _source.Failure;
    public long DroppedSamples => Interlocked.Read(ref _droppedSamples);

    public double Volume
    {
        get => _source.Volume;
        set
        {
            using var lifecycle = _lifecycleGate.EnterScope();
            ObjectDisposedException.ThrowIf(_closing, this);
            _source.Volume = value;
        }
    }

    internal void EnsureStarted()
    {
        using var lifecycle = _lifecycleGate.EnterScope();
        ObjectDisposedException.ThrowIf(_closing, this);
        // Lets the registry restart a source that stopped while the session was shared; a running
        // source is left alone.
        if (!_source.IsCapturing) _source.Start();
    }

    public IAudioConsumer Connect(string consumerName, double bufferSeconds = 2d)
    {
        // Checked early here and again under the lock just before the array is swapped.
        ObjectDisposedException.ThrowIf(_closing, this);
        ArgumentException.ThrowIfNullOrWhiteSpace(consumerName);
        // The buffer size in frames: 2 s gives 96,000 frames. Anything under 2 frames, over
        // int.MaxValue/2 or not finite is refused; the upper bound keeps frames times two channels
        // within an int.
        var requestedFrames = SampleRate * bufferSeconds;
        if (!double.IsFinite(bufferSeconds) || requestedFrames is < 2 or > int.MaxValue / 2)
            throw new ArgumentOutOfRangeException(nameof(bufferSeconds));
        var consumer = new PcmAudioConsumer(this, consumerName, (int)requestedFrames);
        using (_consumersLock.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_closing, this);
            var previous = _consumers;
            var next = new PcmAudioConsumer[previous.Length + 1];
            previous.CopyTo(next, 0);
            next[^1] = consumer;
            Volatile.Write(ref _consumers, next);
        }

        return consumer;
    }

    internal void Disconnect(PcmAudioConsumer consumer)
    {
        using var _ = _consumersLock.EnterScope();
        var previous = _consumers;
        var index = Array.IndexOf(previous, consumer);
        if (index < 0) return;
        if (previous.Length == 1)
        {
            Volatile.Write(ref _consumers, []);
            return;
        }

        var next = new PcmAudioConsumer[previous.Length - 1];
        if (index > 0) Array.Copy(previous, 0, next, 0, index);
        if (index < previous.Length - 1)
            Array.Copy(previous, index + 1, next, index, previous.Length - index - 1);
        Volatile.Write(ref _consumers, next);
    }

    public void Dispose()
    {
        using var _ = _lifecycleGate.EnterScope();
        if (_disposed) return;
        _closing = true;
        // If source disposal throws, the handler stays subscribed, consumers stay connected and
        // _disposed stays false, so the same Dispose can run again while the session is retained.
        try
        {
            _source.Dispose();
        }
        catch (Exception failure)
        {
            RetainOwner(failure);
            throw;
        }

        _source.SamplesReady -= OnSamplesReady;
        PcmAudioConsumer[] consumers;
        using (_consumersLock.EnterScope())
        {
            consumers = _consumers;
            Volatile.Write(ref _consumers, []);
        }

        // Consumers are invalidated outside the consumer lock, from the snapshot taken as the
        // array was emptied.
        foreach (var consumer in consumers) consumer.InvalidateFromParent();
        _disposed = true;
        // Success releases any retention left by an earlier failed Dispose or a failed startup
        // cleanup.
        using (RetainedGate.EnterScope()) RetainedOwners.Remove(this);
    }

    private void RetainOwner(Exception failure)
    {
        using (RetainedGate.EnterScope()) RetainedOwners.Add(this);
        Trace.TraceError(
            $"PCM capture teardown is incomplete; source owner retained: {Identity.EndpointId}: {failure}");
    }

    internal sealed class StartupCleanupException : AggregateException
    {
        internal StartupCleanupException(
            PcmAudioCaptureSession session, Exception startFailure, Exception cleanupFailure)
            : base("PCM source startup and cleanup failed; source owner retained.", startFailure, cleanupFailure) =>
            Session = session;

        internal PcmAudioCaptureSession Session { get; }
    }

    private void OnSamplesReady(float[] samples, int frameCount)
    {
        // frameCount is validated against the array: a 1,920-float array allows at most 960
        // frames, and a larger, zero or negative count drops the callback.
        if (_closing || !_source.IsCapturing || frameCount <= 0 || frameCount > samples.Length / Channels) return;
        // Generation is sampled once per callback and stamped on the whole batch so each consumer
        // can detect a device switch.
        var generation = _source.Generation;
        var count = frameCount * Channels;
        var span = samples.AsSpan(0, count);
        // Each consumer copies the span into its own ring buffer, so nothing keeps a reference to
        // the source's array.
        foreach (var consumer in Volatile.Read(ref _consumers)) consumer.PushSamples(span, generation);
    }

    internal sealed class PcmAudioConsumer : IAudioConsumer, IAudioProviderTimestamped
    {
        private readonly PcmAudioCaptureSession _parent;
        private readonly AudioRingBuffer _buffer;
        private readonly Lock _readGate = new();
        private long _packetSequence;
        /// <summary>
        /// Generation the buffered samples belong to; it starts at the source's generation when the
        /// consumer is created.
        /// </summary>
        private long _generation;
        /// <summary>
        /// Set by the producer on overflow and taken by the timed read with Interlocked.Exchange,
        /// which is why it is an int.
        /// </summary>
        private int _overflowed;
        private bool _flushed;
        /// <summary>
        /// _flushed and _restarted are read and cleared by the timed read under _readGate and
        /// choose its fallback reason.
        /// </summary>
        private bool _restarted;
        private volatile bool _hasSamples;
        private volatile bool _disposed;

        internal PcmAudioConsumer(PcmAudioCaptureSession parent, string name, int capacityFrames)
        {
            _parent = parent;
            _generation = parent._source.Generation;
            Name = name;
            _buffer = new AudioRingBuffer(capacityFrames, Channels);
        }

        public string Name { get; }
        /// <summary>
        /// Active only while samples are buffered and they belong to the source's current
        /// generation.
        /// </summary>
        public bool IsActive =>
            !_disposed && _parent.IsActive && _hasSamples && Volatile.Read(ref _generation) == _parent._source.Generation;

        internal void PushSamples(ReadOnlySpan<float> samples, long generation)
        {
            if (_disposed || samples.IsEmpty) return;
            if (Volatile.Read(ref _generation) != generation)
            {
                // A generation switch publishes a cut boundary before accepting the new
                // generation's first sample. Serialize it with consumer reads instead of letting
                // old audio drain in that regime.
                using var readGate = _readGate.EnterScope();
                if (_disposed) return;
                PrepareGeneration(generation);
            }

            // On overflow everything is dropped: the buffered samples and the incoming batch are
            // discarded and counted, so the next read starts fresh instead of spanning a gap. For
            // example, a 960-sample batch that does not fit adds 960 plus the count returned by
            // DropOldestToFit to DroppedSamples.
            if (samples.Length > _buffer.FreeSpace)
            {
                using var readGate = _readGate.EnterScope();
                if (_disposed) return;
                var dropped = _buffer.DropOldestToFit(0);
                _hasSamples = false;
                Interlocked.Add(ref _parent._droppedSamples, samples.Length + dropped);
                Interlocked.Exchange(ref _overflowed, 1);
                return;
            }

            // Normal writes skip _readGate; only generation resets and overflow take it.
            _buffer.Write(samples);
            _hasSamples = true;
        }

        internal void InvalidateFromParent()
        {
            using var readGate = _readGate.EnterScope();
            if (_disposed) return;
            _disposed = true;
            _buffer.DropOldestToFit(0);
        }

        public int ReadSamples(Span<float> buffer, int sampleRate, int channels)
        {
            // The format is checked before locking; a wrong rate, a wrong channel count or an odd
            // sample count throws instead of returning silence.
            ValidateFormat(sampleRate, channels, buffer.Length);
            using var readGate = _readGate.EnterScope();
            var generation = _parent._source.Generation;
            if (!PrepareRead(generation, buffer)) return 0;
            var requested = _buffer.Read(buffer);
            // If capture paused or the generation moved while copying, the copied samples are
            // wiped and 0 is returned.
            return CompleteRead(generation, buffer) ? requested : 0;
        }

        public AudioReadResult ReadSamples(
            Span<float> buffer, Span<AudioPacketTiming> packets, int sampleRate, int channels)
        {
            // With no room for a timing record nothing is read, and buffered samples stay in
            // place.
            if (packets.IsEmpty) return default;
            ValidateFormat(sampleRate, channels, buffer.Length);
            using var readGate = _readGate.EnterScope();
            var generation = _parent._source.Generation;
            if (!PrepareRead(generation, buffer)) return default;
            var read = _buffer.Read(buffer);
            if (!CompleteRead(generation, buffer) || read <= 0) return default;
            var overflowed = Interlocked.Exchange(ref _overflowed, 0) != 0;
            var discontinuity = overflowed || _flushed || _restarted;
            // Reason precedence is generation change, then overflow, then flush; with none of
            // these the reason is only the missing clock.
            var reason = _restarted
                ? AudioTimingFallbackReason.GenerationChanged
                : overflowed
                    ? AudioTimingFallbackReason.BufferDiscontinuity
                    : _flushed
                        ? AudioTimingFallbackReason.TransportDiscontinuity
                        : AudioTimingFallbackReason.NoMonotonicClockSource;
            _flushed = false;
            _restarted = false;
            // Interleaved stereo: 960 samples read give 480 frames.
            var frames = read / Channels;
            // PCM carries no capture clock, so timing is always Missing.
            var packetFlags = discontinuity ? AudioPacketFlags.Discontinuity : AudioPacketFlags.None;
            // Sequence numbers start at 0 and rise by one for each timed read that returns
            // samples.
            packets[0] = new AudioPacketTiming(
                Interlocked.Increment(ref _packetSequence) - 1, generation, 0, frames,
                PacketFrameOffset: 0, NativePacketFrameCount: frames, sampleRate, AudioTimingStatus.Missing,
                AudioTimestampAuthority.None, FirstSampleTimestampNs: null,
                0L, 0ul, 0ul, packetFlags, (uint)packetFlags, HResult: 0,
                FallbackReason: reason, UncertaintyNs: null);
            return new(read, PacketCount: 1, default);
        }

        private void PrepareGeneration(long generation)
        {
            // No-op when the generation is unchanged, so running it on every read costs little.
            if (_generation == generation) return;
            // Atomic resource boundary: discard the previous graph before publishing the new
            // identity to producer admission and exposed PCM.
            _buffer.DropOldestToFit(0);
            _hasSamples = false;
            Interlocked.Exchange(ref _overflowed, 0);
            _flushed = false;
            // Moving away from generation 0 is not treated as a restart; any other change marks
            // the next timed read GenerationChanged.
            _restarted |= _generation != 0;
            Volatile.Write(ref _generation, generation);
        }

        private bool PrepareRead(long generation, Span<float> buffer)
        {
            if (_disposed)
            {
                buffer.Clear();
                return false;
            }

            PrepareGeneration(generation);
            // A stopped source empties the buffer and yields silence rather than stale audio.
            if (_parent._source.IsCapturing) return true;
            DiscardUnavailable(buffer);
            return false;
        }

        private bool CompleteRead(long generation, Span<float> buffer)
        {
            if (_parent._source.IsCapturing && _parent._source.Generation == generation) return true;
            // A concurrent pause/device switch invalidates every sample copied in this cycle.
            DiscardUnavailable(buffer);
            return false;
        }

        private void DiscardUnavailable(Span<float> buffer)
        {
            _buffer.DropOldestToFit(0);
            _hasSamples = false;
            // Marks the next successful timed read GenerationChanged even when the generation
            // itself did not move.
            _restarted = true;
            buffer.Clear();
        }

        public void Flush()
        {
            using var readGate = _readGate.EnterScope();
            // Flushing an empty buffer sets no discontinuity mark.
            if (!_disposed && _buffer.DropOldestToFit(0) > 0) _flushed = true;
        }

        public void Dispose()
        {
            using (var readGate = _readGate.EnterScope())
            {
                if (_disposed) return;
                _disposed = true;
                _buffer.DropOldestToFit(0);
            }

            // Runs after _readGate is released, so the reader lock is not held while the parent's
            // consumer lock is taken.
            _parent.Disconnect(this);
        }

        private static void ValidateFormat(int sampleRate, int channels, int sampleCount)
        {
            if (sampleRate != SampleRate || channels != Channels)
                throw new NotSupportedException(
                    $"PCM consumer format is {SampleRate} Hz/{Channels} ch; requested {sampleRate} Hz/{channels} ch.");
            // Interleaved stereo needs an even sample count, so a 961-float buffer throws.
            if (sampleCount % Channels != 0)
                throw new ArgumentException("PCM output must contain complete interleaved stereo frames.", nameof(sampleCount));
        }
    }
}
