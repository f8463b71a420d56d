using System.Numerics;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.MediaPlayer;

namespace CallaVia.Studio.Engine.Providers;

/// <summary>Buffers PCM audio written by the browser for the audio reader.</summary>
public sealed class BrowserAudioProvider : IAudioProvider, IAudioProviderTimestamped, IAudioReaderEpochSource,
    IAudioProviderContinuationState
{
    private const int SampleRate = 48_000, Channels = 2;
    private readonly TimestampedAudioBuffer _buffer;
    private readonly Func<long> _nowNs;
    private volatile bool _disposed; private long _nextFrame, _requestedSamples, _acceptedSamples,
        _rejectedSamples, _rejectedBlocks, _highWatermarkSamples, _readSamples, _discontinuities,
        _generation, _packetSequence, _anchorNs, _firstPtsNs, _continuationNs, _writeSegmentFrames,
        _writeSegmentPtsNs = -1, _streamEpoch, _pendingStreamCutoff = -1; private bool _anchored;

    /// <summary>Initializes a provider with the given buffer duration in seconds (default 2s).</summary>
    public BrowserAudioProvider(double durationSeconds = 2) :
        this(durationSeconds, () => MonotonicClock.NowNs) { }

    internal BrowserAudioProvider(double durationSeconds, Func<long> nowNs)
    { _buffer = new(durationSeconds, SampleRate, Channels); _nowNs = nowNs ?? throw new ArgumentNullException(nameof(nowNs)); }

    /// <summary>Whether the provider is not disposed and has buffered audio available.</summary>
    public bool IsActive => !_disposed && _buffer.Available > 0;
    /// <inheritdoc />
    /// <remarks>Suspended while disposed, before the first anchor, or while a stream cut is pending.</remarks>
    public bool IsContinuationSuspended => _disposed || !_anchored ||
        Interlocked.Read(ref _pendingStreamCutoff) >= 0;
    /// <summary>Total number of audio samples submitted for writing.</summary>
    public long RequestedSamples => Interlocked.Read(ref _requestedSamples);
    /// <summary>Total number of audio samples accepted into the buffer.</summary>
    public long AcceptedSamples => Interlocked.Read(ref _acceptedSamples);
    /// <summary>Total number of audio samples rejected due to buffer overflow.</summary>
    public long RejectedSamples => Interlocked.Read(ref _rejectedSamples);
    /// <summary>Number of write blocks rejected because the buffer was full.</summary>
    public long RejectedBlocks => Interlocked.Read(ref _rejectedBlocks);
    /// <summary>Maximum buffered sample count observed during playback.</summary>
    public long HighWatermarkSamples => Interlocked.Read(ref _highWatermarkSamples);
    /// <summary>Total number of audio samples consumed by the reader.</summary>
    public long ReadSamplesCount => Interlocked.Read(ref _readSamples);
    /// <summary>Total number of audio discontinuities detected (buffer resets, seeks).</summary>
    public long Discontinuities => Interlocked.Read(ref _discontinuities);
    /// <inheritdoc />
    public void BeginReaderEpoch() { if (_disposed) return; _buffer.DropOldestToFit(0); _anchored = false; }
    /// <inheritdoc />
    public void BeginStreamGeneration()
    {
        if (_disposed)
            return;
        Volatile.Write(ref _writeSegmentPtsNs, -1);
        // The cut point is the total written so far; the reader discards everything before it on
        // its next read.
        Interlocked.Exchange(ref _pendingStreamCutoff, _buffer.TotalWrittenSamples);
        Interlocked.Increment(ref _streamEpoch);
    }
    /// <summary>Writes interleaved audio samples without an explicit timestamp.</summary>
    /// <param name="interleaved">Read-only span of interleaved float samples.</param>
    public void Write(ReadOnlySpan<float> interleaved)
    {
        if (_disposed || interleaved.IsEmpty) return;
        // Without an explicit PTS, time is derived from frames written so far; 48,000 frames make
        // one second.
        WriteCore(interleaved, checked((long)((Int128)_nextFrame * 1_000_000_000L / SampleRate)));
    }
    /// <summary>Writes interleaved audio samples with an explicit PTS in milliseconds.</summary>
    public void Write(ReadOnlySpan<float> interleaved, long ptsMilliseconds)
    { if (!_disposed && !interleaved.IsEmpty) WriteCore(interleaved, checked(ptsMilliseconds * 1_000_000)); }

    private void WriteCore(ReadOnlySpan<float> interleaved, long ptsNs)
    {
        if (interleaved.Length % Channels != 0)
            throw new ArgumentException("Browser PCM must contain complete stereo frames.", nameof(interleaved));
        var count = interleaved.Length / Channels;
        var expected = Volatile.Read(ref _writeSegmentPtsNs);
        var contiguous = false;
        if (expected >= 0)
        {
            // The exact end of the current segment, computed from its frame count, keeps
            // timestamps from accumulating rounding error. Example: 480 frames after 0 ns give
            // 10,000,000 ns.
            var exactNext = checked(expected + (long)((Int128)_writeSegmentFrames * 1_000_000_000L / SampleRate));
            var drift = (Int128)ptsNs - exactNext;
            // Timestamps within one millisecond of the expected end are snapped onto it, so
            // millisecond-resolution PTS does not break a contiguous segment.
            if (drift >= -1_000_000 && drift <= 1_000_000) { ptsNs = exactNext; contiguous = true; }
        }
        if (contiguous) _writeSegmentFrames = checked(_writeSegmentFrames + count);
        else { _writeSegmentFrames = count; Volatile.Write(ref _writeSegmentPtsNs, ptsNs); }
        _nextFrame = checked(_nextFrame + count);
        Interlocked.Add(ref _requestedSamples, interleaved.Length);
        // A block is counted only as fully accepted or fully rejected; a partial write is counted
        // as rejected.
        var written = _buffer.Write(interleaved, ptsNs);
        if (written == interleaved.Length)
        {
            Interlocked.Add(ref _acceptedSamples, written);
            var available = _buffer.Available;
            if (available > _highWatermarkSamples) Volatile.Write(ref _highWatermarkSamples, available);
        }
        else
        {
            Interlocked.Add(ref _rejectedSamples, interleaved.Length);
            Interlocked.Increment(ref _rejectedBlocks);
        }
    }

    /// <summary>Reads audio samples into <paramref name="buffer"/> by copying.</summary>
    public int ReadSamples(Span<float> buffer, int sampleRate, int channels)
    {
        Span<AudioPacketTiming> packets = stackalloc AudioPacketTiming[4];
        var total = 0;
        while (total < buffer.Length)
        {
            var read = ReadSamples(buffer[total..], packets, sampleRate, channels).InterleavedSampleCount;
            if (read == 0) break;
            total += read;
        }
        return total;
    }

    /// <summary>Reads timed audio and anchors each packet's PTS to the monotonic clock,
    /// sampled once per call.</summary>
    public AudioReadResult ReadSamples(Span<float> buffer, Span<AudioPacketTiming> packets,
        int sampleRate, int channels)
    {
        if (_disposed) return default;
        if (sampleRate != SampleRate || channels != Channels)
            throw new ArgumentException("Browser PCM requires 48000 Hz stereo output.");
        if (packets.IsEmpty) throw new ArgumentException("Packet descriptor storage is required.", nameof(packets));
        var epoch = Interlocked.Read(ref _streamEpoch);
        // Exchanging to -1 consumes the pending cut so it is applied exactly once.
        var cutoff = Interlocked.Exchange(ref _pendingStreamCutoff, -1);
        if (cutoff >= 0)
        {
            _buffer.DiscardBeforeAbsolute(cutoff);
            // A seek or discontinuity invalidates the monotonic continuation horizon until a
            // fresh continuous-audio anchor is supplied.
            _anchored = false;
        }
        var auditedNow = _nowNs();
        var total = 0;
        var packetsWritten = 0;
        long pts = 0;
        var discontinuity = false;
        // At most one packet descriptor is filled per buffer read, so the call stops when
        // descriptor storage runs out.
        while (total < buffer.Length && packetsWritten < packets.Length)
        {
            var copied = _buffer.Read(buffer[total..], out pts, out discontinuity);
            if (copied == 0) break;
            // A packet starts a new segment on the first read after unanchoring or when the buffer
            // reports a discontinuity.
            var segmentStart = !_anchored | discontinuity;
            // Store one monotonic baseline for the whole contiguous source segment.
            if (segmentStart || pts < _firstPtsNs)
            {
                // A new anchor continues from the previous packet's end when that is still ahead
                // of now, so clock time does not step backwards.
                _anchorNs = _anchored && _continuationNs > auditedNow ? _continuationNs : auditedNow;
                _firstPtsNs = pts;
            }
            if (segmentStart)
            {
                _generation = checked(_generation + 1);
                Interlocked.Increment(ref _discontinuities);
            }
            _anchored = true;
            // Packet time is the anchor plus the PTS elapsed since the segment's first PTS.
            var latest = checked(_anchorNs + pts - _firstPtsNs);
            var frames = copied / Channels;
            // The next expected start is the end of this packet. Example: 480 frames add
            // 10,000,000 ns.
            _continuationNs = checked(latest + (long)((Int128)frames * 1_000_000_000 / SampleRate));
            packets[packetsWritten++] = new AudioPacketTiming(_packetSequence++, _generation, total / Channels,
                frames, 0, frames, SampleRate, AudioTimingStatus.ClockAnchored,
                AudioTimestampAuthority.ProviderPts, latest, auditedNow, 0, 0,
                segmentStart ? AudioPacketFlags.Discontinuity : AudioPacketFlags.None,
                segmentStart ? 1u : 0, 0, AudioTimingFallbackReason.None, null);
            total += copied;
        }
        if (total == 0) return default;
        // A stream generation started during this read makes the copied samples stale, so they are
        // cleared and nothing is reported.
        if (Interlocked.Read(ref _streamEpoch) != epoch)
        {
            // Samples read across a stream cut are withdrawn; already-mixed frames are untouched.
            buffer[..total].Clear();
            return default;
        }
        Interlocked.Add(ref _readSamples, total);
        return new(total, packetsWritten, default);
    }

    /// <summary>Releases the provider resources. Safe to call multiple times.</summary>
    public void Dispose() => _disposed = true;
}
