using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using CallaVia.Studio.Engine.Compositor;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.FFmpeg.Components;
using CallaVia.Studio.Engine.FFmpeg.Output;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Output.Streaming;
using CallaVia.Studio.Shared;

namespace CallaVia.Studio.Engine.FFmpeg.Streaming;

/// <summary>
/// Base class for streaming outputs (RTMP, HLS).
/// Extends the engine-side IFrameOutput interface.
/// Subclasses supply encoder candidates and encoder configuration.
/// </summary>
public abstract unsafe partial class StreamingOutputBase : IFrameOutput, IDisposable, IProgramGpuFrameSink, IProgramFrameReservationOwner
{
    /// <summary>Passive bitrate state inspection.</summary>
    internal PortableStreamingBitrateSnapshot BitrateSnapshot
    {
        // Reads under the lifecycle lock so the encoder name, policy presence, pending manual
        // request and controller snapshot describe one moment; a requested value of 0 means no
        // manual request is waiting for the encode thread.
        get
        {
            using (_lifecycleGate.EnterScope())
            {
                return new PortableStreamingBitrateSnapshot(
                    _selectedEncoder,
                    _dynamicBitratePolicy is not null,
                    Volatile.Read(ref _requestedBitrateKbps),
                    _rateController?.Snapshot);
            }
        }
    }

    /// <summary>Derived encoders override this to expose their private portable runtime control.</summary>
    private protected virtual StreamingEncoderRateCapability ResolveBitrateCapability(string encoderName, StreamingRateControl rateControl, int streamDelaySeconds)
    {
        // The base rule accepts only the FfmpegH264NvencReconfigure backend: an unavailable
        // capability is returned unchanged, and any other available backend is returned with
        // Available cleared and a diagnostic, so the policy check in ConfigureBitrateControl sees
        // it as unsupported.
        StreamingEncoderRateCapability capability = StreamingEncoderRateController.GetCapability(encoderName, rateControl, streamDelaySeconds);
        if (!capability.Available || capability.Backend == StreamingEncoderRateBackend.FfmpegH264NvencReconfigure) return capability;
        return capability with { Available = false, Diagnostic = "Portable runtime bitrate currently qualifies only H.264 NVENC." };
    }
    /// <summary>
    /// Runs inside Initialize after SetupVideoEncoder, so _selectedEncoder and _settings are
    /// non-null here; SetupVideoEncoder either recorded a working candidate or threw.
    /// </summary>
    private void ConfigureBitrateControl()
    {
        StreamingEncoderRateCapability capability = ResolveBitrateCapability(_selectedEncoder!, _settings!.RateControl, _settings.StreamDelaySec);
        // DynamicBitrate on a non-RTMP transport is downgraded to unavailable here, so HLS with
        // automatic bitrate fails the capability check below instead of running without a backlog
        // controller.
        if (_settings.DynamicBitrate && !_transport.IsRtmp)
            capability = capability with { Available = false, Diagnostic = "Portable automatic bitrate control requires RTMP or RTMPS packet delivery." };
        // Throws before rate state exists when a requested automatic policy lacks a verified controller.
        GpuOutputCapabilityPolicy.EnsureRuntimeBitrateReconfiguration("Streaming", _width, _height, _frameRate,
            _settings.DynamicBitrate, capability.Available, _selectedEncoder, null, null, capability.Diagnostic);
        // Every configuration starts a new encoder epoch, and the epoch is passed to every
        // controller call so results from an earlier encoder cannot match; checked makes overflow
        // throw. The manual request and boundary flag are reset before the early return, so an
        // unavailable capability still leaves clean state.
        _encoderEpoch = checked(_encoderEpoch + 1);
        _requestedBitrateKbps = 0;
        _rateBoundaryAccepted = false;
        if (!capability.Available) return;

        // The controller starts with the startup bitrate as both initial and maximum rate, and
        // receives four seconds of frames as its count, for example 120 at 30 fps, the same window
        // named in the ObserveBitrateSubmission failure message.
        _rateController = StreamingEncoderRateController.Create(capability, new BitrateNativeAccess(this), _videoBitrate,
            _videoBitrate, _encoderEpoch, checked(_frameRate * 4));
        // The capture is bound to this codec context with the native log format of an
        // average-bitrate change; its ConfirmationObserved flag is what the packet and submission
        // observers fold into _rateNativeReconfigureObserved.
        _rateErrorCapture = new FfmpegNativeErrorCapture((nint)_videoCodecCtx,
            "avg bitrate change: %d -> %d\n");
        if (_settings.DynamicBitrate)
        {
            using (_rateErrorCapture.Enter()) { } // Construct/probe native option caches outside the video path.
            // Automatic control also needs a policy object; it is seeded from the controller's
            // current or pending rate, and no policy exists when DynamicBitrate is off, so
            // PrepareBitrateSubmission then applies manual requests only.
            ResetBitrateConnectionEstimate();
        }
    }

    /// <summary>
    /// Takes bits per second but stores whole kbps, so 4_500_000 becomes 4500 while 4_500_500
    /// throws. The value is only recorded; the encode thread applies it in PrepareBitrateSubmission
    /// before its next frame, and a newer request overwrites an unapplied one.
    /// </summary>
    internal void UpdateBitrate(int bitrateBps)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(bitrateBps);
        if (bitrateBps % 1_000 != 0) throw new ArgumentException("Streaming bitrate must be an exact whole number of kbps.", nameof(bitrateBps));
        using (_lifecycleGate.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_disposeRequested, this);
            if (!_isStreaming || _stopRequested || _videoDrainTask is not null)
                throw new InvalidOperationException("Runtime bitrate requires an active streaming encoder before its video drain.");
            Volatile.Read(ref _terminalFailure)?.Throw();
            if (_rateController is null)
                throw new NotSupportedException($"Encoder '{_selectedEncoder ?? "unknown"}' has no verified runtime bitrate controller.");
            // The startup bitrate is also the controller's maximum, so a request above it, such as
            // 8000 kbps when started at 6000, is rejected rather than clamped.
            int kbps = bitrateBps / 1_000;
            if (kbps > _videoBitrate)
                throw new ArgumentOutOfRangeException(nameof(bitrateBps), "Runtime bitrate cannot exceed the configured startup target.");
            Interlocked.Exchange(ref _requestedBitrateKbps, kbps);
        }
    }

    /// <summary>
    /// Called on the encode thread before every frame submission with that frame's pts. It does
    /// nothing while an earlier change is still pending; a manual request wins and is also handed
    /// to the automatic policy as its new target, otherwise the policy decides from queue backlog.
    /// </summary>
    private void PrepareBitrateSubmission(long framePts)
    {
        using (_lifecycleGate.EnterScope())
        {
            if (_stopRequested || _disposeRequested || _videoDrainTask is not null ||
                _rateController is null || _rateController.Snapshot.PendingBitrateKbps is not null) return;
            // Exchange consumes the manual request, so each value is applied at most once even if
            // it arrives between this read and the next frame.
            int requested = Interlocked.Exchange(ref _requestedBitrateKbps, 0);
            var policy = _dynamicBitratePolicy;
            if (requested != 0) policy?.AdoptRequestedTarget(requested, MonotonicClock.NowNs);
            else if (policy is not null && Volatile.Read(ref _lastReconnectTrigger) is null)
            {
                // Reconnect validation must not retune across an unresolved discontinuity.
                // Recovery delivery resets both counters so adaptation resumes on fresh clocks.
                // The optional delay buffer is pre-network media; a manual delay may correctly occupy it.
                StreamingPacketQueueSnapshot queue = _sendPackets!.Snapshot;
                // Backlog is expressed in milliseconds from the last queued video DTS, the first
                // pending non-key video DTS and the count of non-key video packets at the
                // configured frame rate, all read from one queue snapshot.
                double backlogMs = StreamingAdmissionPolicy.QueueDurationMs(queue.LastQueuedVideoDtsUsec,
                    queue.FirstPendingNonKeyVideoDtsUsec, queue.NonKeyVideoCount, _frameRate);
                var decision = policy.Evaluate(backlogMs, MonotonicClock.NowNs);
                if (decision.Kind != StreamingDynamicBitrateDecisionKind.NoChange)
                    requested = decision.TargetVideoBitrateKbps;
            }
            if (requested == 0) return;
            // AlreadyActive returns quietly. Any other non-Applied status becomes a
            // StreamingEncoderRateChangeException, which escapes SendFrameToEncoder into
            // VideoEncodeLoop and becomes the terminal failure.
            var status = _rateController.TryApply(requested, _encoderEpoch);
            if (status.Status == StreamingEncoderRateApplyStatus.AlreadyActive) return;
            if (status.Status != StreamingEncoderRateApplyStatus.Applied)
                throw new StreamingEncoderRateChangeException(status.Status, _rateController.Snapshot.Backend, _encoderEpoch,
                    requested, "Portable bitrate reconfiguration request failed.", status.Failure);
            // The boundary marks the first frame expected to use the new rate; it is not accepted
            // until ReportFrameAccepted sees the encoder take a frame, and the native-confirmation
            // flag restarts so only evidence after this request counts.
            _rateBoundaryPts = framePts;
            _rateBoundaryAccepted = false;
            _rateNativeReconfigureObserved = false;
        }
    }

    /// <summary>
    /// Controller, policy and error capture exist only while a verified runtime bitrate backend is
    /// configured; CleanupBitrateControl clears them for each failed candidate and at disposal, but
    /// _encoderEpoch keeps counting across epochs.
    /// </summary>
    private StreamingEncoderRateController? _rateController;
    private StreamingDynamicBitratePolicy? _dynamicBitratePolicy;
    private FfmpegNativeErrorCapture? _rateErrorCapture;
    private string? _selectedEncoder;
    private long _encoderEpoch;
    /// <summary>
    /// Zero means no manual request; positive values are kbps written by UpdateBitrate and consumed
    /// by PrepareBitrateSubmission.
    /// </summary>
    private int _requestedBitrateKbps;
    private long _rateBoundaryPts;
    private bool _rateBoundaryAccepted, _rateNativeReconfigureObserved;

    /// <summary>
    /// Runs for each encoded video packet before it is queued. Native errors caught during the
    /// change are rethrown first; after that only packets at or after the boundary pts count, and
    /// only once a pending change has had its boundary frame accepted.
    /// </summary>
    private void ObserveBitratePacket(AVPacket* packet)
    {
        _rateErrorCapture?.ThrowIfError();
        _rateNativeReconfigureObserved |= _rateErrorCapture?.ConfirmationObserved == true;
        if (_rateController is null || _rateController.Snapshot.PendingBitrateKbps is null || !_rateBoundaryAccepted ||
            (*packet).pts == ffmpeg.AV_NOPTS_VALUE || (*packet).pts < _rateBoundaryPts) return;
        // Example: with the boundary at pts 300, a packet at 299 is ignored, while a key packet at
        // 300 must follow an observed native reconfiguration or the stream fails here, before the
        // controller can take that key as proof of the new rate.
        if (((*packet).flags & ffmpeg.AV_PKT_FLAG_KEY) != 0 && !_rateNativeReconfigureObserved)
            throw new InvalidOperationException("The encoder produced a key packet without attempting native bitrate reconfiguration.");
        var result = _rateController.ObservePacket(_encoderEpoch, isKeyframe: ((*packet).flags & ffmpeg.AV_PKT_FLAG_KEY) != 0);
        if (result.Status == StreamingEncoderRatePacketStatus.BoundaryAcknowledged)
            DiagnosticsLogger.Log(nameof(StreamingOutputBase),
                $"Bitrate boundary acknowledged: {result.AppliedBitrateKbps} kbps; encoder={_selectedEncoder}; epoch={_encoderEpoch}.");
    }

    /// <summary>
    /// Runs after each successful submission and folds in any native confirmation seen during it. A
    /// controller that times out waiting for a key packet, or reports an encoder failure, becomes a
    /// DeadlineMissed rate exception that stops the stream.
    /// </summary>
    private void ObserveBitrateSubmission()
    {
        _rateNativeReconfigureObserved |= _rateErrorCapture?.ConfirmationObserved == true;
        if (_rateController is null) return;
        var result = _rateController.ObserveSubmittedFrame(_encoderEpoch);
        if (result.Status is StreamingEncoderRateFrameStatus.AwaitingKeyframeTimeout or StreamingEncoderRateFrameStatus.EncoderFailed)
            throw new StreamingEncoderRateChangeException(StreamingEncoderRateApplyStatus.DeadlineMissed, _rateController.Snapshot.Backend, _encoderEpoch,
                result.TargetBitrateKbps ?? _rateController.Snapshot.AppliedBitrateKbps,
                "Portable bitrate reconfiguration produced no eligible key packet within four seconds of submitted video.", null);
    }

    /// <summary>
    /// Replaces the automatic policy with a fresh one rather than mutating it, starting from the
    /// pending rate if a change is in flight, else the applied rate. Audio bitrate counts only when
    /// an external audio encoder feeds the mux; without one the policy is given 0. Called at
    /// configuration, when a reconnect starts and when delivery recovers.
    /// </summary>
    private void ResetBitrateConnectionEstimate()
    {
        using (_lifecycleGate.EnterScope())
        {
            if (_settings?.DynamicBitrate != true || _rateController is null) return;
            StreamingEncoderRateSnapshot rate = _rateController.Snapshot;
            Volatile.Write(ref _dynamicBitratePolicy, new StreamingDynamicBitratePolicy(_videoBitrate,
                rate.PendingBitrateKbps ?? rate.AppliedBitrateKbps,
                _externalAudioEncoder is null ? 0 : _audioBitrate, MonotonicClock.NowNs));
        }
    }

    /// <summary>
    /// Idempotent; clearing the fields under the lifecycle lock keeps BitrateSnapshot and
    /// UpdateBitrate from seeing a disposed controller.
    /// </summary>
    private void CleanupBitrateControl()
    {
        using (_lifecycleGate.EnterScope())
        {
            _rateController?.Dispose();
            _rateController = null;
            _rateErrorCapture = null;
            _dynamicBitratePolicy = null;
            _selectedEncoder = null;
            _requestedBitrateKbps = 0;
        }
    }

    /// <summary>
    /// Dimensions and frame rate are fixed per epoch by StartAsync; both bitrates are kbps,
    /// defaulting to 6000 video and 160 audio when settings give zero or less.
    /// </summary>
    protected int _width, _height, _frameRate, _videoBitrate, _audioBitrate;
    protected StreamingSettings? _settings;
    protected volatile bool _isStreaming;
    protected Stopwatch? _streamingStopwatch;

    /// <summary>
    /// _frameCount counts frames sent to the encoder and _videoPtsCounter is the last pts sent, in
    /// 1/frameRate units; both enforce strictly increasing pts.
    /// </summary>
    protected long _frameCount;
    protected long _videoPtsCounter;

    // Async encode queue
    protected Thread? _videoEncodeThread;
    /// <summary>
    /// Created with capacity eight per epoch; producers compare their captured reference with this
    /// field to refuse frames meant for an earlier epoch.
    /// </summary>
    protected BlockingCollection<VideoFrameItem>? _videoEncodeQueue;

    /// <summary>Frame descriptor containing data, timing, and format info.</summary>
    protected readonly struct VideoFrameItem
    {
        /// <summary>
        /// Data is empty for native GPU frames and aliases the lease buffer for shared frames;
        /// NativeFrame or SharedFrame is set only by their own constructors, and a plain pooled
        /// array has neither. A null Presentation marks a raw frame timed by CaptureTimestampNs,
        /// and InputGeneration orders items against the reconnect keyframe threshold.
        /// </summary>
        public readonly byte[] Data;
        public readonly long CaptureTimestampNs;
        public readonly bool IsNv12;
        public readonly OutputFrameSpan? Presentation;
        public readonly long InputGeneration;
        internal readonly OwnedAvFrame? NativeFrame;
        internal readonly ProgramFrameLease? SharedFrame;

        /// <summary>
        /// Native frames carry no CPU bytes, so Data is Array.Empty, which ReleaseFramePixels never
        /// returns to the pool.
        /// </summary>
        internal VideoFrameItem(OwnedAvFrame frame, long captureTimestampNs, OutputFrameSpan presentation, long inputGeneration)
            : this(Array.Empty<byte>(), captureTimestampNs, true, presentation, inputGeneration) => NativeFrame = frame;

        /// <summary>
        /// Data points at the lease's buffer, so releasing must go through the lease and never
        /// through VideoFramePool.
        /// </summary>
        internal VideoFrameItem(ProgramFrameLease frame, long captureTimestampNs, bool isNv12, OutputFrameSpan presentation, long inputGeneration)
            : this(frame.Buffer, captureTimestampNs, isNv12, presentation, inputGeneration) => SharedFrame = frame;

        public VideoFrameItem(byte[] data, long captureTimestampNs, bool isNv12, OutputFrameSpan? presentation, long inputGeneration)
        {
            Data = data; CaptureTimestampNs = captureTimestampNs; IsNv12 = isNv12; Presentation = presentation; InputGeneration = inputGeneration;
        }
    }

    /// <summary>Pool that rents CPU frame buffers for the output queue.</summary>
    protected virtual ArrayPool<byte> VideoFramePool => ArrayPool<byte>.Shared;

    /// <summary>Diagnostic bound, not a data deadline; cancellation and FFmpeg connection options own dead I/O.</summary>
    protected virtual TimeSpan VideoWorkerJoinDiagnosticTimeout => TimeSpan.FromSeconds(5);

    /// <summary>Returns one queue/error residency of a pooled CPU frame; its GPU lease releases only on the last use.</summary>
    protected void ReleaseFramePixels(in VideoFrameItem item)
    {
        // The lease takes priority because its Data is not a pool rental; an empty Data skips the
        // pool so a native frame's empty array is never returned to it.
        var lease = item.SharedFrame;
        if (lease is not null) { lease.Release(); return; }
        if (item.Data.Length != 0) VideoFramePool.Return(item.Data);
    }
    protected volatile bool _videoEncodeRunning;
    private OutputRuntimeMetricsSession? _runtimeMetrics;
    /// <summary>
    /// Largest encoder-input queue depth seen in this epoch; reset at StartVideoEncoding and raised
    /// only by the compare-exchange loop in PublishVideoQueueDepth.
    /// </summary>
    private int _videoQueueHighWatermark;

    // Software scaling context (BGRA input -> encoder format: NV12/NV21/P010)
    protected SwsContext* _swsCtx;
    /// <summary>
    /// Reset to NV12 by each candidate attempt; the software path later replaces it with the format
    /// chosen for that codec.
    /// </summary>
    protected AVPixelFormat _softwarePixelFormat = AVPixelFormat.AV_PIX_FMT_NV12;

    protected string _streamUrl = "";
    protected string _publicEndpoint = "";

    // Mutex for FFmpeg write operations
    protected readonly object _writeLock = new();

    // Connection info
    public bool IsActive => _isStreaming;
    public string Name => "Avcodec Streaming";

    /// <summary>
    /// -1 before any program frame; ProgramFrameAdmission.TryMap updates it by reference while
    /// mapping capture times onto output slots.
    /// </summary>
    private long _lastAttemptedProgramSlot = -1;

    // ---- Lifetime and terminal-control state ----

    /// <summary>Owns lifecycle state; all blocking cleanup runs after this scope is released.</summary>
    private readonly System.Threading.Lock _lifecycleGate = new();
    /// <summary>
    /// Each task is an idempotent handle: repeated start, stop or dispose calls in one epoch return
    /// the same task instead of starting new work.
    /// </summary>
    private Task? _startTask, _stopTask, _disposeTask;
    private bool _stopRequested;
    private bool _disposeRequested;
    /// <summary>
    /// True before the first start so an unused instance stops and disposes at once; StartAsync
    /// clears it, and only CleanupTerminalResources sets it again once no native object remains
    /// owned.
    /// </summary>
    private bool _cleanupComplete = true;
    /// <summary>
    /// Nonzero makes InterruptNetworkIo abort any blocking FFmpeg I/O; reset only by StartAsync.
    /// </summary>
    private int _interruptRequested;
    /// <summary>
    /// Stopwatch-tick deadlines, with zero meaning none: the I/O deadline bounds one network
    /// operation and is cleared after a successful write, the stop deadline bounds the whole
    /// terminal drain.
    /// </summary>
    private long _ioDeadlineTicks;
    private long _stopDeadlineTicks;
    /// <summary>
    /// First terminal cause only, set by compare-exchange in LatchTerminalFailure and cleared only
    /// when a new epoch starts.
    /// </summary>
    private ExceptionDispatchInfo? _terminalFailure;
    private Action<Exception>? _terminalFailureHandler;
    /// <summary>
    /// Claim flag that makes the terminal handler run at most once per epoch, even if failures and
    /// the handler are set in either order.
    /// </summary>
    private int _terminalNotificationClaimed;
    private Task? _terminalNotificationTask;

    // Set before the no-lock drain and cleared only after the synchronous terminal stage completes.
    private Task? _videoDrainTask;
    /// <summary>
    /// Thread ids used by AssertCanWaitForTerminalVideo to refuse a wait that would join the
    /// calling thread's own work.
    /// </summary>
    private int _videoDrainOwnerThreadId, _startOwnerThreadId;
    /// <summary>
    /// Count of PrepareForAudioFlush callers inside their barrier; nonzero blocks audio-topology
    /// changes and new starts.
    /// </summary>
    private int _activeVideoBarrierJoiners;
    private Action? _videoDrainJoinEnteredForTesting, _videoDrainWaitInterruptedForTesting, _videoBarrierReleaseForTesting;

    // ---- Muxer/native boundary ownership ----

    private AVCodecParameters* _videoMuxParameters;
    private AVCodecParameters* _audioMuxParameters;
    private AVRational _videoMuxInitialTimeBase;
    private AVRational _videoMuxInitialAverageFrameRate;
    private AVRational _videoMuxInitialRealFrameRate;
    private AVRational _audioMuxInitialTimeBase;
    private AVRational _audioMuxInitialAverageFrameRate;
    private AVRational _audioMuxInitialRealFrameRate;
    /// <summary>
    /// Must run exactly once per epoch after the streams exist and before the header; the checks
    /// enforce both. Audio is captured only when SetupAudio created an audio stream.
    /// </summary>
    private void CaptureMuxStreamParameters()
    {
        if (_videoMuxParameters is not null || _audioMuxParameters is not null)
            throw new InvalidOperationException("Streaming mux parameters are already owned.");
        if (_videoStream is null || _headerWritten)
            throw new InvalidOperationException("Streaming mux parameters must be captured before the first header.");
        _videoMuxParameters = ffmpeg.avcodec_parameters_alloc();
        if (_videoMuxParameters is null) throw new OutOfMemoryException("Video avcodec_parameters_alloc failed.");
        CheckError(ffmpeg.avcodec_parameters_copy(_videoMuxParameters, _videoStream->codecpar),
            "avcodec_parameters_copy(video snapshot)");
        _videoMuxInitialTimeBase = _videoStream->time_base;
        _videoMuxInitialAverageFrameRate = _videoStream->avg_frame_rate;
        _videoMuxInitialRealFrameRate = _videoStream->r_frame_rate;

        if (_audioStream is null) return;
        _audioMuxParameters = ffmpeg.avcodec_parameters_alloc();
        if (_audioMuxParameters is null) throw new OutOfMemoryException("Audio avcodec_parameters_alloc failed.");
        CheckError(ffmpeg.avcodec_parameters_copy(_audioMuxParameters, _audioStream->codecpar),
            "avcodec_parameters_copy(audio snapshot)");
        _audioMuxInitialTimeBase = _audioStream->time_base;
        _audioMuxInitialAverageFrameRate = _audioStream->avg_frame_rate;
        _audioMuxInitialRealFrameRate = _audioStream->r_frame_rate;
    }
    /// <summary>
    /// Used by TryReconnect after AllocateMuxContext: the fresh format context must have no streams
    /// of its own, and video is added before audio so stream indexes follow the first epoch's
    /// order.
    /// </summary>
    private void RecreateMuxStreams()
    {
        if (_formatCtx is null || _videoMuxParameters is null)
            throw new InvalidOperationException("Streaming mux recreation requires an allocated format and owned parameters.");
        if (_videoStream is not null || _audioStream is not null || _headerWritten)
            throw new InvalidOperationException("A prior streaming mux stream epoch is still owned.");
        _videoStream = ffmpeg.avformat_new_stream(_formatCtx, null);
        if (_videoStream is null) throw new InvalidOperationException("Video avformat_new_stream failed during mux recreation.");
        CheckError(ffmpeg.avcodec_parameters_copy(_videoStream->codecpar, _videoMuxParameters),
            "avcodec_parameters_copy(video epoch)");
        _videoStream->time_base = _videoMuxInitialTimeBase;
        _videoStream->avg_frame_rate = _videoMuxInitialAverageFrameRate;
        _videoStream->r_frame_rate = _videoMuxInitialRealFrameRate;

        if (_audioMuxParameters is null) return;
        _audioStream = ffmpeg.avformat_new_stream(_formatCtx, null);
        if (_audioStream is null) throw new InvalidOperationException("Audio avformat_new_stream failed during mux recreation.");
        CheckError(ffmpeg.avcodec_parameters_copy(_audioStream->codecpar, _audioMuxParameters),
            "avcodec_parameters_copy(audio epoch)");
        _audioStream->time_base = _audioMuxInitialTimeBase;
        _audioStream->avg_frame_rate = _audioMuxInitialAverageFrameRate;
        _audioStream->r_frame_rate = _audioMuxInitialRealFrameRate;
    }
    /// <summary>
    /// Idempotent, and called from Cleanup even when capture never ran; timing fields return to
    /// default so the next epoch starts empty.
    /// </summary>
    private void FreeMuxStreamParameters()
    {
        if (_videoMuxParameters is not null)
        {
            // avcodec_parameters_free takes a pointer to a pointer and nulls it, so a local copy
            // is passed and the field is cleared separately.
            AVCodecParameters* parameters = _videoMuxParameters;
            ffmpeg.avcodec_parameters_free(&parameters);
            _videoMuxParameters = null;
        }
        if (_audioMuxParameters is not null)
        {
            AVCodecParameters* parameters = _audioMuxParameters;
            ffmpeg.avcodec_parameters_free(&parameters);
            _audioMuxParameters = null;
        }
        _videoMuxInitialTimeBase = default;
        _videoMuxInitialAverageFrameRate = default;
        _videoMuxInitialRealFrameRate = default;
        _audioMuxInitialTimeBase = default;
        _audioMuxInitialAverageFrameRate = default;
        _audioMuxInitialRealFrameRate = default;
    }
    /// <summary>
    /// _videoTimingMode is 0 until the first frame, 1 after a raw frame and 2 is rejected by raw
    /// enqueue; program admission reads and writes it through ProgramFrameAdmission.TryMap.
    /// _videoStartTimestampPublished is a 0/1 once-flag.
    /// </summary>
    private int _videoTimingMode, _videoStartTimestampPublished;
    private long _currentVideoTimelineOriginNs, _currentVideoItemAcceptedFrames;
    /// <summary>
    /// Set to 1 by RequestKeyframe or the bitrate controller; SendFrameToEncoder consumes it with
    /// Exchange and forces an I-frame.
    /// </summary>
    private int _keyframeRequested;
    private Action<nint, Action>? _sendVideoFrameForTesting;

    protected AVFormatContext* _formatCtx;
    protected AVStream* _videoStream;
    protected AVStream* _audioStream;
    protected bool _headerWritten;
    protected volatile bool _firstVideoPacketWritten;

    protected AVCodecContext* _videoCodecCtx;
    protected AVFrame* _videoFrame;
    protected AVPacket* _videoPacket;
    protected AVPacket* _audioPacket;
    protected AvcodecAudioEncoder? _externalAudioEncoder;

    protected AVBufferRef* _hwDeviceCtx;
    protected AVBufferRef* _hwFramesCtx;
    protected AVFrame* _hwFrame;
    protected SwsContext* _nv12ToOutputSws;
    private StreamingTransportContract _transport;
    private VideoCodec _requestedVideoCodec;
    private HlsAvioOwner? _hlsAvioOwner;
    /// <summary>
    /// Held in a readonly field so the delegate behind the native interrupt callback stays
    /// reachable, and so uncollected, for as long as format contexts point at it.
    /// </summary>
    private readonly AVIOInterruptCB_callback _interruptDelegate;
    private IDisposable? _ffmpegSensitiveLogLease;

    private ProgramGpuInputFactory? _gpuInputFactory;
    private protected PreparedHardwareEncoderFrames? _preparedFrames;
    private ProgramFrameReservationSlot _programReservation;

    /// <summary>
    /// Audio packets carry nanosecond timestamps from the external encoder, so audio is rescaled
    /// from this base, as is a reconnect origin derived from video.
    /// </summary>
    private static readonly AVRational NsTimeBase = new() { num = 1, den = 1_000_000_000 };
    /// <summary>
    /// The first two raw frames of an epoch are dropped and counted as skipped; program frames are
    /// not subject to this.
    /// </summary>
    protected const int SkipInitialFrames = 2;

    protected abstract string[] GetEncoderCandidates();
    protected abstract void ConfigureEncoder(string encoderName);

    /// <summary>
    /// The callbacks are bound once so the per-frame and per-packet calls do not build a new
    /// delegate each time.
    /// </summary>
    protected StreamingOutputBase()
    {
        _publishCurrentVideoPacket = PublishCurrentVideoPacket;
        _reportFrameAccepted = ReportFrameAccepted;
        _interruptDelegate = InterruptNetworkIo;
    }

    /// <summary>Attaches the shared runtime metrics session before encoding begins.</summary>
    internal void AttachRuntimeMetrics(OutputRuntimeMetricsSession session)
    {
        // Allowed once per instance; if queues already exist, the current depth is published and
        // they are attached at once, otherwise StartPacketSender attaches them later.
        ArgumentNullException.ThrowIfNull(session);
        using (_lifecycleGate.EnterScope())
        {
            if (Interlocked.CompareExchange(ref _runtimeMetrics, session, null) is not null)
                throw new InvalidOperationException("Cross-platform streaming output already owns a runtime metrics session.");
            BlockingCollection<VideoFrameItem>? videoQueue = _videoEncodeQueue;
            if (videoQueue is not null) PublishVideoQueueDepth(videoQueue.Count);
            _sendPackets?.AttachRuntimeMetrics(session);
            StreamingDelayBuffer? delayBuffer = Volatile.Read(ref _delayBuffer);
            delayBuffer?.AttachRuntimeMetrics(session);
        }
    }
    protected virtual void SetupHwFrames() { /* override in HW subclass */ }
    protected virtual void CleanupHwFrames() { /* override in HW subclass */ }
    protected virtual bool UseHwFrames => false;
    protected virtual AVPixelFormat GetHwPixelFormat() => AVPixelFormat.AV_PIX_FMT_NV12;

    /// <summary>
    /// Audio can only be attached between epochs, because SetupAudio reads it in Initialize and the
    /// audio flush barrier depends on a fixed topology.
    /// </summary>
    public void SetExternalAudioEncoder(AvcodecAudioEncoder audioEncoder)
    {
        ArgumentNullException.ThrowIfNull(audioEncoder);
        using (_lifecycleGate.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_disposeRequested, this);
            if (_isStreaming || _startTask is { IsCompleted: false } || _stopTask is { IsCompleted: false } ||
                _activeVideoBarrierJoiners != 0)
                throw new InvalidOperationException("Audio topology cannot change during a streaming epoch.");
            _externalAudioEncoder = audioEncoder;
        }
    }

    public Task StartAsync(StreamingSettings settings, int width, int height)
        => StartAsync(settings, width, height, null);

    /// <summary>
    /// Cheap argument checks run before taking the lock. Settings are cloned so later caller edits
    /// do not reach the running epoch, and HDR10 is refused after the prepared-frame color check so
    /// no SDR stream is ever opened in its place.
    /// </summary>
    internal Task StartAsync(StreamingSettings settings, int width, int height, PreparedHardwareEncoderFrames? preparedFrames)
    {
        ArgumentNullException.ThrowIfNull(settings);
        settings = settings.Clone();
        OutputColorPlan colorPlan = OutputColorPlan.Resolve(settings.Hdr10Output);
        preparedFrames?.ValidateColorPlan(colorPlan);
        if (settings.Hdr10Output is not null)
            throw new NotSupportedException("Portable HDR10 streaming transport and receiver metadata are not qualified; refusing SDR fallback before connecting.");
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        if ((width & 1) != 0 || (height & 1) != 0) throw new ArgumentException("Streaming requires even NV12 dimensions.");
        // Only proves the BGRA byte size fits in an int; for example 4096 x 2160 x 4 = 35,389,440,
        // while an overflowing size throws OverflowException before any native allocation.
        _ = checked(width * height * 4);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(settings.StreamingFrameRate);
        FfmpegEncoderCandidatePolicy.ValidateCodec(settings.Codec);
        if (!Enum.IsDefined(settings.RateControl)) throw new ArgumentOutOfRangeException(nameof(settings), settings.RateControl, "Unknown streaming rate control.");
        // Overrides are validated against the bitrate that will actually be used, the 6000 kbps
        // default when none is set.
        StreamingRateOverrides.Validate(settings, settings.StreamingBitrate > 0 ? settings.StreamingBitrate : 6000);

        using var gate = _lifecycleGate.EnterScope();
        ObjectDisposedException.ThrowIf(_disposeRequested, this);
        // A prior epoch that ended without finishing cleanup (not streaming, start absent or done,
        // cleanup incomplete) blocks a new start, because its native objects are still held in the
        // shared fields.
        if (_stopTask is { IsCompleted: false } ||
            (!_cleanupComplete && !_isStreaming && _startTask?.IsCompleted != false))
            throw new InvalidOperationException("The previous streaming epoch still owns native resources.");
        if (preparedFrames is not null && (_startTask?.IsCompleted == false || _isStreaming))
            throw new InvalidOperationException("Prepared CUDA frames cannot replace an admitted streaming startup.");
        // A second call during startup or streaming returns the existing task and ignores its new
        // settings; prepared frames were already refused above in that case.
        if (_startTask?.IsCompleted == false) return _startTask;
        if (_isStreaming) return _startTask ?? Task.CompletedTask;
        if (_activeVideoBarrierJoiners != 0)
            throw new InvalidOperationException("The previous streaming epoch still owns an audio-flush barrier join.");
        if (_terminalNotificationTask?.IsCompleted == false)
            throw new InvalidOperationException("The previous terminal notification has not drained.");
        if (settings.AutoReconnect) StreamingReconnectPolicy.Validate(settings.MaxReconnectRetries, settings.ReconnectDelaySec);
        StreamingDelayBuffer.ValidateConfiguration(settings);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(settings.KeyframeIntervalSec);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(settings.ConnectionTimeout);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(settings.DropThresholdMs);
        if (settings.PFrameDropThresholdMs < settings.DropThresholdMs)
            throw new ArgumentOutOfRangeException(nameof(settings),
                "Reference-frame drop threshold cannot precede the disposable-frame threshold.");
        // Checked here so a GOP overflow surfaces synchronously rather than inside
        // OpenVideoEncoderCandidate on the start thread.
        _ = checked(settings.StreamingFrameRate * settings.KeyframeIntervalSec);

        _streamUrl = settings.GetTransportUrl();
        _publicEndpoint = settings.GetPublicEndpoint();
        if (string.IsNullOrEmpty(_streamUrl)) throw new ArgumentException("Streaming transport URL is empty.", nameof(settings));
        _transport = StreamingTransportPolicy.Resolve(_streamUrl, settings.Protocol);
        // The returned HLS options are discarded; this call matters only for any exception it
        // raises before the start task is created.
        if (_transport.IsHls)
            HlsStreamingMuxerPolicy.CreateHeaderOptions(_transport, settings.KeyframeIntervalSec, settings.ConnectionTimeout);
        _requestedVideoCodec = StreamingTransportPolicy.ResolveRequestedVideoCodec(settings);
        FfmpegEncoderCandidatePolicy.ValidateCodec(_requestedVideoCodec);
        StreamingTransportPolicy.ValidateVideoCodec(_transport, _requestedVideoCodec);
        // Retain takes a reference owned by this epoch: the catch below drops it if setup fails
        // here, otherwise StartCore's finally drops it.
        _preparedFrames = preparedFrames?.Retain();
        try
        {
            // Registers the transport URL, public endpoint and stream key with FFmpegInit; Cleanup
            // or Dispose later releases the returned lease.
            _ffmpegSensitiveLogLease = FFmpegInit.RegisterSensitiveLogEndpoint(
                _streamUrl, _publicEndpoint, settings.StreamKey);
            _width = width; _height = height;
            _frameRate = settings.StreamingFrameRate;
            _videoBitrate = settings.StreamingBitrate > 0 ? settings.StreamingBitrate : 6000;
            _audioBitrate = settings.AudioBitrate > 0 ? settings.AudioBitrate : 160;
            _settings = settings;
            // All per-epoch counters, flags and deadlines are reset under the lock before the
            // start task exists, so nothing from a previous epoch reaches the new threads.
            _frameCount = 0; ResetReconnectState(); _videoPtsCounter = 0;
            _programFrameSampler = null;
            _lastAttemptedProgramSlot = -1; _videoTimingMode = 0; _videoDrainTask = null;
            _currentVideoTimelineOriginNs = 0;
            _currentVideoItemAcceptedFrames = 0;
            Volatile.Write(ref _videoStartTimestampPublished, 0);
            Interlocked.Exchange(ref _keyframeRequested, 0);
            _firstVideoPacketWritten = false;
            _cleanupComplete = false;
            _stopRequested = false;
            _stopTask = null;
            Volatile.Write(ref _terminalFailure, null);
            Volatile.Write(ref _terminalNotificationClaimed, 0);
            Volatile.Write(ref _interruptRequested, 0);
            Interlocked.Exchange(ref _stopDeadlineTicks, 0);
            Interlocked.Exchange(ref _ioDeadlineTicks, 0);
            // Connection setup runs on the thread pool; the caller receives the task and can
            // cancel it with RequestStartCancellation.
            _startTask = Task.Run(StartCore);
            return _startTask;
        }
        catch
        {
            // Only a failure while still under the lock lands here, before StartCore could take
            // over the retained frames.
            _preparedFrames?.Dispose();
            _preparedFrames = null;
            throw;
        }
    }

    /// <summary>
    /// Order matters: the mux context exists first because encoder setup reads its global-header
    /// flag and adds a stream to it; bitrate control needs the opened codec; parameters are
    /// captured after audio and before OpenMuxOutput writes the header.
    /// </summary>
    protected virtual void Initialize()
    {
        AllocateMuxContext();
        SetupVideoEncoder();
        ConfigureBitrateControl();
        VideoCodec openedCodec = FfmpegVideoCodecMap.MapRequired(_videoCodecCtx->codec_id, "Cross-platform streaming");
        StreamingTransportPolicy.ValidateVideoCodec(_transport, openedCodec);
        if (openedCodec != _requestedVideoCodec)
            throw new InvalidOperationException($"Cross-platform streaming opened {openedCodec}, but {_requestedVideoCodec} was requested.");
        SetupAudio();
        CaptureMuxStreamParameters();
        OpenMuxOutput();
    }

    /// <summary>
    /// Allocates the video packet reused by every receive and publishes a fresh GPU input factory
    /// for this epoch, resetting the accepted GPU group count; the factory is told CUDA only when
    /// the prepared frames use CUDA.
    /// </summary>
    private void PrepareNativeProgramInput()
    {
        _videoPacket = ffmpeg.av_packet_alloc();
        if (_videoPacket is null) throw new InvalidOperationException("av_packet_alloc(video) failed.");
        Interlocked.Exchange(ref _acceptedGpuProgramGroups, 0);
        Volatile.Write(ref _gpuInputFactory, ProgramGpuInputFactory.Create(_hwFramesCtx, _width, _height,
            _preparedFrames?.HardwareFormat == AVPixelFormat.AV_PIX_FMT_CUDA, null, _preparedFrames?.VaapiPreparation));
    }

    private void SetupVideoEncoder()
    {
        IReadOnlyList<string> candidates = FfmpegEncoderCandidatePolicy.Resolve(
            _requestedVideoCodec, GetEncoderCandidates(), _settings!.PreferredEncoder,
            allowPreferredImplementationMismatch: true);
        var attemptFailures = new List<Exception>();
        // Candidates are tried in resolved order; a failed one is fully released by
        // CleanupVideoEncoderAttempt before the next, and the first that opens and prepares
        // buffers wins.
        foreach (string candidateName in candidates)
        {
            try
            {
                OpenVideoEncoderCandidate(candidateName);
                PrepareVideoEncodeBuffers();
            }
            catch (Exception ex)
            {
                CleanupVideoEncoderAttempt();
                attemptFailures.Add(new InvalidOperationException($"Encoder candidate '{candidateName}' failed.", ex));
                DiagnosticsLogger.Warn(nameof(StreamingOutputBase),
                    $"Encoder candidate '{candidateName}' rejected; trying the next {_requestedVideoCodec} candidate: {ex}");
                continue;
            }
            _selectedEncoder = candidateName;
            break;
        }
        // _videoCodecCtx stays null only when every candidate failed, so the aggregate lists each
        // attempt's cause in order.
        if (_videoCodecCtx is null)
            throw new AggregateException($"No {_requestedVideoCodec} streaming encoder could be initialized.", attemptFailures);

        // The video stream copies parameters and timing from the opened codec so the muxer and the
        // snapshot in CaptureMuxStreamParameters agree.
        _videoStream = ffmpeg.avformat_new_stream(_formatCtx, null);
        if (_videoStream is null) throw new InvalidOperationException("avformat_new_stream failed");
        CheckError(ffmpeg.avcodec_parameters_from_context(_videoStream->codecpar, _videoCodecCtx), "avcodec_parameters_from_context");
        _videoStream->time_base = _videoCodecCtx->time_base;
        _videoStream->avg_frame_rate = _videoCodecCtx->framerate;
        _videoStream->r_frame_rate = _videoCodecCtx->framerate;
    }

    /// <summary>
    /// Rejects encoders that exist but implement another codec family, so a preferred name cannot
    /// silently change the codec.
    /// </summary>
    private void OpenVideoEncoderCandidate(string encoderName)
    {
        AVCodec* codec = ffmpeg.avcodec_find_encoder_by_name(encoderName);
        if (codec is null) throw new NotSupportedException($"Encoder '{encoderName}' is not available in this FFmpeg build.");
        if (FfmpegVideoCodecMap.MapRequired(codec->id, encoderName) != _requestedVideoCodec)
            throw new NotSupportedException($"Encoder '{encoderName}' does not implement the requested {_requestedVideoCodec} family.");
        _videoCodecCtx = ffmpeg.avcodec_alloc_context3(codec);
        if (_videoCodecCtx is null) throw new InvalidOperationException("avcodec_alloc_context3 failed");

        _videoCodecCtx->codec_id = codec->id;
        _videoCodecCtx->codec_type = AVMediaType.AVMEDIA_TYPE_VIDEO;
        _videoCodecCtx->width = _width;
        _videoCodecCtx->height = _height;
        // A 1/fps time base makes each pts a frame index, which the slot and raw pts logic in
        // EncodeProgramFrame and EncodeAndWriteFrame rely on.
        _videoCodecCtx->time_base = new AVRational { num = 1, den = _frameRate };
        _videoCodecCtx->framerate = new AVRational { num = _frameRate, den = 1 };
        // GOP length in frames, for example 30 fps x 2 s = 60.
        _videoCodecCtx->gop_size = checked(_frameRate * _settings!.KeyframeIntervalSec);
        // No B-frames means packet DTS can equal PTS, which reconnect admission in
        // PreparePacketForMux demands of its first keyframe.
        _videoCodecCtx->max_b_frames = 0;
        _videoCodecCtx->bit_rate = _videoBitrate * 1000L;
        _videoCodecCtx->rc_max_rate = _videoBitrate * 1000L;

        // When the muxer requests global headers the encoder places its parameter sets in
        // extradata, which TryReconnect relies on when it discards queued media.
        if ((_formatCtx->oformat->flags & ffmpeg.AVFMT_GLOBALHEADER) != 0)
            _videoCodecCtx->flags |= ffmpeg.AV_CODEC_FLAG_GLOBAL_HEADER;

        ConfigureEncoder(encoderName);
        // ConfigureEncoder runs first so subclass options and the hardware choice are known;
        // prepared frames then require exactly that hardware format or the start fails.
        if (_preparedFrames is not null && (!UseHwFrames || GetHwPixelFormat() != _preparedFrames.HardwareFormat))
            throw new NotSupportedException("Prepared Program frames require the exact encoder hardware transport; changing transport requires a new startup transaction.");
        if (UseHwFrames)
        {
            _softwarePixelFormat = AVPixelFormat.AV_PIX_FMT_NV12;
            _videoCodecCtx->pix_fmt = GetHwPixelFormat();
            SetupHwFrames();
            // A hardware setup that leaves no frames context on the codec would fail at open, so
            // it is rejected here with a clearer error.
            if (_videoCodecCtx->hw_frames_ctx is null)
                throw new InvalidOperationException("Hardware encoder setup did not attach an owned frames context.");
        }
        else
        {
            // Software encoders get a pixel format chosen per codec; NV12 input is converted by
            // _nv12ToOutputSws when the choice differs.
            _softwarePixelFormat = SoftwareYuvPixelFormatPolicy.Select(codec);
            _videoCodecCtx->pix_fmt = _softwarePixelFormat;
        }

        // Color properties are written before avcodec_open2 so they enter the opened stream
        // parameters.
        SoftwareYuvColorContract.SdrBt709Limited.Apply(_videoCodecCtx);
        CheckError(ffmpeg.avcodec_open2(_videoCodecCtx, codec, null), "avcodec_open2(" + encoderName + ")");
    }

    /// <summary>
    /// Every release is guarded by a null check and clears its field, so this serves both failed
    /// candidates and final Cleanup and may run twice; CleanupHwFrames comes last so a subclass can
    /// release what SetupHwFrames made.
    /// </summary>
    private void CleanupVideoEncoderAttempt()
    {
        CleanupBitrateControl();
        Interlocked.Exchange(ref _gpuInputFactory, null)?.Dispose();
        if (_videoPacket is not null) { AVPacket* p = _videoPacket; ffmpeg.av_packet_free(&p); _videoPacket = null; }
        if (_hwFrame is not null) { AVFrame* f = _hwFrame; ffmpeg.av_frame_free(&f); _hwFrame = null; }
        if (_videoFrame is not null) { AVFrame* f = _videoFrame; ffmpeg.av_frame_free(&f); _videoFrame = null; }
        if (_videoCodecCtx is not null) { AVCodecContext* c = _videoCodecCtx; ffmpeg.avcodec_free_context(&c); _videoCodecCtx = null; }
        if (_hwFramesCtx is not null) { AVBufferRef* b = _hwFramesCtx; ffmpeg.av_buffer_unref(&b); _hwFramesCtx = null; }
        if (_hwDeviceCtx is not null) { AVBufferRef* b = _hwDeviceCtx; ffmpeg.av_buffer_unref(&b); _hwDeviceCtx = null; }
        if (_swsCtx is not null) { ffmpeg.sws_freeContext(_swsCtx); _swsCtx = null; }
        if (_nv12ToOutputSws is not null) { ffmpeg.sws_freeContext(_nv12ToOutputSws); _nv12ToOutputSws = null; }
        _softwarePixelFormat = AVPixelFormat.AV_PIX_FMT_NV12;
        CleanupHwFrames();
    }

    private static void SetAvioOption(AVDictionary** options, string name, string value)
        => CheckError(ffmpeg.av_dict_set(options, name, value, 0), "av_dict_set(" + name + ")");

    /// <summary>
    /// For subclasses inside ConfigureEncoder, before open; options are written to the encoder's
    /// private data and an FFmpeg error throws.
    /// </summary>
    protected void SetOption(string key, string value)
    {
        if (_videoCodecCtx is null || _videoCodecCtx->priv_data is null)
            throw new InvalidOperationException("Encoder private options require an allocated codec context.");
        CheckError(ffmpeg.av_opt_set(_videoCodecCtx->priv_data, key, value, 0), "av_opt_set(" + key + ")");
    }

    public Task WriteFrameAsync(byte[] frameData) => WriteFrameAsync((ReadOnlySpan<byte>)frameData);

    /// <summary>
    /// Uses the current monotonic time as capture time and always returns a completed task, so a
    /// dropped frame is not visible to this caller.
    /// </summary>
    public Task WriteFrameAsync(ReadOnlySpan<byte> data)
    {
        BlockingCollection<VideoFrameItem>? q = _videoEncodeQueue; var sw = _streamingStopwatch;
        if (!_isStreaming || q is null || sw is null) return Task.CompletedTask;
        EnqueueVideoFrame(q, data, false, MonotonicClock.NowNs); return Task.CompletedTask;
    }

    public Task WriteFrameAsync(ReadOnlySpan<byte> data, bool isNv12, long ptsNs)
    {
        BlockingCollection<VideoFrameItem>? q = _videoEncodeQueue;
        if (!_isStreaming || q is null) return Task.CompletedTask;
        EnqueueVideoFrame(q, data, isNv12, ptsNs); return Task.CompletedTask;
    }

    /// <summary>
    /// Unlike WriteFrameAsync this reports whether the NV12 frame was admitted.
    /// </summary>
    public virtual bool TryWriteNv12Frame(ReadOnlySpan<byte> data, long ptsNs)
    {
        BlockingCollection<VideoFrameItem>? q = _videoEncodeQueue;
        return _isStreaming && q is not null && EnqueueVideoFrame(q, data, true, ptsNs);
    }

    /// <summary>
    /// checked covers the stride and length products, so oversized geometry throws
    /// OverflowException rather than wrapping into a false match.
    /// </summary>
    internal void ValidatePackedBgraInput(int width, int height, int stride, int dataLength)
    {
        RejectCpuInputForPreparedPool();
        if (checked(width <= 0 || height <= 0 || width != _width || height != _height ||
            stride != width * 4 || dataLength != stride * height))
            throw new ArgumentException("Program frames must match the configured geometry and contain tightly packed BGRA pixels.");
    }
    /// <summary>
    /// Reserves a slot for tightly packed BGRA at the configured size and commits a copy of data
    /// into it.
    /// </summary>
    internal bool TryWriteProgramFrame(ReadOnlySpan<byte> data, long captureTimestampNs, ProgramFrameSpan programSpan)
        => TryReserveCpuProgramFrame(_width, _height, checked(_width * 4), data.Length, captureTimestampNs, programSpan, false).CommitCopy(data);

    internal bool TryWriteProgramNv12Frame(ReadOnlySpan<byte> data, int width, int height, long captureTimestampNs, ProgramFrameSpan programSpan)
        => TryReserveCpuProgramFrame(width, height, width, data.Length, captureTimestampNs, programSpan, true).CommitCopy(data);

    /// <summary>
    /// The captured queue must still be the current, open epoch queue or the frame is refused.
    /// Sizes are BGRA w*h*4 or NV12 w*h*3/2, for example 8,294,400 or 3,110,400 bytes at 1920 x
    /// 1080; longer input is accepted and fully copied.
    /// </summary>
    private bool EnqueueVideoFrame(BlockingCollection<VideoFrameItem> queue, ReadOnlySpan<byte> data, bool isNv12, long captureTimestampNs)
    {
        RejectCpuInputForPreparedPool();
        using var gate = _lifecycleGate.EnterScope();
        if (!_isStreaming || !ReferenceEquals(queue, _videoEncodeQueue) || queue.IsAddingCompleted) return false;
        ArgumentOutOfRangeException.ThrowIfNegative(captureTimestampNs);
        int required = isNv12 ? checked(_width * _height * 3) / 2 : checked(_width * _height * 4);
        if (_width <= 0 || _height <= 0 || data.Length < required) throw new ArgumentException("The input buffer does not contain the configured video frame.", nameof(data));
        if (_videoTimingMode == 2) throw new InvalidOperationException("Raw frames and program frames cannot share an encoder epoch.");
        _videoTimingMode = 1;
        // A full queue drops the frame and counts it as skipped; producers never block on
        // encoding.
        if (queue.Count >= queue.BoundedCapacity) { PublishVideoQueueDepth(queue.Count); Volatile.Read(ref _runtimeMetrics)?.AddEncodeSkipped(1); return false; }
        // The rented array may be longer than data; consumers read only the configured frame size.
        byte[] rented = VideoFramePool.Rent(data.Length);
        var admitted = false;
        // TryAdd with a zero timeout never blocks under the lifecycle lock, and the finally
        // returns the rental whenever the item did not enter the queue.
        try { data.CopyTo(rented); admitted = queue.TryAdd(new VideoFrameItem(rented, captureTimestampNs, isNv12, null, _nextVideoInputGeneration = checked(_nextVideoInputGeneration + 1)), 0); }
        finally { if (!admitted) VideoFramePool.Return(rented); }
        PublishVideoQueueDepth(queue.Count);
        if (!admitted) Volatile.Read(ref _runtimeMetrics)?.AddEncodeSkipped(1);
        return admitted;
    }

    /// <summary>
    /// The watermark resets with the queue so each epoch reports its own high-water mark.
    /// </summary>
    private void StartVideoEncoding()
    {
        Volatile.Write(ref _videoQueueHighWatermark, 0);
        _videoEncodeQueue = new BlockingCollection<VideoFrameItem>(8);
        PublishVideoQueueDepth(0); _videoEncodeRunning = true;
        _videoEncodeThread = new Thread(VideoEncodeLoop) { Name = "CallaVia-StreamEncoder", IsBackground = true, Priority = ThreadPriority.AboveNormal };
        _videoEncodeThread.Start();
    }

    /// <summary>
    /// Consumes until CompleteAdding empties the queue. Program items encode on their presentation
    /// slots; raw items skip the first two frames, the third sets the time origin, and later ones
    /// are timed from it. Every item's pixels are released in its finally, whatever happened.
    /// </summary>
    private void VideoEncodeLoop()
    {
        int rawFramesSeen = 0;
        long rawOriginNs = 0;
        try
        {
            foreach (VideoFrameItem item in _videoEncodeQueue!.GetConsumingEnumerable())
            {
                // Per-item state lets SendFrameToEncoder gate reconnect keyframes by generation
                // and lets failure accounting know how many slots the encoder accepted.
                _currentVideoInputGeneration = item.InputGeneration;
                _currentVideoItemAcceptedFrames = 0;
                try
                {
                    PublishVideoQueueDepth(_videoEncodeQueue.Count);
                    if (!_videoEncodeRunning)
                    {
                        // A concurrent stop won; release every queued buffer without publishing its format.
                        Volatile.Read(ref _runtimeMetrics)?.AddEncodeSkipped(item.Presentation?.SlotCount ?? 1); break;
                    }
                    if (item.Presentation is OutputFrameSpan presentation)
                    {
                        // GPU readiness is awaited before the write lock is taken, so a slow
                        // upload does not hold the lock.
                        item.NativeFrame?.WaitUntilReady();
                        lock (_writeLock) EncodeProgramFrame(item.Data, presentation, item.IsNv12, item.NativeFrame);
                        continue;
                    }
                    if (rawFramesSeen < SkipInitialFrames)
                    {
                        rawFramesSeen++;
                        Volatile.Read(ref _runtimeMetrics)?.AddEncodeSkipped(1); continue;
                    }
                    // The third raw frame becomes time zero; for example a frame captured
                    // 33,333,333 ns later has captureTimeSec 0.0333.
                    if (rawFramesSeen == SkipInitialFrames) { rawOriginNs = item.CaptureTimestampNs; rawFramesSeen++; }
                    double captureTimeSec = (item.CaptureTimestampNs - rawOriginNs) / 1e9;
                    lock (_writeLock)
                    {
                        Volatile.Write(ref _currentVideoTimelineOriginNs, item.CaptureTimestampNs);
                        EncodeAndWriteFrame(item.Data, captureTimeSec, item.IsNv12);
                    }
                }
                catch (Exception ex)
                {
                    // Only slots the encoder never accepted count as skipped; a three-slot
                    // presentation that failed after one accepted frame adds two.
                    long unacceptedFrames = (item.Presentation?.SlotCount ?? 1) - _currentVideoItemAcceptedFrames;
                    if (unacceptedFrames > 0)
                        Volatile.Read(ref _runtimeMetrics)?.AddEncodeSkipped(unacceptedFrames);
                    // A failed item ends the epoch: the cause is latched, producers are turned
                    // away and an asynchronous stop starts; remaining queued items are released by
                    // CompleteVideoDrain.
                    LatchTerminalFailure(ex); _isStreaming = false; _videoEncodeRunning = false; RequestTerminalStop(); break;
                }
                finally { ReleaseFramePixels(item); item.NativeFrame?.Dispose(); }
            }
        }
        catch (Exception ex)
        {
            LatchTerminalFailure(ex);
            _isStreaming = false;
            _videoEncodeRunning = false;
            RequestTerminalStop();
        }
    }

    /// <summary>
    /// The first caller becomes the drain owner: it publishes a shared task, records its thread and
    /// completes adding under the lock, then drains outside it. Later callers wait on the same
    /// task, so concurrent stops and audio barriers see one drain and one result.
    /// </summary>
    private void StopVideoEncoding()
    {
        AssertCanWaitForTerminalVideo(false);
        Task drain;
        TaskCompletionSource ownedDrain = null!;
        BlockingCollection<VideoFrameItem>? queue = null;
        Thread? worker = null;
        ExceptionDispatchInfo? completionFailure = null;
        using (_lifecycleGate.EnterScope())
        {
            if (_videoDrainTask is not null) drain = _videoDrainTask;
            else
            {
                // RunContinuationsAsynchronously keeps waiters' continuations off the owner thread
                // when the result is set in its finally.
                ownedDrain = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                drain = _videoDrainTask = ownedDrain.Task;
                Volatile.Write(ref _videoDrainOwnerThreadId, Environment.CurrentManagedThreadId);
                queue = _videoEncodeQueue;
                worker = _videoEncodeThread;
                try { queue?.CompleteAdding(); } catch (Exception ex) { completionFailure = ExceptionDispatchInfo.Capture(ex); }
            }
        }
        if (ownedDrain is not null)
        {
            try
            {
                CompleteVideoDrain(queue, worker, completionFailure);
            }
            catch (Exception ex)
            {
                LatchTerminalFailure(ex);
                completionFailure = Volatile.Read(ref _terminalFailure);
                _videoEncodeRunning = false;
            }
            finally
            {
                Volatile.Write(ref _videoDrainOwnerThreadId, 0);
                if (completionFailure is null) ownedDrain.TrySetResult();
                else ownedDrain.TrySetException(completionFailure.SourceException);
            }
            // The owner reports a drain failure to the handler itself, since waiters only see it
            // through the task.
            if (completionFailure is not null) PublishTerminalFailure();
        }
        ExceptionDispatchInfo? observerFailureAfterJoin = null;
        // Only a caller that found the drain still running invokes the join observer; its
        // exception is rethrown after the join finishes.
        if (ownedDrain is null && !drain.IsCompleted)
        {
            try { Volatile.Read(ref _videoDrainJoinEnteredForTesting)?.Invoke(); }
            catch (Exception ex) { observerFailureAfterJoin = ExceptionDispatchInfo.Capture(ex); }
        }
        try
        {
            WaitForTerminalVideoTask(drain);
            observerFailureAfterJoin?.Throw();
        }
        catch (Exception ex)
        {
            LatchTerminalFailure(ex);
            throw;
        }
    }

    /// <summary>
    /// Waits until the task really completes even when the thread is interrupted; the task's own
    /// exception comes from GetResult, and the first interruption is rethrown only after
    /// completion.
    /// </summary>
    private void WaitForTerminalVideoTask(Task task)
    {
        ExceptionDispatchInfo? interrupted = null;
        while (true)
        {
            try { task.GetAwaiter().GetResult(); break; }
            catch (ThreadInterruptedException ex) when (!task.IsCompleted)
            {
                // Keep the join authoritative; preserve only the first interruption cause.
                interrupted ??= ExceptionDispatchInfo.Capture(ex);
                try { Volatile.Read(ref _videoDrainWaitInterruptedForTesting)?.Invoke(); }
                catch (Exception diagnosticFailure) { DiagnosticsLogger.Error(nameof(StreamingOutputBase), $"Secondary terminal-wait observer failure: {diagnosticFailure}"); }
            }
        }
        interrupted?.Throw();
    }

    /// <summary>
    /// Joins the worker within the diagnostic timeout, then waits without limit, so fields are
    /// never cleared under a live worker. Leftover items are released and counted, the queue
    /// disposed, and the first failure of any step rethrown at the end.
    /// </summary>
    private void CompleteVideoDrain(
        BlockingCollection<VideoFrameItem>? queue,
        Thread? worker,
        ExceptionDispatchInfo? failure)
    {
        if (worker is not null)
        {
            try
            {
                // The default bound is five seconds; exceeding it does not abandon the worker, it
                // only latches a timeout and interrupts I/O.
                if (!worker.Join(VideoWorkerJoinDiagnosticTimeout))
                {
                    var timeout = new TimeoutException("Streaming worker exceeded the graceful drain deadline; the output tail is incomplete.");
                    failure ??= ExceptionDispatchInfo.Capture(timeout);
                    LatchTerminalFailure(timeout);
                    // Setting the interrupt flag makes InterruptNetworkIo return 1, so a worker
                    // blocked in FFmpeg network calls gets control back and can exit.
                    Volatile.Write(ref _interruptRequested, 1);
                    DiagnosticsLogger.Warn(nameof(StreamingOutputBase), "VideoEncodeLoop exceeded its graceful drain deadline; interrupting I/O before terminal join.");
                }
            }
            catch (Exception ex)
            {
                failure ??= ExceptionDispatchInfo.Capture(ex);
            }
            // The worker is joined until it has truly exited; interruptions are recorded but never
            // end the wait early.
            while (worker.IsAlive)
            {
                try { worker.Join(); }
                catch (ThreadInterruptedException ex)
                {
                    failure ??= ExceptionDispatchInfo.Capture(ex);
                }
            }
        }
        using (_lifecycleGate.EnterScope())
        {
            _videoEncodeRunning = false;
            Volatile.Write(ref _videoEncodeThread, null);
            _videoEncodeQueue = null;
        }
        if (queue is not null)
        {
            try
            {
                long skippedFrames = 0;
                // Skipped counts use presentation slots; two raw frames and one three-slot program
                // frame left in the queue add five.
                while (queue.TryTake(out VideoFrameItem leftover))
                {
                    skippedFrames = checked(skippedFrames +
                        (leftover.Presentation?.SlotCount ?? 1));
                    try
                    {
                        ReleaseFramePixels(in leftover);
                        leftover.NativeFrame?.Dispose();
                    }
                    catch (Exception ex) { failure ??= ExceptionDispatchInfo.Capture(ex); }
                }
                if (skippedFrames > 0)
                    Volatile.Read(ref _runtimeMetrics)?.AddEncodeSkipped(skippedFrames);
                PublishVideoQueueDepth(0);
            }
            catch (Exception ex) { failure ??= ExceptionDispatchInfo.Capture(ex); }
            finally
            {
                try { queue.Dispose(); }
                catch (Exception ex) { failure ??= ExceptionDispatchInfo.Capture(ex); }
            }
        }
        failure?.Throw();
    }

    /// <summary>
    /// Raises the high-water mark without a lock: the loop repeats only while another thread stored
    /// a value still below depth. Example: mark 3, depth 5, a racing write of 6 makes the loop read
    /// 6 and stop, so the mark stays 6.
    /// </summary>
    private void PublishVideoQueueDepth(int depth)
    {
        int high = Volatile.Read(ref _videoQueueHighWatermark);
        while (depth > high)
        {
            int observed = Interlocked.CompareExchange(ref _videoQueueHighWatermark, depth, high);
            if (observed == high) { high = depth; break; }
            high = observed;
        }
        Volatile.Read(ref _runtimeMetrics)?.SetQueueDepth(
            OutputRuntimeQueueKind.EncoderInput, depth, high);
    }

    /// <summary>
    /// pts is capture seconds times fps, truncated; 0.0333 s at 30 fps gives 0.99999 and becomes 0.
    /// </summary>
    protected void EncodeAndWriteFrame(byte[] frameData, double captureTimeSec, bool isNv12)
    {
        PrepareSoftwareFrame(frameData, isNv12); AVFrame* f = PrepareEncoderFrame(); _frameCount++; long pts = (long)(captureTimeSec * _frameRate);
        // After the first frame pts must rise strictly, so a computed pts at or below the counter
        // becomes counter+1; with counter 10 a frame at 0.35 s (pts 10) is sent as 11.
        if (pts <= _videoPtsCounter && _frameCount > 1) pts = _videoPtsCounter + 1; _videoPtsCounter = pts;
        f->pts = pts; f->duration = 1;
        SendFrameToEncoder(f);
    }

    /// <summary>
    /// Sends the same prepared frame once per output slot, so a presentation of slots 5 to 8 (end
    /// exclusive) submits pts 5, 6 and 7 and counts three frames.
    /// </summary>
    private void EncodeProgramFrame(byte[] frameData, OutputFrameSpan presentation, bool isNv12, OwnedAvFrame? nativeFrame = null)
    {
        // Program frames must be on the exact output grid of frameRate/1; any other rate would
        // need retiming this path does not do.
        if (presentation.SlotCount <= 0 || presentation.RateNumerator != _frameRate || presentation.RateDenominator != 1)
            throw new InvalidOperationException("A nonempty presentation on the configured output grid is required.");
        AVFrame* f;
        if (nativeFrame is OwnedAvFrame native)
        {
            f = native.Frame; ValidateProgramGpuFrame(f);
        }
        else
        {
            PrepareSoftwareFrame(frameData, isNv12);
            f = PrepareEncoderFrame();
        }
        Volatile.Write(ref _currentVideoTimelineOriginNs, presentation.EpochTimestampNs);
        for (long slot = presentation.FirstSlot; slot < presentation.EndSlot; slot++)
        {
            // After the first frame, each slot must exceed the last sent pts; a repeated or
            // negative slot fails the item rather than being renumbered.
            if (slot < 0 || (_frameCount > 0 && slot <= _videoPtsCounter))
                throw new InvalidOperationException("Program presentation PTS must increase strictly without renumbering.");
            f->pts = slot; f->duration = 1;
            SendFrameToEncoder(f);
            _videoPtsCounter = slot; Interlocked.Increment(ref _frameCount);
        }
    }

    /// <summary>
    /// Order matters: rate work is prepared first so a pending change is captured during this
    /// submission, then forced-key requests are consumed, then the frame is sent. The accepted
    /// count before sending decides whether a failed submission gives the key request back.
    /// </summary>
    private void SendFrameToEncoder(AVFrame* frame)
    {
        if (frame is null) throw new ArgumentNullException(nameof(frame));
        PrepareBitrateSubmission(frame->pts);
        using FfmpegNativeErrorCapture.Scope capture = _rateController?.Snapshot.PendingBitrateKbps is null
            ? default : _rateErrorCapture!.Enter();
        // Ordinary key requests are consumed for any frame; a reconnect key also needs the item to
        // be new enough.
        bool keyframe = Interlocked.Exchange(ref _keyframeRequested, 0) != 0;
        bool reconnectKeyframe;
        using (_packetAdmissionGate.EnterScope())
        {
            // Example: with the minimum generation at 42, an item of generation 40 still in the
            // queue is encoded normally and the first item at 42 or later takes the forced key and
            // records its pts as the reconnect minimum, under the same lock PreparePacketForMux
            // reads.
            reconnectKeyframe = _currentVideoInputGeneration >= _minimumReconnectInputGeneration &&
                Interlocked.CompareExchange(ref _reconnectKeyframeRequested, 0, 1) == 1;
            if (reconnectKeyframe)
            {
                Interlocked.Exchange(ref _minimumReconnectVideoPts, frame->pts);
                keyframe = true;
            }
        }
        // The key flag is also cleared on non-key frames, because native GPU frames may be
        // submitted again with flags from an earlier use.
        frame->pict_type = keyframe ? AVPictureType.AV_PICTURE_TYPE_I : AVPictureType.AV_PICTURE_TYPE_NONE;
        if (keyframe) frame->flags |= ffmpeg.AV_FRAME_FLAG_KEY;
        else frame->flags &= ~ffmpeg.AV_FRAME_FLAG_KEY;
        long acceptedBeforeSubmission = _currentVideoItemAcceptedFrames;
        var hook = Volatile.Read(ref _sendVideoFrameForTesting);
        try
        {
            if (hook is not null) hook((nint)frame, _reportFrameAccepted);
            else AvcodecVideoIoMachine.SendFrame(
                     _videoCodecCtx, frame, _videoPacket, _publishCurrentVideoPacket, _reportFrameAccepted);
            capture.ThrowIfError();
            ObserveBitrateSubmission();
        }
        catch
        {
            // A failed submit/drain transaction submitted no accepted video frame. Preserve its
            // forced-key request so reconnect or fail-open fallback can never skip the IDR duty cycle.
            if (keyframe && _currentVideoItemAcceptedFrames == acceptedBeforeSubmission)
            {
                Interlocked.Exchange(ref _keyframeRequested, 1);
                if (reconnectKeyframe) Interlocked.Exchange(ref _reconnectKeyframeRequested, 1);
            }
            throw;
        }
    }

    /// <summary>
    /// Software encoders use _videoFrame directly; hardware encoders upload it into _hwFrame first,
    /// so every software path must fill _videoFrame.
    /// </summary>
    private AVFrame* PrepareEncoderFrame()
    {
        if (!UseHwFrames) return _videoFrame;
        HardwareFrameUpload.Upload(_hwFramesCtx, _videoFrame, _hwFrame);
        return _hwFrame;
    }

    /// <summary>
    /// Three routes: NV12 converted by sws when the encoder format is not NV12, NV12 copied plane
    /// by plane when it is, and BGRA always scaled with _swsCtx.
    /// </summary>
    private void PrepareSoftwareFrame(byte[] frameData, bool isNv12)
    {
        if (_videoFrame is null || (!isNv12 && _swsCtx is null) ||
            (isNv12 && _softwarePixelFormat != AVPixelFormat.AV_PIX_FMT_NV12 && _nv12ToOutputSws is null))
            throw new InvalidOperationException("The software video frame and its pixel converter must be initialized.");
        int required = isNv12 ? checked(_width * _height * 3) / 2 : checked(_width * _height * 4);
        if (frameData.Length < required) throw new ArgumentException("The input buffer does not contain the configured video frame.", nameof(frameData));
        // The frame is made writable first because the encoder may still hold references to the
        // previous contents of the reused frame.
        CheckError(ffmpeg.av_frame_make_writable(_videoFrame), "av_frame_make_writable(video)");
        if (isNv12 && _softwarePixelFormat != AVPixelFormat.AV_PIX_FMT_NV12 && _nv12ToOutputSws is not null)
        {
            fixed (byte* nv12 = frameData)
            {
                // Packed NV12 places the interleaved UV plane right after luma, at offset w*h, for
                // example 2,073,600 at 1920 x 1080; both planes use stride w.
                byte_ptrArray4 source = default; source[0] = nv12; source[1] = nv12 + _width * _height;
                int_array4 sourceStride = default; sourceStride[0] = _width; sourceStride[1] = _width;
                CheckError(ffmpeg.sws_scale(_nv12ToOutputSws, source, sourceStride, 0, _height, _videoFrame->data, _videoFrame->linesize), "sws_scale(NV12)");
            }
        }
        else if (isNv12)
        {
            PackedNv12FrameCopier.Copy(frameData, _width, _height, _videoFrame->data[0], _videoFrame->linesize[0],
                _videoFrame->data[1], _videoFrame->linesize[1]);
        }
        else fixed (byte* bgra = frameData)
         {
             // Packed BGRA has a stride of four bytes per pixel, 7680 for a 1920-pixel row.
             byte_ptrArray4 source = default; source[0] = bgra; int_array4 sourceStride = default; sourceStride[0] = _width * 4;
             CheckError(ffmpeg.sws_scale(_swsCtx, source, sourceStride, 0, _height, _videoFrame->data, _videoFrame->linesize), "sws_scale(BGRA)");
         }
    }

    private readonly Action _reportFrameAccepted, _publishCurrentVideoPacket;
    private OutputFrameSampler? _programFrameSampler;

    /// <summary>
    /// Passed to the video I/O machine as its accepted callback. It surfaces a captured native rate
    /// error first, marks a pending rate boundary as accepted, counts accepted frames for this
    /// item, then reports the current timeline origin.
    /// </summary>
    private void ReportFrameAccepted()
    {
        _rateErrorCapture?.ThrowIfError();
        if (_rateController?.Snapshot.PendingBitrateKbps is not null) _rateBoundaryAccepted = true;
        _currentVideoItemAcceptedFrames++;
        ReportFrameAccepted(Volatile.Read(ref _currentVideoTimelineOriginNs));
    }

    /// <summary>
    /// Every accepted frame is counted in metrics, but only the first in an epoch forwards its
    /// origin to the external audio encoder, because the compare-exchange succeeds once until
    /// StartAsync resets the flag.
    /// </summary>
    internal void ReportFrameAccepted(long timelineOriginNs)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(timelineOriginNs);
        Volatile.Read(ref _runtimeMetrics)?.ReportEncoded();
        // The first accepted frame becomes the owned audio edit origin before later encoder timing can drift.
        if (Interlocked.CompareExchange(ref _videoStartTimestampPublished, 1, 0) == 0)
            _externalAudioEncoder?.SetVideoStartTimestamp(timelineOriginNs);
    }

    /// <summary>
    /// Called for each packet the encoder returns: the rate boundary is checked, then the packet is
    /// queued and any ready audio packets follow, so audio interleaves after each video packet. The
    /// unref in finally empties the reused packet even when queuing throws.
    /// </summary>
    private void PublishCurrentVideoPacket()
    {
        try
        {
            ObserveBitratePacket(_videoPacket);
            _videoPacket->stream_index = _videoMuxStreamIndex; // Copy before the avcodec receive transaction returns this packet to its allocator.
            EnqueuePacket(_videoPacket, isAudio: false);
            // Audio is only drained here and during finalization, so it is paced by video output.
            if (_externalAudioEncoder is not null) DrainExternalAudioPackets();
        }
        finally { ffmpeg.av_packet_unref(_videoPacket); }
    }

    /// <summary>
    /// An audio stream is created only with an external encoder; its time base comes from that
    /// encoder, while queued audio packets are rescaled from nanoseconds in PreparePacketForMux.
    /// </summary>
    protected virtual void SetupAudio()
    {
        if (_externalAudioEncoder is null) return;
        _audioStream = ffmpeg.avformat_new_stream(_formatCtx, null);
        if (_audioStream is null) throw new InvalidOperationException("Audio avformat_new_stream failed.");
        _externalAudioEncoder.CopyCodecParameters(_audioStream->codecpar);
        _audioStream->time_base = _externalAudioEncoder.TimeBase;
        // One audio packet object is reused for every encoded audio packet and freed in Cleanup.
        _audioPacket = ffmpeg.av_packet_alloc(); if (_audioPacket is null) throw new OutOfMemoryException("Audio av_packet_alloc failed.");
    }

    protected void DrainExternalAudioPackets()
    {
        // The audio stream index stays -1 until StartPacketSender sets it, so audio ready before
        // the sender exists is left in the encoder's queue.
        if (_externalAudioEncoder is null || _audioMuxStreamIndex < 0 || _audioPacket is null) return;
        while (_externalAudioEncoder.TryGetPacket(out EncodedPacket encoded))
        {
            // Encoded audio timestamps are nanoseconds and are written as-is; rescaling happens at
            // mux time from NsTimeBase.
            _audioPacket->pts = encoded.PtsNs; _audioPacket->dts = encoded.DtsNs; _audioPacket->duration = encoded.DurationNs;
            _audioPacket->stream_index = _audioMuxStreamIndex;
            _audioPacket->flags = encoded.IsKeyFrame ? ffmpeg.AV_PKT_FLAG_KEY : 0;
            try
            {
                AudioPacketSideDataBridge.CopyToNative(encoded, _audioPacket);
                // The managed buffer is pinned only for the duration of EnqueuePacket, so the data
                // pointer is valid only inside this block.
                fixed (byte* data = encoded.Data) { _audioPacket->data = data; _audioPacket->size = encoded.DataLength; EnqueuePacket(_audioPacket, isAudio: true); }
            }
            finally
            {
                // Data and size are cleared so the reused packet never keeps a pointer into a
                // managed array; side data is freed and pooled payloads returned even when
                // enqueuing throws.
                _audioPacket->data = null;
                _audioPacket->size = 0;
                ffmpeg.av_packet_free_side_data(_audioPacket);
                if (encoded.IsPooled) System.Buffers.ArrayPool<byte>.Shared.Return(encoded.Data);
            }
        }
    }

    /// <summary>
    /// Drains the encoder's delayed packets through the same publish callback, so flushed video
    /// still passes rate checks and audio interleaving.
    /// </summary>
    protected void FlushEncoder()
    {
        if (_videoCodecCtx is null || _videoPacket is null) return;
        AvcodecVideoIoMachine.Flush(_videoCodecCtx, _videoPacket, _publishCurrentVideoPacket);
    }

    /// <summary>
    /// A successful write clears the I/O deadline so the next operation starts a fresh timeout;
    /// failure throws StreamingIoFailure.
    /// </summary>
    private int ObserveMuxWriteResult(int result)
    {
        CheckStreamingIo(result, "av_interleaved_write_frame");
        Interlocked.Exchange(ref _ioDeadlineTicks, 0);
        return result;
    }

    /// <summary>
    /// Each native release runs in its own try, so one failure cannot leak later objects; the first
    /// failure is rethrown once all steps have run.
    /// </summary>
    protected virtual void Cleanup()
    {
        ExceptionDispatchInfo? cleanupFailure = null;
        // Later failures are logged by type name only, so native messages that may contain the URL
        // stay out of the log.
        void RetainCleanupFailure(Exception failure)
        {
            if (cleanupFailure is null) cleanupFailure = ExceptionDispatchInfo.Capture(failure);
            // The first failure owns the terminal outcome. Do not expose its raw native exception text here.
            else DiagnosticsLogger.Warn(nameof(StreamingOutputBase),
                "Secondary streaming cleanup failure: " + failure.GetType().Name + '.');
        }

        try { CheckError(CloseMuxEpoch(), "Streaming mux AVIO close"); }
        catch (Exception failure) { RetainCleanupFailure(failure); }
        try { FreeMuxStreamParameters(); }
        catch (Exception failure) { RetainCleanupFailure(failure); }
        try
        {
            if (_audioPacket is not null) { AVPacket* p = _audioPacket; ffmpeg.av_packet_free(&p); _audioPacket = null; }
            CleanupVideoEncoderAttempt();
        }
        catch (Exception failure) { RetainCleanupFailure(failure); }
        // The sensitive log lease outlives cleanup while a format context or HLS owner remains,
        // since those may still log the URL.
        if (_formatCtx is null && _hlsAvioOwner is null)
        {
            try { Interlocked.Exchange(ref _ffmpegSensitiveLogLease, null)?.Dispose(); }
            catch (Exception failure) { RetainCleanupFailure(failure); }
        }
        cleanupFailure?.Throw();
    }

    /// <summary>
    /// Non-negative results pass; negative ones are turned into text by av_strerror into a
    /// 1024-byte stack buffer and thrown with the operation name and code.
    /// </summary>
    protected static void CheckError(int error, string operation)
    {
        if (error >= 0) return;
        byte* buf = stackalloc byte[1024];
        ffmpeg.av_strerror(error, buf, 1024);
        string errMsg = Marshal.PtrToStringAnsi((nint)buf) ?? "";
        throw new InvalidOperationException(
            $"{operation} failed: {errMsg} ({error})");
    }

    /// <summary>Interrupts connection setup, blocked muxer calls, and terminal connection drains deterministically.</summary>
    private int InterruptNetworkIo(void* opaque)
    {
        // FFmpeg polls this during blocking I/O; any nonzero return aborts the call. It fires on
        // an explicit request or when either deadline has passed, for example 30 seconds of ticks
        // after BeginNetworkOperation.
        long now = Stopwatch.GetTimestamp();
        long io = Interlocked.Read(ref _ioDeadlineTicks), stop = Interlocked.Read(ref _stopDeadlineTicks);
        bool timedOut = (io != 0 && now >= io) || (stop != 0 && now >= stop);
        return Volatile.Read(ref _interruptRequested) != 0 || timedOut ? 1 : 0;
    }

    /// <summary>
    /// Failure precedence is the call result, then the HLS owner's recorded error, then the AVIO
    /// context error, so a write that returned success can still fail on a deferred transport
    /// error.
    /// </summary>
    private void CheckStreamingIo(int result, string operation)
    {
        int ownerError = _hlsAvioOwner?.ConsumeIoError() ?? 0;
        int contextError = _formatCtx is not null && _formatCtx->pb is not null ? _formatCtx->pb->error : 0;
        // Example: result 0, owner error 0 and context error -32 yields error -32 and an AVIO
        // error of -32, which reconnect classification sees as a transport failure.
        int error = result < 0 ? result : ownerError < 0 ? ownerError : contextError;
        if (error >= 0) return;
        int avioError = ownerError < 0 ? ownerError : contextError < 0 ? contextError : 0;
        // For avio_open2 with no stored AVIO error, the call result itself is reported as the AVIO
        // error, so failed connects can still be classified.
        if (avioError >= 0 && result < 0 && operation == "avio_open2") avioError = result;
        // Failed writes and trailers count one mux drop; the message names only the public
        // endpoint, never the transport URL.
        if (operation is "av_interleaved_write_frame" or "av_write_trailer")
            Volatile.Read(ref _runtimeMetrics)?.AddMuxDropped(1);
        throw new StreamingIoFailure(error, avioError, $"{operation} failed for endpoint={_publicEndpoint}: FFmpeg error {error}.");
    }

    /// <summary>
    /// Finishes the epoch: an unresolved reconnect becomes terminal, the encoder and audio are
    /// flushed only while no failure exists, the sender always stops, and the trailer is written
    /// only for a clean epoch whose header exists, under a fresh network deadline.
    /// </summary>
    private void FinalizeNativeOutput()
    {
        try
        {
            // A reconnect still waiting for delivery cannot be proven, so it is latched before the
            // flush rather than reported as success.
            LatchUnresolvedReconnect();
            lock (_writeLock)
            {
                if (Volatile.Read(ref _terminalFailure) is null)
                {
                    FlushEncoder();
                    DrainExternalAudioPackets();
                }
            }
        }
        catch (Exception ex) { LatchTerminalFailure(ex); }
        finally { StopPacketSender(); }
        // No trailer follows a failure, because the transport may already be half-closed.
        if (Volatile.Read(ref _terminalFailure) is not null || !_headerWritten || _formatCtx is null) return;
        BeginNetworkOperation();
        CheckStreamingIo(ffmpeg.av_write_trailer(_formatCtx), "av_write_trailer");
    }

    /// <summary>
    /// Any non-null native object, sender resource or reconnect handle counts as ownership; cleanup
    /// is complete only when every one is cleared.
    /// </summary>
    private bool HasNativeOwnership()
        => _formatCtx is not null || _hlsAvioOwner is not null || _videoMuxParameters is not null || _audioMuxParameters is not null ||
           _videoCodecCtx is not null || _videoFrame is not null || _videoPacket is not null || _audioPacket is not null ||
           _hwDeviceCtx is not null || _hwFramesCtx is not null || _hwFrame is not null || _swsCtx is not null ||
           _nv12ToOutputSws is not null || _sendPackets is not null || _sendWake is not null ||
           _packetSenderThread is not null || _reconnectCancel is not null;

    /// <summary>
    /// A factory that requires GPU input makes every CPU entry point throw, because a prepared pool
    /// accepts only its own native frames.
    /// </summary>
    private void RejectCpuInputForPreparedPool()
    {
        if (Volatile.Read(ref _gpuInputFactory)?.RequiresGpuInput == true)
            throw new NotSupportedException("This prepared output accepts only its epoch-bound native GPU pool.");
    }

    /// <summary>
    /// Carries the call result and the AVIO error separately so StreamingSendFailurePolicy can tell
    /// transport failures from other mux errors.
    /// </summary>
    private sealed class StreamingIoFailure(int result, int avioError, string message) : InvalidOperationException(message)
    {
        internal readonly int Result = result, AvioError = avioError;
    }

    /// <summary>
    /// Gives the rate controller narrow access to the live codec context: it writes target and
    /// maximum rates in bps, and asks for a key through the same flag RequestKeyframe uses.
    /// </summary>
    private sealed class BitrateNativeAccess : IStreamingEncoderRateNativeAccess
    {
        private readonly StreamingOutputBase _owner;

        public BitrateNativeAccess(StreamingOutputBase owner) => _owner = owner;

        public void SetTargetAndMaximumBitrate(int targetBitrateKbps, int maximumBitrateKbps)
        {
            if (_owner._videoCodecCtx is null)
                throw new InvalidOperationException("The bitrate request lost its opened encoder.");
            // A changed log level offset would shift the native log level the error capture
            // watches for its confirmation message, so the request is refused.
            if (_owner._videoCodecCtx->log_level_offset != 0)
                throw new InvalidOperationException("Runtime bitrate error capture requires an unmodified encoder log level offset.");
            _owner._videoCodecCtx->bit_rate = targetBitrateKbps * 1000L;
            _owner._videoCodecCtx->rc_max_rate = maximumBitrateKbps * 1000L;
        }

        public void RequestExplicitKeyframe() => Interlocked.Exchange(ref _owner._keyframeRequested, 1);
    }

    // ---- Native send thread, reactive reconnect epochs, connection epochs, stop drain, disposal ----

    private const int AdmissionTransportClosed = 0, AdmissionAwaitingVideoKey = 1, AdmissionConnected = 2;
    private readonly System.Threading.Lock _packetAdmissionGate = new();
    /// <summary>
    /// TransportClosed counts every new packet as dropped, AwaitingVideoKey admits nothing until a
    /// qualifying video keyframe starts the receiver epoch, and Connected admits normally.
    /// </summary>
    private int _connectionAdmission = AdmissionConnected;
    /// <summary>
    /// AV_NOPTS_VALUE means not set: the minimum is set by the first reconnect keyframe submitted,
    /// the first pts by the first admitted one.
    /// </summary>
    private long _minimumReconnectVideoPts = ffmpeg.AV_NOPTS_VALUE;
    private long _firstReconnectVideoPts = ffmpeg.AV_NOPTS_VALUE;
    /// <summary>
    /// Every queued clone goes through this ledger and is released through it; Outstanding in the
    /// sender snapshot shows clones not yet released.
    /// </summary>
    private readonly StreamingSendPacketLedger _sendPacketLedger = new();
    /// <summary>
    /// Created per sender epoch; setting it wakes the reconnect backoff wait and also makes
    /// CanReconnect false.
    /// </summary>
    private ManualResetEventSlim? _reconnectCancel;
    /// <summary>
    /// Non-null from the first retryable failure until delivery on the new connection is proven; it
    /// is also the cause latched if the reconnect never completes.
    /// </summary>
    private Exception? _lastReconnectTrigger;
    /// <summary>
    /// _reconnectAttempts counts across the whole stream for the snapshot; _epochReconnectAttempts
    /// is limited by MaxReconnectRetries and resets after each recovery.
    /// </summary>
    private int _reconnectAttempts, _epochReconnectAttempts;
    private double _reconnectJitter;
    private long _completedReconnects;
    /// <summary>
    /// Every admitted item gets the next generation under the lifecycle lock; the minimum marks the
    /// first item allowed to carry a reconnect keyframe.
    /// </summary>
    private long _nextVideoInputGeneration, _currentVideoInputGeneration, _minimumReconnectInputGeneration;
    private int _reconnectKeyframeRequested;
    /// <summary>
    /// Nanosecond origin of the current receiver epoch, from the first reconnect key, used to
    /// rebase audio.
    /// </summary>
    private long _reconnectOriginNs;
    /// <summary>
    /// Once true, every later packet is rebased to its receiver epoch origin, including packets of
    /// later reconnects.
    /// </summary>
    private bool _hasReconnectedMuxEpoch;
    private Func<nint, int>? _writePacketForTesting;
    private Action<int>? _beforeReconnectAttemptForTesting;
    private Action? _reconnectDelayEnteredForTesting;
    /// <summary>
    /// Per-epoch sender queue, delay buffer and cached promotion callback; StartPacketSender
    /// creates them and StopPacketSender or Dispose releases them.
    /// </summary>
    private StreamingPacketQueue? _sendPackets;
    private StreamingDelayBuffer? _delayBuffer;
    private StreamingDelayedPacketAdmission? _admitDelayedPacket;

    /// <summary>
    /// Counts GPU program groups admitted in this epoch; PrepareNativeProgramInput resets it.
    /// </summary>
    internal long AcceptedGpuProgramGroups => Interlocked.Read(ref _acceptedGpuProgramGroups);
    internal IProgramFrameGpuInput? TryCreateProgramGpuInput(ICompositorBackend backend)
        => Volatile.Read(ref _gpuInputFactory)?.TryCreateInput(backend, this);

    /// <summary>
    /// A reservation needs a live epoch whose factory is still the current one. The capture time is
    /// mapped to output slots first, so a full queue can count all its slots as skipped; the native
    /// reservation records the queue and factory it was made for.
    /// </summary>
    ProgramFrameReservation IProgramGpuFrameSink.TryReserveProgramGpuFrame(
        ProgramGpuInputFactory epoch, long captureTimestampNs, ProgramFrameSpan programSpan)
    {
        using var gate = _lifecycleGate.EnterScope();
        BlockingCollection<VideoFrameItem>? queue = _videoEncodeQueue;
        if (!_isStreaming || queue is null || queue.IsAddingCompleted || !ReferenceEquals(epoch, Volatile.Read(ref _gpuInputFactory))) return default;
        // TryMap can refuse a frame without error, for example one landing on a slot already
        // tried, and nothing is counted then.
        if (!ProgramFrameAdmission.TryMap(_frameRate, ref _programFrameSampler, ref _videoTimingMode,
            ref _lastAttemptedProgramSlot, captureTimestampNs, programSpan, out OutputFrameSpan presentation)) return default;
        if (queue.Count >= queue.BoundedCapacity)
        {
            PublishVideoQueueDepth(queue.Count);
            Volatile.Read(ref _runtimeMetrics)?.AddEncodeSkipped(presentation.SlotCount);
            return default;
        }
        // Only one reservation can be open; the token lets a commit or cancel for an older
        // reservation be recognised and ignored.
        long token = _programReservation.OpenNative(captureTimestampNs, presentation, queue, epoch);
        return new ProgramFrameReservation(this, token);
    }

    /// <summary>
    /// Any commit from this owner closes the reservation, even if the frame is then refused;
    /// admission needs the same queue and factory still current and the queue still open.
    /// </summary>
    bool IProgramGpuFrameSink.CommitReservedProgramGpuFrame(
        ProgramFrameReservation reservation, ref OwnedAvFrame? frame)
    {
        using var gate = _lifecycleGate.EnterScope();
        if (!ReferenceEquals(reservation.Owner, this) || !_programReservation.Matches(reservation.Token) ||
            !_programReservation.IsNative) return false;
        BlockingCollection<VideoFrameItem> queue = (BlockingCollection<VideoFrameItem>)_programReservation.Epoch!;
        object producerEpoch = _programReservation.ProducerEpoch!;
        long captureTimestampNs = _programReservation.CaptureTimestampNs;
        OutputFrameSpan presentation = _programReservation.Presentation;
        // Closing before the admission checks means a refused commit cannot be retried with the
        // same token.
        _programReservation.Close();
        bool stillCurrent = _isStreaming && ReferenceEquals(queue, _videoEncodeQueue);
        bool admitted = frame is { } committedFrame && stillCurrent && !queue.IsAddingCompleted &&
            ReferenceEquals(producerEpoch, Volatile.Read(ref _gpuInputFactory)) &&
            queue.TryAdd(new VideoFrameItem(committedFrame, captureTimestampNs, presentation,
                _nextVideoInputGeneration = checked(_nextVideoInputGeneration + 1)), 0);
        if (admitted)
        {
            // On success the queue owns the frame and the caller's reference is cleared; otherwise
            // the caller keeps ownership and must release it.
            frame = null;
            Interlocked.Increment(ref _acceptedGpuProgramGroups);
        }
        if (stillCurrent) PublishVideoQueueDepth(queue.Count);
        if (!admitted) Volatile.Read(ref _runtimeMetrics)?.AddEncodeSkipped(presentation.SlotCount);
        return admitted;
    }
    private long _acceptedGpuProgramGroups;

    internal ProgramFrameReservation TryReserveProgramFrame(int width, int height, int stride, long captureTimestampNs, ProgramFrameSpan programSpan)
        => TryReserveCpuProgramFrame(width, height, stride, -1, captureTimestampNs, programSpan, false);

    internal ProgramFrameReservation TryReserveProgramNv12Frame(int width, int height, long captureTimestampNs, ProgramFrameSpan programSpan)
        => TryReserveCpuProgramFrame(width, height, width, -1, captureTimestampNs, programSpan, true);

    /// <summary>
    /// An input length of -1 means the caller will write into the reserved buffer, so validation
    /// uses the packed size instead of a given length.
    /// </summary>
    private ProgramFrameReservation TryReserveCpuProgramFrame(int width, int height, int stride, int inputLength,
        long captureTimestampNs, ProgramFrameSpan programSpan, bool isNv12)
    {
        RejectCpuInputForPreparedPool();
        using var gate = _lifecycleGate.EnterScope();
        BlockingCollection<VideoFrameItem>? queue = _videoEncodeQueue;
        if (!_isStreaming || queue is null || queue.IsAddingCompleted) return default;
        // Packed size is w*h*4 for BGRA or w*h*3/2 for NV12, as computed by the shared recording
        // helper.
        int packedBytes = AvcodecRecordingOutputBase.PackedProgramFrameBytes(width, height, stride, isNv12);
        if (isNv12)
        {
            if (width <= 0 || height <= 0 || (width & 1) != 0 || (height & 1) != 0 || width != _width || height != _height ||
                (inputLength >= 0 && inputLength != packedBytes))
                throw new ArgumentException("Program frames must match the configured even geometry and contain tightly packed SDR BT.709 limited NV12 pixels.");
        }
        else ValidatePackedBgraInput(width, height, stride, inputLength >= 0 ? inputLength : packedBytes);
        // With hardware encoding, every object on the upload route must exist before a CPU frame
        // is accepted, since encoding would upload through each of them.
        if (UseHwFrames && (_hwDeviceCtx is null || _hwFramesCtx is null || _hwFrame is null || _videoFrame is null ||
            (!isNv12 && _swsCtx is null) ||
            (isNv12 && _softwarePixelFormat != AVPixelFormat.AV_PIX_FMT_NV12 && _nv12ToOutputSws is null) ||
            _videoCodecCtx is null || _videoCodecCtx->hw_frames_ctx is null))
            throw new NotSupportedException("CPU program frames require a fully initialized hardware upload route.");
        if (!ProgramFrameAdmission.TryMap(_frameRate, ref _programFrameSampler, ref _videoTimingMode,
            ref _lastAttemptedProgramSlot, captureTimestampNs, programSpan, out OutputFrameSpan presentation)) return default;
        if (queue.Count >= queue.BoundedCapacity)
        {
            PublishVideoQueueDepth(queue.Count);
            Volatile.Read(ref _runtimeMetrics)?.AddEncodeSkipped(presentation.SlotCount);
            return default;
        }
        // Rents a packed-size buffer from VideoFramePool, which the caller fills through
        // GetReservedProgramFrameDestination before committing.
        long token = _programReservation.Open(VideoFramePool, packedBytes, isNv12, captureTimestampNs, presentation, queue);
        return new ProgramFrameReservation(this, token);
    }

    /// <summary>
    /// Returns the reserved buffer for a matching token, under the lock so it cannot be closed at
    /// the same moment.
    /// </summary>
    Span<byte> IProgramFrameReservationOwner.GetReservedProgramFrameDestination(long token)
    {
        using (_lifecycleGate.EnterScope())
            return _programReservation.Destination(token);
    }

    /// <summary>
    /// Committing a matching token always closes it; the filled buffer moves into the queue only if
    /// the epoch is still current and open, otherwise it returns to the pool and its slots count as
    /// skipped.
    /// </summary>
    bool IProgramFrameReservationOwner.CommitReservedProgramFrame(long token)
    {
        using (_lifecycleGate.EnterScope())
        {
            if (!_programReservation.Matches(token)) return false;
            if (_programReservation.IsNative)
                throw new InvalidOperationException("A native program reservation commits its encoder frame through the GPU input.");
            BlockingCollection<VideoFrameItem> queue = (BlockingCollection<VideoFrameItem>)_programReservation.Epoch!;
            bool isNv12 = _programReservation.IsNv12;
            long captureTimestampNs = _programReservation.CaptureTimestampNs;
            OutputFrameSpan presentation = _programReservation.Presentation;
            // Close hands back the rented buffer; a null here would mean no buffer is present to
            // commit.
            byte[] pixels = _programReservation.Close()
                ?? throw new InvalidOperationException("A CPU program frame was committed without writing its destination.");
            bool stillCurrent = _isStreaming && ReferenceEquals(queue, _videoEncodeQueue);
            bool admitted = false;
            try
            {
                if (stillCurrent && !queue.IsAddingCompleted)
                    admitted = queue.TryAdd(new VideoFrameItem(pixels, captureTimestampNs, isNv12, presentation,
                        _nextVideoInputGeneration = checked(_nextVideoInputGeneration + 1)), 0);
            }
            finally
            {
                if (!admitted) VideoFramePool.Return(pixels);
            }
            if (stillCurrent) PublishVideoQueueDepth(queue.Count);
            if (!admitted) Volatile.Read(ref _runtimeMetrics)?.AddEncodeSkipped(presentation.SlotCount);
            return admitted;
        }
    }

    bool IProgramFrameReservationOwner.SharesProgramFrames => true;

    /// <summary>
    /// Commits a shared lease instead of the reserved buffer: the rented buffer goes back to the
    /// pool, and the lease gains a reference that the queued item will release.
    /// </summary>
    bool IProgramFrameReservationOwner.CommitSharedProgramFrame(long token, ProgramFrameLease frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        using (_lifecycleGate.EnterScope())
        {
            if (!_programReservation.Matches(token)) return false;
            if (_programReservation.IsNative)
                throw new InvalidOperationException("A native program reservation commits its encoder frame through the GPU input.");
            if (frame.Length != _programReservation.Length)
                throw new ArgumentException("The shared frame does not match the reserved packed frame size.", nameof(frame));
            BlockingCollection<VideoFrameItem> queue = (BlockingCollection<VideoFrameItem>)_programReservation.Epoch!;
            bool isNv12 = _programReservation.IsNv12;
            long captureTimestampNs = _programReservation.CaptureTimestampNs;
            OutputFrameSpan presentation = _programReservation.Presentation;
            // The shared frame replaces the reserved pixels, so the unused rental is returned
            // right away.
            byte[]? unused = _programReservation.Close();
            if (unused is not null) VideoFramePool.Return(unused);
            bool stillCurrent = _isStreaming && ReferenceEquals(queue, _videoEncodeQueue);
            bool admitted = false;
            if (stillCurrent && !queue.IsAddingCompleted)
            {
                // The reference is added before TryAdd and dropped again if admission fails, so
                // the queued item always owns exactly one reference.
                frame.AddRef();
                try
                {
                    admitted = queue.TryAdd(new VideoFrameItem(frame, captureTimestampNs, isNv12, presentation,
                        _nextVideoInputGeneration = checked(_nextVideoInputGeneration + 1)), 0);
                }
                finally
                {
                    if (!admitted) frame.Release();
                }
            }
            if (stillCurrent) PublishVideoQueueDepth(queue.Count);
            if (!admitted) Volatile.Read(ref _runtimeMetrics)?.AddEncodeSkipped(presentation.SlotCount);
            return admitted;
        }
    }

    /// <summary>
    /// Cancelling a matching reservation returns its buffer and counts its slots as skipped;
    /// unknown tokens are ignored.
    /// </summary>
    void IProgramFrameReservationOwner.CancelReservedProgramFrame(long token)
    {
        using (_lifecycleGate.EnterScope())
        {
            if (!_programReservation.Matches(token)) return;
            OutputFrameSpan presentation = _programReservation.Presentation;
            byte[]? pixels = _programReservation.Close();
            if (pixels is not null) VideoFramePool.Return(pixels);
            Volatile.Read(ref _runtimeMetrics)?.AddEncodeSkipped(presentation.SlotCount);
        }
    }

    /// <summary>
    /// Ignored outside an active, undrained, unfailed epoch, so it can never force a key into a
    /// stream that is ending.
    /// </summary>
    internal void RequestKeyframe()
    {
        using (_lifecycleGate.EnterScope())
        {
            if (!_isStreaming || _stopRequested || _disposeRequested ||
                _videoDrainTask is not null || Volatile.Read(ref _terminalFailure) is not null) return;
            Interlocked.Exchange(ref _keyframeRequested, 1);
        }
    }

    /// <summary>
    /// Refuses waits that would deadlock: the encode thread, the sender thread, the drain owner
    /// and, when waitForStart is true, the start thread must not join their own terminal drain.
    /// StopVideoEncoding passes false because StartCore calls it from its own failure path.
    /// </summary>
    internal void AssertCanWaitForTerminalVideo(bool waitForStart = true)
    {
        int managedThread = Environment.CurrentManagedThreadId;
        if (ReferenceEquals(Thread.CurrentThread, Volatile.Read(ref _videoEncodeThread)) ||
            ReferenceEquals(Thread.CurrentThread, Volatile.Read(ref _packetSenderThread)) ||
            managedThread == Volatile.Read(ref _videoDrainOwnerThreadId) ||
            (waitForStart && managedThread == Volatile.Read(ref _startOwnerThreadId)))
            throw new InvalidOperationException(
                "An encoder worker or lifecycle owner cannot synchronously wait for its own terminal video drain.");
    }

    /// <summary>
    /// Audio flush barrier: registers a joiner, cancels any reconnect, waits for startup, then
    /// drains video fully, so no later video packet can pull audio after this returns. The latched
    /// failure, including a start failure, is thrown; the joiner count is dropped in finally.
    /// </summary>
    internal void PrepareForAudioFlush()
    {
        AssertCanWaitForTerminalVideo();
        Task? start;
        using (_lifecycleGate.EnterScope())
        {
            // Nothing to flush when no epoch ever started or stopped.
            if (_startTask is null && !_isStreaming && _stopTask is null) return;
            CancelReconnect();
            _activeVideoBarrierJoiners = checked(_activeVideoBarrierJoiners + 1);
            start = _startTask;
        }
        try
        {
            ExceptionDispatchInfo? startFailure = null;
            if (start is not null)
            {
                // A failed start is held until the video drain has run, so the drain still
                // releases queued frames.
                try { WaitForTerminalVideoTask(start); }
                catch (Exception ex) { startFailure = ExceptionDispatchInfo.Capture(ex); }
            }
            StopVideoEncoding();
            if (startFailure is not null) LatchTerminalFailure(startFailure.SourceException);
            ExceptionDispatchInfo? failure = Volatile.Read(ref _terminalFailure);
            if (failure is null) return;
            failure.Throw();
        }
        finally
        {
            try { Volatile.Read(ref _videoBarrierReleaseForTesting)?.Invoke(); }
            finally { using (_lifecycleGate.EnterScope()) _activeVideoBarrierJoiners--; }
        }
    }

    /// <summary>
    /// Can be set once; if a failure is already latched it is published right away, otherwise
    /// LatchTerminalFailure does it later.
    /// </summary>
    internal void SetTerminalFailureHandler(Action<Exception> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        if (Interlocked.CompareExchange(ref _terminalFailureHandler, handler, null) is not null)
            throw new InvalidOperationException("Streaming terminal failure handler is already assigned.");
        PublishTerminalFailure();
    }
    /// <summary>
    /// Marks stop during startup and interrupts I/O, so a slow connect returns and StartCore's
    /// final check throws OperationCanceledException.
    /// </summary>
    internal void RequestStartCancellation()
    {
        using (_lifecycleGate.EnterScope())
        {
            Task? start = _startTask;
            if (start is null || start.IsCompleted) return;
            _stopRequested = true;
            CancelReconnect();
            // Interrupting is safe before the sender exists because StartCore checks
            // _stopRequested under the lock before starting any thread.
            Volatile.Write(ref _interruptRequested, 1);
        }
    }

    // ---- Asynchronous start core and reconnect transaction ----

    private void StartCore()
    {
        // Records its thread so waits from inside startup are refused, then builds the encoder and
        // opens the output outside the lock.
        try
        {
            Volatile.Write(ref _startOwnerThreadId, Environment.CurrentManagedThreadId);
            Initialize();
            using (_lifecycleGate.EnterScope())
            {
                // Final admission: a reconnect or sender thread never starts before this point.
                if (_stopRequested || _disposeRequested) throw new OperationCanceledException("Streaming start was cancelled before output publication.");
                // The sender starts before the encode thread, so every packet the encoder produces
                // has a queue to enter.
                StartPacketSender();
                StartVideoEncoding();
                _streamingStopwatch = Stopwatch.StartNew();
                _isStreaming = true;
            }
        }
        catch (Exception ex)
        {
            var startFailure = new InvalidOperationException("Streaming start failed.", ex);
            LatchTerminalFailure(startFailure);
            _isStreaming = false;
            // On failure both threads are stopped and native state released before the wrapped
            // error is thrown; secondary failures are only latched.
            try { StopVideoEncoding(); } catch (Exception bounded) { LatchTerminalFailure(bounded); }
            try { StopPacketSender(); } catch (Exception failure) { LatchTerminalFailure(failure); }
            CleanupTerminalResources();
            throw startFailure;
        }
        finally
        {
            // Prepared frames were needed only during initialization, so the start thread always
            // drops its reference, whether start succeeded or failed.
            try { _preparedFrames?.Dispose(); _preparedFrames = null; }
            finally { Volatile.Write(ref _startOwnerThreadId, 0); }
        }
    }

    // ---- Terminal stop, cleanup, and disposal ----

    public Task StopAsync() { AssertCanWaitForTerminalVideo(); return RequestTerminalStop(); }

    /// <summary>
    /// Idempotent: the first call creates the stop task and later calls get the same one. A
    /// never-started or fully cleaned instance returns a completed task.
    /// </summary>
    private Task RequestTerminalStop()
    {
        Task? start;
        using (var gate = _lifecycleGate.EnterScope())
        {
            if (_stopTask is not null) return _stopTask;
            if (_startTask is null && !_isStreaming && _cleanupComplete) return Task.CompletedTask;
            _stopRequested = true;
            _isStreaming = false;
            CancelReconnect();
            try
            {
                // The stop deadline allows the join timeout plus the delay buffer length unless
                // delayed packets are to be discarded, for example 5 s plus 10 s of delay gives 15
                // s.
                double bound = VideoWorkerJoinDiagnosticTimeout.TotalSeconds;
                StreamingDelayBuffer? delay = Volatile.Read(ref _delayBuffer);
                if (delay is not null && !DelayedPacketsMustBeDiscarded()) bound += delay.DelayNs / 1e9;
                Interlocked.Exchange(ref _stopDeadlineTicks, checked(Stopwatch.GetTimestamp() +
                    (long)(bound * Stopwatch.Frequency)));
            }
            catch (Exception ex)
            {
                LatchTerminalFailure(ex);
                Volatile.Write(ref _interruptRequested, 1);
            }
            // An unfinished start is interrupted, since the stop waits for it first.
            if (_startTask?.IsCompleted == false) Volatile.Write(ref _interruptRequested, 1);
            // Completing adding lets the encode loop finish the items already queued and exit.
            try { _videoEncodeQueue?.CompleteAdding(); }
            catch (Exception ex) { LatchTerminalFailure(ex); }
            start = _startTask;
            // StopCore runs on the thread pool and captures the start task seen under the lock.
            _stopTask = Task.Run(() => StopCore(start));
            return _stopTask;
        }
    }

    /// <summary>
    /// Order is start, video drain, finalization, then cleanup; each stage's failure is latched so
    /// later stages still run, and the first cause is rethrown at the end.
    /// </summary>
    private void StopCore(Task? start)
    {
        try { if (start is not null) WaitForTerminalVideoTask(start); }
        catch (Exception ex) { LatchTerminalFailure(ex); }
        try { StopVideoEncoding(); }
        catch (Exception ex) { LatchTerminalFailure(ex); }
        try { FinalizeNativeOutput(); }
        catch (Exception ex) { LatchTerminalFailure(ex); }
        CleanupTerminalResources();
        Volatile.Read(ref _terminalFailure)?.Throw();
    }

    private void CleanupTerminalResources()
    {
        // Skipped only when startup finished and nothing native remains, so repeated stops do no
        // extra work.
        using (_lifecycleGate.EnterScope())
            if (_startTask?.IsCompleted == true && _cleanupComplete && !HasNativeOwnership()) return;
        try { Cleanup(); }
        catch (Exception ex) { LatchTerminalFailure(ex); }
        // Completion is recomputed from actual ownership rather than assumed, so leftover native
        // objects keep StartAsync and Dispose from treating the epoch as clean.
        using (_lifecycleGate.EnterScope()) _cleanupComplete = !HasNativeOwnership();
        if (!_cleanupComplete) LatchTerminalFailure(new InvalidOperationException("Streaming cleanup retains unresolved native ownership."));
    }

    /// <summary>
    /// The compare-exchange keeps the first cause; later ones are logged by type name only.
    /// Publishing is attempted each time, since the handler may have been set since the last
    /// attempt.
    /// </summary>
    private void LatchTerminalFailure(Exception failure)
    {
        // Preserve only the first terminal cause. Do not log raw exception text: native failures may expose the URL.
        if (Interlocked.CompareExchange(ref _terminalFailure, ExceptionDispatchInfo.Capture(failure), null) is not null)
            DiagnosticsLogger.Warn(nameof(StreamingOutputBase), "Secondary streaming terminal failure: " + failure.GetType().Name + '.');
        PublishTerminalFailure();
    }
    /// <summary>
    /// Runs under the lifecycle lock and claims the notification once; the handler runs on a
    /// thread-pool task with execution context flow suppressed.
    /// </summary>
    private void PublishTerminalFailure()
    {
        using var gate = _lifecycleGate.EnterScope();
        Exception? failure = Volatile.Read(ref _terminalFailure)?.SourceException;
        Action<Exception>? handler = Volatile.Read(ref _terminalFailureHandler);
        // Returns when there is no failure, no handler, or the notification was already claimed.
        if (failure is null || handler is null || Interlocked.Exchange(ref _terminalNotificationClaimed, 1) != 0) return;
        // A synchronous hook must never extend the stop transaction or inherit stream startup flow.
        AsyncFlowControl? flow = !ExecutionContext.IsFlowSuppressed() ? ExecutionContext.SuppressFlow() : null;
        try
        {
            // The task is retained only for diagnostics/disposal quiescence; teardown is never blocked by its continuation.
            _terminalNotificationTask = Task.Run(() =>
            {
                try { handler(failure); }
                catch (Exception ex) { DiagnosticsLogger.Error(nameof(StreamingOutputBase), "Streaming terminal observer failed: " + ex.GetType().Name + '.'); }
            });
        }
        finally { flow?.Undo(); }
    }

    /// <summary>
    /// Uses ConnectionTimeout, or 30 seconds without settings; the deadline is in Stopwatch ticks,
    /// for example now + 30 x Frequency.
    /// </summary>
    private void BeginNetworkOperation()
    {
        // The ConnectionTimeout option bounds the next native write/trailer transaction.
        int seconds = _settings?.ConnectionTimeout ?? 30;
        Interlocked.Exchange(ref _ioDeadlineTicks, checked(Stopwatch.GetTimestamp() + seconds * Stopwatch.Frequency));
    }

    /// <summary>
    /// Marks disposal, reuses a finished stop or failed start when cleanup is done or starts a
    /// stop, and waits for it. Managed leftovers are released only if native cleanup completed, so
    /// native code is never left pointing at a disposed event or queue.
    /// </summary>
    public void Dispose()
    {
        AssertCanWaitForTerminalVideo();
        Task disposeTask;
        using (var gate = _lifecycleGate.EnterScope())
        {
            _disposeRequested = true;
            // A completed stop or faulted start with complete cleanup needs no further work;
            // otherwise StopAsync returns the existing stop task or starts one.
            _disposeTask ??= _cleanupComplete &&
                ((_stopTask is { IsCompleted: true }) || (_startTask is { IsFaulted: true })) ? Task.CompletedTask : StopAsync();
            disposeTask = _disposeTask;
        }
        // Publish _disposeRequested before this blocking wait observes the native-cleanup boundary.
        try { WaitForTerminalVideoTask(disposeTask); }
        finally
        {
            using var gate = _lifecycleGate.EnterScope();
            if (_cleanupComplete)
            {
                CleanupBitrateControl();
                _hlsAvioOwner?.Dispose(); _hlsAvioOwner = null;
                _ffmpegSensitiveLogLease?.Dispose();
                _ffmpegSensitiveLogLease = null;
                _videoEncodeQueue?.Dispose(); _videoEncodeQueue = null;
                _sendPackets?.Dispose(); _sendPackets = null;
                ReleaseDelayBuffer("dispose");
                _sendWake?.Dispose(); _sendWake = null;
                _reconnectCancel?.Dispose(); _reconnectCancel = null;
            }
        }
    }

    /// <summary>
    /// Used by Initialize and every reconnect attempt, and refuses to replace a format context or
    /// HLS owner that is still held.
    /// </summary>
    private void AllocateMuxContext()
    {
        if (_formatCtx is not null || _hlsAvioOwner is not null)
            throw new InvalidOperationException("A prior streaming format epoch is still owned.");
        AVFormatContext* format = null;
        // The muxer name comes from the resolved transport and the URL is passed as the output
        // name; a negative result throws before the context is used.
        CheckError(ffmpeg.avformat_alloc_output_context2(&format, null, _transport.MuxerName, _streamUrl), "avformat_alloc_output_context2");
        _formatCtx = format;
        if (_formatCtx is null || _formatCtx->oformat is null) throw new InvalidOperationException("avformat_alloc_output_context2 returned no output format.");
        // Installing the interrupt callback lets InterruptNetworkIo abort every blocking AVIO call
        // made through this context.
        _formatCtx->interrupt_callback = new AVIOInterruptCB { callback = _interruptDelegate, opaque = null };
        // Automatic bitstream filtering is enabled only for non-RTMP muxers.
        if (!_transport.IsRtmp) _formatCtx->flags |= ffmpeg.AVFMT_FLAG_AUTO_BSF;
        if (_transport.IsHls)
        {
            // HLS output goes through its own AVIO owner, which reports aborts through the same
            // interrupt check and records errors that CheckStreamingIo reads.
            _hlsAvioOwner = new HlsAvioOwner(_streamUrl, _transport.RequiresTlsPeerVerification,
                _settings!.ConnectionTimeout, () => InterruptNetworkIo(null) != 0);
            _hlsAvioOwner.Attach(_formatCtx);
        }
    }

    /// <summary>
    /// Reconnecting is true only while a trigger is set and the sender thread is alive, so a
    /// reconnect that ended in failure is not shown as still in progress.
    /// </summary>
    internal StreamingReconnectSnapshot ReconnectSnapshot => new(
        Volatile.Read(ref _lastReconnectTrigger) is not null && Volatile.Read(ref _packetSenderThread)?.IsAlive == true,
        Volatile.Read(ref _reconnectAttempts), Interlocked.Read(ref _completedReconnects),
        Interlocked.Read(ref _minimumReconnectInputGeneration), Interlocked.Read(ref _firstReconnectVideoPts));

    // RTMP reconnect state. Write thread owns mux stream indexes; reconnect runs in one cancellable worker.
    private void ResetReconnectState()
    {
        // Clears every reconnect field between epochs; admission starts Connected because the
        // first connection needs no keyframe gate.
        _lastReconnectTrigger = null;
        _connectionAdmission = AdmissionConnected;
        _reconnectAttempts = _epochReconnectAttempts = 0;
        _completedReconnects = 0;
        _nextVideoInputGeneration = _currentVideoInputGeneration = _minimumReconnectInputGeneration = 0;
        _reconnectKeyframeRequested = 0;
        _minimumReconnectVideoPts = ffmpeg.AV_NOPTS_VALUE;
        _firstReconnectVideoPts = ffmpeg.AV_NOPTS_VALUE;
        _reconnectOriginNs = 0;
        _hasReconnectedMuxEpoch = false;
    }
    /// <summary>
    /// Setting the event wakes the backoff wait; I/O is interrupted only while a reconnect is in
    /// progress, so an ordinary stop can still flush and write its trailer.
    /// </summary>
    private void CancelReconnect()
    {
        _reconnectCancel?.Set(); // Wake cancellation's backoff wait before touching muxer/encoder state.
        if (Volatile.Read(ref _lastReconnectTrigger) is not null)
            Volatile.Write(ref _interruptRequested, 1); // Cancels AVIO during allocation, open, header, write, or trailer.
    }
    /// <summary>
    /// The trigger stays set until delivery is proven, so any trigger still present at finalization
    /// means the reconnect did not succeed.
    /// </summary>
    private void LatchUnresolvedReconnect()
    {
        // The sender witness may never become true after cancellation or an exhausted epoch.
        Exception? trigger = Volatile.Read(ref _lastReconnectTrigger);
        if (trigger is not null) LatchTerminalFailure(trigger);
    }

    /// <summary>
    /// Reconnect is allowed only with AutoReconnect enabled, no stop or disposal requested, no
    /// video drain started, an unset cancel event and no latched failure.
    /// </summary>
    private bool CanReconnect()
    {
        using (_lifecycleGate.EnterScope())
            return _settings?.AutoReconnect == true && !_stopRequested && !_disposeRequested &&
                _videoDrainTask is null && _reconnectCancel is { IsSet: false } &&
                Volatile.Read(ref _terminalFailure) is null;
    }

    /// <summary>
    /// Classification also receives whether reconnect is still allowed and whether I/O was
    /// interrupted, so a failure caused by shutdown is not retried.
    /// </summary>
    private bool IsRetryableTransportFailure(StreamingIoFailure failure)
        => StreamingSendFailurePolicy.ClassifyMuxWriteFailure(
            failure.Result, failure.AvioError, !CanReconnect(), Volatile.Read(ref _interruptRequested) != 0) ==
            StreamingSendFailureDisposition.RetryTransport;

    /// <summary>
    /// Invoked with a mux failure to decide on reconnecting. It returns true once a new muxer is
    /// open, the encoder is asked for a fresh key, and admission waits for that key; proof of
    /// recovery comes later in ObserveReconnectDelivery. It returns false for a non-retryable
    /// failure or when reconnect is not allowed.
    /// </summary>
    private bool TryReconnect(StreamingIoFailure failure)
    {
        if (!CanReconnect() || !IsRetryableTransportFailure(failure)) return false;
        // Only the first failure becomes the trigger and draws jitter in [-1, 1); a failure
        // arriving during an ongoing reconnect keeps the original trigger and jitter.
        if (Interlocked.CompareExchange(ref _lastReconnectTrigger, failure, null) is null)
            _reconnectJitter = Random.Shared.NextDouble() * 2 - 1;
        Exception trigger = Volatile.Read(ref _lastReconnectTrigger)!, transportFailure = failure;
        ResetBitrateConnectionEstimate();
        using (_packetAdmissionGate.EnterScope())
        {
            // Closing admission and draining the send queue and delay buffer together, under the
            // admission lock, ensures no stale packet reaches the new receiver; drained packets
            // count as dropped.
            Volatile.Write(ref _connectionAdmission, AdmissionTransportClosed);
            // A packet in flight belongs only to a connection observed as open.
            // Queued stale media and its descriptor clocks must not be replayed to
            // a fresh receiver. SPS/PPS remains in the encoder extradata.
            StreamingPacketQueueDrainResult redundantDrained = _sendPackets!.Drain();
            Interlocked.Add(ref _sendDroppedPackets,
                redundantDrained.ActiveVideoPacketCount + redundantDrained.ActiveAudioPacketCount);
            StreamingDelayBuffer? delay = Volatile.Read(ref _delayBuffer);
            if (delay is not null)
                Interlocked.Add(ref _sendDroppedPackets, delay.Drain().ReleasedPacketCount);
        }
        // The failed epoch is closed before waiting; its close error is only logged.
        CloseFailedMuxEpoch();
        // At most MaxReconnectRetries attempts per outage; each sets the backoff from
        // ReconnectDelaySec, the attempt number and the shared jitter.
        while (_epochReconnectAttempts < _settings!.MaxReconnectRetries)
        {
            if (!CanReconnect())
            {
                ExceptionDispatchInfo.Capture(trigger).Throw();
            }
            int attempt = ++_epochReconnectAttempts;
            Interlocked.Increment(ref _reconnectAttempts);
            int delayMs = StreamingReconnectPolicy.GetDelayMilliseconds(_settings.ReconnectDelaySec, attempt, _reconnectJitter);
            DiagnosticsLogger.Warn(nameof(StreamingOutputBase),
                $"Streaming transport disconnected; reconnect attempt {attempt} in {delayMs} ms.");
            Volatile.Read(ref _reconnectDelayEnteredForTesting)?.Invoke();
            // A wait that returns true was cancelled by a stop or disposal, which throws the
            // original trigger rather than the latest transport error.
            if (_reconnectCancel!.Wait(delayMs) || !CanReconnect()) ExceptionDispatchInfo.Capture(trigger).Throw();
            try
            {
                Volatile.Read(ref _beforeReconnectAttemptForTesting)?.Invoke(attempt);
                // Each attempt rebuilds the context and streams from the snapshot and reopens the
                // output; the encoder stays open throughout.
                AllocateMuxContext();
                RecreateMuxStreams();
                OpenMuxOutput();
                using (_lifecycleGate.EnterScope())
                {
                    if (!CanReconnect()) ExceptionDispatchInfo.Capture(trigger).Throw();
                    using (_packetAdmissionGate.EnterScope())
                    {
                        // A fresh live output resumes at a real keyframe rather than waiting forever.
                        Interlocked.Exchange(ref _minimumReconnectVideoPts, ffmpeg.AV_NOPTS_VALUE);
                        // Example: if the last admitted item had generation 41, the minimum
                        // becomes 42, so the next item admitted gets 42 and is the first eligible
                        // for the forced reconnect key.
                        Interlocked.Exchange(ref _minimumReconnectInputGeneration, checked(_nextVideoInputGeneration + 1));
                        Interlocked.Exchange(ref _reconnectKeyframeRequested, 1);
                        _hasReconnectedMuxEpoch = true;
                        _firstVideoPacketWritten = false;
                        Volatile.Write(ref _connectionAdmission, AdmissionAwaitingVideoKey);
                    }
                }
                // Reconnect is proven only by delivery after video-led re-admission, not by
                // re-entering RTMP establishment or publishing a FLV/RTMP header locally.
                return true;
            }
            catch (StreamingIoFailure) when (!CanReconnect())
            {
                // Shutdown written by another thread must win over the transport failure just read.
                ExceptionDispatchInfo.Capture(trigger).Throw();
            }
            catch (StreamingIoFailure reconnectFailure) when (IsRetryableTransportFailure(reconnectFailure))
            {
                // A retryable failure during the attempt becomes the latest transport cause and
                // closes the partial epoch before the next try; any other exception propagates.
                transportFailure = reconnectFailure;
                CloseFailedMuxEpoch();
            }
        }
        // Exhaustion reports both the first trigger and the last transport failure.
        throw new InvalidOperationException($"Streaming reconnect exhausted after {_epochReconnectAttempts} attempts.",
            new AggregateException(trigger, transportFailure));
    }

    /// <summary>
    /// Used only on epochs already failing, so a negative close result is logged rather than
    /// thrown.
    /// </summary>
    private void CloseFailedMuxEpoch()
    {
        int closeResult = CloseMuxEpoch();
        if (closeResult < 0)
            DiagnosticsLogger.Warn(nameof(StreamingOutputBase),
                $"Disconnected mux epoch released with AVIO error {closeResult}.");
    }

    // Admission is serialized with queued clone release; transport retry is not a false success.
    // A recovered video epoch is video-led on both the first native key packet and every later key
    // packet. Every delivered packet belongs to one receiver epoch rather than repairing its original timeline.
    private bool PreparePacketForMux(AVPacket* packet, bool isVideo, out bool startsEpoch)
    {
        // Decides whether a dequeued packet may be written and rewrites its timestamps for the
        // current receiver epoch. While awaiting a key, only a video keyframe at or after the
        // submitted reconnect minimum opens the epoch; every earlier packet is dropped.
        startsEpoch = false;
        if (Volatile.Read(ref _connectionAdmission) == AdmissionAwaitingVideoKey)
        {
            long minimum = Interlocked.Read(ref _minimumReconnectVideoPts);
            if (!isVideo || (packet->flags & ffmpeg.AV_PKT_FLAG_KEY) == 0 ||
                minimum == ffmpeg.AV_NOPTS_VALUE || packet->pts == ffmpeg.AV_NOPTS_VALUE ||
                packet->pts < minimum) return false;
            // The first epoch key must have DTS equal to PTS, which holds with B-frames disabled,
            // so the video and audio origins coincide.
            if (packet->dts == ffmpeg.AV_NOPTS_VALUE || packet->dts != packet->pts)
                throw new InvalidOperationException("Reconnected streaming requires a timestamped, non-reordered first video keyframe.");
            Interlocked.Exchange(ref _firstReconnectVideoPts, packet->pts);
            // The nanosecond origin lets audio be rebased on the same instant; at 30 fps a first
            // key at pts 900 gives 30,000,000,000 ns.
            _reconnectOriginNs = ffmpeg.av_rescale_q(packet->pts, _videoPacketTimeBase, NsTimeBase);
            startsEpoch = true;
        }
        AVRational from = isVideo ? _videoPacketTimeBase : NsTimeBase;
        AVStream* stream = isVideo ? _videoStream : _audioStream;
        if (stream is null) throw new InvalidOperationException("Streaming packet has no mux stream in the active epoch.");
        if (_hasReconnectedMuxEpoch)
        {
            // Video rebases against the first key's pts in codec units and audio against its
            // nanosecond origin; with the example above, video pts 903 becomes 3 and audio at
            // 30,020,000,000 ns becomes 20,000,000 ns before rescaling.
            long timelineOrigin = isVideo
                ? Interlocked.Read(ref _firstReconnectVideoPts) : _reconnectOriginNs;
            if (packet->dts == ffmpeg.AV_NOPTS_VALUE || packet->pts == ffmpeg.AV_NOPTS_VALUE)
                throw new InvalidOperationException("Reconnected streaming requires explicit A/V packet timestamps.");
            // Rebase each receiver epoch independently; do not inject a fabricated offset or repair reverse time.
            if (packet->dts < timelineOrigin || packet->pts < timelineOrigin) return false;
            packet->pts = checked(packet->pts - timelineOrigin);
            packet->dts = checked(packet->dts - timelineOrigin);
        }
        // Rescales from the codec or nanosecond base to the muxer's stream base, and writes the
        // current epoch's stream index over the one set when the packet was queued.
        ffmpeg.av_packet_rescale_ts(packet, from, stream->time_base);
        packet->stream_index = stream->index;
        return true;
    }

    /// <summary>
    /// Called when a packet has been delivered during a reconnect. The epoch key flips admission to
    /// Connected, and for HLS the media playlist must also be published before the reconnect counts
    /// as recovered.
    /// </summary>
    private void ObserveReconnectDelivery(bool startsEpoch)
    {
        if (Volatile.Read(ref _lastReconnectTrigger) is null) return;
        using (_lifecycleGate.EnterScope())
        {
            if (!CanReconnect()) ExceptionDispatchInfo.Capture(Volatile.Read(ref _lastReconnectTrigger)!).Throw();
            // Recovery requires both this flip and, where present, a published HLS media playlist;
            // until then the trigger stays set.
            if (startsEpoch) Volatile.Write(ref _connectionAdmission, AdmissionConnected);
            if (Volatile.Read(ref _connectionAdmission) != AdmissionConnected ||
                _hlsAvioOwner?.HasPublishedMediaPlaylist == false) return;
            ResetBitrateConnectionEstimate();
            // Recovery clears the trigger, restarts the per-outage attempt count and rebuilds the
            // bitrate policy on fresh clocks.
            Volatile.Write(ref _lastReconnectTrigger, null); _epochReconnectAttempts = 0;
            Interlocked.Increment(ref _completedReconnects);
        }
        DiagnosticsLogger.Log(nameof(StreamingOutputBase), "Streaming delivery recovered on a fresh video epoch without recreating the encoder.");
    }

    /// <summary>
    /// Packets arriving while the transport is closed count both as sender drops and as network
    /// drops in metrics.
    /// </summary>
    private void CountDisconnectedPacket()
    {
        Interlocked.Increment(ref _sendDroppedPackets);
        Volatile.Read(ref _runtimeMetrics)?.AddNetworkDropped(1);
    }

    /// <summary>
    /// Reads without the lifecycle lock; after the sender stops, the watermark saved in
    /// StopPacketSender is reported instead of the live queue's.
    /// </summary>
    internal StreamingPacketSenderSnapshot PacketSenderSnapshot
    {
        get
        {
            var queue = Volatile.Read(ref _sendPackets)?.Snapshot;
            return new StreamingPacketSenderSnapshot(Volatile.Read(ref _packetSenderThread)?.IsAlive == true,
                queue?.Count ?? 0, queue?.HighWatermark ?? Volatile.Read(ref _sendHighWatermark),
                Volatile.Read(ref _sendInFlight), Interlocked.Read(ref _sentVideoPackets),
                Interlocked.Read(ref _sentAudioPackets), Interlocked.Read(ref _sendDroppedPackets),
                Volatile.Read(ref _sendThreadId), _sendPacketLedger.Outstanding);
        }
    }

    // ---- Dedicated send thread and bounded packet queue ----

    private AutoResetEvent? _sendWake;
    private const int SendWaitQuantumMs = 200;
    private Thread? _packetSenderThread;
    private int _packetSenderComplete, _sendInFlight, _sendThreadId, _sendHighWatermark;
    private long _sentVideoPackets, _sentAudioPackets, _sendDroppedPackets;
    private AVRational _videoPacketTimeBase;
    /// <summary>
    /// -1 means no audio stream, which makes DrainExternalAudioPackets return without draining.
    /// </summary>
    private int _videoMuxStreamIndex, _audioMuxStreamIndex = -1;
    private Action<nint>? _beforePacketSendForTesting;
    private Action<Thread>? _startPacketSenderForTesting;

    /// <summary>
    /// Creates the sender epoch and refuses to start while any piece of the previous one remains.
    /// Time base and stream indexes are stored before the thread exists, so later packet handling
    /// uses fixed values for the whole epoch.
    /// </summary>
    private void StartPacketSender()
    {
        if (_sendPackets is not null || _sendWake is not null || _packetSenderThread is not null || _reconnectCancel is not null)
            throw new InvalidOperationException("The previous packet sender still owns its output epoch.");
        _videoPacketTimeBase = _videoCodecCtx is null ? default : _videoCodecCtx->time_base;
        _videoMuxStreamIndex = _videoStream is null ? 0 : _videoStream->index;
        _audioMuxStreamIndex = _audioStream is null ? -1 : _audioStream->index;
        _sendPackets = new StreamingPacketQueue(_sendPacketLedger.ReleaseCallback);
        OutputRuntimeMetricsSession? runtimeMetrics = Volatile.Read(ref _runtimeMetrics);
        if (runtimeMetrics is not null) _sendPackets.AttachRuntimeMetrics(runtimeMetrics);
        // The promotion callback is bound once per instance and reused for every delayed packet.
        _admitDelayedPacket ??= AdmitToNetworkQueue;
        int delaySeconds = _settings?.StreamDelaySec ?? 0;
        // A delay buffer exists only when StreamDelaySec is positive; it shares the ledger release
        // callback, so delayed clones are released the same way as queued ones.
        StreamingDelayBuffer? delay = delaySeconds > 0
            ? new StreamingDelayBuffer(delaySeconds, _frameRate,
                StreamingDelayBuffer.BudgetBytes(_settings!.StreamDelayMemoryBudgetMb),
                _sendPacketLedger.ReleaseCallback) : null;
        if (delay is not null)
        {
            OutputRuntimeMetricsSession? delayMetrics = Volatile.Read(ref _runtimeMetrics);
            if (delayMetrics is not null) delay.AttachRuntimeMetrics(delayMetrics);
        }
        Volatile.Write(ref _delayBuffer, delay);
        _sendWake = new AutoResetEvent(false);
        _reconnectCancel = new ManualResetEventSlim(false);
        Volatile.Write(ref _packetSenderComplete, 0);
        Volatile.Write(ref _sendInFlight, 0); Volatile.Write(ref _sendThreadId, 0); Volatile.Write(ref _sendHighWatermark, 0);
        Interlocked.Exchange(ref _sentVideoPackets, 0); Interlocked.Exchange(ref _sentAudioPackets, 0); Interlocked.Exchange(ref _sendDroppedPackets, 0);
        var sender = new Thread(SendPacketLoop) { Name = "CallaVia-StreamSend", IsBackground = true, Priority = ThreadPriority.AboveNormal };
        _packetSenderThread = sender;
        // A starter hook may start the thread itself or leave it unstarted; StopPacketSender skips
        // joining an unstarted thread.
        if (Volatile.Read(ref _startPacketSenderForTesting) is { } starter) starter(sender);
        else sender.Start();
    }

    /// <summary>
    /// The admission lock covers only queue bookkeeping, so reconnect draining and packet admission
    /// never interleave.
    /// </summary>
    private void EnqueuePacket(AVPacket* packet, bool isAudio)
    {
        using var gate = _packetAdmissionGate.EnterScope(); // Only bookkeeping is under this lock; I/O and reconnect work never queue behind it.
        EnqueuePacketUnderAdmissionLock(packet, isAudio);
    }

    /// <summary>
    /// Throws instead of queuing after a terminal failure or once the sender has closed; while the
    /// transport is closed the packet is counted as dropped. Otherwise a ledger clone is queued
    /// with its admission class and its DTS in microseconds.
    /// </summary>
    private void EnqueuePacketUnderAdmissionLock(AVPacket* packet, bool isAudio)
    {
        // Surface an already-latched terminal error to the stop/fail path; never enqueue fresh I/O instead.
        Volatile.Read(ref _terminalFailure)?.Throw();
        if (_sendPackets is null) throw new InvalidOperationException("Encoded media requires an active packet sender.");
        if (Volatile.Read(ref _packetSenderComplete) != 0)
            throw new InvalidOperationException("Packet sender admission has already closed.");
        if (Volatile.Read(ref _connectionAdmission) == AdmissionTransportClosed)
        {
            CountDisconnectedPacket(); return; // Source frames remain immediately admissible; redundant media does not resurrect.
        }
        // Class precedence: audio, then key video, then disposable video, then every other video
        // packet as reference video.
        StreamingAdmissionPolicy.PacketClass admissionClass = isAudio
            ? StreamingAdmissionPolicy.PacketClass.Audio
            : (packet->flags & ffmpeg.AV_PKT_FLAG_KEY) != 0
                ? StreamingAdmissionPolicy.PacketClass.VideoKeyframe
                : (packet->flags & ffmpeg.AV_PKT_FLAG_DISPOSABLE) != 0
                    ? StreamingAdmissionPolicy.PacketClass.DisposableVideo
                    : StreamingAdmissionPolicy.PacketClass.ReferenceVideo;
        AVPacket* clone = _sendPacketLedger.Clone(packet, admissionClass);
        AVRational fromTimeBase = isAudio ? NsTimeBase : _videoPacketTimeBase;
        // DTS is converted to microseconds, with missing DTS as 0; video pts 90 at 1/30 gives
        // 3,000,000 and audio 1,500,000,000 ns gives 1,500,000.
        long dtsMicros = clone->dts == ffmpeg.AV_NOPTS_VALUE
            ? 0
            : ffmpeg.av_rescale_q(clone->dts, fromTimeBase, new AVRational { num = 1, den = 1_000_000 });
        var item = new StreamingPacketQueueItem((nint)clone, admissionClass, dtsMicros);
        StreamingDelayBuffer? delay = Volatile.Read(ref _delayBuffer);
        if (delay is null)
        {
            AdmitToNetworkQueue(in item);
            return;
        }

        long now = MonotonicClock.NowNs;
        bool deadlineChanged = false;
        // A refused delay push releases the clone here and throws the buffer's own error, which
        // ends the epoch.
        StreamingDelayPushResult result = delay.TryPush(ref item, clone->size, now, out deadlineChanged);
        if (result != StreamingDelayPushResult.Accepted)
        {
            ReleaseSendPacket(item.Packet);
            throw delay.CreatePushFailure(result);
        }
        // The sender is woken only when the earliest due time changed, so it can shorten its wait.
        if (deadlineChanged) _sendWake!.Set();
        // Packets whose delay has passed are promoted on every new packet, not only when the
        // sender wakes.
        delay.PromoteDue(now, _admitDelayedPacket!);
    }

    /// <summary>
    /// Moves one clone into the network queue; the finally releases it unless it was accepted, so
    /// refused packets never leak. Packets swept out by the queue policy and a refused packet are
    /// added to the drop count.
    /// </summary>
    private void AdmitToNetworkQueue(in StreamingPacketQueueItem item)
    {
        bool releaseOriginal = true;
        try
        {
            // The network queue owns only pointer/descriptor metadata and may drop
            // the caller-visible disposable-frame class, never the encoded payload.
            StreamingPacketQueueAdmission result = (Volatile.Read(ref _sendPackets)
                    ?? throw new InvalidOperationException("Encoded media requires an active packet sender."))
                .TryEnqueue(item, _frameRate, _settings!.DropThresholdMs,
                    _settings.PFrameDropThresholdMs,
                    Volatile.Read(ref _dynamicBitratePolicy) is null);
            // Example: an accepted packet that sweeps two stale disposable frames adds 2, while a
            // refused packet adds its sweep plus 1.
            int released = result.SweptPackets + (result.Result != StreamingPacketAdmissionResult.Accepted ? 1 : 0);
            Interlocked.Add(ref _sendDroppedPackets, released);
            // Overflow of protected media is terminal because dropping it would break A/V
            // continuity.
            if (result.Result == StreamingPacketAdmissionResult.ProtectedOverflow)
                throw new InvalidOperationException("Streaming packet queue exhausted its protected media budget; the output cannot preserve A/V continuity.");
            if (result.Result == StreamingPacketAdmissionResult.Accepted)
            {
                // On acceptance the queue owns the clone, and the sender is woken to send it.
                releaseOriginal = false;
                _sendWake!.Set();
            }
        }
        finally
        {
            if (releaseOriginal) ReleaseSendPacket(item.Packet);
        }
    }

    /// <summary>
    /// Delayed packets are discarded once I/O is interrupted or a failure is latched, since they
    /// could no longer be delivered in order.
    /// </summary>
    private bool DelayedPacketsMustBeDiscarded()
        => Volatile.Read(ref _interruptRequested) != 0 || Volatile.Read(ref _terminalFailure) is not null;

    /// <summary>
    /// Either discards all delayed packets, logging their count, or promotes those now due into the
    /// network queue.
    /// </summary>
    private void PumpDelayBuffer()
    {
        StreamingDelayBuffer? delay = Volatile.Read(ref _delayBuffer);
        if (delay is null) return;
        if (DelayedPacketsMustBeDiscarded())
        {
            StreamingPacketQueueDrainResult discarded = delay.Drain();
            if (discarded.ReleasedPacketCount > 0)
            {
                Interlocked.Add(ref _sendDroppedPackets, discarded.ReleasedPacketCount);
                DiagnosticsLogger.Warn(nameof(StreamingOutputBase),
                    $"Stream delay discarded {discarded.ReleasedPacketCount} packet(s): " +
                    "network interrupted or output failed before their send time.");
            }
            return;
        }
        delay.PromoteDue(MonotonicClock.NowNs, _admitDelayedPacket!);
    }

    /// <summary>
    /// The exchange ensures only one caller drains and disposes a given buffer; unsent packets
    /// count as dropped and are logged with the phase.
    /// </summary>
    private void ReleaseDelayBuffer(string phase)
    {
        StreamingDelayBuffer? delay = Interlocked.Exchange(ref _delayBuffer, null);
        if (delay is null) return;
        StreamingPacketQueueDrainResult released = delay.Drain();
        delay.Dispose();
        if (released.ReleasedPacketCount > 0)
        {
            Interlocked.Add(ref _sendDroppedPackets, released.ReleasedPacketCount);
            DiagnosticsLogger.Warn(nameof(StreamingOutputBase),
                $"Stream delay released {released.ReleasedPacketCount} unsent packet(s) during {phase}.");
        }
    }

    private void ReleaseSendPacket(nint pointer) => _sendPacketLedger.Release(pointer);

    /// <summary>
    /// Closes admission, cancels any reconnect, wakes the sender and joins it, giving extra time
    /// for the remaining delay tail unless delayed packets are to be discarded. A timeout latches,
    /// interrupts and keeps waiting; queues are drained and disposed only after the thread has
    /// exited.
    /// </summary>
    private void StopPacketSender()
    {
        Thread? sender = _packetSenderThread;
        // A sender stopping itself would wait forever on its own join.
        if (ReferenceEquals(sender, Thread.CurrentThread))
            throw new InvalidOperationException("The packet sender cannot join its own terminal output.");
        // Writers must be quiescent before this internal drain may close admission.
        Volatile.Write(ref _packetSenderComplete, 1);
        using (_lifecycleGate.EnterScope())
        {
            // Lock orders reconnect wait cancellation before its send/epoch admission transaction.
            CancelReconnect();
        }
        _sendWake?.Set();
        ExceptionDispatchInfo? senderFailure = null;
        // Unstarted threads are skipped because Join on a thread that never started would throw.
        if (sender is not null && (sender.ThreadState & System.Threading.ThreadState.Unstarted) == 0)
        {
            try
            {
                // The delay tail is the time until the last delayed packet is due, so a graceful
                // stop can still send the whole delayed window.
                StreamingDelayBuffer? delay = Volatile.Read(ref _delayBuffer);
                TimeSpan delayTail = delay is not null && !DelayedPacketsMustBeDiscarded()
                    ? delay.RemainingUntilLastDue(MonotonicClock.NowNs) : TimeSpan.Zero;
                // The remaining delayed tail extends the graceful join; any actual failure still interrupts immediately.
                if (!sender.Join(VideoWorkerJoinDiagnosticTimeout + delayTail))
                {
                    var timeout = new TimeoutException("Streaming packet sender exceeded the graceful drain deadline; the output tail is incomplete.");
                    senderFailure = ExceptionDispatchInfo.Capture(timeout);
                    LatchTerminalFailure(timeout);
                    Volatile.Write(ref _interruptRequested, 1);
                    _sendWake?.Set();
                }
            }
            catch (Exception ex) { senderFailure ??= ExceptionDispatchInfo.Capture(ex); }
            // The unbounded join runs even after a timeout, so the queues below are never freed
            // under a live sender.
            while (sender.IsAlive)
            {
                try { sender.Join(); }
                catch (ThreadInterruptedException ex)
                {
                    senderFailure ??= ExceptionDispatchInfo.Capture(ex);
                }
            }
        }
        Volatile.Write(ref _packetSenderThread, null);
        using (_lifecycleGate.EnterScope())
        {
            if (_sendPackets is not null)
            {
                // The final watermark is saved for PacketSenderSnapshot before the queue goes
                // away.
                Volatile.Write(ref _sendHighWatermark, _sendPackets.Snapshot.HighWatermark);
                StreamingPacketQueueDrainResult released = _sendPackets.Drain();
                Interlocked.Add(ref _sendDroppedPackets, released.ActiveVideoPacketCount + released.ActiveAudioPacketCount);
                _sendPackets.Dispose();
                Volatile.Write(ref _sendPackets, null);
            }
            ReleaseDelayBuffer("packet sender stop");
            _sendWake?.Dispose();
            _sendWake = null;
            _reconnectCancel?.Dispose(); _reconnectCancel = null;
        }
        // The first join or timeout failure is thrown only after all sender resources have been
        // released.
        senderFailure?.Throw();
    }
}
