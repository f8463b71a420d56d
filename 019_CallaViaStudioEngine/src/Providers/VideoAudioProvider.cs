/*
 * Reads mixed audio from a shared TimestampedAudioBuffer and labels each chunk with a timing
 * descriptor that maps its media presentation time onto a monotonic recording clock. The first
 * read, or an explicit BeginReaderEpoch call, starts a reader epoch. A change in the sink's
 * PlaybackEpoch, or a backward jump in PTS, re-anchors the mapping and advances a generation
 * counter. The anchor pair, last PTS, continuation time and counters are kept in fields across
 * reads, so reads must not overlap. The plain ReadSamples overload repeatedly calls the descriptor
 * overload, using four descriptor slots on the stack.
 */
using System;
using System.Diagnostics;
using CallaVia.Studio.Audio;
using CallaVia.Studio.MediaPlayer;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.MediaPlayer.Interfaces;

namespace CallaVia.Studio.Engine.Providers;

/// <summary>
/// Bridges the VideoPreview audio mix path into the recording audio pipeline
/// via the SDK's <see cref="IAudioProvider"/> interface.
/// <para>
/// Audio is read directly from the VideoPreview's TimestampedAudioBuffer
/// sink, which receives the same mixed audio the SoundDevice renders.
/// </para>
/// </summary>
public sealed class VideoAudioProvider : IAudioProvider, IAudioProviderTimestamped, IAudioReaderEpochSource, IAudioProviderContinuationState, IDisposable
{
    private readonly TimestampedAudioBuffer _sink;
    /// <summary>
    /// The public constructor supplies MonotonicClock.NowNs; the internal overload accepts any
    /// nanosecond time source.
    /// </summary>
    private readonly Func<long> _nowNs;
    /// <summary>
    /// Volatile so a Dispose call from another thread is seen by the next read.
    /// </summary>
    private volatile bool _disposed;
    private long _readCount;

    private long _totalSamplesDelivered;
    private bool _readerEpochInitialized;
    private bool _readerEpochDiscontinuity;
    private long _playbackEpoch;
    /// <summary>
    /// Together with _mediaStartPtsNs this forms the anchor: record time = _recordAnchorNs + (pts -
    /// _mediaStartPtsNs).
    /// </summary>
    private long _recordAnchorNs;
    private long _mediaStartPtsNs;
    private long _lastMediaPtsNs;
    private bool _anchored;
    /// <summary>
    /// End time of the last trusted packet (its timestamp plus its duration), used to keep a
    /// re-anchored timeline from starting before it.
    /// </summary>
    private long _continuationNs;
    /// <summary>
    /// Advanced on each timeline break; checked arithmetic throws on overflow instead of wrapping.
    /// </summary>
    private long _generation;
    private long _packetSequence;

    /// <summary>
    /// Whether the provider's source is actively flowing audio data.
    /// Returns false when disposed or when the upstream presentation clock
    /// reports the source is no longer playing.
    /// </summary>
    public bool IsActive => !_disposed && _sink.Available > 0 && _sink.PresentationClock?.IsRunning != false;

    /// <summary>
    /// Unlike IsActive, this ignores how much data is buffered, and a missing clock counts as not
    /// suspended.
    /// </summary>
    public bool IsContinuationSuspended => _disposed || _sink.PresentationClock?.IsRunning == false;

    public VideoAudioProvider(TimestampedAudioBuffer recordingSink)
        : this(recordingSink, static () => MonotonicClock.NowNs)
    {
    }

    internal VideoAudioProvider(TimestampedAudioBuffer recordingSink, Func<long> nowNs)
    {
        _sink = recordingSink ?? throw new ArgumentNullException(nameof(recordingSink));
        _nowNs = nowNs ?? throw new ArgumentNullException(nameof(nowNs));
    }

    /// <summary>
    /// Initializes the deterministic timing epoch before a recording engine is
    /// attached. A legacy reader with no presentation clock clears stale audio at this
    /// explicit boundary; descriptor readers return without mutating continuing playback.
    /// </summary>
    public void BeginReaderEpoch()
    {
        if (_disposed)
        {
            return;
        }

        // Timestamped reads drop only packets before their own media PTS. A media
        // restart below zero therefore cannot be hidden behind stale long-lived audio.
        if (_sink.PresentationClock == null)
            _sink.DropOldestToFit(0);
        // Stored so ReadSamples can detect a later epoch change in the sink.
        _playbackEpoch = _sink.PlaybackEpoch;
        _anchored = false;
        _generation = checked(_generation + 1);
        _readerEpochInitialized = true;
        // Causes the next packet to carry the Discontinuity flag and suppresses extra generation
        // bumps while resynchronizing.
        _readerEpochDiscontinuity = true;
    }

    /// <summary>
    /// Reads mixed audio from the VideoPreview's SoundDevice.
    /// </summary>
    public int ReadSamples(Span<float> buffer, int sampleRate, int channels)
    {
        // Each inner call fills at most four packets, so the loop keeps calling until the buffer
        // is full or a call returns nothing.
        Span<AudioPacketTiming> packets = stackalloc AudioPacketTiming[4];
        var total = 0;
        while (total < buffer.Length)
        {
            var count = ReadSamples(buffer[total..], packets, sampleRate, channels).InterleavedSampleCount;
            // Zero means disposed, clock paused, or sink empty; without this break the loop would
            // never end.
            if (count == 0) break;
            total += count;
        }
        return total;
    }

    /// <inheritdoc />
    public AudioReadResult ReadSamples(Span<float> buffer, Span<AudioPacketTiming> packets, int sampleRate, int channels)
    {
        if (_disposed) return default;
        if (packets.IsEmpty)
            throw new ArgumentException("Packet descriptor storage is required for timestamped media reads.", nameof(packets));
        if (!_readerEpochInitialized) BeginReaderEpoch();
        var playbackEpoch = _sink.PlaybackEpoch;
        if (playbackEpoch != _playbackEpoch)
        {
            _playbackEpoch = playbackEpoch;
            _anchored = false;
            _generation = checked(_generation + 1);
            _readerEpochDiscontinuity = true;
        }

        var clock = _sink.PresentationClock;
        // While paused, nothing is consumed from the sink, so buffered audio waits for playback to
        // resume.
        if (clock is not null && !clock.IsRunning)
            return default;

        _readCount++;

        var captureMonotonicNs = _nowNs();
        var publicationAnchorNs = -1L;

        if (!_anchored && clock is not null)
        {
            // Converts clock seconds to nanoseconds, e.g. 2.5 s becomes 2_500_000_000. Packets
            // before that point are dropped so the first anchored packet lines up with the clock.
            publicationAnchorNs = (long)Math.Round(clock.CurrentTime * 1_000_000_000.0);
            _sink.DropBeforePts(publicationAnchorNs);
        }

        var totalSamples = 0;
        var packetCount = 0;
        while (totalSamples < buffer.Length && packetCount < packets.Length)
        {
            var readerResynchronizing = _readerEpochDiscontinuity;
            var read = _sink.Read(buffer[totalSamples..], out var mediaStartPtsNs, out var sinkDiscontinuity);
            if (read == 0)
                break;
            // Covers only a forward or equal PTS; a backward PTS or an unanchored reader gets its
            // generation bump in the re-anchor branch instead, so one break never counts twice.
            if (sinkDiscontinuity && !readerResynchronizing && _anchored && mediaStartPtsNs >= _lastMediaPtsNs)
                _generation = checked(_generation + 1);

            long recordMonotonicNs;
            AudioTimingStatus status;
            AudioTimestampAuthority authority;
            AudioTimingFallbackReason fallbackReason;
            AudioPacketFlags flags = (readerResynchronizing || sinkDiscontinuity)
                ? AudioPacketFlags.Discontinuity
                : AudioPacketFlags.None;
            // Negative PTS: the capture time is used, the anchor is left alone and _continuationNs
            // is not advanced.
            if (mediaStartPtsNs < 0)
            {
                recordMonotonicNs = captureMonotonicNs;
                status = AudioTimingStatus.InvalidProducerTimestamp;
                authority = AudioTimestampAuthority.CaptureClockFallback;
                fallbackReason = AudioTimingFallbackReason.MissingPresentationTimestamp;
            }
            else
            {
                if (!_anchored || mediaStartPtsNs < _lastMediaPtsNs)
                {
                    var captureAnchorNs = captureMonotonicNs;
                    var presentationAnchorPtsNs = mediaStartPtsNs;
                    // First anchor uses the clock position: with the clock at 2.0 s, a packet at
                    // PTS 2.02 s captured at T is stamped T + 20 ms.
                    if (!_anchored && publicationAnchorNs >= 0)
                        presentationAnchorPtsNs = publicationAnchorNs;
                    else if (_anchored && !readerResynchronizing && _continuationNs > captureAnchorNs)
                        captureAnchorNs = _continuationNs;
                    _recordAnchorNs = captureAnchorNs;
                    _mediaStartPtsNs = presentationAnchorPtsNs;
                    _anchored = true;
                    // During a resync the epoch change has already advanced the generation.
                    if (!readerResynchronizing)
                        _generation = checked(_generation + 1);
                    flags |= AudioPacketFlags.Discontinuity;
                }

                // E.g. anchor (1_000_000_000, pts 500_000_000) and pts 510_000_000 give
                // 1_010_000_000.
                recordMonotonicNs = _recordAnchorNs + (mediaStartPtsNs - _mediaStartPtsNs);
                _lastMediaPtsNs = mediaStartPtsNs;
                status = AudioTimingStatus.Trusted;
                authority = AudioTimestampAuthority.ProducerPresentationTimestamp;
                fallbackReason = AudioTimingFallbackReason.None;
            }

            // Sink counts are interleaved; 960 floats in stereo are 480 frames.
            var samples = read / channels;
            if (status == AudioTimingStatus.Trusted)
            {
                // At 48000 Hz, 480 frames add 10_000_000 ns.
                _continuationNs = checked(recordMonotonicNs +
                                          checked(samples * 1_000_000_000L / sampleRate));
            }

            packets[packetCount++] = new AudioPacketTiming(
                PacketSequence: _packetSequence++,
                Generation: _generation,
                FirstFrameOffset: totalSamples / channels,
                FrameCount: samples,
                PacketFrameOffset: 0,
                NativePacketFrameCount: samples,
                NativeSampleRate: sampleRate,
                Status: status,
                Authority: authority,
                FirstSampleTimestampNs: recordMonotonicNs,
                ObserverTimestampNs: captureMonotonicNs,
                DevicePositionFrames: 0,
                PacketQpcPosition100Ns: 0,
                Flags: flags,
                RawFlags: (uint)flags,
                HResult: 0,
                FallbackReason: fallbackReason,
                UncertaintyNs: null,
                Clock: default);
            // Only the first packet after an epoch change gets the reader-side Discontinuity flag.
            _readerEpochDiscontinuity = false;
            totalSamples += read;
        }

        if (totalSamples == 0)
            return default;

        _totalSamplesDelivered += totalSamples;

        // Logs the first five reads and then every 500th.
        if (_readCount <= 5 || _readCount % 500 == 0)
        {
            Debug.WriteLine($"[VIDEOAUDIO-PROVIDER] #{_readCount}: req={buffer.Length}, got={totalSamples}, present={sampleRate}Hz, output={_sink.Format.SampleRate}Hz, total={_totalSamplesDelivered}");
        }

        return new AudioReadResult(totalSamples, packetCount, default);
    }

    public void Dispose()
    {
        // Only sets the flag; the sink is not released and remains usable by its owner.
        _disposed = true;
    }
}
