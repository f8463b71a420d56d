/*
 * Turns timestamped, interleaved float PCM into encoded audio packets that line up with a paired
 * video stream. Until the video start timestamp arrives, samples are held in a growable array.
 * Alignment then drops whatever precedes that start, and the rest is cut into codec-sized frames
 * that libswresample converts and libavcodec encodes. Each packet is copied into a pooled array,
 * rescaled from sample units to nanoseconds, shifted by the start offset and the accumulated pause
 * time, and queued for TryGetPacket. A gate lock plus an emission epoch lets packet output be
 * switched off mid-stream. Flush closes the stream with a null frame and, for AAC, a trailing
 * skip-samples record, while the first failure is kept and rethrown by later calls.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.FFmpeg.Output;

/// <summary>
/// Audio encoder using libavcodec via FFmpeg.AutoGen.
/// Accepts interleaved float PCM samples, buffers them to codec frame_size,
/// encodes AAC or Opus, and outputs packets to a concurrent queue.
/// </summary>
public sealed partial class AvcodecAudioEncoder : IAudioEncoder, IPairedVideoStartTimestampSource
{
    /// <summary>
    /// Native libavcodec/libswresample objects. Dispose frees each one once and sets it to null, so
    /// properties that test for null report defaults after disposal.
    /// </summary>
    private unsafe AVCodecContext* _codecCtx;
    private unsafe AVFrame* _frame;
    private unsafe AVPacket* _packet;
    private unsafe SwrContext* _swrCtx;
    /// <summary>
    /// Samples per channel in one encoder frame; EncodeFrame only sends slices of exactly
    /// _frameSize * _channels floats, and only Flush sends a shorter tail.
    /// </summary>
    private int _frameSize;
    /// <summary>
    /// Used in error messages and exposed through EncoderName.
    /// </summary>
    private string _encoderName = "aac";
    private int _sampleRate;
    private int _channels;
    private AVSampleFormat _sampleFormat;
    /// <summary>
    /// AAC enables the terminal trim in FlushCore, and Opus enables the fallback lookup in
    /// FindEncoder.
    /// </summary>
    private RecordingAudioCodec _audioCodec;

    // --- Ring buffer ---
    // Single float[] with head/count offsets and doubling growth.
    private float[] _accumulator = Array.Empty<float>();
    /// <summary>
    /// Index of the first unread float in _accumulator; consumed frames advance it instead of
    /// shifting the array.
    /// </summary>
    private int _ringHead;       // read start
    /// <summary>
    /// Number of live floats starting at _ringHead; this counts interleaved values, so divide by
    /// _channels to get sample frames.
    /// </summary>
    private int _ringCount;      // valid samples (head..head+count)
    /// <summary>
    /// Output timestamp of the first buffered startup sample; it is set only when a chunk lands in
    /// an empty buffer, and later chunks are taken to follow it contiguously.
    /// </summary>
    private long _bufferedAudioStartOutputTsNs;
    /// <summary>
    /// False when the timestamp given for the first buffered chunk was zero or negative, which the
    /// alignment code treats as unknown.
    /// </summary>
    private bool _bufferedAudioStartOutputTimestampKnown;

    private const int ObsAudioOutputFrames = 1024;
    private const int ObsMaximumBufferedTicks = 1000;
    /// <summary>
    /// Cap on sample frames per channel held while waiting for video; for example, at 48 kHz this
    /// is 1,024,000 / 48,000 ≈ 21.3 s of audio.
    /// </summary>
    private const int MaxStartupFrames = 1024 * 1000;

    private const int VariableFrameBatchSize = 1024;

    /// <summary>
    /// Running frame PTS in samples per channel, starting at 0; it advances only after
    /// avcodec_send_frame accepts a frame, so a rejected frame reuses the same PTS.
    /// </summary>
    private long _curPts;
    /// <summary>
    /// The video start timestamp adopted at alignment; DrainPackets subtracts it from
    /// _audioFirstOutputTsNs to get each packet's base offset.
    /// </summary>
    private long _startTsNs;
    // Whether this encoder has aligned its first audio sample to the video start.
    private volatile bool _started;
    /// <summary>
    /// Written once by SetVideoStartTimestamp before _videoStartReceived, so any reader that sees
    /// the flag set also sees this value.
    /// </summary>
    private long _videoStartTsNs;
    private bool _videoStartReceived;
    /// <summary>
    /// Int flag for CompareExchange, so that only the first SetVideoStartTimestamp call is applied.
    /// </summary>
    private int _videoStartTimestampPublished;
    private bool _firstPacketReceived;
    // Pause compensation: audio must subtract the same pause duration as video.
    // Without this, audio PTS lags behind video PTS after each pause,
    // causing av_compare_ts oscillation that stalls the pacer.
    private long _pauseOffsetNs;
    // The first PCM sample admitted by alignment has this output
    // timestamp. PTS records elapsed unpaused media, including encoder delay.
    private long _audioFirstOutputTsNs;
    /// <summary>
    /// Snapshot built once in PublishAudioFirstOutputTimestamp; readers see it only after
    /// _pairedStartObservationPublished becomes 1.
    /// </summary>
    private AvcodecPairedStartObservation _pairedStartObservation;
    private int _pairedStartObservationPublished;
    // Drift monitoring.
    private const long DriftThresholdNs = 50_000_000; // 50ms
    /// <summary>
    /// Output timestamp of the previous segment, which the drift check compares with the current
    /// one.
    /// </summary>
    private long _lastSeenOutputTsNs;
    /// <summary>
    /// Counts segments whose timing deviates by more than DriftThresholdNs, and wraps back to zero
    /// every 100.
    /// </summary>
    private int _driftWarningSkipCounter;
    private bool _loggedWaitingForVideo;

    // Bounded packet queue. 500 packets ≈ 10 s of AAC audio (1024 frames at
    // 48 kHz ≈ 21 ms each). Backpressure propagates from downstream to the
    // pacer; we never silently drop audio packets.
    private const int MaxPendingPackets = 500;
    /// <summary>
    /// Encoded packets waiting for TryGetPacket; each one owns a rented ArrayPool buffer until it
    /// is dequeued.
    /// </summary>
    private readonly ConcurrentQueue<EncodedPacket> _packets = new();
    /// <summary>
    /// Serializes enqueue, dequeue, emission toggling and the flush tail, so that the queue,
    /// _pendingPacketCount and the epoch check stay consistent with one another.
    /// </summary>
    private readonly object _packetEmissionGate = new();
    /// <summary>
    /// 1 means packets are queued and 0 means they are suppressed; it is stored as an int so
    /// Volatile reads and writes can be used.
    /// </summary>
    private int _packetEmissionEnabled = 1;
    /// <summary>
    /// Tracked separately from the queue so the MaxPendingPackets limit can be checked with one
    /// Interlocked operation.
    /// </summary>
    private int _pendingPacketCount;

    // Diagnostics.
    private long _totalPacketsProduced;
    private long _suppressedPackets;
    /// <summary>
    /// Incremented on every actual enable/disable change; a packet whose captured epoch no longer
    /// matches is discarded.
    /// </summary>
    private long _packetEmissionEpoch;

    /// <summary>
    /// Sentinel admission value; the epoch starts at 0 and only grows, so -1 never matches a real
    /// epoch.
    /// </summary>
    private const long NoPacketEmissionAdmission = -1;


    private volatile bool _initialized;
    /// <summary>
    /// 0 while live and 1 once Dispose has won its CompareExchange; every later Dispose call
    /// returns immediately.
    /// </summary>
    private int _disposeState;
    /// <summary>
    /// These counters record how many times each native object was freed.
    /// </summary>
    private int _swrFreeCount;
    private int _frameFreeCount;
    private int _packetFreeCount;
    private int _codecContextFreeCount;
    /// <summary>
    /// Set just before the null-frame drain; after that, EncodeFrame rejects new PCM and Flush
    /// returns without doing anything.
    /// </summary>
    private bool _terminalDrainStarted;
    /// <summary>
    /// The first failure captured; EncodeFrame and Flush rethrow it on every later call.
    /// </summary>
    private ExceptionDispatchInfo? _terminalFailure;

    // -----------------------------------------------------------------
    //  Public API
    // -----------------------------------------------------------------

    private bool _useGlobalHeader;

    /// <summary>
    /// Only records the request in _useGlobalHeader.
    /// </summary>
    public void EnableGlobalHeader() => _useGlobalHeader = true;

    /// <summary>
    /// Looks up the preferred encoder by name. When it is missing and the codec is Opus, it retries
    /// with "opus"; for any other codec the null result is returned as is. resolvedEncoderName
    /// always names the last lookup tried.
    /// </summary>
    private static unsafe AVCodec* FindEncoder(
        RecordingAudioCodec audioCodec,
        string preferredEncoderName,
        out string resolvedEncoderName)
    {
        AVCodec* codec = ffmpeg.avcodec_find_encoder_by_name(preferredEncoderName);
        resolvedEncoderName = preferredEncoderName;
        if (codec != null || audioCodec != RecordingAudioCodec.Opus)
            return codec;

        resolvedEncoderName = "opus";
        return ffmpeg.avcodec_find_encoder_by_name(resolvedEncoderName);
    }

    /// <summary>
    /// Only the first call takes effect; later calls are ignored even if they carry a different
    /// value. The timestamp is written before the flag so that readers polling _videoStartReceived
    /// never see a stale timestamp.
    /// </summary>
    public void SetVideoStartTimestamp(long videoStartTsNs)
    {
        if (Interlocked.CompareExchange(ref _videoStartTimestampPublished, 1, 0) != 0)
            return;

        Volatile.Write(ref _videoStartTsNs, videoStartTsNs);
        Volatile.Write(ref _videoStartReceived, true);
    }

    /// <summary>
    /// Returns false until the first retained audio sample with a positive timestamp has been
    /// published.
    /// </summary>
    public bool TryGetPairedStartObservation(
        out AvcodecPairedStartObservation observation)
    {
        if (Volatile.Read(ref _pairedStartObservationPublished) == 0)
        {
            observation = default;
            return false;
        }

        observation = _pairedStartObservation;
        return true;
    }

    /// <summary>
    /// Add pause duration to audio pause offset so all audio PTS (including remainder
    /// frames) are shifted by the same amount as video. Without this, audio PTS lags
    /// behind video PTS after pause, causing av_compare_ts oscillation and pacer stalls.
    /// </summary>
    public void AddPauseOffset(long pauseDurationNs)
    {
        // Interlocked.Add lets pauses be added from another thread. DrainPackets reads the total
        // for each packet, so only packets received after the add are shifted.
        Interlocked.Add(ref _pauseOffsetNs, pauseDurationNs);
    }

    /// <summary>
    /// Accept interleaved PCM samples and encode once a full frame is accumulated.
    /// </summary>
    public void EncodeFrame(ReadOnlySpan<float> samples, long outputTimestampNs)
    {
        // Call order matters: a disposed or uninitialized encoder throws, empty input returns, a
        // captured failure is rethrown, and PCM arriving after the terminal drain is refused.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeState) != 0, this);
        if (!_initialized)
            throw new InvalidOperationException(
                "Audio encoder must be initialized before accepting PCM.");

        // Empty input returns before the terminal-failure check, so an empty call never surfaces a
        // stored failure.
        if (samples.Length == 0)
            return;
        ThrowIfTerminalFailure();
        if (Volatile.Read(ref _terminalDrainStarted))
            throw new InvalidOperationException(
                "Audio encoder уже переведён в terminal drain; "
                + "новый PCM не может быть принят.");

        // Align audio start with video: drop samples that precede the first
        // video frame.
        ReadOnlySpan<float> segment = samples;
        // Once the encoder has started, the call's own timestamp is the segment start; alignment
        // may replace it on the starting call.
        long audioFirstOutputTsNs = outputTimestampNs;

        // Before start, chunks are only buffered until the video start is known. After that,
        // TryAlignStartupAudio either keeps buffering or trims and starts.
        if (!_started)
        {
            if (!Volatile.Read(ref _videoStartReceived))
            {
                if (!_loggedWaitingForVideo)
                    _loggedWaitingForVideo = true;
                // No alignment is possible yet, so the whole chunk is kept subject to the
                // MaxStartupFrames cap.
                BufferStartupSamples(samples, outputTimestampNs);
                return;
            }

            // Returns false when this chunk still ends at or before the video start. In that case
            // the chunk has already been buffered.
            if (!TryAlignStartupAudio(
                samples,
                outputTimestampNs,
                out int currentSampleOffset,
                out audioFirstOutputTsNs))
                return;
            // The offset is nonzero only when this chunk itself straddles the video start. When
            // buffered audio was kept instead, the offset is 0 and the chunk is appended after it.
            segment = samples.Slice(currentSampleOffset);
        }

        // Takes effect once: it is ignored for a nonpositive timestamp or when a first timestamp
        // is already recorded.
        PublishAudioFirstOutputTimestamp(audioFirstOutputTsNs);

        // On the starting call this yields the first retained sample's time for a straddling
        // chunk. After start, both values are the same timestamp.
        long segmentOutputTsNs = Math.Max(outputTimestampNs, audioFirstOutputTsNs);

        // Drift monitor relies on outputTimestampNs matching the aligned start.
        if (_started && segmentOutputTsNs > 0)
        {
            if (_lastSeenOutputTsNs > 0 && _audioFirstOutputTsNs != 0)
            {
                // Integer division to whole frames happens first, then the conversion to
                // nanoseconds.
                long segmentDurationNs = segment.Length / _channels
                    * 1_000_000_000L / _sampleRate;
                long delta = segmentOutputTsNs - _lastSeenOutputTsNs - segmentDurationNs;
                if (Math.Abs(delta) > DriftThresholdNs)
                {
                    _driftWarningSkipCounter++;
                    if (_driftWarningSkipCounter >= 100)
                    {
                        _driftWarningSkipCounter = 0;
                    }
                }
            }

            _lastSeenOutputTsNs = segmentOutputTsNs;
        }

        // Appended after any startup samples that alignment kept, so they are encoded first.
        BufferSamples(segment);

        int required = _frameSize * _channels;
        // Encodes every complete frame in place and leaves any remainder of less than one frame
        // for the next call or Flush.
        while (_ringCount >= required)
        {
            try
            {
                EncodeOneFrame(_accumulator.AsSpan(_ringHead, required));
            }
            catch (Exception error)
            {
                // Records the failure as terminal, or rethrows an earlier one, with its original
                // stack. The buffer is not advanced, and every later call throws through
                // ThrowIfTerminalFailure.
                CaptureTerminalFailure(error).Throw();
                throw;
            }

            _ringHead += required;
            _ringCount -= required;
        }

        // Compaction: once the read position passes half the capacity, the remainder is moved to
        // the front so BufferSamples does not grow the array over a dead prefix. For example, with
        // capacity 8192, head 6144 and count 1000, the 1000 floats move to index 0.
        if (_ringHead > _accumulator.Length / 2 && _ringCount > 0)
        {
            Array.Copy(_accumulator, _ringHead, _accumulator, 0, _ringCount);
            _ringHead = 0;
        }
        else if (_ringCount == 0)
        {
            // With nothing left, resetting the head is enough and no copy is needed.
            _ringHead = 0;
        }
    }

    /// <summary>
    /// Holds pre-alignment PCM up to MaxStartupFrames per channel, counting what is already
    /// buffered. The check subtracts _ringCount rather than adding, to avoid int overflow.
    /// </summary>
    private void BufferStartupSamples(
        ReadOnlySpan<float> samples,
        long outputTimestampNs)
    {
        int maximumBufferedSamples = checked(MaxStartupFrames * _channels);
        if (samples.Length > maximumBufferedSamples - _ringCount)
        {
            InvalidOperationException overflow = new(
                $"Audio startup PCM exceeded its hard limit of {MaxStartupFrames} frames "
                + "before the paired video start timestamp became available.");
            // An overflow is recorded as the terminal failure, so the encoder refuses all later
            // PCM and flushes.
            CaptureTerminalFailure(overflow).Throw();
        }

        // Only the chunk that starts an empty buffer defines the buffered start time; later chunks
        // are assumed to follow it without gaps.
        if (_ringCount == 0)
        {
            _bufferedAudioStartOutputTsNs = outputTimestampNs;
            _bufferedAudioStartOutputTimestampKnown = outputTimestampNs > 0;
        }

        BufferSamples(samples);
    }

    /// <summary>
    /// Runs once, guarded by _audioFirstOutputTsNs being nonzero. The checked subtraction throws
    /// instead of wrapping. The observation is written before the flag is set with a volatile
    /// write, so TryGetPairedStartObservation never returns a half-built struct.
    /// </summary>
    private void PublishAudioFirstOutputTimestamp(long audioFirstOutputTsNs)
    {
        if (audioFirstOutputTsNs <= 0 || _audioFirstOutputTsNs != 0)
            return;

        _audioFirstOutputTsNs = audioFirstOutputTsNs;
        long startOffsetNs = checked(audioFirstOutputTsNs - _startTsNs);
        _pairedStartObservation = new AvcodecPairedStartObservation(
            _startTsNs,
            audioFirstOutputTsNs,
            startOffsetNs,
            _sampleRate,
            _channels);
        Volatile.Write(ref _pairedStartObservationPublished, 1);
    }

    /// <summary>
    /// Align PCM to the video timeline at the source PCM buffer boundary.
    /// Samples before the video start are dropped; the first retained sample
    /// receives exactly the shared start timestamp.
    /// </summary>
    private bool TryAlignStartupAudio(
        ReadOnlySpan<float> currentSamples,
        long currentOutputTsNs,
        out int currentSampleOffset,
        out long firstRetainedOutputTsNs)
    {
        currentSampleOffset = 0;
        firstRetainedOutputTsNs = currentOutputTsNs;
        // Read once, so every later comparison in this call uses the same start value.
        long videoStartTsNs = Volatile.Read(ref _videoStartTsNs);
        int currentFrames = currentSamples.Length / _channels;
        bool currentTimestampKnown = currentOutputTsNs > 0;
        bool bufferedTimestampKnown = false;

        // In this method, a buffered timestamp counts as known only when the buffered audio ends
        // after the video start. For example, a buffered start of 1.000 s plus 4,800 frames at 48
        // kHz (0.1 s) ends at 1.1 s, which is later than a video start of 1.05 s.
        if (_bufferedAudioStartOutputTimestampKnown && _ringCount > 0)
        {
            // Int128 keeps frames × 1e9 from overflowing a long before the division by the sample
            // rate.
            long bufferedDurationNs = (long)((Int128)(_ringCount / _channels)
                * 1_000_000_000L / _sampleRate);
            bufferedTimestampKnown = checked(
                _bufferedAudioStartOutputTsNs + bufferedDurationNs)
                > videoStartTsNs;
        }

        // The current chunk has no timestamp and the buffered audio cannot reach a positive video
        // start, so there is nothing to align against yet and the chunk is buffered.
        if (!currentTimestampKnown && videoStartTsNs > 0
            && !bufferedTimestampKnown)
        {
            BufferStartupSamples(
                currentSamples,
                currentOutputTsNs);
            return false;
        }

        // A timestamped chunk that ends at or before the video start is buffered whole. For
        // example, a start of 0.98 s plus 960 frames (20 ms) ends exactly at a video start of 1.0
        // s, so it is buffered.
        if (currentTimestampKnown)
        {
            long currentDurationNs = (long)((Int128)currentFrames
                * 1_000_000_000L / _sampleRate);
            if (checked(currentOutputTsNs + currentDurationNs) <= videoStartTsNs)
            {
                BufferStartupSamples(
                    currentSamples,
                    currentOutputTsNs);
                return false;
            }
        }

        // From here on alignment succeeds, and packet timestamps are measured against the video
        // start.
        _startTsNs = videoStartTsNs;

        _started = true;
        // The current chunk begins at or before the video start, so all buffered audio is earlier
        // and is discarded. For example, at 0.99 s against 1.0 s at 48 kHz, 480 frames (960 stereo
        // floats) are skipped, and the first retained sample lands at 0.99 s + 10 ms = 1.0 s.
        if (currentTimestampKnown && currentOutputTsNs <= videoStartTsNs)
        {
            _ringHead = 0;
            _ringCount = 0;

            // The Min clamps to the chunk length, so the offset can never run past the span.
            int framesBeforeVideo = (int)Math.Min((long)((Int128)(videoStartTsNs - currentOutputTsNs)
                * _sampleRate / 1_000_000_000L), currentFrames);
            currentSampleOffset = checked(framesBeforeVideo * _channels);
            firstRetainedOutputTsNs = checked(currentOutputTsNs
                + (long)(((Int128)framesBeforeVideo * 1_000_000_000L) / _sampleRate));
        }
        else if (_bufferedAudioStartOutputTimestampKnown && _ringCount > 0)
        {
            // Frames to drop from the front of the buffered audio. Math.Max makes this 0 when the
            // buffered audio starts after the video start.
            long framesBeforeVideo = (long)((Int128)Math.Max(0,
                videoStartTsNs - _bufferedAudioStartOutputTsNs) * _sampleRate
                / 1_000_000_000L);
            int totalFramesBeforeVideo = _ringCount / _channels;
            int clampedFramesBeforeVideo = (int)Math.Min(
                framesBeforeVideo,
                totalFramesBeforeVideo);
            int dropSamples = checked(clampedFramesBeforeVideo * _channels);
            _ringHead += dropSamples;
            _ringCount -= dropSamples;
            // If trimming emptied the buffer, the first retained sample is the current chunk's
            // first sample.
            firstRetainedOutputTsNs = _ringCount > 0
                ? checked(_bufferedAudioStartOutputTsNs
                    + (long)(((Int128)clampedFramesBeforeVideo * 1_000_000_000L) / _sampleRate))
                : currentOutputTsNs;
        }
        else
        {
            // No usable buffered timing, so earlier audio is discarded. A first timestamp of 0
            // makes PublishAudioFirstOutputTimestamp skip this call.
            _ringHead = 0;
            _ringCount = 0;
            firstRetainedOutputTsNs = currentTimestampKnown
                ? currentOutputTsNs
                : 0;
        }
        // Clears the startup bookkeeping so a later empty-buffer state cannot reuse a stale start
        // time.
        _bufferedAudioStartOutputTsNs = 0;
        _bufferedAudioStartOutputTimestampKnown = false;
        return true;
    }

    /// <summary>
    /// Returns the video start timestamp (audio PTS 0) in nanoseconds once it
    /// has been received.
    /// </summary>
    public bool TryGetVideoStartTimestamp(out long videoStartTimestampNs)
    {
        // The flag is read before the timestamp, matching the write order in
        // SetVideoStartTimestamp.
        if (!Volatile.Read(ref _videoStartReceived))
        {
            videoStartTimestampNs = 0;
            return false;
        }

        videoStartTimestampNs = Volatile.Read(ref _videoStartTsNs);
        return true;
    }

    /// <summary>
    /// Appends at head + count and grows only when that end would pass the capacity. The new array
    /// is twice the needed size, and the live floats are moved to index 0. For example, head 0,
    /// count 3000, capacity 4096 and 1920 incoming give needed 4920 and a new capacity of 9840.
    /// </summary>
    private void BufferSamples(ReadOnlySpan<float> samples)
    {
        // Ensure capacity: head + count + incoming
        int writeOffset = _ringHead + _ringCount;
        int needed = writeOffset + samples.Length;
        if (needed > _accumulator.Length)
        {
            // Grow with 2x headroom, moving live samples to the front.
            var newCapacity = needed * 2;
            var newBuf = new float[newCapacity];
            if (_ringCount > 0)
            {
                Array.Copy(_accumulator, _ringHead, newBuf, 0, _ringCount);
            }
            _accumulator = newBuf;
            _ringHead = 0;
            writeOffset = _ringCount;
        }
        samples.CopyTo(_accumulator.AsSpan(writeOffset));
        _ringCount += samples.Length;
    }

    /// <summary>
    /// Encode at most one encoder frame of interleaved float samples.
    /// The samples are converted to the encoder's sample format, libavcodec
    /// may pad a short final frame, and PTS advances once the frame is accepted.
    /// </summary>
    private unsafe void EncodeOneFrame(ReadOnlySpan<float> interleavedSamples)
    {
        // Every call must carry whole interleaved sample frames and at most one encoder frame;
        // anything else is rejected before any native call.
        if (interleavedSamples.Length == 0
            || interleavedSamples.Length % _channels != 0)
        {
            throw new ArgumentException(
                $"Audio frame contains {interleavedSamples.Length} interleaved samples "
                + $"for {_channels} channels.",
                nameof(interleavedSamples));
        }

        int availableFrames = interleavedSamples.Length / _channels;
        if (availableFrames > _frameSize)
        {
            throw new ArgumentException(
                $"Audio frame contains {availableFrames} sample frames; encoder "
                + $"'{_encoderName}' accepts at most {_frameSize}.",
                nameof(interleavedSamples));
        }

        // Record audio PTS at checkpoints for end-to-end alignment verification.
        // Each checkpoint = 100 encoder frames ≈ 2.1s at 48kHz (1024/frame).
        if (_curPts % (_frameSize * 100) == 0)
        {
            DiagnosticsLogger.Metric("AudioEncoder", "PtsSamples", _curPts);
        }

        // Set before av_frame_make_writable and swr_convert, so both work with this frame's sample
        // count.
        _frame->nb_samples = availableFrames;

        // Make frame writable.
        int ret = ffmpeg.av_frame_make_writable(_frame);
        if (ret < 0)
            throw CreateCodecException("av_frame_make_writable", ret);

        // Packed input occupies a single source plane; the converter writes
        // the encoder's layout into the frame.
        if (_swrCtx == null || _frame->extended_data == null)
            throw new InvalidOperationException(
                "Audio sample conversion resources are not initialized.");
        // Interleaved input is one plane. The pinned span is passed as that single source plane,
        // and swr_convert writes the encoder's layout straight into the frame's planes.
        fixed (float* inputPointer = &interleavedSamples.GetPinnableReference())
        {
            byte** sourcePlanes = stackalloc byte*[1];
            sourcePlanes[0] = (byte*)inputPointer;
            ret = ffmpeg.swr_convert(
                _swrCtx,
                _frame->extended_data,
                availableFrames,
                sourcePlanes,
                availableFrames);
        }
        if (ret < 0)
            throw CreateCodecException("swr_convert(audio)", ret);
        // Input and output counts must match exactly; a converter that buffered or dropped frames
        // would shift every later PTS, so this throws.
        if (ret != availableFrames)
        {
            throw new InvalidOperationException(
                $"Audio sample converter produced {ret} frames for encoder "
                + $"'{_encoderName}'; expected {availableFrames}.");
        }

        _frame->pts = _curPts;

        // The loop retries only after EAGAIN. Accepted advances the PTS and drains whatever
        // packets are ready. EAGAIN drains first and then retries. EOF and fatal codes throw and
        // become terminal failures in the caller.
        while (true)
        {
            ret = ffmpeg.avcodec_send_frame(_codecCtx, _frame);
            AvcodecSendFrameResult sendResult =
                AvcodecAudioIoResultPolicy.ClassifySendFrame(ret);
            switch (sendResult)
            {
                case AvcodecSendFrameResult.Accepted:
                    // PTS advances by the frames actually sent, so a short final frame adds its
                    // real length.
                    _curPts += availableFrames;
                    AvcodecReceivePacketResult receiveResult =
                        DrainPackets(out _);
                    if (receiveResult == AvcodecReceivePacketResult.EndOfStream)
                    {
                        throw new InvalidOperationException(
                            $"Audio encoder '{_encoderName}' unexpectedly reached EOF after a frame.");
                    }
                    return;

                case AvcodecSendFrameResult.DrainAndRetry:
                    AvcodecReceivePacketResult retryResult =
                        DrainPackets(out int drainedPackets);
                    if (retryResult == AvcodecReceivePacketResult.EndOfStream)
                    {
                        throw new InvalidOperationException(
                            $"Audio encoder '{_encoderName}' reached EOF during EAGAIN recovery.");
                    }

                    // Send returned EAGAIN but receive produced nothing, so neither side can make
                    // progress; this throws instead of looping forever.
                    if (drainedPackets == 0)
                    {
                        throw new InvalidOperationException(
                            "FFmpeg нарушил send/receive progress contract: "
                            + "send и receive одновременно вернули EAGAIN.");
                    }
                    break;

                case AvcodecSendFrameResult.EndOfStream:
                    throw CreateCodecException(
                        "avcodec_send_frame после terminal drain",
                        ret);

                case AvcodecSendFrameResult.Fatal:
                    throw CreateCodecException(
                        "avcodec_send_frame",
                        ret);

                default:
                    throw new UnreachableException();
            }
        }
    }

    /// <summary>
    /// Receives packets until the encoder asks for input or reports EOF. Each packet is either
    /// suppressed or copied and queued, and the native packet is unreferenced every time.
    /// receivedPacketCount includes suppressed packets, so the EAGAIN progress checks count them
    /// too.
    /// </summary>
    private unsafe AvcodecReceivePacketResult DrainPackets(
        out int receivedPacketCount)
    {
        receivedPacketCount = 0;

        while (true)
        {
            // The epoch is captured before receiving, so an emission toggle during the copy below
            // invalidates this packet.
            long admissionEpoch = CapturePacketEmissionAdmission();
            int ret = ffmpeg.avcodec_receive_packet(_codecCtx, _packet);
            AvcodecReceivePacketResult result =
                AvcodecAudioIoResultPolicy.ClassifyReceivePacket(ret);
            if (result is AvcodecReceivePacketResult.NeedInput
                or AvcodecReceivePacketResult.EndOfStream)
                return result;

            if (result is AvcodecReceivePacketResult.Fatal)
            {
                throw CreateCodecException(
                    "avcodec_receive_packet",
                    ret);
            }

            receivedPacketCount++;

            // Emission is disabled, so the packet is counted as suppressed and released without
            // being copied.
            if (admissionEpoch == NoPacketEmissionAdmission)
            {
                Interlocked.Increment(ref _suppressedPackets);
                ffmpeg.av_packet_unref(_packet);
            }
            else
            {
                int engineManagedDataLength = _packet->size;
                if (engineManagedDataLength < 0)
                {
                    throw new InvalidOperationException(
                        $"Audio encoder returned a negative packet size: {engineManagedDataLength}.");
                }
                if (engineManagedDataLength > 0 && _packet->data == null)
                {
                    throw new InvalidOperationException(
                        "Audio encoder returned a non-empty packet with a null data pointer.");
                }

                // Renting at least one byte keeps Data non-empty even for a zero-length packet.
                // DataLength carries the real size.
                byte[]? buffer = ArrayPool<byte>.Shared.Rent(
                    Math.Max(engineManagedDataLength, 1));
                try
                {
                    if (engineManagedDataLength > 0)
                    {
                        Marshal.Copy(
                            (nint)_packet->data,
                            buffer,
                            0,
                            engineManagedDataLength);
                    }

                    // Side data is deep-copied because av_packet_unref in the finally block
                    // releases the native buffers.
                    EncodedPacketSideData[]? sideData =
                        CopyPacketSideData(_packet);

                    // The frame PTS counts samples, so the source time base is 1/sample rate and
                    // the target is 1/1e9. For example, a PTS of 48,000 at 48 kHz becomes
                    // 1,000,000,000 ns.
                    AVRational tb = new AVRational
                    {
                        num = 1,
                        den = _sampleRate,
                    };

                    AVRational msTb = new AVRational
                    {
                        num = 1,
                        den = 1000000000,
                    };

                    long ptsNs = ffmpeg.av_rescale_q(_packet->pts, tb, msTb);
                    long dtsNs = ffmpeg.av_rescale_q(_packet->dts, tb, msTb);
                    long durationNs = ffmpeg.av_rescale_q(_packet->duration, tb, msTb);

                    if (!_firstPacketReceived)
                    {
                        _firstPacketReceived = true;
                    }

                    long pauseOffset = Interlocked.Read(ref _pauseOffsetNs);

                    // Shift packet timestamps by the aligned audio start relative
                    // to the video start, plus the accumulated pause time.
                    long baseOffset = _audioFirstOutputTsNs - _startTsNs;
                    long ptsNsAdjusted = baseOffset + ptsNs + pauseOffset;
                    long dtsNsAdjusted = baseOffset + dtsNs + pauseOffset;

                    // The admission is checked again under the gate. A toggle since capture drops
                    // the packet, and continue still runs the finally block, which returns the
                    // buffer and unreferences the packet.
                    lock (_packetEmissionGate)
                    {
                        if (!IsPacketEmissionAdmissionCurrent(admissionEpoch))
                        {
                            Interlocked.Increment(ref _suppressedPackets);
                            continue;
                        }

                        // Increment, then check. Going over the limit undoes the increment and
                        // throws, and the caller turns that into a terminal failure.
                        int pendingAfterEnqueue = Interlocked.Increment(ref _pendingPacketCount);
                        if (pendingAfterEnqueue > MaxPendingPackets)
                        {
                            Interlocked.Decrement(ref _pendingPacketCount);
                            throw new InvalidOperationException(
                                $"Audio packet queue reached its hard limit of {MaxPendingPackets}; "
                                + "muxer backpressure would otherwise discard encoded audio.");
                        }

                        _packets.Enqueue(new EncodedPacket(
                            buffer,
                            ptsNsAdjusted,
                            dtsNsAdjusted,
                            isKeyFrame: true,
                            isAudio: true,
                            isPooled: true,
                            dataLength: engineManagedDataLength,
                            sideData: sideData,
                            durationNs: durationNs));
                        Interlocked.Increment(ref _totalPacketsProduced);
                        // Ownership of the rented buffer passes to the queued packet, so the
                        // finally block does not return it to the pool.
                        buffer = null;
                    }
                }
                finally
                {
                    if (buffer is not null)
                        ArrayPool<byte>.Shared.Return(buffer);
                    ffmpeg.av_packet_unref(_packet);
                }
            }
        }
    }

    /// <summary>
    /// Returns the current epoch while emission is on, and the sentinel when it is off. The result
    /// is checked again under the gate before the packet is queued.
    /// </summary>
    internal long CapturePacketEmissionAdmission()
    {
        long epoch = Volatile.Read(ref _packetEmissionEpoch);
        return Volatile.Read(ref _packetEmissionEnabled) == 0
            ? NoPacketEmissionAdmission
            : epoch;
    }

    /// <summary>
    /// Valid only while emission is still enabled and no toggle has changed the epoch since the
    /// capture.
    /// </summary>
    internal bool IsPacketEmissionAdmissionCurrent(long admissionEpoch)
    {
        return admissionEpoch != NoPacketEmissionAdmission
            && Volatile.Read(ref _packetEmissionEnabled) != 0
            && Volatile.Read(ref _packetEmissionEpoch) == admissionEpoch;
    }

    /// <summary>
    /// Returns null when there are no entries. Otherwise each entry's type and bytes are copied
    /// into managed arrays; a negative count or a null data pointer with a positive length throws.
    /// </summary>
    private static unsafe EncodedPacketSideData[]? CopyPacketSideData(AVPacket* packet)
    {
        int count = packet->side_data_elems;
        if (count == 0)
            return null;
        if (count < 0 || packet->side_data == null)
            throw new InvalidOperationException("Audio encoder returned an invalid packet side-data list.");

        EncodedPacketSideData[] copied = new EncodedPacketSideData[count];
        for (int i = 0; i < count; i++)
        {
            AVPacketSideData* source = packet->side_data + i;
            int length = checked((int)source->size);
            if (length > 0 && source->data == null)
                throw new InvalidOperationException(
                    $"Audio packet side data {source->type} has a null data pointer.");

            byte[] data = new byte[length];
            if (length > 0)
                Marshal.Copy((nint)source->data, data, 0, length);
            copied[i] = new EncodedPacketSideData((int)source->type, data);
        }

        return copied;
    }

    /// <summary>
    /// Formats the FFmpeg error text through a 1024-byte stack buffer. If av_strerror itself fails,
    /// the message names that failure.
    /// </summary>
    private static unsafe InvalidOperationException CreateCodecException(
        string operation,
        int error)
    {
        byte* buffer = stackalloc byte[1024];
        int descriptionResult = ffmpeg.av_strerror(error, buffer, 1024);
        string description = descriptionResult < 0
            ? $"av_strerror failed with {descriptionResult}"
            : Marshal.PtrToStringAnsi((nint)buffer)
                ?? "unknown FFmpeg error";

        return new InvalidOperationException(
            $"{operation} failed: {description} (FFmpeg error {error}).");
    }

    /// <summary>
    /// The first captured failure wins. Later callers get that same stored failure back, so every
    /// rethrow reports the original error.
    /// </summary>
    private ExceptionDispatchInfo CaptureTerminalFailure(Exception failure)
    {
        ExceptionDispatchInfo current = ExceptionDispatchInfo.Capture(failure);
        return Interlocked.CompareExchange(ref _terminalFailure, current, null) ?? current;
    }

    private void ThrowIfTerminalFailure()
    {
        Volatile.Read(ref _terminalFailure)?.Throw();
    }

    /// <summary>
    /// Dequeues under the gate, so it cannot interleave with the remove-and-reinsert in
    /// AttachTerminalDiscardToLastQueuedPacketLocked or with a drain on disable.
    /// </summary>
    public bool TryGetPacket(out EncodedPacket packet)
    {
        lock (_packetEmissionGate)
        {
            bool ok = _packets.TryDequeue(out packet);
            if (ok)
            {
                Interlocked.Decrement(ref _pendingPacketCount);
            }

            return ok;
        }
    }

    /// <summary>
    /// After disposal, enabling throws and disabling does nothing.
    /// </summary>
    public void SetPacketEmissionEnabled(bool enabled)
    {
        lock (_packetEmissionGate)
        {
            if (Volatile.Read(ref _disposeState) != 0)
            {
                if (enabled)
                    throw new ObjectDisposedException(nameof(AvcodecAudioEncoder));
                return;
            }

            SetPacketEmissionEnabledLocked(enabled);
        }
    }

    private void SetPacketEmissionEnabledLocked(bool enabled)
    {
        int value = enabled ? 1 : 0;
        // The epoch increases only on a real change, and it is written before the flag.
        if (Volatile.Read(ref _packetEmissionEnabled) != value)
        {
            long nextEpoch = checked(Volatile.Read(ref _packetEmissionEpoch) + 1);
            Volatile.Write(ref _packetEmissionEpoch, nextEpoch);
            Volatile.Write(ref _packetEmissionEnabled, value);
        }

        // Disabling always empties the queue, even when emission was already off.
        if (!enabled)
            DrainPendingPacketsLocked();
    }

    /// <summary>
    /// Returns every pooled buffer that is still queued and resets the pending count to zero.
    /// </summary>
    private void DrainPendingPacketsLocked()
    {
        while (_packets.TryDequeue(out EncodedPacket packet))
        {
            Interlocked.Decrement(ref _pendingPacketCount);
            if (packet.IsPooled)
                ArrayPool<byte>.Shared.Return(packet.Data);
        }
        Volatile.Write(ref _pendingPacketCount, 0);
    }

    /// <summary>
    /// Calling it again after the terminal drain does nothing. Any failure inside becomes the
    /// terminal failure and is rethrown.
    /// </summary>
    public void Flush()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeState) != 0, this);
        if (!_initialized)
            throw new InvalidOperationException(
                "Audio encoder must be initialized before flush.");
        ThrowIfTerminalFailure();
        if (Volatile.Read(ref _terminalDrainStarted))
            return;

        try
        {
            FlushCore();
        }
        catch (Exception error)
        {
            CaptureTerminalFailure(error).Throw();
            throw;
        }
    }

    private void FlushCore()
    {
        // Audio that never started gets aligned here first, so Flush works even if EncodeFrame
        // never reached the start point.
        PrepareStartupAudioForFlush();

        int required = _frameSize * _channels;
        while (_ringCount >= required)
        {
            EncodeOneFrame(_accumulator.AsSpan(_ringHead, required));
            _ringHead += required;
            _ringCount -= required;
        }

        // Sample frames of encoder padding to mark for removal on the last packet.
        int discardSampleFrames = 0;

        lock (_packetEmissionGate)
        {
            // After alignment the buffered PCM is fewer than one encoder frame.
            // Give the encoder exactly those samples and terminate it natively.
            if (_ringCount > 0)
            {
                // The short tail must start at index 0 because the encode below slices from 0.
                if (_ringHead > 0)
                {
                    Array.Copy(
                        _accumulator,
                        _ringHead,
                        _accumulator,
                        0,
                        _ringCount);
                    _ringHead = 0;
                }

                int availableFrames = _ringCount / _channels;
                // AAC only: for example, with a 1024-sample frame and 300 frames left, 724 frames
                // are flagged for discard.
                if (_audioCodec == RecordingAudioCodec.Aac
                    && availableFrames < _frameSize)
                {
                    discardSampleFrames = _frameSize - availableFrames;
                }
                EncodeOneFrame(_accumulator.AsSpan(0, _ringCount));
            }

            _ringHead = 0;
            _ringCount = 0;

            // Mark ordinary PCM admission closed before the native NULL-frame
            // sequence whose packets acquire terminal trim metadata.
            Volatile.Write(ref _terminalDrainStarted, true);
            DrainEncoderToEnd();
            // When emission is off the queue was emptied, so there is no last packet to attach the
            // trim to.
            if (discardSampleFrames > 0
                && Volatile.Read(ref _packetEmissionEnabled) != 0)
            {
                AttachTerminalDiscardToLastQueuedPacketLocked(
                    discardSampleFrames);
            }
        }
    }

    /// <summary>
    /// Sends the null frame and drains until EOF. An accepted null frame must reach EOF in a single
    /// drain. EAGAIN drains and retries, and needs at least one packet of progress to continue. EOF
    /// on send means the encoder has already finished.
    /// </summary>
    private unsafe void DrainEncoderToEnd()
    {
        while (true)
        {
            int ret = ffmpeg.avcodec_send_frame(_codecCtx, null);
            AvcodecSendFrameResult sendResult =
                AvcodecAudioIoResultPolicy.ClassifySendFrame(ret);
            switch (sendResult)
            {
                case AvcodecSendFrameResult.Accepted:
                    AvcodecReceivePacketResult receiveResult =
                        DrainPackets(out _);
                    if (receiveResult != AvcodecReceivePacketResult.EndOfStream)
                    {
                        throw new InvalidOperationException(
                            "FFmpeg terminal drain завершился EAGAIN вместо обязательного EOF.");
                    }
                    return;

                case AvcodecSendFrameResult.DrainAndRetry:
                    if (DrainPackets(out int progressedPackets)
                        == AvcodecReceivePacketResult.EndOfStream)
                        return;
                    if (progressedPackets == 0)
                    {
                        throw new InvalidOperationException(
                            "FFmpeg terminal drain не сделал progress после send EAGAIN.");
                    }
                    break;

                case AvcodecSendFrameResult.EndOfStream:
                    return;

                case AvcodecSendFrameResult.Fatal:
                    throw CreateCodecException("avcodec_send_frame(NULL)", ret);

                default:
                    throw new UnreachableException();
            }
        }
    }

    /// <summary>
    /// Called under the gate. It removes every queued packet, rebuilds the last one with merged
    /// skip-samples side data, and puts them all back in their original order. Throws if nothing is
    /// queued.
    /// </summary>
    private void AttachTerminalDiscardToLastQueuedPacketLocked(
        int discardSampleFrames)
    {
        if (discardSampleFrames <= 0)
            throw new ArgumentOutOfRangeException(nameof(discardSampleFrames));

        List<EncodedPacket> queued = new(
            Math.Max(1, Volatile.Read(ref _pendingPacketCount)));
        while (_packets.TryDequeue(out EncodedPacket packet))
            queued.Add(packet);
        if (queued.Count == 0)
        {
            throw new InvalidOperationException(
                "AAC terminal trim could not be attached because no encoded packet is queued.");
        }

        int lastIndex = queued.Count - 1;
        EncodedPacket last = queued[lastIndex];
        EncodedPacketSideData[] sideData = MergeTrailingDiscardSideData(
            last.SideData,
            discardSampleFrames);
        queued[lastIndex] = new EncodedPacket(
            last.Data,
            last.PtsNs,
            last.DtsNs,
            last.IsKeyFrame,
            last.IsAudio,
            last.IsPooled,
            last.DataLength,
            sideData,
            last.DurationNs);

        foreach (EncodedPacket packet in queued)
            _packets.Enqueue(packet);
    }

    /// <summary>
    /// Builds the skip-samples record with only the end-discard field set. For example, 724 writes
    /// the bytes D4 02 00 00 at offset 4.
    /// </summary>
    private static EncodedPacketSideData[] MergeTrailingDiscardSideData(
        EncodedPacketSideData[]? existing,
        int discardSampleFrames)
    {
        const int skipSamplesType = (int)AVPacketSideDataType.AV_PKT_DATA_SKIP_SAMPLES;
        byte[] skip = new byte[10];
        // Bytes 0..3 count samples skipped at the start (zero). Bytes 4..7 count
        // the samples discarded at the end; bytes 8..9 remain zero.
        BinaryPrimitives.WriteUInt32LittleEndian(
            skip.AsSpan(4, 4),
            checked((uint)discardSampleFrames));

        if (existing is null || existing.Length == 0)
            return [new EncodedPacketSideData(skipSamplesType, skip)];

        // One extra slot is added only when no skip-samples entry exists yet.
        EncodedPacketSideData[] merged = new EncodedPacketSideData[
            existing.Length + (existing.Any(item => item.Type == skipSamplesType) ? 0 : 1)];
        int output = 0;
        bool merged_skip = false;
        foreach (EncodedPacketSideData item in existing)
        {
            if (item.Type == skipSamplesType)
            {
                // An existing entry of at least ten bytes is cloned so its other fields are kept;
                // a shorter one is replaced by the fresh record.
                byte[] replacement = item.Data.Length >= 10
                    ? (byte[])item.Data.Clone()
                    : skip;
                BinaryPrimitives.WriteUInt32LittleEndian(
                    replacement.AsSpan(4, 4),
                    checked((uint)discardSampleFrames));
                merged[output++] = new EncodedPacketSideData(
                    skipSamplesType,
                    replacement);
                merged_skip = true;
            }
            else
            {
                merged[output++] = item;
            }
        }
        if (!merged_skip)
            merged[output] = new EncodedPacketSideData(skipSamplesType, skip);
        return merged;
    }

    /// <summary>
    /// Starts audio that was still buffered at flush time. Without a video start it throws. With an
    /// unknown buffered timestamp it is allowed only when the video start is 0, keeping all
    /// buffered audio and publishing no first timestamp. Otherwise frames before the video start
    /// are dropped; for example, a buffered start of 0.5 s against a video start of 0.6 s at 48 kHz
    /// drops 4,800 frames.
    /// </summary>
    private void PrepareStartupAudioForFlush()
    {
        if (_started || _ringCount == 0)
            return;
        if (!Volatile.Read(ref _videoStartReceived))
            throw new InvalidOperationException(
                "Cannot flush buffered audio before the paired video start timestamp is available.");

        long videoStartTsNs = Volatile.Read(ref _videoStartTsNs);
        if (!_bufferedAudioStartOutputTimestampKnown)
        {
            if (videoStartTsNs != 0)
            {
                throw new InvalidOperationException(
                    "Cannot align buffered audio to a positive video timestamp because the PCM output timestamp is unknown.");
            }
            _startTsNs = 0;
            _started = true;
            return;
        }
        int totalFrames = _ringCount / _channels;
        int framesBeforeVideo = (int)Math.Min(
            (long)((Int128)Math.Max(0,
                videoStartTsNs - _bufferedAudioStartOutputTsNs)
                * _sampleRate / 1_000_000_000L),
            totalFrames);
        int dropSamples = checked(framesBeforeVideo * _channels);
        _ringHead += dropSamples;
        _ringCount -= dropSamples;
        long firstRetainedOutputTsNs = checked(
            _bufferedAudioStartOutputTsNs
            + (long)(((Int128)framesBeforeVideo * 1_000_000_000L) / _sampleRate));

        _startTsNs = videoStartTsNs;
        _started = true;
        // Publishes only when some audio is left, so an all-dropped buffer leaves no first-sample
        // timestamp.
        if (_ringCount > 0)
            PublishAudioFirstOutputTimestamp(firstRetainedOutputTsNs);
        _bufferedAudioStartOutputTsNs = 0;
        _bufferedAudioStartOutputTimestampKnown = false;
    }

    /// <summary>
    /// Runs once. Emission is disabled first, so queued pooled buffers go back to the pool and
    /// later packet admission is suppressed. Then the resampler, frame, packet and codec context
    /// are freed and set to null.
    /// </summary>
    public unsafe void Dispose()
    {
        if (Interlocked.CompareExchange(ref _disposeState, 1, 0) != 0)
            return;

        lock (_packetEmissionGate)
        {
            SetPacketEmissionEnabledLocked(false);
        }

        if (_swrCtx != null)
        {
            SwrContext* swr = _swrCtx;
            Interlocked.Increment(ref _swrFreeCount);
            ffmpeg.swr_free(&swr);
            _swrCtx = null;
        }

        if (_frame != null)
        {
            AVFrame* f = _frame;
            Interlocked.Increment(ref _frameFreeCount);
            ffmpeg.av_frame_free(&f);
            _frame = null;
        }

        if (_packet != null)
        {
            AVPacket* p = _packet;
            Interlocked.Increment(ref _packetFreeCount);
            ffmpeg.av_packet_free(&p);
            _packet = null;
        }

        if (_codecCtx != null)
        {
            AVCodecContext* c = _codecCtx;
            Interlocked.Increment(ref _codecContextFreeCount);
            ffmpeg.avcodec_free_context(&c);
            _codecCtx = null;
        }
    }

    // -----------------------------------------------------------------
    //  Public properties
    // -----------------------------------------------------------------

    public int FrameSize => _frameSize;

    /// <summary>
    /// Reads the resampler's dither_method option and throws if the resampler is missing or the
    /// read fails.
    /// </summary>
    internal unsafe SwrDitherType DitherMethod
    {
        get
        {
            if (_swrCtx == null)
                throw new InvalidOperationException("Audio resampler is not initialized.");

            long value;
            int ret = ffmpeg.av_opt_get_int(_swrCtx, "dither_method", 0, &value);
            if (ret < 0)
                throw CreateCodecException("av_opt_get_int(audio dither_method)", ret);

            return (SwrDitherType)value;
        }
    }

    public RecordingAudioCodec Codec => _audioCodec;

    internal string EncoderName => _encoderName;
    /// <summary>
    /// Reports 0 once no codec context exists.
    /// </summary>
    internal unsafe long ConfiguredBitrate =>
        _codecCtx == null ? 0L : _codecCtx->bit_rate;
    internal AVSampleFormat SampleFormat => _sampleFormat;
    internal unsafe int InitialPaddingFrames =>
        _codecCtx == null ? 0 : _codecCtx->initial_padding;

    public unsafe AVRational TimeBase
    {
        get
        {
            // Falls back to 1/48000 when no codec context exists.
            if (_codecCtx == null)
                return new AVRational { num = 1, den = 48000 };

            return _codecCtx->time_base;
        }
    }

    // -----------------------------------------------------------------
    //  Diagnostics
    // -----------------------------------------------------------------

    public int PendingPackets => Volatile.Read(ref _pendingPacketCount);
    public bool PacketEmissionEnabled => Volatile.Read(ref _packetEmissionEnabled) != 0;
    public long SuppressedPackets => Interlocked.Read(ref _suppressedPackets);
    public long TotalPacketsProduced => Interlocked.Read(ref _totalPacketsProduced);
    /// <summary>
    /// Always 0: an overfull queue throws instead of dropping packets.
    /// </summary>
    public long DroppedPackets => 0;

    // -----------------------------------------------------------------
    //  Codec parameters
    // -----------------------------------------------------------------

    /// <summary>
    /// Copy opened encoder parameters for MP4 muxing. The muxer owns and frees
    /// the supplied parameter structure.
    /// </summary>
    public unsafe void CopyCodecParameters(AVCodecParameters* codecpar)
    {
        if (_codecCtx == null)
            throw new InvalidOperationException(
                "Encoder not initialized — call Initialize() first");
        if (codecpar == null)
            throw new ArgumentNullException(nameof(codecpar));

        // Fills the muxer's codecpar from the opened context; a negative return becomes an
        // exception with FFmpeg's error text.
        int ret = ffmpeg.avcodec_parameters_from_context(codecpar, _codecCtx);
        if (ret < 0)
        {
            throw CreateCodecException(
                "avcodec_parameters_from_context(audio)",
                ret);
        }
    }
}
