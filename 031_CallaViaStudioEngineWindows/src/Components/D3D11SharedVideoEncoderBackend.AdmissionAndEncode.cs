/*
 * Connects the compositor's shared NV12 surfaces to an NVENC encoder that is opened through FFmpeg
 * on D3D11 hardware frames. The admission methods check a submitted surface or program against the
 * descriptor's surface, and they turn a program into an NV12 request for that surface. PrepareCore
 * builds the surface pool, configures the encode core, opens the codec and binds the pool's shared
 * textures. Only then does it publish the encode queue, sized by the pool's count. EncodeLoop
 * reads that queue, so it can run only after preparation has succeeded. For each dequeued frame
 * the loop encodes it, records its generation in the ledger and hands its surface back. The first
 * exception ends the loop as a terminal failure.
 */
using System.Diagnostics;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Output;
using FFmpeg.AutoGen;

namespace CallaVia.Studio.Engine.Windows.Components;

internal sealed unsafe partial class D3D11SharedVideoEncoderBackend : ID3D11SharedVideoEncoderSubmissionBackend
{
    /// <summary>The NVENC zero-copy lane reads only the canonical NV12 surfaces of its own pool.</summary>
    public bool RequiresCanonicalNv12Surface => true;

    /// <summary>
    /// Teardown is checked first, so during teardown even a matching surface is reported
    /// unavailable rather than rejected.
    /// </summary>
    public bool TryAdmitSurface(VideoSurfaceDescriptor actual, out GpuFrameSubmissionResult rejection)
    {
        if (IsTeardownRequested())
        {
            rejection = GpuFrameSubmissionResult.SurfaceUnavailable();
            return false;
        }

        // A surface that is not specified skips the comparison and is admitted.
        if (actual.IsSpecified && actual != _descriptor.Surface)
        {
            rejection = GpuFrameSubmissionResult.FromStatus(GpuFrameSubmissionStatus.Rejected);
            return false;
        }

        rejection = GpuFrameSubmissionResult.Accepted();
        return true;
    }

    public bool TryAdmitProgram(
        GpuProgramFrameMetadata program,
        out Nv12FrameMetadata outputRequest,
        out GpuFrameSubmissionResult rejection)
    {
        // outputRequest stays default on every rejected path, including a teardown rejection
        // coming from TryAdmitSurface.
        outputRequest = default;
        if (!program.IsSpecified)
        {
            rejection = GpuFrameSubmissionResult.FromStatus(GpuFrameSubmissionStatus.Rejected);
            return false;
        }

        // The program is converted into this encoder's surface, so the request names that surface.
        if (!TryAdmitSurface(_descriptor.Surface, out rejection))
            return false;
        outputRequest = new Nv12FrameMetadata(
            program.Generation,
            program.TimestampNs,
            _descriptor.Surface,
            program.ProgramSpan,
            program.CameraTiming);
        return true;
    }

    /// <summary>
    /// Builds the shared NV12 pool, opens the NVENC codec on D3D11 frames and binds the pool's
    /// textures to it; any failure releases what was prepared.
    /// </summary>
    private void PrepareCore()
    {
        try
        {
            // The transform takes the output size from the descriptor and a scale kernel resolved
            // from the device's size to that output size.
            var transform = OutputVideoTransform.Create(
                _descriptor.Width,
                _descriptor.Height,
                OutputResolutionPlan.ResolveScaleKernel(
                    _device.Width, _device.Height, _descriptor.Width, _descriptor.Height, _descriptor.ScaleFilter),
                _descriptor.ScaleFilter,
                _descriptor.Surface,
                _descriptor.Hdr10Output);
            D3D11SharedVideoOutputPool.TryCreate(_device, transform, out var pool);
            _surfacePool = pool;
            // The count is published to other threads with Volatile.Write; the queue created below
            // is sized by the same count.
            Volatile.Write(ref _preparedSurfaceCount, pool!.Count);

            _core.Configure(
                _descriptor.Width,
                _descriptor.Height,
                DivideExactFrameRate(_descriptor),
                _descriptor.Surface,
                _descriptor.Hdr10Output);
            _core.UseHwFrames = true;
            // Hardware frames must exist before OpenCodec runs, because it takes a reference to
            // the frames context at _core.HwFramesContextAddress.
            _core.SetupHwFrames();
            _core.AttachVideoEncoder(OpenCodec());
            _core.AllocateEncodeBuffers(alwaysAllocSws: false);
            _core.SetupSharedTextures(pool.GetSharedHandles());
            // The queue is published only after every step above succeeds, and the hardware-owners
            // flag is raised after it.
            Volatile.Write(ref _queue, new SharedD3D11EncodeQueue(pool.Count));
            Volatile.Write(ref _preparedHardwareOwners, 1);
        }
        catch (Exception ex)
        {
            // The exception is passed to the cleanup of the prepared owners and then rethrown to
            // the caller.
            CleanupPreparedOwners(ex);
            throw;
        }
    }

    private AVCodecContext* OpenCodec()
    {
        var codec = ffmpeg.avcodec_find_encoder_by_name(_descriptor.Backend);
        if (codec == null)
            throw new GpuOutputNativeFailureException(
                "avcodec_find_encoder_by_name",
                $"The shared encoder '{_descriptor.Backend}' is not available.");
        var context = ffmpeg.avcodec_alloc_context3(codec);
        // A null allocation fails here, before the try block that frees the context.
        D3D11NvencEncodeCore.RequireNativeAllocation((nint)context, "avcodec_alloc_context3");
        try
        {
            context->width = _descriptor.Width;
            context->height = _descriptor.Height;
            context->time_base = new AVRational { num = _descriptor.TimeBaseNumerator, den = _descriptor.TimeBaseDenominator };
            context->framerate = new AVRational { num = _descriptor.FrameRateNumerator, den = _descriptor.FrameRateDenominator };
            context->pix_fmt = AVPixelFormat.AV_PIX_FMT_D3D11;
            // av_buffer_ref gives the codec context its own reference to the frames context, and
            // avcodec_free_context drops that reference with the context.
            context->hw_frames_ctx = ffmpeg.av_buffer_ref((AVBufferRef*)_core.HwFramesContextAddress);
            // The product is computed as long: 8000 kbps becomes 8,000,000 bits per second without
            // an int multiplication.
            context->bit_rate = _descriptor.BitrateKbps * 1000L;
            context->gop_size = _descriptor.GopFrames;
            context->max_b_frames = _descriptor.MaxBFrames;
            if (_descriptor.GlobalHeader)
                context->flags |= ffmpeg.AV_CODEC_FLAG_GLOBAL_HEADER;
            _core.ConfigureCodecColor(context);
            // An empty preset or profile string leaves the encoder's default; a value that is
            // given must be accepted, or SetRequiredOption throws.
            if (_descriptor.Preset.Length > 0)
                SetRequiredOption(context, "preset", _descriptor.Preset);
            if (_descriptor.Profile.Length > 0)
                SetRequiredOption(context, "profile", _descriptor.Profile);
            // Low delay requests zero delay, no rate-control lookahead and zero-latency mode, each
            // as a required option.
            if (_descriptor.LowDelay)
            {
                SetRequiredOption(context, "delay", "0");
                SetRequiredOption(context, "rc-lookahead", "0");
                SetRequiredOption(context, "zerolatency", "1");
            }
            ApplyCanonicalOptions(context, _descriptor.EncoderOptions);
            var result = ffmpeg.avcodec_open2(context, codec, null);
            if (result < 0)
                throw new GpuOutputNativeFailureException(
                    "avcodec_open2",
                    $"The shared encoder '{_descriptor.Backend}' did not open.",
                    ffmpegErrorCode: result);
            return context;
        }
        catch
        {
            // Frees the context on any failure, including a refused option or a failed
            // avcodec_open2; on success the returned pointer passes to the caller.
            ffmpeg.avcodec_free_context(&context);
            throw;
        }
    }

    /// <summary>
    /// Encodes queued shared surfaces in order until the queue completes; every surface goes back
    /// to the compositor once NVENC has read it, and the first failure ends the session.
    /// </summary>
    private void EncodeLoop()
    {
        // The queue is non-null only after PrepareCore has succeeded, so this loop must not start
        // before then.
        var queue = Volatile.Read(ref _queue)!;
        try
        {
            while (queue.Take(out var frame))
            {
                // Negative intervals are clamped to zero before they are recorded.
                _queueLatencyMetrics.Record(Math.Max(0, Stopwatch.GetTimestamp() - frame.EnqueuedTimestamp));
                var startedAt = Stopwatch.GetTimestamp();
                var allocatedBefore = GC.GetAllocatedBytesForCurrentThread();
                try
                {
                    // During teardown the frame is skipped, but continue still runs the finally
                    // below, so its surface is returned and the item is counted.
                    if (IsTeardownRequested())
                        continue;
                    using var timing = _core.EnterCameraTiming(frame.CameraTiming);
                    var timestampNs = _captureTimeline.Normalize(frame.CaptureTimestampNs);
                    ApplyPendingKeyframe(frame.SurfaceGeneration);
                    _generationLedger.Begin(frame.SurfaceGeneration);
                    EncoderFrameAdmissionResult admission;
                    try
                    {
                        // The submission is counted before the call, so attempts that throw are
                        // counted as well.
                        Interlocked.Increment(ref _codecSubmissions);
                        admission = _core.EncodeGpuZeroCopyWithLease(
                            timestampNs,
                            frame.SharedSurfaceIndex,
                            default,
                            frame.SurfaceGeneration,
                            out _);
                    }
                    catch
                    {
                        // A throwing encode aborts the generation it began, so the ledger holds no
                        // active entry when the failure reaches the outer catch.
                        _generationLedger.AbortActive(frame.SurfaceGeneration);
                        throw;
                    }

                    // The completed result is published whether the frame was accepted or not;
                    // after that, the admission tracker may turn the outcome into a fault that
                    // ends the loop.
                    var completed = _generationLedger.CompleteOutcome(frame.SurfaceGeneration, admission.IsAccepted);
                    PublishCompletedGeneration(completed);
                    var fault = _admission.Observe(admission, frame.CaptureTimestampNs);
                    if (fault is not null)
                        throw fault;
                    if (_descriptor.LowDelay && admission.IsAccepted)
                    {
                        try
                        {
                            ValidateZeroDelayCompletion(frame.SurfaceGeneration, completed);
                        }
                        catch
                        {
                            // Records that a flush is needed after a zero-delay violation, then
                            // lets the failure end the session.
                            Volatile.Write(ref _flushAfterZeroDelayViolation, 1);
                            throw;
                        }
                    }
                }
                finally
                {
                    // The surface goes back whether the frame was encoded, skipped or failed;
                    // terminal abandonment is allowed only while teardown is requested.
                    queue.ReturnPublishedSurfaceTracked(
                        frame.ReturnPublishedSurface,
                        frame.IsPublishedSurfaceEpochInvalid,
                        allowTerminalAbandon: IsTeardownRequested(),
                        _isTeardownRequested);
                    _encodeWorkMetrics.Record(Stopwatch.GetTimestamp() - startedAt);
                    Interlocked.Increment(ref _encodeWorkerCompletedItems);
                    // The delta covers the bytes this thread allocated for the item, measured from
                    // before the encode attempt.
                    Interlocked.Add(ref _encodeWorkerAllocatedBytes, GC.GetAllocatedBytesForCurrentThread() - allocatedBefore);
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception from the loop, including an admission fault or a zero-delay violation,
            // ends encoding and is published as the terminal failure.
            PublishTerminalFailure(ex);
        }
    }
}
