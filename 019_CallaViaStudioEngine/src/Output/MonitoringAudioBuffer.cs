/*
 * Buffers interleaved stereo float audio between a producer calling Write and a consumer calling
 * Read, keeping latency bounded and smoothing over jumps in the stream. Write pushes samples into
 * an AudioRingBuffer. When some samples are not accepted, Write records the cumulative
 * written-sample position of the hole in _gapAtSample. Read trims the queue by dropping the oldest
 * samples, waits for a prebuffer after the first start or an underrun, and crossfades each
 * discontinuity from the last emitted frame over up to DeclickFrames frames. _writtenSamples and
 * _consumedSamples count positions in the same sample stream, so a recorded gap can be located
 * inside a Read, and Clear resets both together.
 */
using System.Threading;
using CallaVia.Studio.MediaPlayer;

namespace CallaVia.Studio.Engine.Output;

public sealed class MonitoringAudioBuffer
{
    public const int SampleRate = 48_000;
    public const int Channels = 2;

    private readonly AudioRingBuffer _ring;
    private readonly int _capacityFrames;
    private readonly int _maxQueuedFrames;
    private readonly int _resumeMarginFrames;
    /// <summary>
    /// Cumulative count of accepted samples, used as the stream position stamped into _gapAtSample.
    /// </summary>
    private long _writtenSamples;
    /// <summary>
    /// Stream position of the next sample Read will take. It advances both for samples read and for
    /// samples dropped to cap the queue, so it stays aligned with _writtenSamples.
    /// </summary>
    private long _consumedSamples;
    private bool _playing;
    /// <summary>
    /// Set on the first switch to playing. Until then, the prebuffer silence is not counted as
    /// underrun.
    /// </summary>
    private bool _started;
    private long _droppedSamples;
    private long _underrunSamples;
    private long _splices;
    /// <summary>
    /// Position of the first producer-side drop not yet handled by Read, or -1 when none is
    /// pending.
    /// </summary>
    private long _gapAtSample = -1;
    /// <summary>
    /// Last frame emitted by Read, which is the starting level for the next bridge or decay.
    /// </summary>
    private readonly float[] _lastFrame = new float[Channels];

    public MonitoringAudioBuffer(int capacityFrames = SampleRate / 5,
        int maxQueuedFrames = SampleRate / 25, int resumeMarginFrames = SampleRate / 50)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacityFrames);
        // Keeps capacityFrames * Channels within int range.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(capacityFrames, int.MaxValue / 2);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxQueuedFrames);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(maxQueuedFrames, capacityFrames);
        ArgumentOutOfRangeException.ThrowIfNegative(resumeMarginFrames);
        _ring = new AudioRingBuffer(capacityFrames, Channels);
        _capacityFrames = capacityFrames;
        _maxQueuedFrames = maxQueuedFrames;
        // The margin is clamped so the resume threshold can never exceed what the ring holds.
        _resumeMarginFrames = Math.Min(resumeMarginFrames, capacityFrames);
    }

    public long DroppedSamples => Interlocked.Read(ref _droppedSamples);
    public long UnderrunSamples => Interlocked.Read(ref _underrunSamples);
    public long Splices => Interlocked.Read(ref _splices);
    public MonitoringPlaybackStats Statistics => new(DroppedSamples, UnderrunSamples, Splices);

    public int Write(ReadOnlySpan<float> samples)
    {
        if (samples.Length % Channels != 0)
            throw new ArgumentException(
                "Monitoring input must contain complete interleaved stereo frames.", nameof(samples));

        var accepted = _ring.Write(samples);
        var total = _writtenSamples + accepted;
        Volatile.Write(ref _writtenSamples, total);
        var rejected = samples.Length - accepted;
        if (rejected != 0)
        {
            Interlocked.Add(ref _droppedSamples, rejected);
            // Records only the first pending gap, because the CompareExchange succeeds only while
            // -1 is stored. The position is just after the last accepted sample.
            Interlocked.CompareExchange(ref _gapAtSample, total, -1L);
        }
        return accepted;
    }

    public int Read(Span<float> destination)
    {
        if (destination.Length % Channels != 0)
            throw new ArgumentException(
                "Monitoring output must contain complete interleaved stereo frames.",
                nameof(destination));
        if (destination.IsEmpty) return 0;

        var framesRequested = destination.Length / Channels;
        // With the defaults (capacity 9600, max queued 1920, margin 960) and a 480-frame request,
        // resumeFrames = min(9600, 1440) = 1440 and the cap = min(9600, max(1920, 1440)) = 1920
        // frames, so queued audio beyond 3840 samples is dropped oldest first.
        var resumeFrames = Math.Min(_capacityFrames, framesRequested + _resumeMarginFrames);
        var maximumQueuedFrames = Math.Min(
            _capacityFrames, Math.Max(_maxQueuedFrames, resumeFrames));
        var droppedSamples = _ring.DropOldestToFit(maximumQueuedFrames * Channels);
        var frameDiscontinuity = false;
        if (droppedSamples != 0)
        {
            Interlocked.Add(ref _droppedSamples, droppedSamples);
            _consumedSamples += droppedSamples;
            // Dropping while playing makes the output jump, so the read must be bridged. When
            // playback is stopped, the resume path below sets the flag anyway.
            frameDiscontinuity = _playing;
        }

        if (!_playing)
        {
            // Prebuffer: output stays silent until one request plus the margin is queued, and
            // returning 0 tells the caller that no real audio was produced.
            if (_ring.Available < resumeFrames * Channels)
            {
                destination.Clear();
                if (_started)
                    Interlocked.Add(ref _underrunSamples, destination.Length);
                return 0;
            }
            _playing = true;
            _started = true;
            // First playback or resumed playback after an underrun starts from a
            // previously emitted endpoint rather than from a hard click.
            frameDiscontinuity = true;
        }

        var destinationStart = _consumedSamples;
        var samplesRead = _ring.Read(destination);
        _consumedSamples += samplesRead;
        var framesRead = samplesRead / Channels;
        var gapSample = Volatile.Read(ref _gapAtSample);
        var gapFrame = -1;
        // A gap strictly inside this read is bridged at its own frame. A gap exactly at
        // destinationStart is bridged from _lastFrame. A gap behind the read is simply cleared. A
        // gap equal to _consumedSamples is left for the next read, where it equals
        // destinationStart.
        if (gapSample >= 0 && gapSample < _consumedSamples)
        {
            if (gapSample > destinationStart) gapFrame = (int)((gapSample - destinationStart) / Channels);
            else if (gapSample == destinationStart) frameDiscontinuity = true;
            Interlocked.CompareExchange(ref _gapAtSample, -1, gapSample);
        }

        if (frameDiscontinuity) Bridge(destination, 0, framesRead, _lastFrame[0], _lastFrame[1]);
        if (gapFrame > 0 && gapFrame < framesRead)
        {
            var previous = (gapFrame - 1) * Channels;
            // Bridges from the frame just before the gap, which this same read has already
            // produced.
            Bridge(destination, gapFrame, framesRead, destination[previous], destination[previous + 1]);
        }

        // A short read means the queue ran dry. The missing samples count as underrun, the tail
        // decays from the last real frame toward zero, and playback stops so the next Read
        // prebuffers again.
        if (samplesRead < destination.Length)
        {
            Interlocked.Add(ref _underrunSamples, destination.Length - samplesRead);
            var previousLeft = framesRead > 0 ? destination[samplesRead - 2] : _lastFrame[0];
            var previousRight = framesRead > 0 ? destination[samplesRead - 1] : _lastFrame[1];
            DecayToSilence(destination, framesRead, framesRequested, previousLeft, previousRight);
            _playing = false;
        }
        // destination is non-empty here, so ^2 and ^1 are its final stereo frame.
        _lastFrame[0] = destination[^2];
        _lastFrame[1] = destination[^1];
        return samplesRead;
    }

    public void Clear()
    {
        _ring.Clear();
        _writtenSamples = 0;
        _consumedSamples = 0;
        Interlocked.Exchange(ref _gapAtSample, -1);
        Array.Clear(_lastFrame);
        _playing = false;
        _started = false;
        Interlocked.Exchange(ref _droppedSamples, 0);
        Interlocked.Exchange(ref _underrunSamples, 0);
        Interlocked.Exchange(ref _splices, 0);
    }

    internal const int DeclickFrames = 64;

    /// <summary>
    /// Raised-cosine weight that reaches exactly 1 at index length - 1. For length 4, the weights
    /// are about 0.146, 0.5, 0.854 and 1.
    /// </summary>
    internal static float BridgeWeight(int index, int length)
        => 0.5f * (1 - MathF.Cos(MathF.PI * (index + 1) / length));

    /// <summary>
    /// Crossfades frames from..from+length from a held frame into the real samples, so the first
    /// frame stays near the old level and the last frame equals the real sample. Each call that
    /// changes at least one frame counts one splice.
    /// </summary>
    private void Bridge(Span<float> samples, int from, int to,
        float previousLeft, float previousRight)
    {
        var length = Math.Min(DeclickFrames, to - from);
        if (length <= 0) return;
        Interlocked.Increment(ref _splices);
        for (var i = 0; i < length; i++)
        {
            var weight = BridgeWeight(i, length);
            var index = (from + i) * Channels;
            samples[index] = previousLeft + (samples[index] - previousLeft) * weight;
            samples[index + 1] = previousRight + (samples[index + 1] - previousRight) * weight;
        }
    }

    /// <summary>
    /// Fades a held frame to silence over up to DeclickFrames frames, overwriting those positions
    /// and ending at exactly zero. A splice is counted only when there was a non-zero level to
    /// fade.
    /// </summary>
    private void DecayToSilence(Span<float> samples, int from, int to,
        float previousLeft, float previousRight)
    {
        var length = Math.Min(DeclickFrames, to - from);
        if (length <= 0) return;
        if (previousLeft != 0 || previousRight != 0)
            Interlocked.Increment(ref _splices);
        for (var i = 0; i < length; i++)
        {
            var weight = 1 - BridgeWeight(i, length);
            var index = (from + i) * Channels;
            samples[index] = previousLeft * weight;
            samples[index + 1] = previousRight * weight;
        }
    }
}

public readonly record struct MonitoringPlaybackStats(
    long DroppedSamples, long UnderrunSamples, long Splices);
