/*
 * Fans camera-delivered 48 kHz stereo PCM out to any number of buffered consumers. Attach
 * subscribes one cached handler to at most one camera source at a time. Each packet is checked for
 * whole stereo frames, timed against the last authoritative timestamp of the current generation,
 * scaled by Volume and pushed to a snapshot of the consumer array. Connect and Disconnect rebuild
 * that array under the gate, so the packet path reads it without locking. CameraAudioCaptureHandle
 * wraps a session for the capture-handle interface and forwards only consumer creation and the
 * running state.
 */
using System.Threading;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Camera.Abstractions;

namespace CallaVia.Studio.Engine.Components.Audio;

/// <summary>
/// Camera PCM does not own a device generation. Packet admission simply follows the caller's
/// explicit source attachment; generation changes only reset the authoritative timing anchor.
/// </summary>
public sealed class CameraAudioCaptureSession : IAudioCaptureSession, IAudioPacketConsumerOwner
{
    /// <summary>
    /// Attach refuses any source whose format differs from these two constants, and consumers are
    /// created with them, so no resampling or remixing happens here.
    /// </summary>
    public const int SampleRate = 48_000;
    public const int Channels = 2;

    private readonly Lock _gate = new();
    /// <summary>
    /// Held once so the exact delegate instance added in Attach is the one removed in Detach, in
    /// Dispose or when a source is replaced.
    /// </summary>
    private readonly CameraAudioPacketHandler _handler;
    /// <summary>
    /// Copy-on-write: it is never changed in place, only replaced whole under _gate, so OnPacket
    /// can iterate whichever array it reads.
    /// </summary>
    private AudioPacketConsumer[] _consumers = [];
    private ICameraAudioSource? _source;
    /// <summary>
    /// Scratch buffer reused across packets; it grows to the largest packet seen and never shrinks.
    /// </summary>
    private float[] _scaled = [];
    /// <summary>
    /// Starts at long.MinValue so the first packet always counts as a generation change and clears
    /// the anchor.
    /// </summary>
    private long _lastGeneration = long.MinValue;
    /// <summary>
    /// Timestamp of the last packet the timing policy marked Authoritative or Refreshed in the
    /// current generation; null until one arrives.
    /// </summary>
    private long? _lastAuthoritativeNs;
    private long _packets;
    private long _authoritativePackets;
    private volatile bool _disposed;
    private double _volume = 1d;

    public CameraAudioCaptureSession(AudioEndpointIdentity identity)
    {
        AudioEndpointIdentity.ThrowIfInvalid(identity);
        Identity = identity;
        _handler = OnPacket;
    }

    public AudioEndpointIdentity Identity { get; }
    public bool IsActive => !_disposed && Volatile.Read(ref _source) is not null;
    public (long Packets, long AuthoritativePackets) PacketCounters => (
        Interlocked.Read(ref _packets),
        Interlocked.Read(ref _authoritativePackets));

    public double Volume
    {
        get => Volatile.Read(ref _volume);
        set
        {
            // NaN, infinities and negatives are refused; values above 1 are allowed and amplify.
            if (!double.IsFinite(value) || value < 0) throw new ArgumentOutOfRangeException(nameof(value));
            Volatile.Write(ref _volume, value);
        }
    }

    bool IAudioPacketConsumerOwner.HasCaptureFailure => false;
    void IAudioPacketConsumerOwner.ThrowIfCaptureFaulted() { }

    public void Attach(ICameraAudioSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Checked before taking the gate, so a mismatched source is refused without disturbing the
        // current attachment.
        if (source.SampleRate != SampleRate || source.Channels != Channels)
        {
            throw new NotSupportedException(
                $"Camera audio is {source.SampleRate} Hz/{source.Channels} ch; the session takes {SampleRate} Hz/{Channels} ch.");
        }

        using (_gate.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Re-attaching the current source is a no-op, which keeps the handler from being
            // subscribed twice.
            if (ReferenceEquals(_source, source)) return;
            // Only one source feeds the session, so attaching a new one first unsubscribes from
            // the old one.
            if (_source is not null) _source.AudioPacketCaptured -= _handler;
            source.AudioPacketCaptured += _handler;
            Volatile.Write(ref _source, source);
        }
    }

    public void Detach(ICameraAudioSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        using var _ = _gate.EnterScope();
        // Detaching a source that is not the current one does nothing, so a stale detach cannot
        // cut off a newer attachment.
        if (!ReferenceEquals(_source, source)) return;
        source.AudioPacketCaptured -= _handler;
        Volatile.Write(ref _source, null);
    }

    public IAudioConsumer Connect(string consumerName, double bufferSeconds = 2d)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(consumerName);
        // The consumer is built outside the gate; only the array swap needs the gate, and disposal
        // is rechecked inside it.
        var consumer = new AudioPacketConsumer(this, consumerName, SampleRate, Channels, bufferSeconds);
        using (_gate.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var previous = _consumers;
            var next = new AudioPacketConsumer[previous.Length + 1];
            previous.CopyTo(next, 0);
            next[^1] = consumer;
            Volatile.Write(ref _consumers, next);
        }

        return consumer;
    }

    /// <summary>
    /// A consumer that is no longer in the array, because it was already removed or Dispose cleared
    /// the array, is ignored.
    /// </summary>
    void IAudioPacketConsumerOwner.Disconnect(AudioPacketConsumer consumer)
    {
        using var _ = _gate.EnterScope();
        var previous = _consumers;
        var index = Array.IndexOf(previous, consumer);
        if (index < 0) return;
        var next = new AudioPacketConsumer[previous.Length - 1];
        Array.Copy(previous, 0, next, 0, index);
        Array.Copy(previous, index + 1, next, index, previous.Length - index - 1);
        Volatile.Write(ref _consumers, next);
    }

    public void Dispose()
    {
        AudioPacketConsumer[] consumers;
        using (_gate.EnterScope())
        {
            if (_disposed) return;
            _disposed = true;
            if (_source is not null) _source.AudioPacketCaptured -= _handler;
            Volatile.Write(ref _source, null);
            consumers = _consumers;
            Volatile.Write(ref _consumers, []);
        }

        // Consumers are invalidated after the gate is released, from the snapshot taken as the
        // array was cleared.
        foreach (var consumer in consumers) consumer.InvalidateFromParent();
    }

    private void OnPacket(ReadOnlySpan<float> samples, in CameraAudioPacket packet)
    {
        // A packet whose sample count is not FrameCount times two is dropped uncounted; for
        // example, 480 frames must carry exactly 960 floats.
        if (_disposed || samples.Length != packet.FrameCount * Channels) return;
        // A new generation clears the anchor, so a timestamp from the previous generation is never
        // handed to the policy.
        if (packet.Generation != _lastGeneration)
        {
            _lastGeneration = packet.Generation;
            _lastAuthoritativeNs = null;
        }

        // Any earlier authoritative timestamp is handed to the timing policy; only packets it
        // marks Authoritative or Refreshed move that anchor forward.
        var timing = CameraAudioPacketTimingPolicy.Create(packet, SampleRate, _lastAuthoritativeNs);
        // Every packet that passes the size check is counted, whether or not its timing is
        // authoritative.
        Interlocked.Increment(ref _packets);
        if (timing.Status is AudioTimingStatus.Authoritative or AudioTimingStatus.Refreshed)
        {
            _lastAuthoritativeNs = timing.FirstSampleTimestampNs;
            Interlocked.Increment(ref _authoritativePackets);
        }

        // When gain is not 1 the output aliases _scaled, so its contents are replaced by the next
        // packet.
        var output = Scale(samples);
        foreach (var consumer in Volatile.Read(ref _consumers))
            consumer.PushPacket(output, timing);
    }

    private ReadOnlySpan<float> Scale(ReadOnlySpan<float> samples)
    {
        var gain = (float)Volatile.Read(ref _volume);
        // Unit gain returns the caller's span untouched and skips the copy.
        if (gain == 1f) return samples;
        if (_scaled.Length < samples.Length) _scaled = new float[samples.Length];
        var scaled = _scaled.AsSpan(0, samples.Length);
        // For example, at Volume 0.5 a sample of 0.8 becomes 0.4; nothing is clamped, so gains
        // above 1 can push samples past ±1.
        for (var i = 0; i < samples.Length; i++) scaled[i] = samples[i] * gain;
        return scaled;
    }
}

/// <summary>
/// Thin adapter over a session it does not own; its Start and Dispose leave the session unchanged.
/// </summary>
public sealed class CameraAudioCaptureHandle : IAudioCaptureHandle
{
    private readonly CameraAudioCaptureSession _session;
    public CameraAudioCaptureHandle(CameraAudioCaptureSession session) =>
        _session = session ?? throw new ArgumentNullException(nameof(session));
    public bool IsRunning => _session.IsActive;

    public void Start()
    {
    }

    public void Stop()
    {
        // Timeline pause must not blank a shared source that another consumer still uses. Explicit
        // session/source disposal is the release path.
    }

    /// <summary>
    /// Consumers created here use Connect's default two-second buffer.
    /// </summary>
    public IAudioProvider CreateConsumer(string consumerName) =>
        _session.Connect(consumerName);

    public void Dispose()
    {
    }
}
