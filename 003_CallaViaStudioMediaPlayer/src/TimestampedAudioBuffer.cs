using System.Runtime.CompilerServices;
using CallaVia.Studio.MediaPlayer.Interfaces;

namespace CallaVia.Studio.MediaPlayer;

/// <summary>Bounded PCM float32 ring with a PTS marker per write, used to exchange audio between the
/// independent video/audio preview pipelines. The producer writes samples stamped with the PTS of
/// their first sample; the consumer reports the PTS of the samples it is about to play. A write that
/// does not fit is rejected whole (never a partial/sliced PCM chunk). Single producer / single
/// consumer: consumer-side reads, discards and Clear serialize on a lock; only the producer moves
/// the write position.</summary>
public sealed class TimestampedAudioBuffer
{
    private readonly float[] _buffer;
    private readonly int _capacity;
    private readonly int _sampleRate;
    private readonly int _channels;

    private volatile int _writePos;
    private volatile int _readPos;
    private long _totalWritten;
    private long _totalRead;
    // Absolute-sample → PTS marker side-table (SPSC: producer appends, consumer reads). PTS for a
    // sample is derived directly from an exact rational so 48 kHz / 1001-fps continuity holds
    // without centisecond truncation or repeated float accumulation.
    private const int MarkerCapacity = 8192;
    private long _mWrite;            // producer-only publish index
    private long _playbackEpoch;
    private volatile IMediaClock? _presentationClock;
    private readonly Marker[] _markers = new Marker[MarkerCapacity];
    // Serializes consumer-side reads, discards and Clear.
    private readonly System.Threading.Lock _consumerLock = new();

    public TimestampedAudioBuffer(double durationSeconds = 2.0, int sampleRate = 48000, int channels = 2)
    {
        if (!double.IsFinite(durationSeconds) || durationSeconds <= 0)
            throw new ArgumentOutOfRangeException(nameof(durationSeconds));
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(channels);
        // Rounds duration to whole frames before multiplying by channels, so capacity minus the
        // sentinel is a multiple of channels.
        _capacity = checked((int)(durationSeconds * sampleRate) * channels + 1); // +1 sentinel
        _buffer = new float[_capacity];
        _sampleRate = sampleRate;
        _channels = channels;
    }

    public int Available { get { var w = _writePos; var r = _readPos; return w >= r ? w - r : _capacity - r + w; } }
    public int FreeSpace => _capacity - Available - 1;
    /// <summary>
    /// Usable span in seconds, e.g. 192000 samples at 48 kHz stereo is 2.0 s.
    /// </summary>
    public double CapacitySeconds => (_capacity - 1) / (double)(_sampleRate * _channels);

    /// <summary>The PCM layout the buffer holds.</summary>
    public (int SampleRate, int Channels) Format => (_sampleRate, _channels);

    /// <summary>Monotonic playback-lifecycle epoch, advanced by <see cref="BeginPlaybackEpoch"/>
    /// and <see cref="Clear"/>.</summary>
    public long PlaybackEpoch => Interlocked.Read(ref _playbackEpoch);

    /// <summary>Invalidate any old-stream producer wait by advancing the epoch.</summary>
    public void BeginPlaybackEpoch() => Interlocked.Increment(ref _playbackEpoch);

    /// <summary>Current presentation clock. <see cref="EvictPresented"/> discards queued audio older
    /// than its current time; when null nothing is evicted.</summary>
    public IMediaClock? PresentationClock
    {
        get => _presentationClock;
        set => _presentationClock = value;
    }

    /// <summary>Consumer-side stale discard: queued samples whose marker PTS is strictly before
    /// <paramref name="ptsNs"/> are popped in whole frames, one segment at a time, until a PTS
    /// at/after it reaches the head. Returns samples popped.</summary>
    public int DropBeforePts(long ptsNs)
    {
        using var _ = _consumerLock.EnterScope();
        return DropBeforePtsLocked(ptsNs);
    }

    public int EvictPresented()
    {
        var clock = _presentationClock;
        if (clock is null) return 0;
        // Clock seconds converted to nanoseconds, rounded to match marker units.
        var ptsNs = (long)Math.Round(clock.CurrentTime * 1_000_000_000.0);
        using var _ = _consumerLock.EnterScope();
        return DropBeforePtsLocked(ptsNs);
    }

    private int DropBeforePtsLocked(long ptsNs)
    {
        int popped = 0;
        while (true)
        {
            var tailAbs = Interlocked.Read(ref _totalRead);
            var avail = Available;
            if (avail == 0) break;
            // Drops one segment at a time, since each segment has its own PTS origin.
            var marker = ResolvePtsAt(tailAbs, out var segmentEndAbs, out _);
            // Stop when no marker covers the head or the head already is at/after the target.
            if (marker < 0 || marker >= ptsNs) break;
            // Rounds up so the head lands at or after the target: 1 ms past a marker at 48 kHz is
            // exactly 48 frames, and 1.01 ms rounds to 49.
            var exactSamplesToPts = ((Int128)(ptsNs - marker) * _sampleRate + 999_999_999) / 1_000_000_000;
            var sampleCount = (long)avail;
            if (segmentEndAbs > tailAbs) sampleCount = Math.Min(sampleCount, segmentEndAbs - tailAbs);
            var discardable = (int)Int128.Min(sampleCount, exactSamplesToPts * _channels);
            // Never splits an interleaved frame, which would swap channels for all following
            // reads.
            discardable -= discardable % _channels;
            // Stops on zero progress so the loop cannot spin when less than a frame remains.
            if (discardable <= 0) break;
            _readPos = (_readPos + discardable) % _capacity;
            Interlocked.Add(ref _totalRead, discardable);
            popped += discardable;
        }
        return popped;
    }

    internal long TotalWrittenSamples => Interlocked.Read(ref _totalWritten);

    internal int DiscardBeforeAbsolute(long firstSampleToKeep)
    {
        using var _ = _consumerLock.EnterScope();
        return DiscardBeforeAbsoluteLocked(firstSampleToKeep);
    }

    private int DiscardBeforeAbsoluteLocked(long firstSampleToKeep)
    {
        var tailAbs = Interlocked.Read(ref _totalRead);
        var writtenAbs = Interlocked.Read(ref _totalWritten);
        // Cannot discard past written data; samples already read are not discarded again.
        var discard = Math.Min(firstSampleToKeep, writtenAbs) - tailAbs;
        if (discard <= 0) return 0;
        var discardable = checked((int)discard);
        // Throws rather than rounding so a misaligned boundary from the caller is visible.
        if (discardable % _channels != 0)
            throw new ArgumentException("Discard boundary must contain complete audio frames.", nameof(firstSampleToKeep));
        _readPos = (_readPos + discardable) % _capacity;
        Interlocked.Add(ref _totalRead, discardable);
        return discardable;
    }

    /// <summary>Producer write stamped with the PTS of the first sample. Returns samples accepted.
    /// Rejects the full chunk while free space is below it; a PTS discontinuity (seek or
    /// neighbor-frame access) starts a new PTS segment so stale pre-discontinuity markers can never
    /// be resolved for the new samples.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int Write(ReadOnlySpan<float> samples, long firstPtsNs)
    {
        if (samples.Length % _channels != 0)
            throw new ArgumentException("Interleaved audio must contain complete frames.", nameof(samples));
        var free = FreeSpace;
        // Whole chunk or nothing, so one marker always describes a complete chunk.
        if (samples.IsEmpty || samples.Length > free) return 0;
        var toWrite = samples.Length;

        var writeAbs = _mWrite;
        var totalWritten = _totalWritten;
        // One nanosecond in numerator units: PTS nanoseconds times rate times channels.
        var expectedPtsUnits = checked((long)_sampleRate * _channels);
        // PTS stays on an exact sample grid: the numerator is kept in ns x (rate x channels) units.
        var ptsNumerator = ((Int128)firstPtsNs * _sampleRate) * _channels;
        var startsNewSegment = writeAbs == 0;
        if (writeAbs > 0)
        {
            var lastMarker = _markers[(writeAbs - 1) % MarkerCapacity];
            var expectedPtsNumerator = lastMarker.PtsNumerator
                + ((Int128)totalWritten - lastMarker.StartSampleAbs) * 1_000_000_000;
            var timelineDeltaUnits = ptsNumerator - expectedPtsNumerator;
            // Producers write on the exact sample grid, so only nanosecond truncation in either
            // direction is treated as continuous; anything larger starts a new segment.
            if (timelineDeltaUnits >= -expectedPtsUnits && timelineDeltaUnits <= expectedPtsUnits)
                ptsNumerator = expectedPtsNumerator; // preserve the decoder's sub-sample origin phase
            else startsNewSegment = true;
        }
        // The marker is published before the samples so a reader that sees data can always resolve
        // its PTS.
        _markers[writeAbs % MarkerCapacity] = new Marker(totalWritten, ptsNumerator, startsNewSegment);
        Volatile.Write(ref _mWrite, writeAbs + 1);

        var wp = _writePos;
        var firstChunk = Math.Min(toWrite, _capacity - wp);
        samples[..firstChunk].CopyTo(_buffer.AsSpan(wp, firstChunk));
        if (toWrite > firstChunk)
            samples[firstChunk..toWrite].CopyTo(_buffer.AsSpan(0, toWrite - firstChunk));

        _writePos = (wp + toWrite) % _capacity;
        // The written total advances last, after both the marker and the copied data.
        Interlocked.Add(ref _totalWritten, toWrite);
        return toWrite;
    }

    /// <summary>Consumer read. <paramref name="firstPtsNs"/> is the marker PTS of the first sample
    /// returned, or -1 when no marker covers it (caller falls back to its own clock).</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int Read(Span<float> output, out long firstPtsNs) =>
        Read(output, out firstPtsNs, out _);

    /// <summary>Read plus whether the first returned sample starts a producer-declared continuity
    /// segment. The flag is true only when the read position lands exactly on that segment's first
    /// sample.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal int Read(Span<float> output, out long firstPtsNs, out bool startsNewSegment)
    {
        using var _ = _consumerLock.EnterScope();
        return ReadLocked(output, out firstPtsNs, out startsNewSegment);
    }

    private int ReadLocked(Span<float> output, out long firstPtsNs, out bool startsNewSegment)
    {
        var readAbs = Interlocked.Read(ref _totalRead);
        var avail = Available;
        firstPtsNs = ResolvePtsAt(readAbs, out var segmentEndAbs, out startsNewSegment);
        var toRead = Math.Min(output.Length, avail);
        // A discontinuity (seek / neighbor-frame access) can arrive mid-buffer; a single return must
        // never mix samples from before it with samples after it, or the reported PTS would not
        // match the returned audio. Cap the run at the next segment boundary — the caller simply
        // reads again to get the next block.
        if (segmentEndAbs > readAbs) toRead = (int)Math.Min(toRead, segmentEndAbs - readAbs);
        // Rounds down to whole frames; a partial trailing frame stays queued.
        toRead -= toRead % _channels;
        if (toRead > 0)
        {
            var rp = _readPos;
            var firstChunk = Math.Min(toRead, _capacity - rp);
            _buffer.AsSpan(rp, firstChunk).CopyTo(output[..firstChunk]);
            if (toRead > firstChunk)
                _buffer.AsSpan(0, toRead - firstChunk).CopyTo(output[firstChunk..toRead]);
            _readPos = (rp + toRead) % _capacity;
            Interlocked.Add(ref _totalRead, toRead);
        }
        if (toRead < output.Length) output[toRead..].Clear();
        return toRead;
    }

    /// <summary>PTS of the marker segment covering absolute sample <paramref name="sampleAbs"/>
    /// (exact per-segment rational), or -1 when none covers it. Scans at most the last
    /// <see cref="MarkerCapacity"/> markers from newest to oldest, and also reports where the next
    /// new segment starts and whether <paramref name="sampleAbs"/> is exactly a segment start.</summary>
    private long ResolvePtsAt(long sampleAbs, out long nextSegmentAbs, out bool startsNewSegment)
    {
        nextSegmentAbs = long.MaxValue;
        startsNewSegment = false;
        long writeAbs = Volatile.Read(in _mWrite);
        if (writeAbs == 0) return -1;
        // Older slots have been overwritten by the ring and are skipped.
        long low = writeAbs > MarkerCapacity ? writeAbs - MarkerCapacity : 0;
        for (long s = writeAbs - 1; s >= low; s--)
        {
            var marker = _markers[s % MarkerCapacity];
            if (marker.StartSampleAbs <= sampleAbs)
            {
                // Newest marker at or before the sample wins, since markers are in sample order.
                startsNewSegment = marker.StartsNewSegment && marker.StartSampleAbs == sampleAbs;
                for (long future = s + 1; future < writeAbs; future++)
                {
                    var next = _markers[future % MarkerCapacity];
                    if (next.StartsNewSegment) { nextSegmentAbs = next.StartSampleAbs; break; }
                }
                var sampleDelta = sampleAbs - marker.StartSampleAbs;
                // PTS equals marker numerator plus delta times 1e9, all divided by rate times
                // channels; e.g. 96000 samples past a marker at 48 kHz stereo adds 1 s.
                return checked((long)((marker.PtsNumerator + (Int128)sampleDelta * 1_000_000_000)
                    / checked((long)_sampleRate * _channels)));
            }
        }
        return -1;
    }

    private readonly struct Marker
    {
        public readonly long StartSampleAbs;
        public readonly Int128 PtsNumerator;
        public readonly bool StartsNewSegment;
        public Marker(long startSampleAbs, Int128 ptsNumerator, bool startsNewSegment)
        {
            StartSampleAbs = startSampleAbs; PtsNumerator = ptsNumerator; StartsNewSegment = startsNewSegment;
        }
    }

    /// <summary>Preview presentation path: bound an idle backlog to <paramref name="maxSamples"/> by
    /// discarding whole interleaved frames (never a partial frame) from the consumer side only.
    /// Returns samples discarded.</summary>
    public int DropOldestToFit(int maxSamples)
    {
        using var _ = _consumerLock.EnterScope();
        return DropOldestToFitLocked(maxSamples);
    }

    private int DropOldestToFitLocked(int maxSamples)
    {
        if (maxSamples < 0) maxSamples = 0;
        int w = _writePos, r = _readPos;
        int avail = w >= r ? w - r : _capacity - r + w;
        int drop = avail - maxSamples;
        // Rounds the drop up to whole frames, so slightly more than requested may go.
        if (drop > 0) drop = checked((drop + _channels - 1) / _channels * _channels);
        if (drop <= 0) return 0;
        _readPos = (r + drop) % _capacity;
        Interlocked.Add(ref _totalRead, drop);
        return drop;
    }

    public void Clear()
    {
        using var _ = _consumerLock.EnterScope();
        _writePos = 0; _readPos = 0;
        Interlocked.Exchange(ref _totalWritten, 0); Interlocked.Exchange(ref _totalRead, 0);
        // Reset marker count with positions so old markers never describe new samples; the epoch
        // bump invalidates waiting producers.
        Volatile.Write(ref _mWrite, 0);
        Interlocked.Increment(ref _playbackEpoch);
    }
}
