/*
 * Records video, and optionally up to six tracks of externally encoded audio, into a container
 * file through FFmpeg's libavformat and libavcodec. StartAsync validates the settings under a
 * lifecycle lock, then on a pool task opens the muxer, tries encoder candidates, writes the header
 * into a staging artifact and starts a dedicated encode thread fed by a bounded queue of eight
 * items. Producers admit raw CPU frames or reserved program frames (private copies, shared leases
 * or native GPU frames) under an admission lock, and the worker encodes them under a write lock.
 * Every muxed video packet also drains pending audio packets. Stop joins the worker, flushes,
 * writes the trailer, closes the IO and frees native state, then publishes or rolls back the
 * staging file; the first failure is latched and reported through detached callbacks, and Dispose
 * runs stop and cleanup exactly once.
 */
namespace CallaVia.Studio.Engine.FFmpeg.Output;

using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using global::FFmpeg.AutoGen;
using Interfaces;
using CallaVia.Studio.Engine.Compositor;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.FFmpeg.Components;
using CallaVia.Studio.Engine.Output;

public abstract unsafe partial class AvcodecRecordingOutputBase : IRecordingOutput, IFrameOutput, IDisposable,
    IProgramGpuFrameSink, IProgramFrameReservationOwner
{
    /// <summary>
    /// Muxer context created by Initialize. Cleanup frees it last, after the output IO has been
    /// closed, and nulls the field so a repeated cleanup does nothing.
    /// </summary>
    protected AVFormatContext* _formatCtx;
    protected AVStream*        _videoStream;
    /// <summary>
    /// Chain of active dispose scopes for the current async flow. Dispose walks it to recognise a
    /// call made from inside this instance's own disposal, such as an observer, and returns instead
    /// of blocking on its own completion.
    /// </summary>
    private static readonly AsyncLocal<DisposeOwnerScope?> s_disposeOwnerScope = new();
    /// <summary>
    /// Set only after avformat_write_header succeeds. StopCore writes a trailer only when it is
    /// true, and Cleanup clears it.
    /// </summary>
    protected bool             _headerWritten;
    protected AVCodecContext*  _videoCodecCtx;
    protected AVFrame*         _videoFrame;
    protected AVPacket*        _videoPacket;
    /// <summary>
    /// Converts packed BGRA input into the encoder frame's pixel layout. PrepareSoftwareFrame
    /// refuses BGRA input while it is null.
    /// </summary>
    protected SwsContext*      _swsCtx;
    /// <summary>
    /// Converts packed NV12 into _softwarePixelFormat when the encoder does not take NV12 directly.
    /// It is needed only when that format differs from NV12.
    /// </summary>
    protected SwsContext*      _nv12ToOutputSws;

    // Per-track external audio encoders. FFmpeg's AVFormatContext already
    // supports multiple AVStreams; this array wires one AvcodecAudioEncoder
    // per track and DrainExternalAudioPackets iterates over each encoder under
    // the shared lock. Slot 0 is the primary track.
    protected readonly AvcodecAudioEncoder?[] _externalAudioEncoders = new AvcodecAudioEncoder?[6];
    /// <summary>
    /// Native stream and packet pointers are stored as nint so they can be held in arrays. Slot t
    /// pairs with _externalAudioEncoders[t], and a zero entry makes DrainExternalAudioPackets skip
    /// that track.
    /// </summary>
    protected readonly nint[]    _audioStreamPtrs                    = new nint[6];
    protected readonly nint[]    _audioPacketPtrs                    = new nint[6];
    /// <summary>
    /// One past the highest track index ever assigned. It is volatile because the encode thread and
    /// the stop path read it while drain loops run.
    /// </summary>
    protected volatile int    _audioTrackCount;

    // Back-compat accessor for the few lots that still treat slot 0 as "the" audio encoder.
    protected AvcodecAudioEncoder? _externalAudioEncoder
    {
        get => _externalAudioEncoders[0];
        set => _externalAudioEncoders[0] = value;
    }
    /// <summary>
    /// _audioStream and _audioPacket are views of slot 0 of the pointer arrays, casting between
    /// nint and native pointers on every access.
    /// </summary>
    protected AVStream*          _audioStream
    {
        get => (AVStream*)_audioStreamPtrs[0];
        set => _audioStreamPtrs[0] = (nint)value;
    }
    protected AVPacket*          _audioPacket
    {
        get => (AVPacket*)_audioPacketPtrs[0];
        set => _audioPacketPtrs[0] = (nint)value;
    }
    protected          RecorderSettings _settings;
    /// <summary>
    /// Codec actually recorded. It comes from the HardwareEncoder name when one is given, otherwise
    /// from Settings.Codec, and it selects the encoder candidates and the text of the error
    /// messages.
    /// </summary>
    private VideoCodec _requestedVideoCodec;

    protected          string _outputPath = string.Empty;
    protected          int    _width, _height, _frameRate;
    protected volatile bool   _isRecording;
    /// <summary>
    /// Zero until StartAsync admits a start under _lifecycleGate. While nonzero, a repeated
    /// StartAsync returns the existing start task, and StopAsync treats the output as started.
    /// </summary>
    protected          int    _startGuard;

    protected Stopwatch            _recordingStopwatch;
    /// <summary>
    /// Number of frames handed to the encoder. A program frame counts once for each presentation
    /// slot it fills.
    /// </summary>
    protected long                 _frameCount;
    /// <summary>
    /// Last PTS submitted. Both encode paths compare against it to keep video PTS strictly
    /// increasing.
    /// </summary>
    protected long                 _videoPtsCounter;

    // --- FFmpeg video encoding thread ---
    protected Thread                                        _videoEncodeThread;
    /// <summary>
    /// Bounded hand-off between producers and the encode thread, with a capacity of 8 set in
    /// StartVideoEncoding. Its identity serves as the encoder epoch: admissions and commits
    /// re-check ReferenceEquals against this field, and CompleteVideoDrain sets it to null.
    /// </summary>
    protected BlockingCollection<VideoFrameItem>            _videoEncodeQueue;
    private OutputRuntimeMetricsSession? _runtimeMetrics;
    /// <summary>
    /// Highest queue depth seen since the last StartVideoEncoding. PublishVideoQueueDepth raises it
    /// with a compare-exchange loop.
    /// </summary>
    private int _videoQueueHighWatermark;
    /// <summary>
    /// Serialises frame admission, reservation state, the program frame sampler and timing mode,
    /// and the swap of the queue and worker fields during drain.
    /// </summary>
    private readonly System.Threading.Lock _videoAdmissionGate = new();
    /// <summary>
    /// Serialises start, stop and dispose transitions and the completion of the stop task.
    /// </summary>
    private readonly System.Threading.Lock _lifecycleGate = new();
    /// <summary>
    /// Completed by the Dispose call that owns disposal. Other Dispose callers block on it and then
    /// rethrow the stored failure.
    /// </summary>
    private readonly TaskCompletionSource _disposeCompletion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Both delegates are bound once in the constructor and passed on every SendFrame and Flush
    /// call, so no new delegate is created for each frame.
    /// </summary>
    private readonly Action _publishCurrentVideoPacket;
    private readonly Action _reportFrameAccepted;
    /// <summary>
    /// Non-null once a video drain has begun. The first StopVideoEncoding creates it, and later
    /// callers wait on the same task.
    /// </summary>
    private Task? _videoDrainTask;
    /// <summary>
    /// Managed thread id of the thread running the drain, or 0. AssertCanWaitForTerminalVideo
    /// refuses to let that thread wait on its own drain.
    /// </summary>
    private int _videoDrainOwnerThreadId;
    /// <summary>
    /// Managed thread id of the thread running StartCore, or 0. The same guard uses it so the start
    /// thread never waits for its own start.
    /// </summary>
    private int _startOwnerThreadId;
    /// <summary>
    /// Optional hooks invoked at specific wait points. They are set only through the
    /// Set...ForTesting methods further down.
    /// </summary>
    private Action? _videoDrainJoinEnteredForTesting;
    private Action? _videoDrainWaitInterruptedForTesting;
    private Action? _terminalVideoTaskWaitEnteredForTesting;
    /// <summary>
    /// Program frame sampler, last attempted slot (-1 means none yet) and timing mode are passed by
    /// reference into ProgramFrameAdmission.TryMap under the admission gate, and StartAsync resets
    /// all three.
    /// </summary>
    private OutputFrameSampler? _programFrameSampler;
    private long _lastAttemptedProgramSlot = -1;
    private int _videoTimingMode; // 0 undecided, 1 native raw-frame order, 2 program presentation.
    /// <summary>
    /// Capture timestamp of the item being encoded. ReportFrameAccepted reads it so that the audio
    /// encoders receive the stamp of the first accepted frame.
    /// </summary>
    private long _currentVideoTimelineOriginNs;
    /// <summary>
    /// 0 or 1 flag that lets PublishVideoStartTimestamp run once per start.
    /// </summary>
    private int _videoStartTimestampPublished;
    /// <summary>
    /// First terminal failure. LatchTerminalFailure only writes it while it is null, so later
    /// failures never replace the original cause.
    /// </summary>
    private ExceptionDispatchInfo? _terminalFailure;
    private Task? _startTask;
    private Task? _stopTask;
    /// <summary>
    /// Once-flags guarding the RecordingError event and the terminal failure handler separately, so
    /// each is raised at most once per start.
    /// </summary>
    private int _terminalFailureReported;
    private int _terminalLifecycleFailureReported;
    private Action<Exception>? _terminalFailureHandler;
    /// <summary>
    /// Once-flag for CleanupOnce, so native teardown runs once per start even when start rollback,
    /// StopCore and Dispose all reach it.
    /// </summary>
    private int _cleanupState;
    /// <summary>
    /// Nonzero once a Dispose call has taken ownership. StartAsync throws ObjectDisposedException
    /// after that.
    /// </summary>
    private int _disposeState;
    private ExceptionDispatchInfo? _disposeFailure;
    private int _outputIoCloseState;
    /// <summary>
    /// Staging file path, retained artifact handle, custom AVIO writer and artifact state together
    /// form the publication transaction. Muxer output goes to staging and becomes the final file
    /// only in PublishRecordingArtifact.
    /// </summary>
    private string? _stagingOutputPath;
    private RetainedOutputArtifact? _retainedOutputArtifact;
    private RetainedFileAvioContext? _retainedOutputAvio;
    private RecordingArtifactState _recordingArtifactState;
    /// <summary>
    /// When set, these override the native trailer write and IO close so terminal phases can be
    /// driven without FFmpeg.
    /// </summary>
    private Func<int>? _writeTrailerOverride;
    private Func<int>? _closeOutputIoOverride;
    private Action? _disposeJoinEnteredForTesting;

    // --- HW frames (set by subclasses when using HW encoders) ---
    protected AVBufferRef* _hwDeviceCtx;
    protected AVBufferRef* _hwFramesCtx;
    protected AVFrame*     _hwFrame;
    /// <summary>
    /// Set after the first video packet is written successfully, and reset at each start.
    /// </summary>
    protected volatile bool _firstVideoPacketWritten;
    /// <summary>
    /// Sticky error flag. Once set, the encode loop stops consuming, StopCore skips flush and
    /// trailer, and the artifact is rolled back.
    /// </summary>
    protected volatile bool _writeError;
    protected volatile int  _consecutiveWriteErrors;
    /// <summary>
    /// The third consecutive failed mux write becomes terminal. The first two are dropped, and the
    /// counter resets on any success.
    /// </summary>
    protected const int MaxConsecutiveWriteErrors = 3;
    /// <summary>
    /// Only raw CPU frames without a presentation are discarded. Program and GPU frames are never
    /// skipped.
    /// </summary>
    protected const int SkipInitialFrames = 2;

    /// <summary>
    /// Caches the two per-packet callbacks as delegates so the encode hot path reuses them.
    /// </summary>
    protected AvcodecRecordingOutputBase()
    {
        _publishCurrentVideoPacket = PublishCurrentVideoPacket;
        _reportFrameAccepted = ReportFrameAccepted;
    }

    /// <summary>
    /// Handler can be assigned once; a second assignment throws. If a failure was already latched
    /// before registration, it is delivered now through a detached callback.
    /// </summary>
    internal void SetTerminalFailureHandler(Action<Exception> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        if (Interlocked.CompareExchange(ref _terminalFailureHandler, handler, null) is not null)
        {
            throw new InvalidOperationException("Recording terminal failure handler is already assigned.");
        }

        PublishTerminalLifecycleIfReady(Volatile.Read(ref _terminalFailure), "late handler registration");
    }

    /// <summary>
    /// Attaches the metrics session once and immediately reports the current queue depth when a
    /// queue already exists.
    /// </summary>
    internal void AttachRuntimeMetrics(OutputRuntimeMetricsSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (Interlocked.CompareExchange(ref _runtimeMetrics, session, null) is not null)
        {
            throw new InvalidOperationException(
                "Cross-platform recording output already owns a runtime metrics session.");
        }
        BlockingCollection<VideoFrameItem>? queue = _videoEncodeQueue;
        if (queue is not null) PublishVideoQueueDepth(queue.Count);
    }

    // -----------------------------------------------------------------------
    // Subclass hooks
    // -----------------------------------------------------------------------

    protected abstract string[] GetEncoderCandidates();
    protected abstract void ConfigureEncoder(string encoderName);
    /// <summary>
    /// Pixel format of _videoFrame as the encoder consumes it. CleanupVideoEncoderAttempt resets it
    /// to NV12 before the next candidate.
    /// </summary>
    protected AVPixelFormat _softwarePixelFormat = AVPixelFormat.AV_PIX_FMT_NV12;
    internal OutputColorPlan ColorPlan => Volatile.Read(ref _colorPlan);
    /// <summary>
    /// Pool that supplies raw frame copies. Every rented buffer is returned either when admission
    /// fails or in ReleaseFramePixels after encoding.
    /// </summary>
    protected virtual ArrayPool<byte> VideoFramePool => ArrayPool<byte>.Shared;
    /// <summary>
    /// Wait after which CompleteVideoDrain logs a warning about a slow worker. The join continues
    /// after the warning.
    /// </summary>
    protected virtual TimeSpan VideoWorkerJoinDiagnosticTimeout => TimeSpan.FromSeconds(5);
    /// <summary>
    /// Published with Volatile.Write in StartAsync; the SDR plan derived from null is the default.
    /// </summary>
    private OutputColorPlan _colorPlan = OutputColorPlan.Resolve(null);
    /// <summary>
    /// Serialises every encoder and muxer call: encode thread work, flush, audio drain, trailer and
    /// IO close in StopCore.
    /// </summary>
    protected readonly object _writeLock = new();
    private ProgramGpuInputFactory? _gpuInputFactory;
    /// <summary>
    /// Retained copy of the caller's prepared frames. StartCore disposes it when it ends, whether
    /// start succeeded or failed.
    /// </summary>
    private protected PreparedHardwareEncoderFrames? _preparedFrames;
    private long _acceptedGpuProgramGroups;
    /// <summary>
    /// Current program frame reservation. Commit and cancel calls must present its token, so a
    /// stale or foreign reservation is rejected.
    /// </summary>
    private ProgramFrameReservationSlot _programReservation;

    internal long AcceptedGpuProgramGroups => Interlocked.Read(ref _acceptedGpuProgramGroups);

    /// <summary>
    /// Returns null while no GPU input factory is published, for example before the encoder is
    /// opened or after cleanup.
    /// </summary>
    internal IProgramFrameGpuInput? TryCreateProgramGpuInput(ICompositorBackend backend)
        => Volatile.Read(ref _gpuInputFactory)?.TryCreateInput(backend, this);

    /// <summary>
    /// Under the admission gate, refuses with a default reservation when the output is not
    /// recording, the queue is gone or closed, or the caller's factory epoch is no longer current.
    /// TryMap then decides which presentation slots this capture fills; a capture that maps to none
    /// is refused.
    /// </summary>
    ProgramFrameReservation IProgramGpuFrameSink.TryReserveProgramGpuFrame(
        ProgramGpuInputFactory epoch, long captureTimestampNs, ProgramFrameSpan programSpan)
    {
        using System.Threading.Lock.Scope _ = _videoAdmissionGate.EnterScope();
        BlockingCollection<VideoFrameItem>? queue = _videoEncodeQueue;
        if (!_isRecording || queue is null || queue.IsAddingCompleted ||
            !ReferenceEquals(epoch, Volatile.Read(ref _gpuInputFactory)))
            return default;
        if (!ProgramFrameAdmission.TryMap(_frameRate, ref _programFrameSampler, ref _videoTimingMode,
                ref _lastAttemptedProgramSlot, captureTimestampNs, programSpan, out OutputFrameSpan presentation))
            return default;
        // Capacity is 8. A full queue refuses the frame and counts all its slots as skipped; for
        // example, a capture covering 2 slots adds 2 to the skip count.
        if (queue.Count >= queue.BoundedCapacity)
        {
            PublishVideoQueueDepth(queue.Count);
            _runtimeMetrics?.AddEncodeSkipped(presentation.SlotCount);
            return default;
        }
        // Records the capture stamp, the presentation, and both the queue and factory epochs, so
        // the commit can check that neither changed in between.
        long token = _programReservation.OpenNative(captureTimestampNs, presentation, queue, epoch);
        return new(this, token);
    }

    /// <summary>
    /// Validates the owner, the token and that the reservation is native, and closes it before
    /// deciding so the same token can never commit twice. The frame is queued only if the queue and
    /// factory epochs are still current; on success the caller's reference is nulled because the
    /// queue item now owns the frame.
    /// </summary>
    bool IProgramGpuFrameSink.CommitReservedProgramGpuFrame(
        ProgramFrameReservation reservation, ref OwnedAvFrame? frame)
    {
        using System.Threading.Lock.Scope _ = _videoAdmissionGate.EnterScope();
        if (!ReferenceEquals(reservation.Owner, this) || !_programReservation.Matches(reservation.Token) ||
            !_programReservation.IsNative)
            return false;
        // Epoch is stored as object. For a native reservation it must be the queue captured at
        // reserve time.
        if (_programReservation.Epoch is not BlockingCollection<VideoFrameItem> queue)
            throw new InvalidOperationException("A native program reservation owns an impossible CPU queue epoch.");
        object producerEpoch = _programReservation.ProducerEpoch;
        long captureTimestampNs = _programReservation.CaptureTimestampNs;
        OutputFrameSpan presentation = _programReservation.Presentation;
        _programReservation.Close();
        bool acceptEpoch = _isRecording && ReferenceEquals(queue, _videoEncodeQueue);
        bool accepted = frame is { } inputFrame && acceptEpoch && !queue.IsAddingCompleted &&
                        ReferenceEquals(producerEpoch, Volatile.Read(ref _gpuInputFactory)) &&
                        queue.TryAdd(new VideoFrameItem(inputFrame, captureTimestampNs, presentation), 0);
        if (accepted)
        {
            frame = null;
            Interlocked.Increment(ref _acceptedGpuProgramGroups);
        }
        // Depth is published only for the current epoch, so a stale queue cannot overwrite the
        // live figure.
        if (acceptEpoch) PublishVideoQueueDepth(queue.Count);
        if (!accepted) _runtimeMetrics?.AddEncodeSkipped(presentation.SlotCount);
        return accepted;
    }

    /// <summary>
    /// Allows overriding subclasses to set up HW frames after encoder setup.
    /// </summary>
    protected virtual void SetupHwFrames() { }

    /// <summary>
    /// Allows overriding subclasses to clean up HW frames during Cleanup.
    /// </summary>
    protected virtual void CleanupHwFrames() { }

    /// <summary>
    /// Returns the desired HW pixel format (AV_PIX_FMT_VAAPI, AV_PIX_FMT_CUDA, etc.)
    /// or AV_PIX_FMT_NV12 for software pixel upload.
    /// </summary>
    protected virtual AVPixelFormat GetHwPixelFormat() => AVPixelFormat.AV_PIX_FMT_NV12;

    /// <summary>
    /// True when this output uploads NV12 frames to HW.
    /// </summary>
    protected virtual bool UseHwFrames => false;

    /// <summary>
    /// Called to encode a GPU-backed frame through the output's GPU bridge.
    /// Backend-native copies and format conversion must complete inside this
    /// call. The base implementation does nothing.
    /// </summary>
    protected virtual void EncodeGpuFrame(VideoFrameItem item, double normalizedTime) { }

    /// <summary>
    /// Called when an NV12 frame must be encoded through a HW pixel format.
    /// The base implementation uses the shared encode path.
    /// </summary>
    protected virtual void EncodeHwNv12Frame(byte[] nv12Data, double normalizedTime)
        => EncodeAndWriteFrame(nv12Data, normalizedTime, isNv12: true);

    // -----------------------------------------------------------------------
    // External audio wiring
    // -----------------------------------------------------------------------

    public void SetExternalAudioEncoder(AvcodecAudioEncoder audioEncoder)
        => SetExternalAudioEncoder(0, audioEncoder);

    /// <summary>
    /// Accepts indices 0 to 5; the unsigned cast also rejects negative values. For example,
    /// assigning track 3 on an empty output raises the count to 4, and the drain loop skips the
    /// null slots 0 to 2.
    /// </summary>
    public void SetExternalAudioEncoder(int trackIndex, AvcodecAudioEncoder audioEncoder)
    {
        if ((uint)trackIndex >= 6) throw new ArgumentOutOfRangeException(nameof(trackIndex));
        _externalAudioEncoders[trackIndex] = audioEncoder;
        if (trackIndex + 1 > _audioTrackCount) _audioTrackCount = trackIndex + 1;
    }

    // -----------------------------------------------------------------------
    // IRecordingOutput
    // -----------------------------------------------------------------------

    public bool IsActive => _isRecording;

    public string Name => "Avcodec Recording";

    public bool IsRecording => _isRecording;

    public string OutputPath => _outputPath;

    public event Action<string>? RecordingCompleted;

    public event Action<Exception>? RecordingError;

    public Task StartAsync(string outputPath, int width, int height, int frameRate, RecorderSettings settings)
    {
        return StartAsync(outputPath, width, height, frameRate, settings, null);
    }

    /// <summary>
    /// All argument checks run before the lifecycle lock, so invalid settings throw synchronously
    /// and never mark the output as started.
    /// </summary>
    internal Task StartAsync(
        string outputPath,
        int width,
        int height,
        int frameRate,
        RecorderSettings settings,
        PreparedHardwareEncoderFrames? preparedFrames,
        OutputColorPlan? colorPlan = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        ArgumentNullException.ThrowIfNull(settings);
        OutputColorPlan resolvedColorPlan = colorPlan ?? OutputColorPlan.Resolve(settings.Hdr10Output);
        // A caller-supplied plan must equal the one derived from settings.Hdr10Output, so the
        // settings and the admitted plan cannot disagree.
        if (resolvedColorPlan != OutputColorPlan.Resolve(settings.Hdr10Output))
        {
            throw new InvalidOperationException("Recording settings no longer match the admitted color plan.");
        }
        preparedFrames?.ValidateColorPlan(resolvedColorPlan);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(frameRate);
        // NV12 stores chroma at half resolution in both directions, so odd widths or heights
        // cannot be represented.
        if ((width & 1) != 0 || (height & 1) != 0)
            throw new ArgumentException("Recording requires even NV12 dimensions.");
        // Pre-checks the arithmetic used later. For example, 40000 by 20000 gives 3.2 billion
        // bytes of BGRA, which overflows int and throws OverflowException here instead of during
        // encoding.
        checked { _ = width * height * 4; _ = frameRate * 2; }
        CallaVia.Studio.Engine.FFmpeg.Components.FfmpegEncoderCandidatePolicy.ValidateCodec(settings.Codec);
        // Quality is checked only when no positive bitrate is given. A null bitrate with quality
        // 60 throws; a bitrate of 8,000,000 with quality 60 passes.
        if (settings.VideoBitrate is <= 0 or null &&
            settings.VideoQuality is < 0 or > 51)
            throw new ArgumentOutOfRangeException(nameof(settings), settings.VideoQuality,
                "Recording quality must be between 0 and 51.");
        // Explicit encoding backend choice, when present, is the concrete codec authority.
        VideoCodec requestedCodec = string.IsNullOrWhiteSpace(settings.HardwareEncoder)
            ? settings.Codec
            : HardwareEncoderChoiceMap.CodecFromEncoderName(settings.HardwareEncoder);
        CallaVia.Studio.Engine.FFmpeg.Components.FfmpegEncoderCandidatePolicy.ValidateCodec(requestedCodec);
        resolvedColorPlan.ValidateCodec(requestedCodec);
        // HDR requires the Linux output with prepared frames, and either an explicit hevc_nvenc or
        // hevc_vaapi encoder, or automatic hardware acceleration with no explicit encoder; every
        // other combination throws.
        if (resolvedColorPlan.IsHdr)
        {
            bool nativeLinuxTransport = OperatingSystem.IsLinux() && this is LinuxRecordingOutput &&
                preparedFrames is not null;
            bool vendorNativeEncoder = settings.HardwareEncoder is "hevc_nvenc" or "hevc_vaapi";
            bool unsupported = !nativeLinuxTransport || !string.IsNullOrWhiteSpace(settings.HardwareEncoder) &&
                !vendorNativeEncoder ||
                string.IsNullOrWhiteSpace(settings.HardwareEncoder) && !settings.AutoHardwareAcceleration;
            if (unsupported)
            {
                throw new NotSupportedException(
                    "Portable HDR10 recording requires prepared Linux CUDA/VAAPI P010 and HEVC Main10; SDR or software fallback is forbidden.");
            }
            // Compares two booleans: whether the encoder is hevc_vaapi and whether the prepared
            // transport is VAAPI. Any mismatch, such as hevc_nvenc with VAAPI frames, throws.
            if (resolvedColorPlan.IsHdr && !string.IsNullOrWhiteSpace(settings.HardwareEncoder) &&
                settings.HardwareEncoder == "hevc_vaapi" !=
                (preparedFrames!.HardwareFormat == AVPixelFormat.AV_PIX_FMT_VAAPI))
                throw new InvalidOperationException("The selected HDR encoder does not match the prepared hardware transport.");
        }
        // Enum.IsDefined rejects integers cast to an undefined container value before the codec
        // and container pairing is checked.
        if (!Enum.IsDefined(typeof(RecordingContainerFormat), settings.ContainerFormat) ||
            !HardwareEncoderChoiceMap.IsCodecSupportedInContainer(requestedCodec, settings.ContainerFormat))
            throw new NotSupportedException($"Recording {requestedCodec} in {settings.ContainerFormat} is not supported.");

        lock (_lifecycleGate)
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeState) != 0, this);
            // Once stop, drain or failure has begun, the instance cannot be restarted.
            if (_stopTask is not null ||
                Volatile.Read(ref _videoDrainTask) is not null ||
                Volatile.Read(ref _terminalFailure) is not null)
            {
                throw new InvalidOperationException(
                    "Recording output cannot start after its terminal lifecycle has begun.");
            }
            // A repeated start returns the admitted start task. Replacing the prepared frames of a
            // start already in progress is refused.
            if (_startGuard != 0)
            {
                if (preparedFrames is not null)
                    throw new InvalidOperationException(
                        "Prepared CUDA frames cannot replace an admitted recording startup.");
                return _startTask ?? Task.CompletedTask;
            }
            // Retains the prepared frames so the caller may release its own reference; StartCore
            // disposes this retained copy.
            _preparedFrames = preparedFrames?.Retain();
            try
            {
                _startGuard = 1;
                _outputPath = outputPath;
                _width = width;
                _height = height;
                _frameRate = frameRate;
                _settings = settings;
                Volatile.Write(ref _colorPlan, resolvedColorPlan);
                _requestedVideoCodec = requestedCodec;
                _frameCount = 0;
                _videoPtsCounter = 0;
                // These fields are read by producers under the admission gate, so they are reset
                // under the same gate.
                lock (_videoAdmissionGate)
                {
                    _programFrameSampler = null;
                    _lastAttemptedProgramSlot = -1;
                    _videoTimingMode = 0;
                }
                _firstVideoPacketWritten = false;
                _writeError = false;
                _consecutiveWriteErrors = 0;
                _currentVideoTimelineOriginNs = 0;
                _currentVideoItemAcceptedFrames = 0;
                Volatile.Write(ref _videoStartTimestampPublished, 0);
                Volatile.Write(ref _terminalFailure, null);
                Volatile.Write(ref _stopTask, null);
                Volatile.Write(ref _terminalFailureReported, 0);
                Volatile.Write(ref _terminalLifecycleFailureReported, 0);
                Volatile.Write(ref _cleanupState, 0);
                Volatile.Write(ref _outputIoCloseState, 0);
                _stagingOutputPath = null;
                _recordingArtifactState = RecordingArtifactState.None;

                // Native setup runs on the thread pool. The task is recorded so StopAsync and
                // PrepareForAudioFlush can wait for it.
                Task task = Task.Run(StartCore);
                _startTask = task;
                return task;
            }
            catch
            {
                _preparedFrames?.Dispose();
                _preparedFrames = null;
                throw;
            }
        }
    }

    /// <summary>
    /// Records the start thread, opens the muxer and encoder, starts the worker, and only then sets
    /// _isRecording, so producers are admitted only once a queue and worker exist. On failure it
    /// latches the error, stops the worker, cleans up, rolls back the artifact, publishes the
    /// failure, and rethrows so the start task faults.
    /// </summary>
    private void StartCore()
    {
        try
        {
            Volatile.Write(ref _startOwnerThreadId, Environment.CurrentManagedThreadId);
            Stopwatch.StartNew();
            Initialize();
            StartVideoEncoding();
            _recordingStopwatch = Stopwatch.StartNew();
            _isRecording = true;
        }
        catch (Exception ex)
        {
            LatchTerminalFailure(ex);
            _writeError = true;
            _isRecording = false;
            // Each rollback step has its own try block, so a secondary failure is logged and the
            // remaining steps still run.
            try { StopVideoEncoding(); }
            catch (Exception stopEx)
            {
                DiagnosticsLogger.Error(
                    nameof(AvcodecRecordingOutputBase),
                    $"Secondary start rollback worker failure: {stopEx}");
            }
            try { CleanupOnce(); }
            catch (Exception cleanupEx)
            {
                DiagnosticsLogger.Error(
                    nameof(AvcodecRecordingOutputBase),
                    $"Secondary start rollback cleanup failure: {cleanupEx}");
            }
            try { RollbackRecordingArtifact(); }
            catch (Exception rollbackEx)
            {
                DiagnosticsLogger.Error(
                    nameof(AvcodecRecordingOutputBase),
                    $"Secondary start artifact rollback failure: {rollbackEx}");
            }
            PublishTerminalFailureOnce();
            throw;
        }
        finally
        {
            try
            {
                // Prepared frames are needed only while encoders open, so they are released on
                // every exit from start.
                _preparedFrames?.Dispose();
                _preparedFrames = null;
            }
            finally
            {
                Volatile.Write(ref _startOwnerThreadId, 0);
            }
        }
    }

    /// <summary>
    /// Idempotent. Under the lifecycle lock it returns the existing stop task, or a completed task
    /// when nothing was ever started or failed. Otherwise it creates the stop task and runs
    /// finalization after the start task.
    /// </summary>
    public Task StopAsync()
    {
        AssertCanWaitForTerminalVideo(waitForStart: false);
        Task? startTask;
        TaskCompletionSource<object?> completion;
        lock (_lifecycleGate)
        {
            if (_stopTask is not null) return _stopTask;
            if (_startGuard == 0 && !_isRecording &&
                Volatile.Read(ref _terminalFailure) is null) return Task.CompletedTask;

            completion = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
            _stopTask = completion.Task;
            startTask = _startTask;
        }
        // When the start task has already finished, finalization runs synchronously on the calling
        // thread before the task is returned.
        CompleteTerminalStopAfterStart(startTask, completion);
        return completion.Task;
    }

    /// <summary>
    /// Waits for any start, then drains and stops video encoding so no further video packets reach
    /// the muxer. A start failure is reported, and any latched failure is rethrown. It returns at
    /// once when nothing was started and no stop is pending.
    /// </summary>
    internal void PrepareForAudioFlush()
    {
        AssertCanWaitForTerminalVideo(waitForStart: true);
        Task? startTask;
        lock (_lifecycleGate)
        {
            if (_startGuard == 0 && !_isRecording && _stopTask is null) return;
            startTask = _startTask;
        }
        ExceptionDispatchInfo? startFailure = null;
        if (startTask is not null)
        {
            try { WaitForTerminalVideoTask(startTask); }
            catch (Exception ex) { startFailure = ExceptionDispatchInfo.Capture(ex); }
        }
        StopVideoEncoding();
        if (startFailure is not null) ReportTerminalFailure(startFailure.SourceException);
        ExceptionDispatchInfo? failure = Volatile.Read(ref _terminalFailure);
        failure?.Throw();
    }

    /// <summary>
    /// Throws when the caller is the encode thread, the drain owner, or (when waitForStart is set)
    /// the start thread, because each of them would wait on a task that only it can finish.
    /// </summary>
    internal void AssertCanWaitForTerminalVideo(bool waitForStart = true, bool allowFaultedOwnerExit = false)
    {
        int managedThreadId = Environment.CurrentManagedThreadId;
        // A start owner whose start already failed may leave: no drain is left to wait for.
        if (allowFaultedOwnerExit && Volatile.Read(ref _terminalFailure) is not null) waitForStart = false;
        if (ReferenceEquals(Thread.CurrentThread, Volatile.Read(ref _videoEncodeThread)) ||
            managedThreadId == Volatile.Read(ref _videoDrainOwnerThreadId) ||
            (waitForStart && managedThreadId == Volatile.Read(ref _startOwnerThreadId)))
        {
            throw new InvalidOperationException(
                "An encoder worker or lifecycle owner cannot synchronously wait for its own terminal video drain.");
        }
    }

    // -----------------------------------------------------------------------
    // Initialization
    // -----------------------------------------------------------------------

    protected virtual void Initialize()
    {
        AVFormatContext* ctx = null;
        CheckError(ffmpeg.avformat_alloc_output_context2(&ctx, null, null, _outputPath), "avformat_alloc_output_context2");
        // Stored before any further check, so Cleanup frees the context even when a later step
        // throws.
        _formatCtx = ctx; // Cache in field so Cleanup can free it on failure
        if (_formatCtx == null || (*_formatCtx).oformat == null)
            throw new InvalidOperationException("avformat_alloc_output_context2 returned no output format.");

        SetupVideoEncoder();
        SetupAudio();

        // Formats flagged AVFMT_NOFILE do their own IO. For all others the muxer writes into the
        // retained staging artifact through a custom AVIO context.
        if (((*(*_formatCtx).oformat).flags & ffmpeg.AVFMT_NOFILE) == 0)
        {
            RetainedOutputArtifact artifact = CreateRecordingArtifact();
            _retainedOutputAvio = RetainedFileAvioContext.CreateWriter(artifact.Stream, true);
            _formatCtx->pb = _retainedOutputAvio.Context;
            // AVFMT_FLAG_CUSTOM_IO tells libavformat that pb belongs to the caller.
            _formatCtx->flags |= ffmpeg.AVFMT_FLAG_CUSTOM_IO;
        }

        int headerResult = ffmpeg.avformat_write_header(_formatCtx, null);
        // A failure captured in the AVIO callback is thrown first, so the underlying IO exception
        // surfaces instead of a bare FFmpeg error code.
        if (headerResult < 0) _retainedOutputAvio?.ThrowIfCallbackFailed();
        CheckError(headerResult, "avformat_write_header");
        _headerWritten = true;
    }

    /// <summary>Acquires native packet scratch only after the selected encoder has been opened.</summary>
    private void PrepareNativeProgramInput()
    {
        _videoPacket = ffmpeg.av_packet_alloc();
        if (_videoPacket == null)
            throw new InvalidOperationException("av_packet_alloc(video) failed.");
        Interlocked.Exchange(ref _acceptedGpuProgramGroups, 0);
        Volatile.Write(ref _gpuInputFactory, ProgramGpuInputFactory.Create(
            _hwFramesCtx,
            _width,
            _height,
            _preparedFrames?.HardwareFormat == AVPixelFormat.AV_PIX_FMT_CUDA,
            _colorPlan,
            _preparedFrames?.VaapiPreparation));
    }

    // -----------------------------------------------------------------------
    // Setup
    // -----------------------------------------------------------------------

    private void SetupVideoEncoder()
    {
        IReadOnlyList<string> candidates = _colorPlan.IsHdr
            ? new[] { _preparedFrames?.HardwareFormat == AVPixelFormat.AV_PIX_FMT_VAAPI ? "hevc_vaapi" : "hevc_nvenc" }
            : CallaVia.Studio.Engine.FFmpeg.Components.FfmpegEncoderCandidatePolicy.Resolve(
                _requestedVideoCodec, GetEncoderCandidates(), _settings.HardwareEncoder,
                _settings.AutoHardwareAcceleration);
        var failures = new List<Exception>();

        foreach (string candidate in candidates)
        {
            try
            {
                OpenVideoEncoderCandidate(candidate);
                PrepareVideoEncodeBuffers();
                break;
            }
            catch (Exception ex)
            {
                // Frees whatever the failed candidate allocated, so the next candidate starts from
                // empty contexts.
                CleanupVideoEncoderAttempt();
                failures.Add(new InvalidOperationException($"Encoder candidate '{candidate}' failed.", ex));
                DiagnosticsLogger.Warn(nameof(AvcodecRecordingOutputBase),
                    $"Encoder candidate '{candidate}' rejected; trying the next {_requestedVideoCodec} candidate: {ex}");
            }
        }

        // A non-null codec context is the success signal, because each failed attempt nulls it
        // during cleanup.
        if (_videoCodecCtx == null)
            throw new AggregateException($"No {_requestedVideoCodec} recording encoder could be initialized.", failures);

        // Add video stream
        _videoStream = ffmpeg.avformat_new_stream(_formatCtx, null);
        if (_videoStream == null) throw new InvalidOperationException("avformat_new_stream failed");
        // The new stream is the last one in the context, so its id equals its index.
        _videoStream->id = (int)_formatCtx->nb_streams - 1;
        CheckError(ffmpeg.avcodec_parameters_from_context(_videoStream->codecpar, _videoCodecCtx), "avcodec_parameters_from_context");
        // The codec tag is chosen for the container and codec pair, not taken from the encoder
        // context.
        _videoStream->codecpar->codec_tag = RecordingCodecTagPolicy.Select(
            _formatCtx->oformat, _videoCodecCtx->codec_id);

        // Set the video stream's time_base and frame rates to match the codec context.
        _videoStream->time_base      = _videoCodecCtx->time_base;
        _videoStream->avg_frame_rate = _videoCodecCtx->framerate;
        _videoStream->r_frame_rate   = _videoCodecCtx->framerate;
    }

    /// <summary>
    /// Releases encoder state in a fixed order. Each pointer is copied to a local because the
    /// FFmpeg free calls take a pointer-to-pointer, and each field is nulled afterwards, so
    /// repeated calls are harmless. The GPU input factory is disposed first so nothing new targets
    /// the contexts being freed.
    /// </summary>
    private void CleanupVideoEncoderAttempt()
    {
        Interlocked.Exchange(ref _gpuInputFactory, null)?.Dispose();
        if (_videoPacket != null)
        {
            AVPacket* packet = _videoPacket;
            ffmpeg.av_packet_free(&packet);
            _videoPacket = null;
        }
        if (_hwFrame != null)
        {
            AVFrame* frame = _hwFrame;
            ffmpeg.av_frame_free(&frame);
            _hwFrame = null;
        }
        if (_videoFrame != null)
        {
            AVFrame* frame = _videoFrame;
            ffmpeg.av_frame_free(&frame);
            _videoFrame = null;
        }
        if (_videoCodecCtx != null)
        {
            AVCodecContext* codecCtx = _videoCodecCtx;
            ffmpeg.avcodec_free_context(&codecCtx);
            _videoCodecCtx = null;
        }
        if (_hwFramesCtx != null)
        {
            AVBufferRef* framesCtx = _hwFramesCtx;
            ffmpeg.av_buffer_unref(&framesCtx);
            _hwFramesCtx = null;
        }
        if (_hwDeviceCtx != null)
        {
            AVBufferRef* deviceCtx = _hwDeviceCtx;
            ffmpeg.av_buffer_unref(&deviceCtx);
            _hwDeviceCtx = null;
        }
        if (_swsCtx != null)
        {
            ffmpeg.sws_freeContext(_swsCtx);
            _swsCtx = null;
        }
        if (_nv12ToOutputSws != null)
        {
            ffmpeg.sws_freeContext(_nv12ToOutputSws);
            _nv12ToOutputSws = null;
        }
        // Restores the default format so the next candidate or the next start does not inherit a
        // converted layout.
        _softwarePixelFormat = AVPixelFormat.AV_PIX_FMT_NV12;
        CleanupHwFrames();
    }

    /// <summary>
    /// Sets an encoder-private option; failure throws. It needs the allocated codec context and its
    /// priv_data.
    /// </summary>
    protected void SetOption(string key, string value)
    {
        if (_videoCodecCtx == null || _videoCodecCtx->priv_data == null)
            throw new InvalidOperationException("Encoder private options require an allocated codec context.");
        CheckError(ffmpeg.av_opt_set(_videoCodecCtx->priv_data, key, value, 0),
                   $"av_opt_set({key})");
    }

    // -----------------------------------------------------------------------
    // WriteFrameAsync (byte[] overload for CPU path)
    // -----------------------------------------------------------------------

    public Task WriteFrameAsync(byte[] frameData)
        => WriteFrameAsync(frameData, isNv12: false);

    /// <summary>
    /// Stamps the frame with the monotonic clock at admission. The stopwatch check ensures the
    /// worker has been started. The returned task is always completed, whether or not the frame was
    /// queued.
    /// </summary>
    public Task WriteFrameAsync(ReadOnlySpan<byte> data, bool isNv12)
    {
        BlockingCollection<VideoFrameItem>? queue = _videoEncodeQueue;
        Stopwatch? stopwatch = _recordingStopwatch;
        if (!_isRecording || queue is null || stopwatch is null) return Task.CompletedTask;
        long captureTimestampNs = MonotonicClock.NowNs;
        EnqueueVideoFrame(queue, data, isNv12, captureTimestampNs);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Uses the caller's ptsNs as the capture timestamp instead of reading the clock.
    /// </summary>
    public Task WriteFrameAsync(ReadOnlySpan<byte> data, bool isNv12, long ptsNs)
    {
        BlockingCollection<VideoFrameItem>? queue = _videoEncodeQueue;
        if (!_isRecording || queue is null) return Task.CompletedTask;
        EnqueueVideoFrame(queue, data, isNv12, ptsNs);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Synchronously admits one native CPU frame without allocating an async
    /// state machine for its Task result.
    /// </summary>
    public virtual bool TryWriteNv12Frame(ReadOnlySpan<byte> data, long ptsNs)
    {
        BlockingCollection<VideoFrameItem>? queue = _videoEncodeQueue;
        if (!_isRecording || queue is null) return false;
        return EnqueueVideoFrame(queue, data, true, ptsNs);
    }

    /// <summary>
    /// Validates one program-backend packed BGRA frame against the configured geometry.
    /// </summary>
    internal void ValidatePackedBgraInput(int width, int height, int stride, int dataLength)
    {
        RejectCpuInputForHdr();
        if (width <= 0 || height <= 0 || width != _width || height != _height ||
            stride != checked(width * 4) || dataLength != checked(stride * height))
            throw new ArgumentException("Program frames must match the configured geometry and contain tightly packed BGRA pixels.");
    }

    /// <summary>
    /// Reserves a packed BGRA slot of width*4 bytes per row, then commits a copy of data through
    /// the reservation.
    /// </summary>
    internal bool TryWriteProgramFrame(
        ReadOnlySpan<byte> data,
        long captureTimestampNs,
        ProgramFrameSpan programSpan)
    {
        ProgramFrameReservation reservation = TryReserveCpuProgramFrame(
            _width, _height, checked(_width * 4), data.Length,
            captureTimestampNs, programSpan, false);
        return reservation.CommitCopy(data);
    }

    /// <summary>
    /// The NV12 stride equals the width because the Y and interleaved UV rows have the same byte
    /// width.
    /// </summary>
    internal bool TryWriteProgramNv12Frame(
        ReadOnlySpan<byte> data, int width, int height, long captureTimestampNs,
        ProgramFrameSpan programSpan)
    {
        ProgramFrameReservation reservation = TryReserveCpuProgramFrame(
            width, height, width, data.Length,
            captureTimestampNs, programSpan, true);
        return reservation.CommitCopy(data);
    }

    /// <summary>
    /// Re-checks the recording state and the queue identity inside the gate, because the queue may
    /// have been completed or replaced after the caller read it. Longer buffers are accepted, and a
    /// 1920 by 1080 frame needs at least 3,110,400 bytes as NV12 or 8,294,400 as BGRA.
    /// </summary>
    private bool EnqueueVideoFrame(
        BlockingCollection<VideoFrameItem> queue,
        ReadOnlySpan<byte> data,
        bool isNv12,
        long captureTimestampNs)
    {
        RejectCpuInputForHdr();
        lock (_videoAdmissionGate)
        {
            if (!_isRecording || !ReferenceEquals(queue, _videoEncodeQueue) || queue.IsAddingCompleted)
                return false;
            int expectedLength = isNv12 ? checked(_width * _height * 3) / 2 : checked(_width * _height * 4);
            if (_width <= 0 || _height <= 0 || data.Length < expectedLength)
                throw new ArgumentException("The input buffer does not contain the configured video frame.", nameof(data));
            // Raw frames bind this encoder epoch to native raw-frame order.
            if (_videoTimingMode == 2)
                throw new InvalidOperationException("Raw frames and program frames cannot share an encoder epoch.");
            // The first raw frame fixes this epoch to raw timing; a later program frame is refused
            // by TryMap.
            _videoTimingMode = 1;

            if (queue.Count >= queue.BoundedCapacity)
            {
                PublishVideoQueueDepth(queue.Count);
                _runtimeMetrics?.AddEncodeSkipped(1);
                return false;
            }

            // Rent may return a larger array. The whole input span is copied, and the array
            // returns to the pool if it is not queued.
            byte[] frameData = VideoFramePool.Rent(data.Length);
            bool accepted = false;
            try
            {
                data.CopyTo(frameData);
                accepted = queue.TryAdd(new VideoFrameItem(frameData, captureTimestampNs, isNv12));
            }
            finally { if (!accepted) VideoFramePool.Return(frameData); }
            PublishVideoQueueDepth(queue.Count);
            if (!accepted) _runtimeMetrics?.AddEncodeSkipped(1);
            return accepted;
        }
    }

    /// <summary>
    /// Raw CPU pixels are refused for HDR plans and when the GPU factory accepts only its own
    /// native pool.
    /// </summary>
    private void RejectCpuInputForHdr()
    {
        if (_colorPlan.IsHdr)
            throw new NotSupportedException("HDR10 accepts only epoch-bound native P010 frames; BGRA/NV12 input cannot be relabeled as HDR.");
        if (Volatile.Read(ref _gpuInputFactory)?.RequiresGpuInput == true)
            throw new NotSupportedException("This prepared output accepts only its epoch-bound native GPU pool.");
    }

    /// <summary>
    /// An input length of -1 skips the length check at reservation time; the commit later supplies
    /// the bytes.
    /// </summary>
    internal ProgramFrameReservation TryReserveProgramFrame(
        int width,
        int height,
        int stride,
        long captureTimestampNs,
        ProgramFrameSpan programSpan)
    {
        return TryReserveCpuProgramFrame(width, height, stride, -1,
            captureTimestampNs, programSpan, false);
    }

    internal ProgramFrameReservation TryReserveProgramNv12Frame(
        int width,
        int height,
        long captureTimestampNs,
        ProgramFrameSpan programSpan)
    {
        return TryReserveCpuProgramFrame(width, height, width, -1,
            captureTimestampNs, programSpan, true);
    }

    /// <summary>
    /// Checks geometry against the configured size. When hardware frames are used, it also requires
    /// a complete upload route: device, frames context, both frames, the matching converter and the
    /// codec's hw_frames_ctx. Only then does TryMap assign slots, and a full queue counts them all
    /// as skipped.
    /// </summary>
    private ProgramFrameReservation TryReserveCpuProgramFrame(
        int width,
        int height,
        int stride,
        int inputLength,
        long captureTimestampNs,
        ProgramFrameSpan programSpan,
        bool isNv12)
    {
        RejectCpuInputForHdr();
        lock (_videoAdmissionGate)
        {
            BlockingCollection<VideoFrameItem>? queue = _videoEncodeQueue;
            if (!_isRecording || queue is null || queue.IsAddingCompleted) return default;
            int packedBytes = PackedProgramFrameBytes(width, height, stride, isNv12);
            if (isNv12)
            {
                if (width <= 0 || height <= 0 || (width & 1) != 0 || (height & 1) != 0 ||
                    width != _width || height != _height ||
                    (inputLength >= 0 && inputLength != packedBytes))
                    throw new ArgumentException("Program frames must match the configured even geometry and contain tightly packed SDR BT.709 limited NV12 pixels.");
            }
            else
            {
                ValidatePackedBgraInput(width, height, stride, inputLength >= 0 ? inputLength : packedBytes);
            }
            bool hardwarePreparationComplete = _hwDeviceCtx != null && _hwFramesCtx != null && _hwFrame != null && _videoFrame != null &&
                (isNv12 ? _softwarePixelFormat == AVPixelFormat.AV_PIX_FMT_NV12 || _nv12ToOutputSws != null : _swsCtx != null) &&
                _videoCodecCtx != null && _videoCodecCtx->hw_frames_ctx != null;
            if (UseHwFrames && !hardwarePreparationComplete)
                throw new NotSupportedException("CPU program frames require a fully initialized hardware upload route.");

            if (!ProgramFrameAdmission.TryMap(_frameRate, ref _programFrameSampler,
                    ref _videoTimingMode, ref _lastAttemptedProgramSlot,
                    captureTimestampNs, programSpan, out OutputFrameSpan presentation))
                return default;
            if (queue.Count >= queue.BoundedCapacity)
            {
                PublishVideoQueueDepth(queue.Count);
                _runtimeMetrics?.AddEncodeSkipped(presentation.SlotCount);
                return default;
            }
            // Opens a reservation backed by a pooled buffer of packedBytes and bound to this queue
            // epoch.
            long token = _programReservation.Open(VideoFramePool, packedBytes, isNv12,
                captureTimestampNs, presentation, queue);
            return new ProgramFrameReservation(this, token);
        }
    }

    /// <summary>
    /// Multiplies in long so large sizes cannot wrap. It returns -1 for nonpositive or oversized
    /// results; for example, NV12 at 1920 by 1080 gives 3,110,400, and BGRA with stride 7,680 gives
    /// 8,294,400.
    /// </summary>
    internal static int PackedProgramFrameBytes(int width, int height, int stride, bool isNv12)
    {
        long length = isNv12 ? (long)width * height * 3 / 2 : (long)stride * height;
        return width <= 0 || height <= 0 || length <= 0 || length > int.MaxValue ? -1 : (int)length;
    }

    /// <summary>
    /// Returns the write target for a matching token; the buffer is read under the admission gate.
    /// </summary>
    Span<byte> IProgramFrameReservationOwner.GetReservedProgramFrameDestination(long token)
    {
        lock (_videoAdmissionGate) return _programReservation.Destination(token);
    }

    /// <summary>
    /// Closes the reservation and takes its buffer. The buffer moves into the queue only if the
    /// epoch is still live; otherwise it returns to the pool and its slots count as skipped. A
    /// stale token returns false, and a native reservation cannot commit here.
    /// </summary>
    bool IProgramFrameReservationOwner.CommitReservedProgramFrame(long token)
    {
        lock (_videoAdmissionGate)
        {
            if (!_programReservation.Matches(token)) return false;
            if (_programReservation.IsNative)
                throw new InvalidOperationException("A native program reservation commits its encoder frame through the GPU input.");
            BlockingCollection<VideoFrameItem> queue = (BlockingCollection<VideoFrameItem>)_programReservation.Epoch;
            bool isNv12 = _programReservation.IsNv12;
            long captureTimestampNs = _programReservation.CaptureTimestampNs;
            OutputFrameSpan presentation = _programReservation.Presentation;
            byte[] frameData = _programReservation.Close()
                ?? throw new InvalidOperationException("A CPU program frame was committed without writing its destination.");
            bool acceptEpoch = _isRecording && ReferenceEquals(queue, _videoEncodeQueue);
            bool accepted = false;
            try
            {
                if (acceptEpoch && !queue.IsAddingCompleted)
                    accepted = queue.TryAdd(new VideoFrameItem(frameData, captureTimestampNs, isNv12, false, presentation));
            }
            finally
            {
                if (!accepted) VideoFramePool.Return(frameData);
            }
            if (acceptEpoch) PublishVideoQueueDepth(queue.Count);
            if (!accepted) _runtimeMetrics?.AddEncodeSkipped(presentation.SlotCount);
            return accepted;
        }
    }

    bool IProgramFrameReservationOwner.SharesProgramFrames => true;

    /// <summary>
    /// Queues a reference to a shared lease instead of a private copy. The reservation's own buffer
    /// is returned unused. The lease gains a reference before TryAdd and loses it again if the item
    /// is rejected, so the queue item owns exactly one reference.
    /// </summary>
    bool IProgramFrameReservationOwner.CommitSharedProgramFrame(long token, ProgramFrameLease frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        lock (_videoAdmissionGate)
        {
            if (!_programReservation.Matches(token)) return false;
            if (_programReservation.IsNative)
                throw new InvalidOperationException("A native program reservation commits its encoder frame through the GPU input.");
            if (frame.Length != _programReservation.Length)
                throw new ArgumentException("The shared frame does not match the reserved packed frame size.", nameof(frame));
            BlockingCollection<VideoFrameItem> queue = (BlockingCollection<VideoFrameItem>)_programReservation.Epoch;
            bool isNv12 = _programReservation.IsNv12;
            long captureTimestampNs = _programReservation.CaptureTimestampNs;
            OutputFrameSpan presentation = _programReservation.Presentation;
            byte[]? raw = _programReservation.Close();
            if (raw is not null) VideoFramePool.Return(raw);
            bool acceptEpoch = _isRecording && ReferenceEquals(queue, _videoEncodeQueue);
            bool accepted = false;
            if (acceptEpoch && !queue.IsAddingCompleted)
            {
                frame.AddRef();
                try { accepted = queue.TryAdd(new VideoFrameItem(frame, captureTimestampNs, isNv12, presentation), 0); }
                finally { if (!accepted) frame.Release(); }
            }
            if (acceptEpoch) PublishVideoQueueDepth(queue.Count);
            if (!accepted) _runtimeMetrics?.AddEncodeSkipped(presentation.SlotCount);
            return accepted;
        }
    }

    /// <summary>
    /// Returns the reserved buffer to the pool and counts the presentation's slots as skipped; a
    /// stale token is ignored.
    /// </summary>
    void IProgramFrameReservationOwner.CancelReservedProgramFrame(long token)
    {
        lock (_videoAdmissionGate)
        {
            if (!_programReservation.Matches(token)) return;
            OutputFrameSpan presentation = _programReservation.Presentation;
            byte[]? frameData = _programReservation.Close();
            if (frameData is not null) VideoFramePool.Return(frameData);
            OutputRuntimeMetricsSession? runtimeMetrics = _runtimeMetrics;
            if (runtimeMetrics is null) return;
            runtimeMetrics.AddEncodeSkipped(presentation.SlotCount);
        }
    }

    /// <summary>
    /// One queued unit of work: a raw CPU frame without a presentation, a CPU program frame, a
    /// shared lease whose Buffer is Data, or a native GPU frame with empty Data. Presentation being
    /// set routes the item to EncodeProgramFrame.
    /// </summary>
    protected readonly struct VideoFrameItem
    {
        public readonly byte[] Data;
        public readonly double CaptureTimeSec;    // Seconds - kept for compatibility, derived from ts_ns
        public readonly long   CaptureTimestampNs; // Dedicated producer stamp in nanoseconds
        public readonly bool   IsNv12;            // true - Data contains NV12 (Y+UV), false - BGRA
        public readonly bool   IsGpuFrame;        // true - Data is empty, the frame lives on the GPU
        public readonly OutputFrameSpan? Presentation;
        internal readonly OwnedAvFrame? NativeFrame;
        internal readonly ProgramFrameLease? SharedFrame;

        internal VideoFrameItem(OwnedAvFrame frame, long captureTimestampNs, OutputFrameSpan presentation)
            : this(Array.Empty<byte>(), captureTimestampNs, true, true, presentation)
        {
            NativeFrame = frame;
        }

        internal VideoFrameItem(ProgramFrameLease frame, long captureTimestampNs, bool isNv12,
            OutputFrameSpan presentation)
            : this(frame.Buffer, captureTimestampNs, isNv12, false, presentation)
        {
            SharedFrame = frame;
        }

        /// <summary>
        /// Converts seconds to nanoseconds with an overflow check; for example, 1.5 seconds becomes
        /// 1,500,000,000 ns.
        /// </summary>
        public VideoFrameItem(byte[] data, double captureTimeSec, bool isNv12 = false, bool isGpuFrame = false)
        {
            Data            = data;
            CaptureTimeSec  = captureTimeSec;
            CaptureTimestampNs = checked((long)(captureTimeSec * 1_000_000_000.0));
            IsNv12          = isNv12;
            IsGpuFrame      = isGpuFrame;
            Presentation    = null;
        }

        public VideoFrameItem(
            byte[] data,
            long captureTimestampNs,
            bool isNv12 = false,
            bool isGpuFrame = false,
            OutputFrameSpan? presentation = null)
        {
            Data               = data;
            // Seconds are derived from the nanosecond stamp, so both fields describe the same
            // instant.
            CaptureTimeSec     = captureTimestampNs / 1_000_000_000.0;
            CaptureTimestampNs = captureTimestampNs;
            IsNv12             = isNv12;
            IsGpuFrame         = isGpuFrame;
            Presentation       = presentation;
        }
    }

    /// <summary>
    /// A shared lease is released instead of pooled, because its Buffer belongs to the lease. GPU
    /// items and empty arrays have no pooled storage to return.
    /// </summary>
    protected void ReleaseFramePixels(in VideoFrameItem item)
    {
        ProgramFrameLease? frameLease = item.SharedFrame;
        if (frameLease is not null)
        {
            frameLease.Release();
            return;
        }
        if (!item.IsGpuFrame && item.Data.Length is not 0)
            VideoFramePool.Return(item.Data);
    }

    // -----------------------------------------------------------------------
    // Video encoding thread
    // -----------------------------------------------------------------------

    private void StartVideoEncoding()
    {
        Volatile.Write(ref _videoQueueHighWatermark, 0);
        _videoEncodeQueue   = new BlockingCollection<VideoFrameItem>(8);
        PublishVideoQueueDepth(0);
        _videoEncodeThread  = new Thread(VideoEncodeLoop)
        {
            Name = "CallaVia-VideoEncoder",
            IsBackground = true,
            Priority = ThreadPriority.AboveNormal
        };
        _videoEncodeThread.Start();
    }

    /// <summary>
    /// Consumes the queue until adding completes or a failure stops it. Program items are encoded
    /// on their presentation grid. Raw items are skipped for a short startup prefix, timed relative
    /// to the first kept frame, and routed to the GPU, hardware NV12 or software encode path.
    /// </summary>
    private void VideoEncodeLoop()
    {
        // A bounded prefix of raw frames is skipped once per recording session;
        // the first kept frame anchors the capture timeline.
        int skipped = 0;
        long firstCaptureTimestampNs = 0;
        try
        {
            foreach (var item in _videoEncodeQueue!.GetConsumingEnumerable())
            {
                // Resets the count of slots accepted for this item, so failure accounting covers
                // only the current item.
                _currentVideoItemAcceptedFrames = 0;
                try
                {
                    PublishVideoQueueDepth(_videoEncodeQueue.Count);
                    // After a write error the loop stops consuming. Items still queued are
                    // released and counted by CompleteVideoDrain.
                    if (_writeError)
                    {
                        _runtimeMetrics?.AddEncodeSkipped(item.Presentation?.SlotCount ?? 1);
                        break;
                    }
                    if (item.Presentation is { } presentation)
                    {
                        // The native frame must be ready before the write lock is taken.
                        item.NativeFrame?.WaitUntilReady();
                        lock (_writeLock)
                        {
                            EncodeProgramFrame(item.Data, presentation, item.IsNv12, item.NativeFrame);
                        }
                        continue;
                    }
                    // Discard a bounded startup prefix of CPU frames; once the
                    // prefix has been skipped every later frame is encoded.
                    if (skipped < SkipInitialFrames && !item.IsGpuFrame)
                    {
                        skipped++;
                        _runtimeMetrics?.AddEncodeSkipped(1);
                        continue;
                    }
                    // Example: two frames are skipped, the third sets the origin and moves the
                    // counter to 3, so its time is 0 and a frame 33,333,333 ns later is at about
                    // 0.0333 s.
                    if (skipped == SkipInitialFrames)
                    {
                        firstCaptureTimestampNs = item.CaptureTimestampNs;
                        skipped++;
                    }

                    double captureTimeSec = (item.CaptureTimestampNs - firstCaptureTimestampNs)
                                            / 1_000_000_000.0;
                    lock (_writeLock)
                    {
                        Volatile.Write(ref _currentVideoTimelineOriginNs, item.CaptureTimestampNs);
                        if (item.IsGpuFrame)
                        {
                            // GPU-frame path: the subclass encoder bridge consumes the frame.
                            EncodeGpuFrame(item, captureTimeSec);
                        }
                        else if (UseHwFrames && item.IsNv12)
                        {
                            // HW path: NV12 data -> HW device
                            EncodeHwNv12Frame(item.Data, captureTimeSec);
                        }
                        else
                        {
                            EncodeAndWriteFrame(item.Data, captureTimeSec, item.IsNv12);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Counts only the slots not yet accepted; for example, a three-slot
                    // presentation that failed after one accepted slot adds 2 to the skip count.
                    long unaccepted = (item.Presentation?.SlotCount ?? 1) - _currentVideoItemAcceptedFrames;
                    if (unaccepted > 0) _runtimeMetrics?.AddEncodeSkipped(unaccepted);
                    ReportTerminalFailure(ex);
                    break;
                }
                finally
                {
                    // Runs for every dequeued item, including the one that triggered the break, so
                    // no pooled buffer, lease or native frame is leaked.
                    ReleaseFramePixels(item);
                    item.NativeFrame?.Dispose();
                }
            }
        }
        catch (Exception ex)
        {
            ReportTerminalFailure(ex);
        }
    }

    /// <summary>
    /// The first caller becomes the drain owner. It completes adding under the admission gate so no
    /// producer can enqueue again, records its thread id, and then joins the worker and drains
    /// outside the gate. Later callers wait on the same drain task, and every failure is reported.
    /// </summary>
    private void StopVideoEncoding()
    {
        AssertCanWaitForTerminalVideo(waitForStart: false);
        ExceptionDispatchInfo? failure = null;
        Task drainTask;
        TaskCompletionSource? ownedDrainCompletion = null;
        BlockingCollection<VideoFrameItem>? queue = null;
        Thread? worker = null;
        lock (_videoAdmissionGate)
        {
            if (_videoDrainTask is not null)
            {
                drainTask = _videoDrainTask;
            }
            else
            {
                ownedDrainCompletion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                drainTask = _videoDrainTask = ownedDrainCompletion.Task;
                Volatile.Write(ref _videoDrainOwnerThreadId, Environment.CurrentManagedThreadId);
                queue = _videoEncodeQueue;
                worker = _videoEncodeThread;
                try { queue?.CompleteAdding(); }
                catch (Exception ex) { failure = ExceptionDispatchInfo.Capture(ex); }
            }
        }

        if (ownedDrainCompletion is not null)
        {
            try
            {
                CompleteVideoDrain(queue, worker, failure);
            }
            catch (Exception ex)
            {
                failure = LatchTerminalFailure(ex);
                _writeError = true;
            }
            finally
            {
                Volatile.Write(ref _videoDrainOwnerThreadId, 0);
                if (failure is null) ownedDrainCompletion.TrySetResult();
                else ownedDrainCompletion.TrySetException(failure.SourceException);
            }
            if (failure is not null) PublishTerminalFailureOnce();
        }

        ExceptionDispatchInfo? joinObserverFailure = null;
        // The hook runs only for a caller that did not start the drain and must still wait.
        if (ownedDrainCompletion is null && !drainTask.IsCompleted)
        {
            try { _videoDrainJoinEnteredForTesting?.Invoke(); }
            catch (Exception ex) { joinObserverFailure = ExceptionDispatchInfo.Capture(ex); }
        }
        try
        {
            WaitForTerminalVideoTask(drainTask);
            joinObserverFailure?.Throw();
        }
        catch (Exception ex)
        {
            ReportTerminalFailure(ex);
            throw;
        }
    }

    /// <summary>
    /// Waits for the task while absorbing thread interrupts. The caller never returns before the
    /// task has finished; the first interrupt is then rethrown, and a fault in the task propagates
    /// through GetResult.
    /// </summary>
    private void WaitForTerminalVideoTask(Task task)
    {
        ExceptionDispatchInfo? secondaryInterrupt = null;
        while (true)
        {
            try
            {
                if (!task.IsCompleted) _terminalVideoTaskWaitEnteredForTesting?.Invoke();
                task.GetAwaiter().GetResult();
                break;
            }
            catch (ThreadInterruptedException interrupt) when (!task.IsCompleted)
            {
                // The owned TCS task is the one-shot barrier. Preserve the
                // first interruption, but never escape before the task itself
                // has joined and published Completed, Faulted, or Canceled.
                secondaryInterrupt ??= ExceptionDispatchInfo.Capture(interrupt);
                try { _videoDrainWaitInterruptedForTesting?.Invoke(); }
                catch (Exception ex)
                {
                    DiagnosticsLogger.Error(
                        nameof(AvcodecRecordingOutputBase),
                        $"Secondary terminal-wait observer failure: {ex}");
                }
            }
        }
        secondaryInterrupt?.Throw();
    }

    /// <summary>
    /// Joins the worker until it is dead, even across interrupts, clears the queue and thread
    /// fields under the gate, releases every item still queued and counts its slots as skipped,
    /// disposes the queue, and rethrows the first failure.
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
                // This is a lifecycle diagnostic, not a hang policy. A native
                // FFmpeg encode call can legitimately run longer than the
                // diagnostic timeout; abandoning it would let the caller flush
                // and free encoder contexts underneath it.
                if (!worker.Join(VideoWorkerJoinDiagnosticTimeout))
                {
                    DiagnosticsLogger.Warn(
                        nameof(AvcodecRecordingOutputBase),
                        "VideoEncodeLoop did not terminate within the diagnostic timeout; waiting for terminal join before disposing FFmpeg state.");
                }
            }
            catch (Exception ex)
            {
                failure ??= ExceptionDispatchInfo.Capture(ex);
            }
            // Cancellation is not permission to release frame pools or FFmpeg
            // state. Keep joining until the worker has terminated.
            while (worker.IsAlive)
            {
                try { worker.Join(); }
                catch (ThreadInterruptedException ex)
                {
                    failure ??= ExceptionDispatchInfo.Capture(ex);
                }
            }
        }

        lock (_videoAdmissionGate)
        {
            Volatile.Write(ref _videoEncodeThread, null);
            _videoEncodeQueue = null;
        }
        if (queue is not null)
        {
            try
            {
                var skipped = 0L;
                while (queue.TryTake(out VideoFrameItem item))
                {
                    // Summed with an overflow check. A raw item counts as one slot.
                    skipped = checked(skipped + (item.Presentation?.SlotCount ?? 1));
                    try
                    {
                        ReleaseFramePixels(item);
                        item.NativeFrame?.Dispose();
                    }
                    catch (Exception ex)
                    {
                        failure ??= ExceptionDispatchInfo.Capture(ex);
                    }
                }
                if (skipped > 0) _runtimeMetrics?.AddEncodeSkipped(skipped);
                PublishVideoQueueDepth(0);
            }
            catch (Exception ex)
            {
                failure ??= ExceptionDispatchInfo.Capture(ex);
            }
            finally
            {
                try { queue.Dispose(); }
                catch (Exception ex) { failure ??= ExceptionDispatchInfo.Capture(ex); }
            }
        }
        failure?.Throw();
    }

    /// <summary>
    /// Raises the high watermark with a compare-exchange loop. From a watermark of 5, depth 7
    /// raises it to 7, while depth 3 leaves it at 5 and reports (3, 5).
    /// </summary>
    private void PublishVideoQueueDepth(int depth)
    {
        int observed = Volatile.Read(ref _videoQueueHighWatermark);
        while (depth > observed)
        {
            int updated = Interlocked.CompareExchange(
                ref _videoQueueHighWatermark, depth, observed);
            if (updated == observed)
            {
                observed = depth;
                break;
            }
            observed = updated;
        }
        _runtimeMetrics?.SetQueueDepth(OutputRuntimeQueueKind.Video, depth, observed);
    }

    // -----------------------------------------------------------------------
    // QC: Complete encode path with PTS tracking + error classification
    // -----------------------------------------------------------------------

    private static readonly AVRational NsTimeBase = new() { num = 1, den = 1_000_000_000 };

    /// <summary>
    /// Converts and uploads the frame, then assigns a PTS. At 60 fps or less the PTS is
    /// frameCount-1, so 0, 1, 2 regardless of capture time. Above 60 fps it is captureTime*rate, so
    /// 0.5 s at 120 fps gives 60. A value not above the last PTS is bumped by one.
    /// </summary>
    protected void EncodeAndWriteFrame(
        byte[] frameData,
        double captureTimeSec,
        bool isNv12 = false)
    {
        PrepareSoftwareFrame(frameData, isNv12);

        AVFrame* frameToSend = PrepareEncoderFrame();

        _frameCount++;

        // QC: PTS tracking - ensure monotonically increasing
        long newPts = _frameRate <= 60 ? _frameCount - 1
                                       : (long)(captureTimeSec * _frameRate);
        // The first frame keeps its PTS even when it is 0, because there is no predecessor to
        // exceed.
        if (newPts <= _videoPtsCounter && _frameCount > 1)
            newPts = _videoPtsCounter + 1;
        _videoPtsCounter = newPts;
        frameToSend->pts = newPts;
        frameToSend->duration = 1;

        // The IO machine sends the frame, calls _reportFrameAccepted when it is accepted, and
        // calls _publishCurrentVideoPacket for each packet it receives.
        AvcodecVideoIoMachine.SendFrame(
            _videoCodecCtx, frameToSend, _videoPacket, _publishCurrentVideoPacket, _reportFrameAccepted);
    }

    // -----------------------------------------------------------------------
    // Program-backend frame encoding
    // -----------------------------------------------------------------------

    private void EncodeProgramFrame(byte[] frameData, OutputFrameSpan presentation, bool isNv12,
        OwnedAvFrame? nativeFrame = null)
    {
        if (presentation.SlotCount <= 0 || presentation.RateNumerator != _frameRate ||
            presentation.RateDenominator != 1)
            throw new InvalidOperationException("A nonempty presentation on the configured output grid is required.");

        // A native program frame is sent as-is; CPU frames are converted and
        // uploaded here.
        AVFrame* frameToSend;
        if (nativeFrame is { } nativeSlot)
        {
            frameToSend = nativeSlot.Frame;
            ValidateProgramGpuFrame(frameToSend);
        }
        else
        {
            PrepareSoftwareFrame(frameData, isNv12);
            frameToSend = PrepareEncoderFrame();
        }

        // Bind capture to the packet immediately before submitting any of its
        // presentation slots. Subscribers must see the original timeline origin
        // as soon as those slots can become readable.
        Volatile.Write(ref _currentVideoTimelineOriginNs, presentation.EpochTimestampNs);
        for (long slot = presentation.FirstSlot; slot < presentation.EndSlot; slot++)
        {
            // Once any frame has been sent, each slot must exceed the last PTS. After PTS 12, a
            // presentation starting at 12 throws instead of being renumbered.
            if (slot < 0 || (_frameCount > 0 && slot <= _videoPtsCounter))
                throw new InvalidOperationException(
                    "Program presentation PTS must increase strictly without renumbering.");
            frameToSend->pts = slot;
            frameToSend->duration = 1;
            AvcodecVideoIoMachine.SendFrame(
                _videoCodecCtx, frameToSend, _videoPacket, _publishCurrentVideoPacket, _reportFrameAccepted);
            _videoPtsCounter = slot;
            Interlocked.Increment(ref _frameCount);
        }
    }

    /// <summary>
    /// Software encoders take _videoFrame directly. Hardware encoders receive a copy uploaded into
    /// _hwFrame.
    /// </summary>
    private AVFrame* PrepareEncoderFrame()
    {
        if (!UseHwFrames)
            return _videoFrame;

        // Upload NV12 frame to HW device
        HardwareFrameUpload.Upload(_hwFramesCtx, _videoFrame, _hwFrame);

        return _hwFrame;
    }

    /// <summary>
    /// Checks that the frame and the converter needed for this input exist and that the buffer is
    /// long enough. It then makes the frame writable, because the encoder may still hold the
    /// previous buffer, and either converts or copies the pixels.
    /// </summary>
    private void PrepareSoftwareFrame(byte[] frameData, bool isNv12)
    {
        if (_videoFrame == null || (!isNv12 && _swsCtx == null) ||
            (isNv12 && _softwarePixelFormat != AVPixelFormat.AV_PIX_FMT_NV12 && _nv12ToOutputSws == null))
            throw new InvalidOperationException("The software video frame and its pixel converter must be initialized.");

        // NV12 input is either converted to the encoder's software pixel
        // format or copied as-is when the encoder consumes NV12; BGRA input is
        // converted with swscale.
        int expectedLength = isNv12 ? checked(_width * _height * 3) / 2
                                    : checked(_width * _height * 4);
        if (frameData.Length < expectedLength)
            throw new ArgumentException("The input buffer does not contain the configured video frame.", nameof(frameData));
        CheckError(ffmpeg.av_frame_make_writable(_videoFrame), "av_frame_make_writable(video)");
        if (isNv12 && _softwarePixelFormat != AVPixelFormat.AV_PIX_FMT_NV12 && _nv12ToOutputSws != null)
        {
            // Convert packed NV12 to the encoder's software pixel format.
            fixed (byte* nv12Ptr = frameData)
            {
                var srcPtrs = new byte_ptrArray4();
                srcPtrs[0] = nv12Ptr;
                // The interleaved UV plane starts right after the Y plane, 2,073,600 bytes in for
                // 1920 by 1080. Both strides equal the width.
                srcPtrs[1] = nv12Ptr + _width * _height;
                var srcStrides = new int_array4();
                srcStrides[0] = _width;
                srcStrides[1] = _width;

                CheckError(ffmpeg.sws_scale(_nv12ToOutputSws,
                           srcPtrs, srcStrides, 0, _height,
                           _videoFrame->data, _videoFrame->linesize),
                           "sws_scale(NV12)");
            }
        }
        else if (isNv12)
        {
            // The encoder consumes NV12: copy the packed planes into the frame's strides.
            PackedNv12FrameCopier.Copy(frameData, _width, _height,
                _videoFrame->data[0], _videoFrame->linesize[0],
                _videoFrame->data[1], _videoFrame->linesize[1]);
        }
        else
        {
            fixed (byte* srcPtr = frameData)
            {
                var srcPtrs = new byte_ptrArray4();
                srcPtrs[0] = srcPtr;

                var srcStrides = new int_array4();
                // Packed BGRA rows are width*4 bytes with no padding.
                srcStrides[0] = _width * 4;

                CheckError(ffmpeg.sws_scale(_swsCtx,
                           srcPtrs, srcStrides, 0, _height,
                           _videoFrame->data, _videoFrame->linesize),
                           "sws_scale(BGRA)");
            }
        }
    }

    /// <summary>
    /// Slots of the current queue item already accepted by the encoder. The encode loop resets it
    /// for every item.
    /// </summary>
    private long _currentVideoItemAcceptedFrames;

    /// <summary>
    /// Reports a frame accepted by the portable AVCodec encode machine.
    /// </summary>
    private void ReportFrameAccepted()
    {
        _currentVideoItemAcceptedFrames++;
        ReportFrameAccepted(
            Volatile.Read(ref _currentVideoTimelineOriginNs));
    }

    /// <summary>
    /// Records one accepted frame and emits the first qualifying capture stamp
    /// to pending audio encoders.
    /// </summary>
    internal void ReportFrameAccepted(long timelineOriginNs)
    {
        _runtimeMetrics?.ReportEncoded();
        PublishVideoStartTimestamp(timelineOriginNs);
    }

    /// <summary>
    /// Negative stamps throw. The compare-exchange lets exactly one caller send the stamp to each
    /// wired audio track.
    /// </summary>
    private void PublishVideoStartTimestamp(long captureTimestampNs)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(captureTimestampNs);
        if (Interlocked.CompareExchange(ref _videoStartTimestampPublished, 1, 0) != 0) return;

        int trackCount = _audioTrackCount;
        for (int trackIndex = 0; trackIndex < trackCount; trackIndex++)
        {
            _externalAudioEncoders[trackIndex]?.SetVideoStartTimestamp(captureTimestampNs);
        }
    }

    /// <summary>
    /// Rescales packet times from the codec time base to the stream time base, because the muxer
    /// may change the stream's base during header write. It drains audio after every video packet
    /// so both are interleaved under the write lock, and unreferences the packet in finally so it
    /// can be reused.
    /// </summary>
    private void PublishCurrentVideoPacket()
    {
        try
        {
            ffmpeg.av_packet_rescale_ts(_videoPacket, _videoCodecCtx->time_base, _videoStream->time_base);
            _videoPacket->stream_index = _videoStream->index;
            int result = ObserveMuxWriteResult(ffmpeg.av_interleaved_write_frame(_formatCtx, _videoPacket));
            ObserveRecordingWriteResult(result, "av_interleaved_write_frame(video)");
            if (result >= 0 && !_firstVideoPacketWritten)
            {
                _firstVideoPacketWritten = true;
            }
            if (HasAnyAudioEncoder)
                DrainExternalAudioPackets();
        }
        finally
        {
            ffmpeg.av_packet_unref(_videoPacket);
        }
    }

    // -----------------------------------------------------------------------
    // External audio packet draining (RecorderSession-side encoder wiring)
    // -----------------------------------------------------------------------

    /// <summary>
    /// Pulls encoded audio packets from the externally-owned <see cref="AvcodecAudioEncoder"/>,
    /// rescales them to the audio stream's time_base, and writes them via
    /// av_interleaved_write_frame - same lock used for video writes so the
    /// muxer sees a single ordered byte stream regardless of encoder mix.
    /// </summary>
    protected void DrainExternalAudioPackets()
    {
        for (int t = 0; t < _audioTrackCount; t++)
        {
            var encoder = _externalAudioEncoders[t];
            var stream = (AVStream*)_audioStreamPtrs[t];
            var packet = (AVPacket*)_audioPacketPtrs[t];
            if (encoder == null || stream == null || packet == null) continue;
            while (encoder.TryGetPacket(out var enc))
            {
                var pts = enc.PtsNs;
                var dts = enc.DtsNs;
                var dur = enc.DurationNs;
                packet->pts = ffmpeg.av_rescale_q(pts, NsTimeBase, stream->time_base);
                packet->dts = ffmpeg.av_rescale_q(dts, NsTimeBase, stream->time_base);
                packet->duration = ffmpeg.av_rescale_q(dur, NsTimeBase, stream->time_base);
                packet->stream_index = stream->index;
                packet->flags = enc.IsKeyFrame ? ffmpeg.AV_PKT_FLAG_KEY : 0;
                try
                {
                    AudioPacketSideDataBridge.CopyToNative(enc, packet);
                    // The packet is not reference-counted, so av_interleaved_write_frame copies
                    // the data before the pinned array is released.
                    fixed (byte* dataPtr = enc.Data)
                    {
                        packet->data = dataPtr;
                        packet->size = enc.DataLength;
                        int result = ObserveMuxWriteResult(ffmpeg.av_interleaved_write_frame(_formatCtx, packet));
                        ObserveRecordingWriteResult(result, $"av_interleaved_write_frame(audio track {t})");
                    }
                }
                finally
                {
                    packet->data = null;
                    packet->size = 0;
                    ffmpeg.av_packet_free_side_data(packet);
                    if (enc.IsPooled) ArrayPool<byte>.Shared.Return(enc.Data);
                }
            }
        }
    }

    /// <summary>
    /// RecorderSession helper: returns true when ANY audio encoder is wired
    /// (not just slot 0), so post-encode packet draining covers multi-track
    /// recordings.
    /// </summary>
    protected bool HasAnyAudioEncoder
    {
        get
        {
            for (int i = 0; i < _externalAudioEncoders.Length; i++)
            {
                if (_externalAudioEncoders[i] is not null) return true;
            }
            return false;
        }
    }

    // -----------------------------------------------------------------------
    // StopAsync
    // -----------------------------------------------------------------------

    /// <summary>Runs native finalization without waiting for StopAsync's own caller thread.</summary>
    private void CompleteTerminalStopAfterStart(Task? startTask, TaskCompletionSource<object?> completion)
    {
        if (startTask is not null && !startTask.IsCompleted)
        {
            startTask.ContinueWith(
                completedStart => CompleteTerminalStopAfterStart(completedStart, completion),
                CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            return;
        }

        try { startTask?.GetAwaiter().GetResult(); }
        catch (Exception ex)
        {
            LatchTerminalFailure(ex);
            CompleteTerminalOutcome(completion, publishCompletion: false);
            return;
        }
        CompleteTerminalStop(completion);
    }

    /// <summary>
    /// StopCore failures are latched rather than thrown, so the outcome is always completed.
    /// </summary>
    private void CompleteTerminalStop(TaskCompletionSource<object?> completion)
    {
        try { StopCore(); }
        catch (Exception ex) { LatchTerminalFailure(ex); }
        CompleteTerminalOutcome(completion, publishCompletion: true);
    }

    /// <summary>
    /// Raises the failure event before the stop task completes. The task is completed under the
    /// lifecycle lock; RecordingCompleted handlers are captured beforehand and invoked afterwards,
    /// only on success.
    /// </summary>
    private void CompleteTerminalOutcome(
        TaskCompletionSource<object?> completion,
        bool publishCompletion)
    {
        ExceptionDispatchInfo? failure = Volatile.Read(ref _terminalFailure);
        string completedPath = _outputPath;
        Action<string>? handlers = publishCompletion && failure is null
            ? RecordingCompleted
            : null;
        // Publish the failure event before making StopAsync incomplete. A
        // disposer domain or awaiter must see the causal fault before it can
        // join, roll back, and dispose the output.
        if (failure is not null) PublishTerminalFailureOnce();
        lock (_lifecycleGate)
        {
            if (failure is not null) completion.TrySetException(failure.SourceException);
            else completion.TrySetResult(null);
        }
        if (failure is not null) return;
        NotifyRecordingCompleted(completedPath, handlers);
    }

    /// <summary>
    /// Clears _isRecording first so producers stop. A write error with no latched failure is
    /// converted into one so the artifact is rolled back. Flush, audio drain and trailer run only
    /// without a write error, IO close always runs, native cleanup runs in finally, and the staging
    /// file is published only if nothing failed.
    /// </summary>
    private void StopCore()
    {
        _isRecording = false;
        if (_writeError && Volatile.Read(ref _terminalFailure) is null)
            ReportTerminalFailure(new InvalidOperationException(
                "Recording write failed before terminal finalization."));

        // Every lifecycle phase is reached after an earlier phase throws.
        // Retained files never become public on worker, flush, trailer,
        // close, cleanup, publication, or rollback failure.
        try
        {
            RunTerminalPhase(StopVideoEncoding, "video-worker stop");
            lock (_writeLock)
            {
                if (!_writeError)
                {
                    RunTerminalPhase(FlushEncoder, "video encoder flush");
                    RunTerminalPhase(
                        () => { if (HasAnyAudioEncoder) DrainExternalAudioPackets(); },
                        "audio packet drain");
                    RunTerminalPhase(() =>
                    {
                        if (_headerWritten && _formatCtx != null)
                            CheckError(WriteTrailer(), "av_write_trailer");
                    }, "trailer write");
                }
                RunTerminalPhase(
                    () => CheckError(CloseOutputIo(), "avio_closep"),
                    "output IO close");
            }
        }
        finally
        {
            RunTerminalPhase(CleanupOnce, "native cleanup");
        }

        if (Volatile.Read(ref _terminalFailure) is null && !_writeError)
            RunTerminalPhase(PublishRecordingArtifact, "artifact publication");
        if (Volatile.Read(ref _terminalFailure) is not null || _writeError)
            RunTerminalPhase(RollbackRecordingArtifact, "artifact rollback");
        // Rethrows the first latched failure, so the stop task faults with the original cause.
        Volatile.Read(ref _terminalFailure)?.Throw();
    }

    /// <summary>
    /// Logs and latches a phase failure instead of throwing, so every later phase still runs.
    /// </summary>
    private void RunTerminalPhase(Action phaseAction, string phase)
    {
        try { phaseAction(); }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error(
                nameof(AvcodecRecordingOutputBase),
                $"Terminal failure during {phase}: {ex}");
            ReportTerminalFailure(ex);
        }
    }

    private void ReportTerminalFailure(Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        LatchTerminalFailure(failure);
        _writeError = true;
        PublishTerminalFailureOnce();
    }

    /// <summary>
    /// Returns the winning capture. When two threads fail, the second receives the first thread's
    /// exception.
    /// </summary>
    private ExceptionDispatchInfo LatchTerminalFailure(Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        var captured = ExceptionDispatchInfo.Capture(failure);
        return Interlocked.CompareExchange(ref _terminalFailure, captured, null) ?? captured;
    }

    /// <summary>
    /// Informs the lifecycle handler first, then raises RecordingError at most once, on a pool
    /// thread.
    /// </summary>
    private void PublishTerminalFailureOnce()
    {
        ExceptionDispatchInfo? terminalFailure = Volatile.Read(ref _terminalFailure);
        if (terminalFailure is null) return;
        PublishTerminalLifecycleIfReady(terminalFailure, "terminal failure");
        if (Interlocked.CompareExchange(ref _terminalFailureReported, 1, 0) != 0) return;

        Action<Exception>? handlers = RecordingError;
        // Run observers through a detached continuation without the ambient
        // execution context and off the failed worker thread.
        QueueDetachedCallback(() => NotifyRecordingError(terminalFailure.SourceException, handlers));
    }

    private void PublishTerminalLifecycleIfReady(ExceptionDispatchInfo? terminalFailure, string phase)
    {
        if (terminalFailure is null) return;
        Action<Exception>? handler = Volatile.Read(ref _terminalFailureHandler);
        if (handler is null ||
            Interlocked.CompareExchange(ref _terminalLifecycleFailureReported, 1, 0) != 0) return;

        QueueDetachedCallback(() => NotifyTerminalLifecycleFailure(
            terminalFailure.SourceException, handler, phase));
    }

    /// <summary>
    /// Suppresses execution-context flow while queueing, so the callback does not inherit
    /// AsyncLocal state such as the dispose scope chain. Undo restores flow on the calling thread.
    /// </summary>
    private static void QueueDetachedCallback(Action callback)
    {
        ArgumentNullException.ThrowIfNull(callback);
        if (ExecutionContext.IsFlowSuppressed())
        {
            Task.Run(callback);
            return;
        }

        AsyncFlowControl flowControl = ExecutionContext.SuppressFlow();
        try { Task.Run(callback); }
        finally { flowControl.Undo(); }
    }

    /// <summary>
    /// Runs the callback synchronously with flow suppressed, so async work it starts does not
    /// capture the ambient context.
    /// </summary>
    private static void InvokeExternalCallback(Action callback, string owner)
    {
        ArgumentNullException.ThrowIfNull(callback);
        if (ExecutionContext.IsFlowSuppressed())
        {
            callback();
            return;
        }

        AsyncFlowControl flowControl = ExecutionContext.SuppressFlow();
        try { callback(); }
        finally { flowControl.Undo(); }
    }

    /// <summary>
    /// Invokes each subscriber separately; one that throws is logged and the rest still run.
    /// </summary>
    private void NotifyRecordingError(Exception failure, Action<Exception>? handlers)
    {
        ArgumentNullException.ThrowIfNull(failure);
        if (handlers is null) return;
        foreach (Delegate invocation in handlers.GetInvocationList())
        {
            // Each observer is a distinct delegate. Resolve the compatibility
            // event's static target type explicitly rather than inferring an
            // anonymous type from the invocation-list element.
            var handler = (Action<Exception>)invocation;
            try
            {
                InvokeExternalCallback(
                    () => handler(failure),
                    nameof(RecordingError));
            }
            catch (Exception observerEx)
            {
                DiagnosticsLogger.Error(nameof(AvcodecRecordingOutputBase),
                    $"RecordingError observer failed: {observerEx}");
            }
        }
    }

    /// <summary>
    /// A throwing handler is logged, so the detached task never faults.
    /// </summary>
    private static void NotifyTerminalLifecycleFailure(Exception failure, Action<Exception> handler, string phase)
    {
        ArgumentNullException.ThrowIfNull(failure);
        ArgumentNullException.ThrowIfNull(handler);
        try
        {
            InvokeExternalCallback(
                () => handler(failure),
                "TerminalFailureHandler");
        }
        catch (Exception handlerEx)
        {
            DiagnosticsLogger.Error(nameof(AvcodecRecordingOutputBase),
                $"Terminal lifecycle handler failed during {phase}: {handlerEx}");
        }
    }

    private void NotifyRecordingCompleted(string completedPath, Action<string>? handlers)
    {
        if (handlers is null) return;
        foreach (Delegate invocation in handlers.GetInvocationList())
        {
            var handler = (Action<string>)invocation;
            try
            {
                InvokeExternalCallback(
                    () => handler(completedPath),
                    nameof(RecordingCompleted));
            }
            catch (Exception ex)
            {
                DiagnosticsLogger.Error(
                    nameof(AvcodecRecordingOutputBase),
                    $"RecordingCompleted observer failed: {ex}");
            }
        }
    }

    /// <summary>
    /// Every test setter below rejects null with ArgumentNullException.
    /// </summary>
    internal void SetWriteTrailerOverrideForTesting(Func<int> writeTrailer)
    {
        _writeTrailerOverride = writeTrailer ??
            throw new ArgumentNullException(nameof(writeTrailer));
    }

    internal void SetDisposeJoinEnteredHandlerForTesting(Action handler)
    {
        _disposeJoinEnteredForTesting = handler ??
            throw new ArgumentNullException(nameof(handler));
    }

    internal void SetVideoDrainJoinEnteredHandlerForTesting(Action handler)
    {
        _videoDrainJoinEnteredForTesting = handler ??
            throw new ArgumentNullException(nameof(handler));
    }

    internal void SetVideoDrainWaitInterruptedHandlerForTesting(Action handler)
    {
        _videoDrainWaitInterruptedForTesting = handler ??
            throw new ArgumentNullException(nameof(handler));
    }

    internal void SetTerminalVideoTaskWaitEnteredHandlerForTesting(Action handler)
    {
        _terminalVideoTaskWaitEnteredForTesting = handler ??
            throw new ArgumentNullException(nameof(handler));
    }

    /// <summary>
    /// Uses the override when one is set, otherwise av_write_trailer on the current context.
    /// </summary>
    private int WriteTrailer()
    {
        Func<int>? writeTrailer = Volatile.Read(ref _writeTrailerOverride);
        return writeTrailer?.Invoke() ?? ffmpeg.av_write_trailer(_formatCtx);
    }

    /// <summary>
    /// Puts the output into the Pending state with sibling paths but no retained handle, so
    /// publication and rollback take the plain file-move and file-delete paths.
    /// </summary>
    internal void SetRecordingArtifactForTesting(
        string finalPath,
        string stagingPath,
        Func<int> closeOutputIo)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(finalPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(stagingPath);
        ArgumentNullException.ThrowIfNull(closeOutputIo);
        if (_recordingArtifactState != RecordingArtifactState.None)
            throw new InvalidOperationException("Recording output already owns an artifact.");
        string normalizedFinal = Path.GetFullPath(finalPath);
        string normalizedStaging = Path.GetFullPath(stagingPath);
        EnsureSiblingArtifactPaths(normalizedFinal, normalizedStaging);
        _outputPath = normalizedFinal;
        _stagingOutputPath = normalizedStaging;
        _recordingArtifactState = RecordingArtifactState.Pending;
        _closeOutputIoOverride = closeOutputIo;
        Volatile.Write(ref _outputIoCloseState, 0);
    }

    /// <summary>
    /// Only one artifact per start. The final and staging paths reported by the artifact replace
    /// _outputPath and become the publication targets.
    /// </summary>
    private RetainedOutputArtifact CreateRecordingArtifact()
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(_outputPath);
        if (_recordingArtifactState != RecordingArtifactState.None)
            throw new InvalidOperationException("Recording output already owns an artifact.");

        RetainedOutputArtifact artifact = RetainedOutputArtifact.CreateNew(
            _outputPath,
            RetainedOutputArtifactStagingPattern.CallaViaEnginePid,
            1);
        _outputPath = artifact.FinalPath;
        _stagingOutputPath = artifact.StagingPath;
        _retainedOutputArtifact = artifact;
        _recordingArtifactState = RecordingArtifactState.Pending;
        return artifact;
    }

    /// <summary>
    /// None and Published are no-ops, and RolledBack throws. A retained handle publishes through
    /// itself; otherwise the staging file is moved onto the final path.
    /// </summary>
    private void PublishRecordingArtifact()
    {
        if (_recordingArtifactState == RecordingArtifactState.None ||
            _recordingArtifactState == RecordingArtifactState.Published) return;
        if (_recordingArtifactState == RecordingArtifactState.RolledBack)
            throw new InvalidOperationException("A rolled-back recording artifact cannot be published.");

        RetainedOutputArtifact? retainedArtifact = _retainedOutputArtifact;
        if (retainedArtifact is not null)
        {
            // This is the handle's irreversible publication point. A later
            // close/cleanup fault is unable to unlink or replace the final.
            retainedArtifact.Publish();
            _retainedOutputArtifact = null;
            _recordingArtifactState = RecordingArtifactState.Published;
            _stagingOutputPath = null;
            retainedArtifact.Dispose();
            return;
        }

        string? staging = _stagingOutputPath;
        if (staging is null)
            throw new InvalidOperationException("Pending recording artifact has no staging path.");
        string final = Path.GetFullPath(_outputPath);
        // No overwrite or Replace: an existing final path must remain
        // untouched and the move faults instead.
        File.Move(staging, final, false);
        _recordingArtifactState = RecordingArtifactState.Published;
        _stagingOutputPath = null;
    }

    /// <summary>
    /// Paths compare case-insensitively on Windows and macOS. Staging must differ from final and
    /// share its directory, so publication is a rename within one directory.
    /// </summary>
    private static void EnsureSiblingArtifactPaths(string finalPath, string stagingPath)
    {
        StringComparer comparer = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal;
        if (comparer.Equals(finalPath, stagingPath))
            throw new ArgumentException("Recording final and staging paths must be distinct.");
        string? finalDirectory = Path.GetDirectoryName(finalPath);
        string? stagingDirectory = Path.GetDirectoryName(stagingPath);
        if (finalDirectory is null || stagingDirectory is null ||
            !comparer.Equals(finalDirectory, stagingDirectory))
            throw new ArgumentException("Recording staging path must be a sibling of the final path.");
    }

    /// <summary>
    /// Does nothing unless Pending. The state is set to RolledBack in finally, so a failed rollback
    /// is not retried.
    /// </summary>
    private void RollbackRecordingArtifact()
    {
        if (_recordingArtifactState == RecordingArtifactState.None ||
            _recordingArtifactState == RecordingArtifactState.RolledBack ||
            _recordingArtifactState == RecordingArtifactState.Published) return;

        RetainedOutputArtifact? retainedArtifact = _retainedOutputArtifact;
        if (retainedArtifact is not null)
        {
            // Keep the open handle active through its rollback. Clear only
            // after rollback and handle lifetime released.
            try { retainedArtifact.Rollback(); }
            finally
            {
                _retainedOutputArtifact = null;
                _recordingArtifactState = RecordingArtifactState.RolledBack;
                _stagingOutputPath = null;
                retainedArtifact.Dispose();
            }
            return;
        }

        string staging = _stagingOutputPath ??
            throw new InvalidOperationException("Pending recording artifact has no staging path.");
        // Do not disturb the final on a rollback/deletion path. StopCore reports
        // the original fault even if this best-effort cleanup fails.
        File.Delete(staging);
        _recordingArtifactState = RecordingArtifactState.RolledBack;
        _stagingOutputPath = null;
    }

    /// <summary>
    /// Does nothing when start never produced a codec context, packet or stream.
    /// </summary>
    protected void FlushEncoder()
    {
        if (_videoCodecCtx == null || _videoPacket == null || _videoStream == null) return;
        AvcodecVideoIoMachine.Flush(
            _videoCodecCtx,
            _videoPacket,
            _publishCurrentVideoPacket);
    }

    /// <summary>
    /// Counts each failed mux write as a drop in metrics.
    /// </summary>
    private int ObserveMuxWriteResult(int result)
    {
        if (result < 0) _runtimeMetrics?.AddMuxDropped(1);
        return result;
    }

    /// <summary>
    /// Success resets the counter. A failure captured in the AVIO callback is thrown at once.
    /// Otherwise failures are tolerated until the third consecutive one, which is reported and
    /// thrown; fail, fail, success resets to zero.
    /// </summary>
    private void ObserveRecordingWriteResult(int result, string operation)
    {
        if (result >= 0)
        {
            _consecutiveWriteErrors = 0;
            return;
        }

        _retainedOutputAvio?.ThrowIfCallbackFailed();
        var error = CreateFfmpegException(result, operation);
        if (++_consecutiveWriteErrors < MaxConsecutiveWriteErrors) return;

        ReportTerminalFailure(error);
        throw error;
    }

    // -----------------------------------------------------------------------
    // Cleanup
    // -----------------------------------------------------------------------

    private void CleanupOnce()
    {
        if (Interlocked.Exchange(ref _cleanupState, 1) != 0) return;
        Cleanup();
    }

    /// <summary>
    /// Closes IO first, then frees audio packets, encoder state and the format context. A close
    /// failure is rethrown only after everything has been released.
    /// </summary>
    protected virtual void Cleanup()
    {
        // Close the output IO first; a failure there is rethrown only after
        // every native resource below has been released.
        ExceptionDispatchInfo? cleanupFailure = null;
        try { CheckError(CloseOutputIo(), "avio_closep"); }
        catch (Exception ex) { cleanupFailure = ExceptionDispatchInfo.Capture(ex); }

        // Audio packets and streams
        for (int t = 0; t < _audioPacketPtrs.Length; t++)
        {
            var audioPacket = (AVPacket*)_audioPacketPtrs[t];
            if (audioPacket != null)
            {
                ffmpeg.av_packet_free(&audioPacket);
                // Cleared so a later recording never reuses a freed packet.
                _audioPacketPtrs[t] = nint.Zero;
            }
            // Audio streams are owned by the muxer (avformat_new_stream) and
            // freed when AVFormatContext is freed. Null the cached pointer
            // here to prevent stale references across recordings.
            _audioStreamPtrs[t] = nint.Zero;
        }

        // HW frames and device contexts
        CleanupVideoEncoderAttempt();

        // Finally release format context after custom pb ownership is clear.
        if (_formatCtx != null)
        {
            ffmpeg.avformat_free_context(_formatCtx);
            _formatCtx = null;
        }

        // Video stream is owned by the muxer when avformat_new_stream is used,
        // so only the cached pointer is cleared here.
        _videoStream = null;
        _headerWritten = false;
        cleanupFailure?.Throw();
    }

    // -----------------------------------------------------------------------
    // Helpers
    // -----------------------------------------------------------------------

    protected static void CheckError(int error, string operation)
    {
        if (error < 0)
            throw CreateFfmpegException(error, operation);
    }

    /// <summary>
    /// av_strerror writes into a 1024-byte stack buffer, which is read as a NUL-terminated ANSI
    /// string.
    /// </summary>
    private static unsafe InvalidOperationException CreateFfmpegException(int error, string operation)
    {
        string message;
        try
        {
            var buf    = stackalloc byte[1024];
            int result = ffmpeg.av_strerror(error, buf, 1024);
            message = result >= 0
                ? Marshal.PtrToStringAnsi((IntPtr)buf) ?? "unknown FFmpeg error"
                : $"av_strerror failed with {result}";
        }
        catch (Exception strerrorFailure) when (
            strerrorFailure is NotSupportedException or DllNotFoundException or EntryPointNotFoundException)
        {
            // The native library may be unavailable. Preserve the original
            // operation and numeric error code.
            message = "FFmpeg error text unavailable";
        }
        return new InvalidOperationException($"{operation} failed: {message} (FFmpeg error {error}).");
    }

    /// <summary>
    /// The first caller becomes the owner: it pushes a scope onto the async-local chain, runs
    /// DisposeCore, stores any failure and completes _disposeCompletion. Other callers block on
    /// that completion and rethrow its failure, except calls made inside the owner's own flow,
    /// which return immediately.
    /// </summary>
    public void Dispose()
    {
        // Application disposal joins StopAsync's task through its own
        // continuations, so this synchronous owner must not be a terminal
        // callback or publication prerequisite. Linked lifecycle objects can
        // still refuse explicit Dispose calls from their own notifications.
        if (!IsLogicalDisposeOwner()) AssertCanWaitForTerminalVideo();
        bool owner = false;
        DisposeOwnerScope? enclosingScope = null;
        DisposeOwnerScope? ownerScope = null;
        lock (_lifecycleGate)
        {
            if (_disposeState == 0)
            {
                Volatile.Write(ref _disposeState, 1);
                enclosingScope = s_disposeOwnerScope.Value;
                ownerScope = new DisposeOwnerScope(this, enclosingScope);
                s_disposeOwnerScope.Value = ownerScope;
                owner = true;
            }
        }

        if (!owner)
        {
            // Preserve Dispose's blocking contract for non-owner callers,
            // including threads on which observers inherited a no-flow
            // publication domain from an owner operation.
            if (IsLogicalDisposeOwner()) return;
            _disposeJoinEnteredForTesting?.Invoke();
            _disposeCompletion.Task.GetAwaiter().GetResult();
            RethrowDisposeFailureIfAny();
            return;
        }

        ExceptionDispatchInfo? failure = null;
        try
        {
            DisposeCore();
        }
        catch (Exception ex)
        {
            failure = ExceptionDispatchInfo.Capture(ex);
            throw;
        }
        finally
        {
            // The failure is stored before completion, so waiting callers see it when they wake.
            lock (_lifecycleGate) _disposeFailure = failure;
            ownerScope!.Deactivate();
            s_disposeOwnerScope.Value = enclosingScope;
            _disposeCompletion.TrySetResult();
        }
    }

    /// <summary>
    /// Walks the async-local chain; scopes already deactivated are ignored.
    /// </summary>
    private bool IsLogicalDisposeOwner()
    {
        for (DisposeOwnerScope? cursor = s_disposeOwnerScope.Value;
            cursor is not null; cursor = cursor.Parent)
        {
            if (cursor.IsActive && ReferenceEquals(cursor.Owner, this)) return true;
        }
        return false;
    }

    private void RethrowDisposeFailureIfAny()
    {
        ExceptionDispatchInfo? failure;
        lock (_lifecycleGate) failure = _disposeFailure;
        failure?.Throw();
    }

    /// <summary>
    /// Runs stop, cleanup, rollback and the release of the AVIO, the artifact and the queue, each
    /// in its own try block. The first failure is rethrown at the end and later ones are only
    /// logged.
    /// </summary>
    private void DisposeCore()
    {
        // Dispose is a terminal shutdown request, not only a file-join. A
        // paused recorder still owns finite encoder, pool, and muxer state.
        ExceptionDispatchInfo? cleanupFailure = null;
        // StopAsync returns the existing stop task if one exists, so Dispose after an explicit
        // stop only waits.
        try { WaitForTerminalVideoTask(StopAsync()); }
        catch (Exception ex) { cleanupFailure = ExceptionDispatchInfo.Capture(ex); }

        // Always reach the phase-aware cleanup, including the state native
        // frees when StopAsync already completed the publication transaction.
        try { CleanupOnce(); }
        catch (Exception ex)
        {
            if (cleanupFailure is null) cleanupFailure = ExceptionDispatchInfo.Capture(ex);
            else
                DiagnosticsLogger.Error(nameof(AvcodecRecordingOutputBase),
                    $"Secondary Dispose cleanup failure: {ex}");
        }
        try { RollbackRecordingArtifact(); }
        catch (Exception ex)
        {
            if (cleanupFailure is null) cleanupFailure = ExceptionDispatchInfo.Capture(ex);
            else
                DiagnosticsLogger.Error(nameof(AvcodecRecordingOutputBase),
                    $"Secondary Dispose artifact rollback failure: {ex}");
        }
        try
        {
            _retainedOutputAvio?.Dispose();
            _retainedOutputAvio = null;
        }
        catch (Exception ex)
        {
            if (cleanupFailure is null) cleanupFailure = ExceptionDispatchInfo.Capture(ex);
            else
                DiagnosticsLogger.Error(nameof(AvcodecRecordingOutputBase),
                    $"Secondary retained AVIO Dispose failure: {ex}");
        }
        try
        {
            _retainedOutputArtifact?.Dispose();
            _retainedOutputArtifact = null;
        }
        catch (Exception ex)
        {
            if (cleanupFailure is null) cleanupFailure = ExceptionDispatchInfo.Capture(ex);
            else
                DiagnosticsLogger.Error(nameof(AvcodecRecordingOutputBase),
                    $"Secondary retained artifact Dispose failure: {ex}");
        }
        // Dispose the shared queue once after every writer/drain path is terminal.
        try
        {
            _videoEncodeQueue?.Dispose();
            _videoEncodeQueue  = null;
        }
        catch (Exception ex)
        {
            if (cleanupFailure is null) cleanupFailure = ExceptionDispatchInfo.Capture(ex);
            else
                DiagnosticsLogger.Error(nameof(AvcodecRecordingOutputBase),
                    $"Secondary Dispose queue failure: {ex}");
        }
        cleanupFailure?.Throw();
    }

    /// <summary>
    /// A single entry in the dispose chain. Deactivate marks it stale for flows that captured it
    /// before the owner finished.
    /// </summary>
    private sealed class DisposeOwnerScope
    {
        private int _active;

        public DisposeOwnerScope(AvcodecRecordingOutputBase owner, DisposeOwnerScope? parent)
        {
            _active = 1;
            Owner = owner;
            Parent = parent;
        }

        internal bool IsActive => Volatile.Read(ref _active) != 0;

        internal AvcodecRecordingOutputBase Owner { get; }

        internal DisposeOwnerScope? Parent { get; }

        internal void Deactivate() => Volatile.Write(ref _active, 0);
    }

    /// <summary>
    /// Pending follows artifact creation. Published and RolledBack are final, and publish and
    /// rollback each do nothing once the other has happened.
    /// </summary>
    private enum RecordingArtifactState
    {
        None = 0,
        Pending = 1,
        Published = 2,
        RolledBack = 3,
    }
}
