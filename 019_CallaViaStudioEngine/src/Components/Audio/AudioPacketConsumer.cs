/*
 * Gives one reader its own packet buffer, fed by a capture owner. PushPacket passes packets
 * through a join gate into the buffer, and ReadSamples checks the owner's fault state and the
 * requested format before reading. When a read hits an overflow, the buffer has already discarded
 * its audio, so the consumer arms a read discontinuity, logs the recovery and returns an empty
 * result. TryConsumeReadDiscontinuity reports each armed marker or pending overflow once.
 */
namespace CallaVia.Studio.Engine.Components.Audio;

using System.Threading;
using CallaVia.Studio.Audio;

public sealed class AudioPacketConsumer
    : IAudioConsumer, IAudioProviderTimestamped
{
    private readonly IAudioPacketConsumerOwner _parent;
    private readonly AudioPacketBuffer _buffer;
    private readonly AudioPacketJoinGate _joinGate = new();
    private readonly int _sampleRate;
    private readonly int _channels;
    private int _readDiscontinuityPending;
    private long _overflowRecoveryCount;
    private volatile bool _disposed;

    internal AudioPacketConsumer(
        IAudioPacketConsumerOwner parent,
        string name,
        int sampleRate,
        int channels,
        double bufferSeconds)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(channels);
        if (!double.IsFinite(bufferSeconds) || bufferSeconds <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(bufferSeconds));
        }
        _parent = parent;
        Name = name;
        _sampleRate = sampleRate;
        _channels = channels;
        // Capacity rounds up to whole frames: 48000 Hz with 0.25 s gives 12000 frames.
        int capacityFrames = checked((int)Math.Ceiling(sampleRate * bufferSeconds));
        _buffer = new AudioPacketBuffer(sampleRate, channels, capacityFrames);
    }

    public string Name { get; }
    /// <summary>
    /// Active while a read has something to surface: data, a gap to report, or a capture failure on
    /// the owner.
    /// </summary>
    public bool IsActive =>
        !_disposed &&
        (_parent.HasCaptureFailure ||
            Volatile.Read(ref _readDiscontinuityPending) != 0 ||
            _buffer.HasPendingOverflow ||
            _buffer.HasData);
    public AudioBufferPositionStatus BufferPositionStatus =>
        AudioBufferPositionStatus.Available;
    internal long DroppedPacketCount => _buffer.DroppedPacketCount;

    internal bool PushPacket(
        ReadOnlySpan<float> samples,
        AudioPacketTiming timing)
    {
        if (_disposed || samples.IsEmpty)
        {
            return false;
        }
        // A consumer that joins mid-packet starts at the next packet
        // boundary; later fragments are accepted as they arrive.
        if (!_joinGate.ShouldPublish(timing))
        {
            return false;
        }
        return _buffer.TryWrite(samples, timing);
    }

    /// <summary>
    /// Stops the consumer and discards buffered audio without calling the owner's Disconnect,
    /// unlike Dispose.
    /// </summary>
    internal void InvalidateFromParent()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _buffer.Flush();
    }

    /// <summary>
    /// Clears any flagged overflow first so the next read does not report it as a separate
    /// recovery. It then discards buffered audio and arms a discontinuity for the reader.
    /// </summary>
    internal void RecoverFromCaptureFault()
    {
        if (_disposed)
        {
            return;
        }
        _buffer.TryConsumeOverflow();
        _buffer.Flush();
        Volatile.Write(ref _readDiscontinuityPending, 1);
    }

    public int ReadSamples(Span<float> buffer, int sampleRate, int channels)
    {
        // At most 64 packet descriptors per call; the read stops early once they are used up.
        Span<AudioPacketTiming> packets = stackalloc AudioPacketTiming[64];
        return ReadSamples(buffer, packets, sampleRate, channels)
            .InterleavedSampleCount;
    }

    public AudioReadResult ReadSamples(
        Span<float> buffer,
        Span<AudioPacketTiming> packets,
        int sampleRate,
        int channels)
    {
        if (_disposed)
        {
            return default;
        }
        _parent.ThrowIfCaptureFaulted();
        if (sampleRate != _sampleRate || channels != _channels)
        {
            throw new NotSupportedException(
                $"Audio consumer format is {_sampleRate} Hz/{_channels} ch; "
                + $"requested {sampleRate} Hz/{channels} ch.");
        }

        if (_buffer.TryRead(buffer, packets, out AudioReadResult result))
        {
            return result;
        }

        // The buffer overflowed and was discarded; arm a read
        // discontinuity for the provider without blocking the reader.
        Volatile.Write(ref _readDiscontinuityPending, 1);
        ReportOverflowRecovery();
        return default;
    }

    /// <inheritdoc />
    public bool TryConsumeReadDiscontinuity()
    {
        // Consume an already armed marker first; otherwise recover
        // a pending overflow.
        if (Interlocked.Exchange(ref _readDiscontinuityPending, 0) != 0)
        {
            return true;
        }
        // Consuming an overflow here discards the buffered audio just as a read would.
        if (!_buffer.HasPendingOverflow || !_buffer.TryConsumeOverflow())
        {
            return false;
        }
        ReportOverflowRecovery();
        return true;
    }

    public void Flush() => _buffer.Flush();

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _parent.Disconnect(this);
    }

    /// <summary>
    /// Logs recoveries 1, 2, 3, 100, 200 and so on.
    /// </summary>
    private void ReportOverflowRecovery()
    {
        long recoveryCount = Interlocked.Increment(ref _overflowRecoveryCount);
        // Log the first few and then every 100th to avoid disk-growth.
        if (recoveryCount <= 3 || recoveryCount % 100 == 0)
        {
            Diagnostics.DiagnosticsLogger.Warn(
                nameof(AudioPacketConsumer),
                $"Recovered consumer-local capture overflow #{recoveryCount}: " +
                $"endpoint={_parent.Identity.EndpointId}, " +
                $"kind={_parent.Identity.CaptureKind}, consumer={Name}, " +
                $"droppedPackets={DroppedPacketCount}.");
        }
    }
}

/// <summary>
/// Holds back packet fragments until the first packet boundary seen after joining.
/// </summary>
internal sealed class AudioPacketJoinGate
{
    /// <summary>
    /// Starts at 1 and drops to 0 at the first packet start (PacketFrameOffset zero). It never
    /// returns to 1, so later fragments pass unchecked.
    /// </summary>
    private int _waitingForBoundary = 1;

    internal bool ShouldPublish(in AudioPacketTiming timing)
    {
        if (Volatile.Read(ref _waitingForBoundary) == 0)
        {
            return true;
        }
        if (timing.PacketFrameOffset != 0)
        {
            return false;
        }
        Volatile.Write(ref _waitingForBoundary, 0);
        return true;
    }
}
