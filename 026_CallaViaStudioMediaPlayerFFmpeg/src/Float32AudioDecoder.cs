/*
 * Runs a background worker that takes demuxed audio packets, decodes them, and resamples each
 * frame to interleaved 32-bit float at the configured rate and channel count. The samples go to an
 * optional ring buffer and an optional recording sink stamped with a presentation time. Output
 * time is an anchor in seconds plus the frames written since that anchor. The anchor moves only
 * when frame timestamps drift from that running count by more than 0.1 s. `_codecLock` keeps the
 * worker and `Flush`/`SetDiscardBeforePts` from using the codec, resampler and timing fields at
 * the same time. `Flush` clears any discard target, so on a seek it must be called before
 * `SetDiscardBeforePts`.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using FFmpeg.AutoGen;
using CallaVia.Studio.MediaPlayer.Interfaces;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;

/// <summary>
/// FFmpeg 音频解码器
/// </summary>
public sealed partial class Float32AudioDecoder : IDisposable
{
    private readonly EnhancedDemuxer _demuxer;
    private readonly AudioRingBuffer? _ringBuffer;
    private readonly TimestampedAudioBuffer? _recordingSink;
    /// <summary>
    /// Recording-sink statistics, written only by the worker and reported once by
    /// `TryDisposeAfterDrain`.
    /// </summary>
    private long _recordingSinkDroppedBlocks;
    private long _recordingSinkRequestedSamples;
    private long _recordingSinkAcceptedSamples;
    private long _recordingSinkRejectedWhileRunningSamples;
    private readonly IMediaClock? _paceClock;
    private readonly int _outputSampleRate;
    private readonly int _outputChannels;

    // FFmpeg 解码上下文
    private unsafe AVCodecContext* _codecCtx;
    private unsafe SwrContext* _swrCtx;
    private double _audioTimeBase;

    // 播放控制
    private Task? _task;
    private CancellationTokenSource? _cts;
    private bool _disposed;
    private readonly Lock _codecLock = new();
    private float[]? _resampleBuffer;
    /// <summary>
    /// Holds the demuxer generation the worker finished draining; 0 after `Flush`, so `IsDrained`
    /// is false until the current generation reaches end of stream.
    /// </summary>
    private int _drainedGeneration;
    private Exception? _failure;
    private DecodedFrameConsumer? _frameConsumer;
    /// <summary>
    /// Output timeline: a sample's time is `_outputAnchorSeconds + _outputFramesSinceAnchor /
    /// _outputSampleRate`.
    /// </summary>
    private double _outputAnchorSeconds;
    private long _outputFramesSinceAnchor;
    private bool _hasOutputAnchor;
    /// <summary>
    /// Doubles kept as raw bits so other threads can read them atomically through
    /// `Interlocked.Read`.
    /// </summary>
    private long _terminalTimeBits;
    internal bool IsDrained => Volatile.Read(ref _drainedGeneration) == _demuxer.Generation;
    internal Exception? Failure => Volatile.Read(ref _failure);
    internal double TerminalTime => BitConverter.Int64BitsToDouble(Interlocked.Read(ref _terminalTimeBits));
    /// <summary>
    /// Set to 1 while the worker decodes a packet or drains at end of stream.
    /// </summary>
    private int _busy;
    private volatile bool _logNextFrameAfterFlush;
    /// <summary>
    /// Coarse discard target in seconds; -1 means off.
    /// </summary>
    private double _discardBeforePts = -1;
    /// <summary>
    /// Precise discard target in seconds; NaN means off.
    /// </summary>
    private double _preciseDiscardBeforePts = double.NaN;
    private float[]? _seekSilence;
    private long _lastWrittenPtsBits;

    /// <summary>
    /// 初始化 Float32 音频解码器
    /// </summary>
    public unsafe Float32AudioDecoder(EnhancedDemuxer demuxer,
        AudioRingBuffer? ringBuffer, TimestampedAudioBuffer? recordingSink = null, IMediaClock? paceClock = null,
        int outputSampleRate = 48000, int outputChannels = 2)
    {
        _demuxer = demuxer;
        _ringBuffer = ringBuffer;
        _recordingSink = recordingSink;
        _paceClock = paceClock;
        _outputSampleRate = outputSampleRate;
        _outputChannels = outputChannels;

        InitializeCodec();
        InitializeResampler();
    }

    public unsafe bool IsOperational => _codecCtx is not null && _swrCtx is not null;

    /// <summary>
    /// Converts from the codec's own layout, sample format and rate to packed float with the
    /// default layout for `_outputChannels`; on any failure `_swrCtx` stays null, so
    /// `IsOperational` is false and `DecodePacket` does nothing.
    /// </summary>
    private unsafe void InitializeResampler()
    {
        if (_codecCtx is null) return;

        AVChannelLayout outLayout = default;
        ffmpeg.av_channel_layout_default(&outLayout, _outputChannels);

        AVChannelLayout inLayout = _codecCtx->ch_layout;

        SwrContext* swrCtx = null;
        ffmpeg.swr_alloc_set_opts2(&swrCtx,
            &outLayout, AVSampleFormat.AV_SAMPLE_FMT_FLT, _outputSampleRate,
            &inLayout, _codecCtx->sample_fmt, _codecCtx->sample_rate,
            0, null);

        if (swrCtx is null)
        {
            return;
        }

        int ret = ffmpeg.swr_init(swrCtx);
        if (ret < 0)
        {
            // Frees the allocated context when `swr_init` fails, so nothing is left
            // half-initialised.
            ffmpeg.swr_free(&swrCtx);
            return;
        }

        _swrCtx = swrCtx;
    }

    public bool IsBusy => Volatile.Read(ref _busy) != 0;

    /// <summary>
    /// Does nothing while a worker is still running; each run gets a fresh cancellation source.
    /// </summary>
    public unsafe void Start()
    {
        if (_codecCtx is null) return;
        if (_task is { IsCompleted: false }) return;
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        _task = Task.Run(() => DecodeLoop(_cts.Token));
    }

    public void Stop()
    {
        if (!StopAndDrain().IsSuccessful)
            throw new TimeoutException("Float32 audio decoder worker did not stop within the ownership timeout; native decoder resources remain owned.");
    }

    /// <summary>
    /// Cancels the worker and waits up to 2 s. On timeout it reports failure, because the worker
    /// may still touch the native contexts, which must then not be freed. A faulted task has
    /// finished, so it is logged and counted as drained.
    /// </summary>
    internal MediaDeviceDrainResult StopAndDrain()
    {
        _cts?.Cancel();
        var task = _task;
        if (task is null) return MediaDeviceDrainResult.Succeeded;
        try
        {
            if (!task.Wait(TimeSpan.FromSeconds(2)))
            {
                Trace.TraceError("Float32 audio decoder drain timed out; retaining codec and resampler ownership.");
                return MediaDeviceDrainResult.Failed(MediaDeviceFallbackReason.AudioWorkerDrainTimedOut);
            }
        }
        catch (AggregateException ex)
        {
            Trace.TraceError($"Float32 audio decoder worker faulted before drain: {ex.Flatten()}");
        }
        return MediaDeviceDrainResult.Succeeded;
    }

    /// <summary>
    /// Coarse mode drops whole frames that start more than 50 ms before `pts`. Precise mode trims
    /// to the exact output frame and pads with silence. Setting one mode turns the other off.
    /// </summary>
    public void SetDiscardBeforePts(double pts, bool precise = false)
    {
        if (!double.IsFinite(pts)) throw new ArgumentOutOfRangeException(nameof(pts));
        using var scope = _codecLock.EnterScope();
        _discardBeforePts = precise ? -1 : pts;
        _preciseDiscardBeforePts = precise ? pts : double.NaN;
    }

    /// <summary>
    /// Seconds of decoded audio already written ahead of <paramref name="clockTime"/>.
    /// </summary>
    private double DecodedAheadSeconds(double clockTime)
        => BitConverter.Int64BitsToDouble(Interlocked.Read(ref _lastWrittenPtsBits)) - clockTime;

    /// <summary>
    /// Resets decoder and resampler buffering, the output timeline, discard targets, the drained
    /// marker and any stored failure under the lock, then clears queued playback samples.
    /// </summary>
    public unsafe void Flush()
    {
        using (_codecLock.EnterScope())
        {
            if (_codecCtx is not null)
                ffmpeg.avcodec_flush_buffers(_codecCtx);
            if (_swrCtx is not null)
            {
                // Close-then-init drops samples held in the resampler while keeping its configured
                // options.
                ffmpeg.swr_close(_swrCtx);
                if (ffmpeg.swr_init(_swrCtx) < 0)
                    throw new InvalidOperationException("Could not reset the audio resampler after seek.");
            }
            _hasOutputAnchor = false;
            _outputFramesSinceAnchor = 0;
            _discardBeforePts = -1;
            _preciseDiscardBeforePts = double.NaN;
            Interlocked.Exchange(ref _terminalTimeBits, 0);
            Volatile.Write(ref _drainedGeneration, 0);
            Volatile.Write(ref _failure, null);
        }
        _ringBuffer?.Clear();
        Interlocked.Exchange(ref _lastWrittenPtsBits, BitConverter.DoubleToInt64Bits(0));
        _logNextFrameAfterFlush = true;
    }

    /// <summary>
    /// 解码循环
    /// </summary>
    private unsafe void DecodeLoop(CancellationToken token)
    {
        var frame = ffmpeg.av_frame_alloc();
        var collection = _demuxer.AudioPackets;
        var generation = _demuxer.Generation;

        try
        {
            if (frame is null) throw new OutOfMemoryException("Could not allocate audio decoder frame.");
            while (!collection.IsCompleted && !token.IsCancellationRequested)
            {
                // Example: with Available 9000 and FreeSpace 2000, 2000 < 3000, so decoding pauses
                // 5 ms.
                if (_ringBuffer != null && _ringBuffer.FreeSpace < _ringBuffer.Available / 3)
                {
                    Thread.Sleep(5);
                    continue;
                }

                // Backpressure: don't decode more than a second ahead of a
                // running pace clock.
                if (_paceClock is { IsRunning: true } && DecodedAheadSeconds(_paceClock.CurrentTime) > 1.0)
                {
                    Thread.Sleep(5);
                    continue;
                }

                nint packetObj;
                try
                {
                    // Waits up to 10 ms for a packet. A timeout before this generation's EOF just
                    // loops again.
                    if (!collection.TryTake(out packetObj, 10, token))
                    {
                        if (!_demuxer.IsGenerationEof(generation)) continue;
                        Interlocked.Exchange(ref _busy, 1);
                        try
                        {
                            // A null packet is the FFmpeg convention for entering drain mode, so
                            // the codec's remaining frames are emitted.
                            DecodePacket(null, frame, token);
                            // Takes the lock itself because `DecodePacket` released it.
                            using (_codecLock.EnterScope()) DrainResampler(token);
                            Volatile.Write(ref _drainedGeneration, generation);
                        }
                        finally { Interlocked.Exchange(ref _busy, 0); }
                        break;
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                // The worker owns each packet it takes, so the packet is freed in `finally` even
                // when decoding throws.
                Interlocked.Exchange(ref _busy, 1);
                var packet = (AVPacket*)packetObj;
                try { DecodePacket(packet, frame, token); }
                finally
                {
                    ffmpeg.av_packet_free(&packet);
                    Interlocked.Exchange(ref _busy, 0);
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            Volatile.Write(ref _failure, ex);
            Trace.TraceError($"Audio decoder worker failed: {ex}");
        }
        finally
        {
            ffmpeg.av_frame_free(&frame);
        }
    }

    private unsafe void DecodePacket(AVPacket* packet, AVFrame* frame, CancellationToken token)
    {
        if (_codecCtx is null || _swrCtx is null) return;
        using var _ = _codecLock.EnterScope();
        // The consumer delegate is created once and reused, so no delegate is allocated per
        // packet.
        FfmpegDecoderPump.Process(_codecCtx, packet, frame, _frameConsumer ??= new(ConvertAndWrite), token);
    }

    /// <summary>
    /// Example: pts 96000 with a time base of 1/48000 gives start = 2.0 s. Untimed frames get -1
    /// and follow the continuous timeline.
    /// </summary>
    private unsafe void ConvertAndWrite(AVFrame* frame, CancellationToken token)
    {
        if (_swrCtx is null) return;
        bool timed = _audioTimeBase > 0 && frame->pts != ffmpeg.AV_NOPTS_VALUE;
        var start = timed ? frame->pts * _audioTimeBase : -1d;
        if (!double.IsNaN(_preciseDiscardBeforePts) && !timed)
            throw new NotSupportedException("Precise audio seek requires timestamps.");

        if (_logNextFrameAfterFlush)
        {
            _logNextFrameAfterFlush = false;
        }

        var discardBefore = _discardBeforePts;
        // Example: with target 10.0, a frame at 9.94 is dropped and one at 9.96 is kept. The first
        // frame kept, or any untimed frame, switches coarse discard off.
        if (discardBefore >= 0 && start >= 0 && start < discardBefore - 0.05) return;
        if (discardBefore >= 0) _discardBeforePts = -1;
        // `delay` is in input-rate samples still buffered inside the resampler. Subtracting it
        // gives the time of the first sample this call will output. Example: start 2.0 and delay
        // 480 at 48000 gives 1.99.
        var delay = ffmpeg.swr_get_delay(_swrCtx, _codecCtx->sample_rate);
        var continuous = _outputAnchorSeconds + _outputFramesSinceAnchor / (double)_outputSampleRate;
        var outputStart = timed ? start - delay / (double)_codecCtx->sample_rate : continuous;
        // Re-anchors when there is no anchor or the drift exceeds 100 ms. Smaller jitter is
        // absorbed by counting frames.
        if (!_hasOutputAnchor || Math.Abs(outputStart - continuous) > .1)
        {
            _outputAnchorSeconds = outputStart;
            _outputFramesSinceAnchor = 0;
            _hasOutputAnchor = true;
        }

        // Room for buffered plus new input, rescaled and rounded up. Example: delay 0 and 1024
        // samples at 44100 → 48000 gives 1115 frames, 2230 floats for stereo.
        var capacity = (int)ffmpeg.av_rescale_rnd(delay + frame->nb_samples,
            _outputSampleRate, _codecCtx->sample_rate, AVRounding.AV_ROUND_UP);
        var count = capacity * _outputChannels;
        // The buffer only grows and is reused between frames.
        if (_resampleBuffer is null || _resampleBuffer.Length < count)
            _resampleBuffer = new float[count];
        int frames;
        fixed (float* destination = _resampleBuffer)
        {
            // Packed float output has a single plane, so one pointer is passed.
            var destinationPlane = (byte*)destination;
            frames = ffmpeg.swr_convert(_swrCtx, &destinationPlane, capacity, frame->extended_data, frame->nb_samples);
        }
        if (frames < 0)
            throw new InvalidOperationException(
                $"Audio resampling failed: {frames}.");
        WriteConvertedSamples(frames, token);
    }

    /// <summary>
    /// Runs with `_codecLock` held. It feeds no input and pulls the resampler's remaining samples
    /// 4096 frames at a time until a call yields 0.
    /// </summary>
    private unsafe void DrainResampler(CancellationToken token)
    {
        if (_swrCtx is null) return;
        var chunk = checked(4096 * _outputChannels);
        if (_resampleBuffer is null || _resampleBuffer.Length < chunk)
            _resampleBuffer = new float[chunk];
        while (true)
        {
            token.ThrowIfCancellationRequested();
            int frames;
            fixed (float* destination = _resampleBuffer)
            {
                var destinationPlane = (byte*)destination;
                frames = ffmpeg.swr_convert(_swrCtx, &destinationPlane, 4096,
                    null, 0);
            }
            if (frames < 0)
                throw new InvalidOperationException(
                    $"Audio resampler drain failed: {frames}.");
            if (frames == 0) break;
            WriteConvertedSamples(frames, token);
        }
    }

    /// <summary>
    /// Advances the frame count before any precise trim, so skipped frames still move later
    /// timestamps forward.
    /// </summary>
    private void WriteConvertedSamples(int frames, CancellationToken token)
    {
        if (frames == 0) return;
        var sampleCount = checked(frames * _outputChannels);
        var samples = new ReadOnlySpan<float>(_resampleBuffer, 0, sampleCount);
        var segmentStart = _outputAnchorSeconds + _outputFramesSinceAnchor / (double)_outputSampleRate;
        _outputFramesSinceAnchor += frames;
        var endTime = _outputAnchorSeconds + _outputFramesSinceAnchor / (double)_outputSampleRate;
        if (!double.IsNaN(_preciseDiscardBeforePts))
        {
            var target = _preciseDiscardBeforePts;
            // Example at 48000: segmentStart 9.99 and target 10.0 skip 480 frames. The 1e-6 keeps
            // float error from adding a frame.
            var skip = (int)Math.Clamp(Math.Ceiling((target - segmentStart) * _outputSampleRate - 1e-6),
                0, frames);
            // The whole segment lies before the target: nothing is written and the target stays
            // set for the next segment.
            if (skip == frames) return;
            samples = samples[(skip * _outputChannels)..];
            segmentStart += skip / (double)_outputSampleRate;
            // When the first kept sample lies after the target, the gap is filled with silence
            // stamped from the target. Example: a segment at 10.02 with target 10.0 gives 960
            // silent frames, written 2048 at most per call.
            var silenceFrames = (long)Math.Max(0, Math.Floor((segmentStart - target) * _outputSampleRate + 1e-6));
            _seekSilence ??= new float[2048 * _outputChannels];
            while (silenceFrames > 0)
            {
                var count = (int)Math.Min(silenceFrames, 2048);
                WriteSamples(_seekSilence.AsSpan(0, count * _outputChannels), target, token);
                target += count / (double)_outputSampleRate;
                silenceFrames -= count;
            }

            _preciseDiscardBeforePts = double.NaN;
        }

        WriteSamples(samples, segmentStart, token);
        // Both published times move to the segment end.
        Interlocked.Exchange(ref _lastWrittenPtsBits, BitConverter.DoubleToInt64Bits(endTime));
        Interlocked.Exchange(ref _terminalTimeBits, BitConverter.DoubleToInt64Bits(endTime));
    }

    /// <summary>
    /// The ring buffer write blocks, retrying every 2 ms, until all samples fit or cancellation is
    /// requested. The sink gets nanoseconds; for example 2.5 s becomes 2,500,000,000.
    /// </summary>
    private void WriteSamples(ReadOnlySpan<float> samples, double start, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (_ringBuffer != null)
        {
            var written = 0;
            while (written < samples.Length)
            {
                token.ThrowIfCancellationRequested();
                written += _ringBuffer.Write(samples[written..]);
                if (written < samples.Length && token.WaitHandle.WaitOne(2))
                    token.ThrowIfCancellationRequested();
            }
        }
        if (_recordingSink is not { } sink)
            return;

        var pts = (long)(start * 1_000_000_000d);
        var accepted = sink.Write(samples, pts);
        // When the sink takes nothing, it evicts presented data and one retry is made.
        if (accepted == 0 && !samples.IsEmpty && sink.EvictPresented() > 0)
        {
            accepted = sink.Write(samples, pts);
        }
        _recordingSinkRequestedSamples += samples.Length;
        _recordingSinkAcceptedSamples += accepted;
        if (accepted != samples.Length)
        {
            if (_paceClock?.IsRunning ?? false)
                _recordingSinkRejectedWhileRunningSamples += samples.Length - accepted;
            var dropped = ++_recordingSinkDroppedBlocks;
            // Warns on the first rejected block and every 100th after it.
            if (dropped == 1 || dropped % 100 == 0)
                Trace.TraceWarning(
                    $"Recording audio sink rejected a complete PCM block: samples={samples.Length}, accepted={accepted}, droppedBlocks={dropped}, clockRunning={_paceClock?.IsRunning}.");
        }
    }

    /// <summary>
    /// Never throws. A worker that has not stopped is logged, and the resources are kept.
    /// </summary>
    public void Dispose()
    {
        if (!TryDisposeAfterDrain())
            Trace.TraceError(
                "Float32 audio decoder Dispose retained native resources because its worker is still active.");
    }

    /// <summary>
    /// Repeat calls after success return true. Frees native state only after the worker has
    /// stopped. On false nothing is freed, so a later call can try again.
    /// </summary>
    internal unsafe bool TryDisposeAfterDrain()
    {
        if (_disposed) return true;
        if (!StopAndDrain().IsSuccessful) return false;
        _disposed = true;
        _cts?.Dispose();
        _cts = null;

        if (_swrCtx is not null)
        {
            // Copied to a local because the free call takes the pointer's address.
            var ptr = _swrCtx;
            ffmpeg.swr_free(&ptr);
            _swrCtx = null;
        }

        if (_codecCtx is not null)
        {
            var ptr = _codecCtx;
            ffmpeg.avcodec_free_context(&ptr);
            _codecCtx = null;
        }

        if (_recordingSink is not null)
        {
            Trace.TraceInformation(
                $"Recording audio sink summary: requestedSamples={_recordingSinkRequestedSamples}, acceptedSamples={_recordingSinkAcceptedSamples}, rejectedSamples={_recordingSinkRequestedSamples - _recordingSinkAcceptedSamples}, rejectedWhileRunningSamples={_recordingSinkRejectedWhileRunningSamples}, rejectedBlocks={_recordingSinkDroppedBlocks}.");
        }
        return true;
    }
}
