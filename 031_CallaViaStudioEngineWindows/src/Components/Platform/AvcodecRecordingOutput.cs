/*
 * Records video, up to six external audio tracks and an optional SubRip stream into one FFmpeg
 * container, and publishes the staging artifact only when every close succeeds. Video takes one of
 * two paths. On the shared D3D11 NVENC path, encoded packets are cloned into a queue that a mux
 * thread drains. On the local path, an encode core is fed by a bounded frame queue with its own
 * worker thread. Start resets per-run state, prepares native owners, commits output, then attaches
 * the shared encoder or starts the worker. Stop joins workers before flushing, draining audio,
 * writing the trailer and closing I/O.
 */
using System.Buffers;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using FFmpeg.AutoGen;
using CallaVia.Studio.Core;
using CallaVia.Studio.Core.Diagnostics;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.FFmpeg;
using CallaVia.Studio.Engine.FFmpeg.Output;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Output;
using RecordingEncodeCore = CallaVia.Studio.Engine.Windows.Components.D3D11NvencEncodeCore;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ExceptionServices;

namespace CallaVia.Studio.Engine.Windows.Components.Platform;

public unsafe partial class AvcodecRecordingOutput : IRecordingOutput, ISubtitleStreamCapable, IProgramFrameReservationOwner
{
    /// <summary>
    /// Tag passed to DiagnosticsLogger and to the event dispatcher for this class's messages; the
    /// prewarm warning uses an identical local constant instead.
    /// </summary>
    private const string LogTag = "AvcodecRecording";
    /// <summary>
    /// Size of the per-track encoder, stream and packet arrays. Track indices 0 to 5 are accepted,
    /// and anything else throws ArgumentOutOfRangeException in the track-indexed setter and lookup.
    /// </summary>
    private const int MaxAudioTracks = 6;

    /// <summary>
    /// Set at most once by ConfigureSharedVideoEncoder. When present and the chosen encoder name
    /// ends in "_nvenc", PrepareNativeOutput reserves the shared encoder instead of opening a local
    /// codec context. HDR10 validation compares requests against its video transform.
    /// </summary>
    private SharedVideoEncoderConfiguration? _sharedEncoderConfiguration;
    /// <summary>
    /// Non-null from a successful PrepareSharedVideoEncoder until DisposeSharedEncoderReservation
    /// swaps it out. While set, StopCore skips the local worker join, CPU program frames are
    /// rejected with an exception, and the packet writer can fail the attachment on error.
    /// </summary>
    private SharedVideoEncoderReservation? _sharedEncoderReservation;
    /// <summary>
    /// Published only after the shared video stream exists. While non-null, WriteOwnedVideoPacket
    /// rebases pts/dts on the mux epoch, local flush and codec cleanup are skipped, and
    /// IsUsingHwFrames and UseZeroCopy report true. CleanupNativeOwners clears it.
    /// </summary>
    private ID3D11SharedVideoEncoderBackend? _sharedEncoderBackend;
    /// <summary>
    /// Copied from the backend just before CleanupNativeOwners clears it, so GetRuntimeSnapshot can
    /// still report the shared encoder's final counters after stop.
    /// </summary>
    private D3D11SharedVideoEncoderRuntimeSnapshot _lastSharedEncoderRuntimeSnapshot;
    /// <summary>
    /// 0 or 1. GetRuntimeSnapshot uses it to decide whether the encoder fields come from the shared
    /// snapshot or from the local core and queue.
    /// </summary>
    private int _usedSharedEncoder;
    /// <summary>
    /// Shared-packet gate with three states. At 0 every packet is dropped; at 1 nothing is admitted
    /// until a keyframe opens the mux epoch; at 2 every packet inside the generation window passes.
    /// ActivateSharedGpuOutput sets 1 and the first keyframe sets 2. Reservation release, a
    /// hardware failure or an empty terminal drain return it to 0.
    /// </summary>
    private int _sharedMuxPacketAdmission;
    /// <summary>
    /// Hand-off between the shared encoder callback, which enqueues owned packet clones, and the
    /// mux writer thread. Created by StartSharedPacketWriter and swapped to null by
    /// StopSharedPacketWriter.
    /// </summary>
    private SharedRecordingPacketQueue? _sharedRecordingPackets;
    private Thread? _sharedPacketWriter;
    /// <summary>
    /// Writer-thread counters exposed through GetRuntimeSnapshot: items the mux loop finished, and
    /// bytes that thread allocated since it began.
    /// </summary>
    private long _sharedPacketWriterCompletedItems;
    private long _sharedPacketWriterAllocatedBytes;
    /// <summary>
    /// Lower bound on PresentationIdentity for admitted shared packets. It stays at -1 until
    /// ActivateSharedGpuOutput records the backend's activation generation.
    /// </summary>
    private long _sharedPacketActivationGeneration = -1L;
    /// <summary>
    /// Upper bound on PresentationIdentity for admitted shared packets. long.MaxValue means no
    /// cutoff until a terminal drain publishes one through the reservation.
    /// </summary>
    private long _sharedPacketCutoffGeneration = long.MaxValue;
    /// <summary>
    /// Pts of the keyframe that opened the shared mux epoch, subtracted from each later packet so
    /// the file starts at zero. Example: an epoch keyframe at 9000 makes a packet at 9300 land at
    /// 300. AV_NOPTS_VALUE means no epoch yet, and a shared write then throws.
    /// </summary>
    private long _sharedMuxVideoEpochOffsetPts = ffmpeg.AV_NOPTS_VALUE;
    /// <summary>
    /// Flipped from 0 to 1 by the first Dispose; later calls only wait for or skip the primary
    /// disposal.
    /// </summary>
    private int _disposeState;
    /// <summary>
    /// Set to 1 only by RequestStartCancellation, and only before recording begins. Start
    /// checkpoints throw OperationCanceledException on it, InterruptRecordingIo reports it to
    /// FFmpeg, and ThrowIfRecordingIoFailed maps I/O errors to cancellation while it is set.
    /// </summary>
    private int _startCancellationRequested;
    /// <summary>
    /// Kept in a readonly field so one delegate instance bound to InterruptRecordingIo stays
    /// referenced for as long as this recorder exists.
    /// </summary>
    private readonly AVIOInterruptCB_callback _interruptDelegate;
    private AVFormatContext* _formatCtx;
    private AVStream* _videoStream;
    /// <summary>
    /// Local encode core that owns the codec context, hardware frames, encode buffers and PTS
    /// counter. Each packet it produces reaches OnPacketEncoded through PacketEncoded.
    /// </summary>
    private readonly RecordingEncodeCore _core = new(false);
    /// <summary>
    /// Wraps the caller-supplied preparation action. StartAsync seals it, and the shared encoder
    /// reservation runs inside it.
    /// </summary>
    private readonly NativeGpuPreparationScope _gpuPreparationScope = new();
    /// <summary>
    /// Turns each encoder admission result into an optional fault; the encode loop and program
    /// groups throw whatever it returns.
    /// </summary>
    private readonly EncoderFrameAdmissionTracker _encoderAdmission = new("recording encoder admission");
    /// <summary>
    /// Serializes writes into the format context. The local encode loop, the shared packet writer,
    /// and StopCore's flush, audio drain, trailer and I/O close all take it.
    /// </summary>
    private readonly Lock _writeLock = new();
    /// <summary>
    /// StopCore writes the trailer only when this is true; CleanupNativeOwners resets it.
    /// </summary>
    private bool _headerWritten;
    /// <summary>
    /// Running count of failed packet clones, used only to number the packet in the failure
    /// message.
    /// </summary>
    private long _cloneFailures;
    private long _muxEpochCount;
    private long _successfulMuxVideoPackets;
    /// <summary>
    /// Staging output. PublishRecordingArtifact publishes and disposes it after a clean stop,
    /// RollbackRecordingArtifact rolls it back after a failure, and both null the field.
    /// </summary>
    private RetainedOutputArtifact? _recordingArtifact;
    /// <summary>
    /// Custom AVIO owner. ThrowIfRecordingIoFailed rethrows its callback failure in preference to a
    /// generic FFmpeg error, and Dispose detaches it from the format context before disposing it.
    /// </summary>
    private RetainedFileAvioContext? _retainedOutputAvio;

    // Terminal failure state
    private volatile bool _firstVideoPacketWritten;
    /// <summary>
    /// 0 until the first accepted video timestamp is published. The CompareExchange in
    /// PublishVideoStartTimestamp lets exactly one timestamp per start reach the audio encoders.
    /// </summary>
    private int _videoStartTimestampPublished;
    /// <summary>
    /// Set by ReportMuxWriteFailure. The encode loop then stops, audio drains return early, and
    /// StopCore skips flush and trailer, though it still closes I/O and reports a failure.
    /// </summary>
    private volatile bool _writeError;
    /// <summary>
    /// First latched failure, kept sticky: LatchTerminalFailure fills it only when empty, and stop
    /// and drain paths rethrow it in place of later errors. StartAsync clears it for a new run.
    /// </summary>
    private ExceptionDispatchInfo? _terminalFailure;
    /// <summary>
    /// Once-flags per run: the first guards the RecordingError event and the second guards the
    /// lifecycle handler, so each sees at most one failure.
    /// </summary>
    private int _terminalFailureReported;
    private int _terminalLifecycleFailureReported;
    /// <summary>
    /// Assigned once by SetTerminalFailureHandler. A failure latched before assignment is delivered
    /// when the handler arrives.
    /// </summary>
    private Action<Exception>? _terminalFailureHandler;
    /// <summary>
    /// First task created by StopAsync; later calls return this same task instead of stopping
    /// again.
    /// </summary>
    private Task? _stopTask;

    // Shared cached hardware device context (avoids per-start hw_device_ctx_create)
    private sealed class CachedHwDevice
    {
        /// <summary>
        /// Owns one FFmpeg reference to a D3D11VA device context. Recorders adopt independent
        /// references through av_buffer_ref.
        /// </summary>
        public unsafe AVBufferRef* HwDeviceCtx;
        public int AdapterIndex;
        /// <summary>
        /// Only the adapter index is compared, so PrepareNativeOutput never adopts a cached device
        /// created for a different adapter.
        /// </summary>
        public bool Matches(int adapterIndex) => AdapterIndex == adapterIndex;
        /// <summary>
        /// Releases the owned reference and nulls the pointer, so a second Free does nothing.
        /// </summary>
        public unsafe void Free()
        {
            if (HwDeviceCtx != null)
            {
                var ctx = HwDeviceCtx;
                ffmpeg.av_buffer_unref(&ctx);
                HwDeviceCtx = null;
            }
        }
    }
    /// <summary>
    /// Static state shared by every recorder in the process. The lock guards the cached device and
    /// the once-only ProcessExit registration.
    /// </summary>
    private static readonly Lock _encoderCacheLock = new();
    private static CachedHwDevice? _cachedHwDevice;
    /// <summary>
    /// Checked and set under the cache lock before a ProcessExit handler is added, so at most one
    /// handler frees the cached device at exit.
    /// </summary>
    private static bool _encoderCacheProcessExitHooked;
    /// <summary>
    /// True when this start adopted a reference from the cache. Cleanup then frees only its own
    /// frames, and invalidates the shared entry only if the run marked the hardware unhealthy.
    /// </summary>
    private bool _usingCachedHwDevice;
    // Only cache hw device AFTER first successful setup
    private bool _hwInitSuccess;
    /// <summary>
    /// The exact cache object adopted by this run. InvalidateAdoptedHardwareCache frees the shared
    /// entry only while it is still this object.
    /// </summary>
    private CachedHwDevice? _adoptedCachedHwDevice;

    /// <summary>
    /// Opportunistically creates and caches the recording-adapter D3D11VA
    /// device. The call is a no-op if a device is already cached.
    /// </summary>
    public static unsafe void PrewarmHwCache(int width, int height, int frameRate)
    {
        // Non-Windows processes return immediately, since D3D11VA requires Windows.
        if (!OperatingSystem.IsWindows())
            return;

        // Read outside the lock. A negative index passes a null device name, which leaves the
        // device choice to FFmpeg.
        var expectedAdapterIndex = SharedGpuDevice.SelectedAdapterIndex;
        // Fast path: a matching cached device means there is nothing to create.
        lock (_encoderCacheLock)
        {
            if (_cachedHwDevice != null && _cachedHwDevice.Matches(expectedAdapterIndex))
                return;
        }

        var sw = Stopwatch.StartNew();
        AVBufferRef* hw = null;
        try
        {
            var adapterName = expectedAdapterIndex >= 0
                ? expectedAdapterIndex.ToString(CultureInfo.InvariantCulture)
                : null;
            // Creation failure returns silently and leaves the cache unchanged.
            if (ffmpeg.av_hwdevice_ctx_create(&hw, AVHWDeviceType.AV_HWDEVICE_TYPE_D3D11VA, adapterName, null, 0) < 0)
                return;

            // Another thread may have filled the cache while the device was created outside the
            // lock. Any cached entry wins here, even one for a different adapter, and the fresh
            // reference is released.
            lock (_encoderCacheLock)
            {
                if (_cachedHwDevice != null)
                {
                    ffmpeg.av_buffer_unref(&hw);
                    return;
                }

                // The cache takes over the created reference.
                _cachedHwDevice = new CachedHwDevice { HwDeviceCtx = hw, AdapterIndex = expectedAdapterIndex };
                if (!_encoderCacheProcessExitHooked)
                {
                    _encoderCacheProcessExitHooked = true;
                    AppDomain.CurrentDomain.ProcessExit += (_, _) =>
                    {
                        lock (_encoderCacheLock)
                        {
                            _cachedHwDevice?.Free();
                            _cachedHwDevice = null;
                        }
                    };
                }
                // Ownership has moved into the cache; nulling the local keeps the finally block
                // from releasing it.
                hw = null;
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            // Releases the reference on every path that did not hand it to the cache, including
            // exceptions.
            if (hw != null)
                ffmpeg.av_buffer_unref(&hw);
        }
    }

    public bool IsActive => _isRecording;
    public string Name => "Avcodec Recording";
    public bool IsRecording => _isRecording;
    public string OutputPath => _outputPath;
    /// <summary>
    /// True once a shared encoder has been prepared for this recorder.
    /// </summary>
    internal bool UsesSharedVideoEncoder => Volatile.Read(ref _usedSharedEncoder) != 0;
    public event Action<string>? RecordingCompleted;
    public event Action<Exception>? RecordingError;
    private string _outputPath = string.Empty;
    // Start/Stop are serialized by callers. Runtime snapshots may cross threads.
    private volatile bool _isRecording;
    /// <summary>
    /// Coordinates start and stop. StartAsync hands it the start work; StopAsync hands it the stop
    /// work along with the current recording flag and a cancellation callback.
    /// </summary>
    private readonly OutputStartStopCoordinator _lifecycle = new();
    private readonly OutputEventDispatcher _eventDispatcher = new();
    /// <summary>
    /// Completed by the primary Dispose. A later Dispose from a non-callback thread blocks on it
    /// until teardown has finished.
    /// </summary>
    private readonly TaskCompletionSource _disposeCompletion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Makes start's final publication of _isRecording exclusive with RequestStartCancellation. A
    /// cancel either sees recording already on and does nothing, or sets its flag before start's
    /// last check, which then throws.
    /// </summary>
    private readonly Lock _terminalIntentLock = new();
    private Stopwatch? _recordingStopwatch;
    /// <summary>
    /// Stream metadata defaults; SetSubtitleStreamEnabled substitutes them for blank values.
    /// </summary>
    private string _subtitleLanguage = "und";
    private string _subtitleTitle = "Subtitles";

    // Audio (embedded) — external encoders, bypasses NAudio
    private readonly AvcodecAudioEncoder?[] _externalAudioEncoders = new AvcodecAudioEncoder?[MaxAudioTracks];
    private readonly AVStream*[] _audioStreams = new AVStream*[MaxAudioTracks];
    private readonly AVPacket*[] _audioPackets = new AVPacket*[MaxAudioTracks];
    private AvcodecAudioEncoder? _externalAudioEncoder;
    private AVStream* _audioStream;
    private AVPacket* _audioPacket;

    // Subtitles (dual mux)
    private AVStream* _subtitleStream;
    /// <summary>
    /// Allocated together with the subtitle stream and freed by CleanupSubtitleStream.
    /// </summary>
    private AVPacket* _subtitlePacket;
    /// <summary>
    /// Read only while output is prepared, so a change takes effect at the next start.
    /// </summary>
    private bool _subtitleEnabled;
    /// <summary>
    /// Guards CPU frame admission, the open program reservation, the timing mode, and the swap of
    /// queue and worker at stop, so no frame is admitted into a queue that is being retired.
    /// </summary>
    private readonly Lock _cpuVideoAdmissionGate = new();
    /// <summary>
    /// Highest program slot already attempted in this run. Program frames whose first slot is not
    /// above it are dropped, and -1 lets slot 0 through.
    /// </summary>
    private long _lastAttemptedProgramSlot = -1;
    /// <summary>
    /// One past the highest attached track index. It is volatile so encode and drain threads see
    /// the ordered updates made by the setters.
    /// </summary>
    private volatile int _audioTrackCount;

    private RecorderSettings? _settings;
    private Hdr10OutputSettings? _recordingHdr10Output;
    private string? _selectedEncoder;
    private string? _openedEncoderPreset;
    /// <summary>
    /// Configured geometry and rate. CPU frame extents, program grids and encoder contexts are all
    /// derived from them.
    /// </summary>
    private int _width, _height, _frameRate;
    /// <summary>
    /// Cleared by a hardware setup failure, a hardware encoder open failure, a shared-texture setup
    /// failure, a flush failure or a hardware terminal failure. False blocks cache promotion and
    /// invalidates an adopted cache entry at cleanup.
    /// </summary>
    private volatile bool _hwCacheHealthy = true;

    // Video encode thread
    private Thread? _videoEncodeThread;
    /// <summary>
    /// Bounded frame queue created per run with capacity 10 by StartVideoEncoding, and drained by
    /// the encode thread.
    /// </summary>
    private BoundedVideoFrameQueue? _videoEncodeQueue;
    /// <summary>
    /// Task from the latest StartAsync; PrepareForAudioFlush waits on it before draining.
    /// </summary>
    private Task? _startTask;
    /// <summary>
    /// Thread running the start work, recorded so AssertCanWaitForTerminalVideo can refuse a
    /// self-deadlocking wait from it.
    /// </summary>
    private int _startOwnerThreadId;
    /// <summary>
    /// The first StopVideoEncoding caller creates this drain task and records its own thread; later
    /// callers wait on the same task.
    /// </summary>
    private Task? _cpuVideoDrainTask;
    private int _cpuVideoDrainOwnerThreadId;
    /// <summary>
    /// Cached delegate for OnCpuProgramFrameAccepted, passed to every program encode without
    /// allocating a new delegate each time.
    /// </summary>
    private readonly Action _cpuProgramFrameAccepted;
    /// <summary>
    /// Epoch timestamp of the program group being encoded; OnCpuProgramFrameAccepted reads it to
    /// publish the video start.
    /// </summary>
    private long _currentCpuProgramEpochTimestampNs;
    /// <summary>
    /// Created lazily on the first program frame at the configured rate over 1, and maps program
    /// spans onto output slots.
    /// </summary>
    private OutputFrameSampler? _programFrameSampler;
    /// <summary>
    /// 0 before any frame, 1 after raw timestamped frames, 2 after program-interval frames. Once a
    /// mode is chosen, the other kind of frame throws until StartAsync resets it.
    /// </summary>
    private int _cpuVideoTimingMode;
    /// <summary>
    /// The open program-frame reservation; tokens are checked against it on destination, commit and
    /// cancel.
    /// </summary>
    private ProgramFrameReservationSlot _programReservation;
    private long _lastLoggedFrame = -1;
    /// <summary>
    /// High watermark copied from the queue at drain, so the snapshot still has a value after the
    /// queue is gone.
    /// </summary>
    private int _lastVideoQueueHighWatermark;
    private OutputRuntimeMetricsSession? _runtimeMetrics;
    /// <summary>
    /// Encode-work timing for the local path, in Stopwatch ticks; reset in StartVideoEncoding.
    /// </summary>
    private long _maxVideoEncodeWorkTicks;
    private long _totalVideoEncodeWorkTicks;
    private long _videoEncodeWorkSamples;

    // Encoder warmup — shared across instances for faster startup
    private static volatile string? _prewarmedEncoderName;
    private static volatile bool _prewarmCompleted;
    /// <summary>
    /// Opens throwaway 1080p30 NV12 contexts for H.264 encoders in the order nvenc, qsv, amf,
    /// libopenh264, after filtering by the GPU vendors present. The first one that opens is
    /// remembered for DetectBestEncoder. Once a probe completes, even through an exception, later
    /// calls return a completed task; calls made before that each run their own probe.
    /// </summary>
    public static Task PrewarmEncoderAsync()
    {
        if (_prewarmCompleted)
            return Task.CompletedTask;
        return Task.Run(() =>
        {
            var sw = Stopwatch.StartNew();
            try
            {
                // Vendor filtering happens before any FFmpeg lookup, so hardware encoders for
                // absent GPUs are never opened.
                var candidates = HwEncoderCapabilities.FilterByAvailableVendors(
                    new[] { "h264_nvenc", "h264_qsv", "h264_amf", "libopenh264" },
                    availableVendorIds: SharedGpuDevice.GetAvailableVendorIds());

                string? warmed = null;
                foreach (var candidate in candidates)
                {
                    var codec = ffmpeg.avcodec_find_encoder_by_name(candidate);
                    if (codec == null)
                        continue;

                    // A failed allocation skips this candidate rather than failing the probe.
                    var warmCtx = ffmpeg.avcodec_alloc_context3(codec);
                    if (warmCtx == null)
                        continue;
                    try
                    {
                        // Fixed probe parameters that only need to satisfy avcodec_open2; they are
                        // unrelated to the real recording geometry.
                        warmCtx->width = 1920;
                        warmCtx->height = 1080;
                        warmCtx->pix_fmt = AVPixelFormat.AV_PIX_FMT_NV12;
                        warmCtx->time_base = new AVRational { num = 1, den = 30 };
                        warmCtx->framerate = new AVRational { num = 30, den = 1 };
                        warmCtx->max_b_frames = 0;
                        warmCtx->gop_size = 60;
                        // Low-latency NVENC options, applied to the probe only.
                        if (candidate == "h264_nvenc")
                        {
                            ffmpeg.av_opt_set(warmCtx->priv_data, "preset", "p1", 0);
                            ffmpeg.av_opt_set(warmCtx->priv_data, "tune", "ll", 0);
                            ffmpeg.av_opt_set(warmCtx->priv_data, "rc", "vbr", 0);
                            ffmpeg.av_opt_set(warmCtx->priv_data, "cq", "28", 0);
                        }

                        // Success only proves the encoder opens on this machine; the context is
                        // freed either way.
                        if (ffmpeg.avcodec_open2(warmCtx, codec, null) >= 0)
                        {
                            warmed = candidate;
                        }
                    }
                    finally
                    {
                        var warmHandle = warmCtx;
                        ffmpeg.avcodec_free_context(&warmHandle);
                    }

                    // Stops at the first encoder that opened, so the candidate order above is the
                    // preference order.
                    if (warmed != null)
                        break;
                }

                // The name is written before the completion flag, and DetectBestEncoder reads the
                // flag first, so a reader that sees completion also sees the name.
                _prewarmedEncoderName = warmed;
                _prewarmCompleted = true;
            }
            catch (Exception ex)
            {
                const string TAG = "AvcodecRecording";
                DiagnosticsLogger.Warn(TAG, $"Encoder prewarm failed: {ex.Message}");
                // A failed probe still counts as complete, so no later call retries it.
                _prewarmCompleted = true;
            }
        });
    }

    /// <summary>
    /// Attaches track 0 and raises the track count to at least 1, never shrinking a larger count.
    /// </summary>
    public void SetExternalAudioEncoder(AvcodecAudioEncoder audioEncoder)
    {
        _externalAudioEncoder = audioEncoder;
        _externalAudioEncoders[0] = audioEncoder;
        _audioTrackCount = Math.Max(_audioTrackCount, 1);
    }

    /// <summary>
    /// Attaches any track. Example: attaching only track 2 gives a count of 3, and
    /// ValidateExternalAudioCodecConfiguration then rejects the missing tracks 0 and 1 as sparse.
    /// </summary>
    public void SetExternalAudioEncoder(int trackIndex, AvcodecAudioEncoder audioEncoder)
    {
        if (trackIndex < 0 || trackIndex >= MaxAudioTracks)
            throw new ArgumentOutOfRangeException(nameof(trackIndex));
        _externalAudioEncoders[trackIndex] = audioEncoder;
        // Orders the array store before the count update, so a thread that reads the larger count
        // also finds the encoder.
        Interlocked.MemoryBarrier();
        _audioTrackCount = Math.Max(_audioTrackCount, trackIndex + 1);
        if (trackIndex == 0)
            _externalAudioEncoder = audioEncoder;
    }

    /// <summary>
    /// Runs first inside the start task. With no tracks it accepts any settings; otherwise the
    /// codec must fit the container, and every track below the count must exist and use the
    /// configured codec.
    /// </summary>
    internal void ValidateExternalAudioCodecConfiguration(RecorderSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var trackCount = _audioTrackCount;
        if (trackCount == 0)
            return;
        if (!RecordingAudioCodecMap.IsSupportedInContainer(settings.AudioCodec, settings.ContainerFormat))
        {
            throw new InvalidOperationException(
                $"Recording audio codec {settings.AudioCodec} is not supported by " +
                $"container {settings.ContainerFormat}.");
        }

        for (int track = 0; track < trackCount; track++)
        {
            var encoder = _externalAudioEncoders[track];
            if (encoder is null)
            {
                throw new InvalidOperationException(
                    $"Recording audio encoder topology is sparse: track {track} " +
                    $"is missing before configured track count {trackCount}.");
            }
            if (encoder.Codec != settings.AudioCodec)
            {
                throw new InvalidOperationException(
                    $"Recording audio encoder track {track} uses {encoder.Codec}, " +
                    $"but settings request {settings.AudioCodec}.");
            }
        }
    }

    /// <summary>
    /// Returns false when the track has no encoder; otherwise defers to that encoder's own
    /// observation.
    /// </summary>
    internal bool TryGetPairedStartObservation(int trackIndex, out AvcodecPairedStartObservation observation)
    {
        if (trackIndex < 0 || trackIndex >= MaxAudioTracks)
            throw new ArgumentOutOfRangeException(nameof(trackIndex));
        var encoder = _externalAudioEncoders[trackIndex];
        observation = default;
        if (encoder is null)
            return false;
        return encoder.TryGetPairedStartObservation(out observation);
    }

    /// <summary>
    /// Delegates are created once here so repeated calls reuse them, and the core's packet event is
    /// wired before any encoder exists.
    /// </summary>
    public AvcodecRecordingOutput()
    {
        _cpuProgramFrameAccepted = OnCpuProgramFrameAccepted;
        _interruptDelegate = InterruptRecordingIo;
        _core.PacketEncoded += OnPacketEncoded;
    }

    /// <summary>
    /// Must be called before StartAsync, which seals the scope.
    /// </summary>
    internal void SetGpuPreparationScope(Action<Action> preparationScope)
    {
        _gpuPreparationScope.Set(preparationScope);
    }

    /// <summary>
    /// A second configuration throws, so a recorder stays bound to one registry, adapter and
    /// transform for its lifetime.
    /// </summary>
    internal void ConfigureSharedVideoEncoder(
        SharedVideoEncoderSessionRegistry registry,
        long adapterLuid,
        OutputVideoTransform videoTransform)
    {
        var configuration = new SharedVideoEncoderConfiguration(registry, adapterLuid, videoTransform);
        if (Interlocked.CompareExchange(ref _sharedEncoderConfiguration, configuration, null) != null)
        {
            throw new InvalidOperationException("Recording shared encoder registry is already configured.");
        }
    }

    /// <summary>
    /// A sink exists only while a shared backend is prepared.
    /// </summary>
    internal bool TryGetSharedGpuSink([NotNullWhen(true)] out D3D11SharedVideoEncoderGpuSink? sink)
    {
        sink = Volatile.Read(ref _sharedEncoderBackend)?.GpuSink;
        return sink != null;
    }

    /// <summary>
    /// Requires both a prepared backend and a committed reservation. The activation generation is
    /// written before admission opens, so a packet callback that sees admission 1 also sees the
    /// lower generation bound.
    /// </summary>
    internal void ActivateSharedGpuOutput()
    {
        var backend = Volatile.Read(ref _sharedEncoderBackend)
            ?? throw new InvalidOperationException("Shared recording backend is not prepared.");
        if (Volatile.Read(ref _sharedEncoderReservation) == null)
        {
            throw new InvalidOperationException("Shared recording attachment is not committed.");
        }

        var activationGeneration = backend.GetOutputAttachmentActivationGeneration();
        Volatile.Write(ref _sharedPacketActivationGeneration, activationGeneration);
        // Preflight may enter and abort; publish packet admission only now,
        // after the shared encoder has committed its one activation transfer.
        Volatile.Write(ref _sharedMuxPacketAdmission, 1);
        // Asks the shared encoder for a keyframe at or after activation; that keyframe is what
        // moves admission from 1 to 2.
        backend.RequestKeyframeAtOrAfter(activationGeneration);
    }

    /// <summary>
    /// Forwarded to the reservation when one exists, otherwise ignored.
    /// </summary>
    internal void ObserveSharedGpuSubmission(SharedGpuFrameSubmissionResult result)
    {
        Volatile.Read(ref _sharedEncoderReservation)?.ObserveSharedGpuSubmission(result);
    }

    /// <summary>
    /// A second handler throws. A failure latched before registration is published now, still at
    /// most once.
    /// </summary>
    internal void SetTerminalFailureHandler(Action<Exception> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        if (Interlocked.CompareExchange(ref _terminalFailureHandler, handler, null) != null)
            throw new InvalidOperationException("Recording terminal failure handler is already assigned.");
        PublishTerminalLifecycleIfReady(Volatile.Read(ref _terminalFailure), "late handler registration");
    }

    /// <summary>
    /// Only a request: PrepareNativeOutput turns it off when the encoder lacks D3D11 zero-copy or
    /// hardware setup fails.
    /// </summary>
    public void EnableHwFrames()
    {
        _core.UseHwFrames = true;
    }

    public bool IsUsingHwFrames => Volatile.Read(ref _sharedEncoderBackend) != null || _core.IsUsingHwFrames;

    public bool UseZeroCopy => Volatile.Read(ref _sharedEncoderBackend) != null || _core.UseZeroCopy;

    /// <summary>
    /// Reads each counter once and picks shared or local sources by the shared flag. The local
    /// average is total ticks over samples: 30,000,000 ticks at a 10 MHz Stopwatch over 100 samples
    /// gives 30 ms. Percentile, latency and surface-return fields exist only on the shared path and
    /// read 0 otherwise.
    /// </summary>
    internal RecordingOutputRuntimeSnapshot GetRuntimeSnapshot()
    {
        var encodeWorkSamples = Volatile.Read(ref _videoEncodeWorkSamples);
        var encodeWorkTotalTicks = Volatile.Read(ref _totalVideoEncodeWorkTicks);
        var shared = Volatile.Read(ref _sharedEncoderBackend)?.GetRuntimeSnapshot()
            ?? _lastSharedEncoderRuntimeSnapshot;
        var usingSharedEncoder = Volatile.Read(ref _usedSharedEncoder) != 0;
        var sharedPackets = Volatile.Read(ref _sharedPacketWriterCompletedItems);
        var queuedSharedPackets = Volatile.Read(ref _sharedRecordingPackets)?.OutstandingCount ?? 0;
        var localPacketAllocation = Volatile.Read(ref _sharedPacketWriterAllocatedBytes);
        return new RecordingOutputRuntimeSnapshot(
            _selectedEncoder,
            _openedEncoderPreset,
            usingSharedEncoder ? shared.IsUsingHwFrames : _core.IsUsingHwFrames,
            usingSharedEncoder ? shared.UseZeroCopy : _core.UseZeroCopy,
            usingSharedEncoder ? shared.AcceptedFrameCount : _core.FrameCount,
            usingSharedEncoder ? shared.DuplicateFrameCount : _core.DuplicateFrameCount,
            usingSharedEncoder ? shared.QueueDepth : _videoEncodeQueue?.ReservedOrQueuedFrameCount ?? 0,
            usingSharedEncoder ? shared.QueueHighWatermark : _videoEncodeQueue?.ReservedOrQueuedFrameHighWatermark ?? _lastVideoQueueHighWatermark,
            usingSharedEncoder ? shared.EncodeWorkSamples : encodeWorkSamples,
            usingSharedEncoder ? shared.EncodeWorkMaxMilliseconds
                : StopwatchTicksToMilliseconds(Volatile.Read(ref _maxVideoEncodeWorkTicks)),
            usingSharedEncoder ? shared.EncodeWorkAverageMilliseconds
                : encodeWorkSamples == 0 ? 0d
                : encodeWorkTotalTicks * 1000d / Stopwatch.Frequency / encodeWorkSamples,
            usingSharedEncoder ? shared.EncodeWorkP50Milliseconds : 0d,
            usingSharedEncoder ? shared.EncodeWorkP95Milliseconds : 0d,
            usingSharedEncoder ? shared.EncodeWorkP99Milliseconds : 0d,
            usingSharedEncoder ? shared.QueueLatencySamples : 0,
            usingSharedEncoder ? shared.QueueLatencyMaxMilliseconds : 0d,
            usingSharedEncoder ? shared.QueueLatencyAverageMilliseconds : 0d,
            usingSharedEncoder ? shared.QueueLatencyP99Milliseconds : 0d,
            usingSharedEncoder ? shared.SurfaceReturnSamples : 0,
            usingSharedEncoder ? shared.SurfaceReturnReturnedCount : 0,
            usingSharedEncoder ? shared.SurfaceReturnEpochInvalidCount : 0,
            usingSharedEncoder ? shared.SurfaceReturnTerminalAbandonedCount : 0,
            usingSharedEncoder ? shared.SurfaceReturnTimeoutCount : 0,
            usingSharedEncoder ? shared.SurfaceReturnUnexpectedFailureCount : 0,
            usingSharedEncoder ? shared.SurfaceReturnCallbackFailureCount : 0,
            usingSharedEncoder ? shared.SurfaceReturnTotalAttempts : 0,
            usingSharedEncoder ? shared.ActiveSurfaceReturnCount : 0,
            usingSharedEncoder ? shared.ActiveSurfaceReturnHighWatermark : 0,
            usingSharedEncoder ? shared.SurfaceReturnP50Milliseconds : 0d,
            usingSharedEncoder ? shared.SurfaceReturnP95Milliseconds : 0d,
            usingSharedEncoder ? shared.SurfaceReturnP99Milliseconds : 0d,
            usingSharedEncoder ? shared.SurfaceReturnMaxMilliseconds : 0d,
            usingSharedEncoder ? shared.VideoPtsCounter : _core.VideoPtsCounter,
            _isRecording,
            _headerWritten,
            _recordingArtifact?.StagingPath,
            usingSharedEncoder ? shared.CodecSubmissionCount : _core.LifetimeAcceptedFrameCount,
            usingSharedEncoder ? shared.SurfacePoolCount : 0,
            usingSharedEncoder ? shared.EncodeWorkerCompletedItemCount : 0,
            usingSharedEncoder ? shared.EncodeWorkerAllocatedBytes : 0,
            queuedSharedPackets,
            sharedPackets,
            localPacketAllocation,
            Interlocked.Read(ref _successfulMuxVideoPackets),
            Interlocked.Read(ref _muxEpochCount))
        {
            EncoderOwnershipD2DCount = usingSharedEncoder ? shared.EncoderOwnershipD2DCount : _core.EncoderOwnershipD2DCount,
            EncoderOwnershipD2DBytes = usingSharedEncoder ? shared.EncoderOwnershipD2DBytes : _core.EncoderOwnershipD2DBytes,
        };
    }

    /// <summary>
    /// One metrics session per recorder. It is also handed to the core and the current queue, and
    /// an encoder name that is already open is reported at once.
    /// </summary>
    internal void AttachRuntimeMetrics(OutputRuntimeMetricsSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (Interlocked.CompareExchange(ref _runtimeMetrics, session, null) != null)
        {
            throw new InvalidOperationException("Recording output already owns a runtime metrics session.");
        }

        _core.AttachRuntimeMetrics(session);
        Volatile.Read(ref _videoEncodeQueue)?.AttachRuntimeMetrics(session);
        var selectedEncoder = _selectedEncoder;
        if (selectedEncoder != null)
            session.PublishOpenedEncoder(selectedEncoder);
    }

    /// <summary>
    /// Reports SurfaceUnavailable for every call; GPU frames enter through TryReserveGpuFrame
    /// instead.
    /// </summary>
    public GpuFrameSubmissionResult TryWriteGpuFrame(long captureTimestampNs)
    {
        return GpuFrameSubmissionResult.SurfaceUnavailable();
    }

    /// <summary>
    /// A reservation is possible only while recording with hardware frames, a live queue and a
    /// running stopwatch. Otherwise the method returns a default reservation and
    /// SurfaceUnavailable.
    /// </summary>
    internal GpuFrameSubmissionResult TryReserveGpuFrame(
        long captureTimestampNs,
        out GpuFrameReservation reservation,
        CameraProgramTimingStamp cameraTiming = default)
    {
        var queue = _videoEncodeQueue;
        if (!_isRecording || !_core.UseHwFrames || queue is null || _recordingStopwatch is null)
        {
            reservation = default;
            return GpuFrameSubmissionResult.SurfaceUnavailable();
        }

        return queue.TryReserveGpuFrame(captureTimestampNs, out reservation, cameraTiming);
    }

    /// <summary>
    /// The public start uses the standalone capability gate, which requires a shared surface for
    /// the configured geometry before output is committed.
    /// </summary>
    public Task StartAsync(
        string outputPath,
        int width,
        int height,
        int frameRate,
        RecorderSettings settings)
    {
        return StartAsync(
            outputPath,
            width,
            height,
            frameRate,
            settings,
            EnsureStandaloneFinalCapability);
    }

    private void EnsureStandaloneFinalCapability()
    {
        // Эксклюзивный старт гарантирует окончательный D3D11 HW-NVENC. Проверяем
        // его ДО любого внешнего побочного эффекта, поэтому provisional
        // surface/HDR не меняются при заранее известном отказе.
        GpuOutputCapabilityPolicy.EnsureSharedSurface(
            "Standalone recording", _width, _height, _frameRate, UseZeroCopy);
    }

    /// <summary>
    /// Checks that need no state run on the caller's thread, so bad arguments or HDR settings throw
    /// synchronously. The rest runs on a pool thread through the lifecycle coordinator.
    /// </summary>
    internal Task StartAsync(
        string outputPath,
        int width,
        int height,
        int frameRate,
        RecorderSettings settings,
        Action finalCapabilityGate)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(finalCapabilityGate);
        var requestedHdr10Output = settings.Hdr10Output;
        // Rejects HDR10 unless a shared configuration with the same HDR settings and geometry
        // exists.
        ValidateHdrConfiguration(requestedHdr10Output, width, height);
        // After sealing, the preparation scope cannot be replaced for this run.
        _gpuPreparationScope.Seal();
        // Held while the start task is created and assigned. The task's own EnterScope below runs
        // on a pool thread, so it waits until this method returns.
        using var admissionScope = _cpuVideoAdmissionGate.EnterScope();
        _startTask = _lifecycle.Start(() => Task.Run(() =>
        {
            var sw = Stopwatch.StartNew();
            Volatile.Write(ref _startOwnerThreadId, Environment.CurrentManagedThreadId);
            try
            {
                ValidateExternalAudioCodecConfiguration(settings);
                // Normalized once; later path checks, the artifact and the completion event all
                // use the full path.
                _outputPath = Path.GetFullPath(outputPath);
                _width = width; _height = height; _frameRate = frameRate;
                _settings = settings;
                _recordingHdr10Output = requestedHdr10Output; _openedEncoderPreset = null;
                // The core learns the geometry before any encoder or frame buffer is created.
                _core.Configure(width, height, frameRate);
                // Program admission state is reset under the gate, so a writer cannot observe a
                // half-reset mode or slot.
                using (_cpuVideoAdmissionGate.EnterScope())
                {
                    _programFrameSampler = null;
                    _lastAttemptedProgramSlot = -1;
                    _cpuVideoTimingMode = 0;
                }
                // Per-run flags, generation bounds, latches and counters are reset here, so a
                // reused recorder starts with no epoch, no latched failure and zeroed statistics.
                _firstVideoPacketWritten = false;
                Volatile.Write(ref _videoStartTimestampPublished, 0);
                Volatile.Write(ref _sharedMuxPacketAdmission, 0);
                Volatile.Write(ref _sharedPacketActivationGeneration, -1L);
                Volatile.Write(ref _sharedPacketCutoffGeneration, long.MaxValue);
                Volatile.Write(ref _sharedMuxVideoEpochOffsetPts, ffmpeg.AV_NOPTS_VALUE);
                _writeError = false;
                _hwCacheHealthy = true;
                _hwInitSuccess = false;
                _usingCachedHwDevice = false;
                _adoptedCachedHwDevice = null;
                _terminalFailure = null;
                Volatile.Write(ref _terminalFailureReported, 0);
                Volatile.Write(ref _terminalLifecycleFailureReported, 0);
                Interlocked.Exchange(ref _muxEpochCount, 0);
                Interlocked.Exchange(ref _sharedPacketWriterCompletedItems, 0);
                Interlocked.Exchange(ref _sharedPacketWriterAllocatedBytes, 0);
                Interlocked.Exchange(ref _successfulMuxVideoPackets, 0);
                // The path policy runs before any native object is allocated.
                RecordingOutputPathPolicy.EnsureSupported(_outputPath);
                // Checkpoints around the long native preparation let a stop request during start
                // abort before output is committed.
                ThrowIfRecordingInitializationCancelled();
                PrepareNativeOutput();
                ThrowIfRecordingInitializationCancelled();
                // Final authorization, native file creation and shared attach
                // commit happen together. A pre-attach capability/cap/codec/AVIO
                // rejection therefore remains before/at this operation and
                // leaves the kernel untouched; a post-attach failure rolls back
                // the one Program connection it requested.
                ExternalOutputCommitBoundary.Execute(finalCapabilityGate, CommitExternalOutput);
                // Non-null only when PrepareNativeOutput took the shared NVENC path.
                var sharedReservation = Volatile.Read(ref _sharedEncoderReservation);
                if (sharedReservation != null)
                {
                    // The writer thread starts before attaching, because OnSharedPacketEncoded
                    // throws when no queue exists.
                    StartSharedPacketWriter();
                    sharedReservation.AttachAsync(
                        $"recording:{_outputPath}",
                        OnSharedPacketEncoded,
                        ReportHardwareTerminalFailure)
                        .GetAwaiter()
                        .GetResult();
                }
                // The final check and publication happen under the intent lock, pairing with
                // RequestStartCancellation.
                lock (_terminalIntentLock)
                {
                    ThrowIfRecordingInitializationCancelled();
                    if (sharedReservation == null)
                    {
                        // The local worker starts only on the non-shared path; on the shared path
                        // the encoder produces packets itself.
                        StartVideoEncoding();
                    }
                    // Frame entry points refuse frames until this stopwatch exists, so setting it
                    // next to _isRecording opens admission.
                    _recordingStopwatch = Stopwatch.StartNew();
                    _isRecording = true;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including cancellation, unwinds everything started so far before
                // the exception leaves the task.
                CompensateFailedStart(ex);
                throw;
            }
            finally
            {
                // Cleared on every exit, so a later stop or dispose on this pool thread is not
                // mistaken for the start owner.
                Volatile.Write(ref _startOwnerThreadId, 0);
            }
        }));
        return _startTask;
    }

    /// <summary>
    /// Rolls back a failed start in dependency order. It joins the local worker, then releases the
    /// shared reservation so no more packets arrive, then stops the packet writer, and finally
    /// frees native owners and rolls back the artifact. Each phase is isolated, so one failure does
    /// not skip the next.
    /// </summary>
    private void CompensateFailedStart(Exception primaryFailure)
    {
        ArgumentNullException.ThrowIfNull(primaryFailure);
        _isRecording = false;
        TryRunFailedStartCleanupPhase(StopVideoEncoding, "video-worker join", primaryFailure);
        TryRunFailedStartCleanupPhase(DisposeSharedEncoderReservation, "shared encoder rollback", primaryFailure);
        TryRunFailedStartCleanupPhase(StopSharedPacketWriter, "shared packet-writer rollback", primaryFailure);
        TryRunFailedStartCleanupPhase(Cleanup, "native cleanup", primaryFailure);
        // A cancellation caused by a stop request is expected and not reported. Any other failure,
        // or a cancellation without a request, is latched and announced.
        if (primaryFailure is not OperationCanceledException
            || Volatile.Read(ref _startCancellationRequested) == 0)
        {
            TryRunFailedStartCleanupPhase(() =>
            {
                LatchTerminalFailure(primaryFailure);
                PublishTerminalFailureOnce("failed start");
            }, "error notification", primaryFailure);
        }
    }

    /// <summary>
    /// Secondary failures are logged together with the primary failure's type name; the caller
    /// still rethrows the primary.
    /// </summary>
    private static void TryRunFailedStartCleanupPhase(
        Action phaseAction,
        string phase,
        Exception primaryFailure)
    {
        try
        {
            phaseAction();
        }
        catch (Exception secondaryFailure)
        {
            DiagnosticsLogger.Error(
                LogTag,
                "Secondary failed-start cleanup failure during " + phase +
                "; primary retained (" + primaryFailure.GetType().Name + "): " + secondaryFailure);
        }
    }

    /// <summary>
    /// Extracts and publishes one copy of the freshest paired-start observation
    /// for each opened audio track after the A/V mux and encoders have stopped.
    /// </summary>
    public Task StopAsync()
    {
        // Throws when called from the encode worker, the drain owner or the start owner, since
        // each would deadlock waiting on itself.
        AssertCanWaitForTerminalVideo();
        var existing = Volatile.Read(ref _stopTask);
        if (existing != null)
            return existing;
        // The coordinator chooses between running StopCore and invoking the start-cancellation
        // callback, based on the recording flag. The stop body runs StopCore synchronously and
        // returns a completed task.
        var stopTask = _lifecycle.Stop(() =>
        {
            StopCore();
            return Task.CompletedTask;
        }, _isRecording, RequestStartCancellation);
        // When two callers race, both return whichever task was stored first.
        return Interlocked.CompareExchange(ref _stopTask, stopTask, null) ?? stopTask;
    }

    /// <summary>
    /// Marks cancellation only while recording has not begun; a running recording is stopped by
    /// StopCore instead.
    /// </summary>
    internal void RequestStartCancellation()
    {
        using (_terminalIntentLock.EnterScope())
        {
            if (!_isRecording)
                Volatile.Write(ref _startCancellationRequested, 1);
        }
    }

    /// <summary>
    /// A nonzero result tells FFmpeg to abandon blocking I/O, so a stop during start can break out
    /// of output opening.
    /// </summary>
    private int InterruptRecordingIo(void* _)
    {
        return Volatile.Read(ref _startCancellationRequested) != 0 ? 1 : 0;
    }

    private void ThrowIfRecordingInitializationCancelled()
    {
        if (Volatile.Read(ref _startCancellationRequested) != 0)
            throw new OperationCanceledException("Recording initialization was cancelled by a terminal stop request.");
    }

    /// <summary>
    /// Tears down in order: mark not recording, join the local worker, release the shared
    /// reservation and stop the packet writer. Then, under the write lock, it flushes, drains
    /// audio, writes the trailer and closes I/O, before freeing native owners. A failure never
    /// skips a later phase.
    /// </summary>
    private void StopCore()
    {
        _isRecording = false;
        // Starts from any failure latched during recording, so that failure outranks stop-time
        // errors.
        var stopFailure = Volatile.Read(ref _terminalFailure);
        if (Volatile.Read(ref _sharedEncoderReservation) == null)
        {
            try
            {
                // The physical-ownership boundary is here: only after the video
                // worker has joined do we drain the encoder into its local queue.
                StopVideoEncoding();
            }
            catch (Exception ex)
            {
                CaptureTerminalStopFailure(ref stopFailure, ex, "video-worker stop");
            }
            RefreshStickyTerminalFailure(ref stopFailure, "video-worker terminal join");
        }

        // Releasing the reservation stops shared packet production before the writer is drained
        // and joined.
        try { DisposeSharedEncoderReservation(); }
        catch (Exception ex) { CaptureTerminalStopFailure(ref stopFailure, ex, "shared encoder attachment release"); }
        try { StopSharedPacketWriter(); }
        catch (Exception ex) { CaptureTerminalStopFailure(ref stopFailure, ex, "shared packet-writer stop"); }
        RefreshStickyTerminalFailure(ref stopFailure, "shared packet-writer terminal join");

        lock (_writeLock)
        {
            // After a write error nothing more is written, but I/O is still closed below.
            if (!_writeError)
            {
                // Only the local encoder is flushed here; shared packets were already drained by
                // the writer.
                if (Volatile.Read(ref _sharedEncoderBackend) == null)
                {
                    try { _core.FlushEncoder(); }
                    catch (Exception ex)
                    {
                        MarkHardwareCacheUnhealthy("video encoder flush");
                        CaptureTerminalStopFailure(ref stopFailure, ex, "video encoder flush");
                    }
                }
                try
                {
                    if (_externalAudioEncoder != null)
                        DrainExternalAudioPackets();
                }
                catch (Exception ex) { CaptureTerminalStopFailure(ref stopFailure, ex, "audio packet drain"); }
                try
                {
                    // The trailer is written only when a header exists and the context is still
                    // alive.
                    if (_headerWritten && _formatCtx != null)
                    {
                        ThrowIfRecordingIoFailed(ffmpeg.av_write_trailer(_formatCtx), "av_write_trailer");
                    }
                }
                catch (Exception ex) { CaptureTerminalStopFailure(ref stopFailure, ex, "trailer write"); }
            }
            // Runs even after write errors, so the output handle is released before publication or
            // rollback.
            try { ThrowIfRecordingIoFailed(CloseOutputIo(), "avio_closep"); }
            catch (Exception ex) { CaptureTerminalStopFailure(ref stopFailure, ex, "output IO close"); }
        }
        // Must run before native cleanup, which clears the audio encoder array.
        PublishPairedStartDiagnostics();
        try { CleanupNativeOwners(); }
        catch (Exception ex) { CaptureTerminalStopFailure(ref stopFailure, ex, "native cleanup"); }
        RefreshStickyTerminalFailure(ref stopFailure, "final sticky terminal outcome");

        // A write error can leave no exception latched at this point, so one is created to block
        // publication.
        if (stopFailure == null && _writeError)
        {
            var writeFailure = new InvalidOperationException(
                "Recording write failed before terminal finalization.");
            CaptureTerminalStopFailure(ref stopFailure, writeFailure, "write-error state");
        }
        if (stopFailure == null)
        {
            // The container is published only after every native close
            // above has succeeded.
            try { PublishRecordingArtifact(); }
            catch (Exception ex) { CaptureTerminalStopFailure(ref stopFailure, ex, "artifact publication"); }
        }
        // Any failure rolls back the staging artifact instead of publishing it.
        if (stopFailure != null)
        {
            try { RollbackRecordingArtifact(); }
            catch (Exception ex) { CaptureTerminalStopFailure(ref stopFailure, ex, "artifact rollback"); }
        }

        // Reports the latched failure at most once and rethrows it to the stop caller.
        // RecordingCompleted is posted only after a clean stop.
        PublishTerminalFailureOnce("terminal stop");
        stopFailure?.Throw();
        _eventDispatcher.Post(RecordingCompleted, _outputPath, LogTag, nameof(RecordingCompleted));
    }

    /// <summary>
    /// The exchange makes release idempotent. Admission closes in the finally even if disposal
    /// throws, so no late packet reaches the mux.
    /// </summary>
    private void DisposeSharedEncoderReservation()
    {
        var reservation = Interlocked.Exchange(ref _sharedEncoderReservation, null);
        try
        {
            if (reservation == null)
                return;
            reservation
                .DisposeAsync()
                .AsTask()
                .GetAwaiter()
                .GetResult();
        }
        finally
        {
            Volatile.Write(ref _sharedMuxPacketAdmission, 0);
        }
    }

    /// <summary>
    /// The track count is read once as the loop bound, and tracks without an encoder are skipped
    /// silently.
    /// </summary>
    private void PublishPairedStartDiagnostics()
    {
        for (int trackIndex = _audioTrackCount, track = 0; track < trackIndex; track++)
        {
            if (_externalAudioEncoders[track] is null)
                continue;
            if (!TryGetPairedStartObservation(track, out var observation))
            {
                DiagnosticsLogger.Warn(
                    LogTag,
                    $"A/V start observation unavailable: track={track}, " +
                    $"paired video/audio start was not fully observed.");
                continue;
            }

            DiagnosticsLogger.Log(
                LogTag,
                $"A/V start observation: track={track}, " +
                $"videoCaptureNs={observation.VideoStartTimestampNs}, " +
                $"audioOutputNs={observation.AudioFirstOutputTimestampNs}, " +
                $"outputDeltaNs={observation.OutputTimelineDeltaNs}, " +
                $"format={observation.SampleRate}Hz/{observation.Channels}ch.");
        }
    }

    /// <summary>
    /// Latches the failure if it is the first, then publishes whatever is latched, which may be an
    /// earlier failure.
    /// </summary>
    private void ReportTerminalFailure(Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        LatchTerminalFailure(failure);
        PublishTerminalFailureOnce("terminal I/O");
    }

    /// <summary>
    /// Counts a dropped mux write and raises the write-error flag before reporting.
    /// </summary>
    private void ReportMuxWriteFailure(Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        Volatile.Read(ref _runtimeMetrics)?.AddMuxDropped();
        _writeError = true;
        ReportTerminalFailure(failure);
    }

    /// <summary>
    /// Logs encoder and adapter context, closes shared admission so no more packets are muxed, and
    /// marks the hardware cache unhealthy so this device is not reused.
    /// </summary>
    private void ReportHardwareTerminalFailure(Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        DiagnosticsLogger.Error(
            LogTag,
            $"Video encoder terminal failure: encoder={_selectedEncoder}, " +
            $"hwFrames={_core.UseHwFrames}, qsvDerived={_core.UseQsvZeroCopy}, " +
            $"adapterIndex={SharedGpuDevice.SelectedAdapterIndex}, " +
            $"adapterVendor=0x{SharedGpuDevice.SelectedAdapterVendorId:X4}; {failure}");
        Volatile.Write(ref _sharedMuxPacketAdmission, 0);
        MarkHardwareCacheUnhealthy("hardware/codec terminal failure");
        ReportTerminalFailure(failure);
    }

    /// <summary>
    /// Clearing the flag blocks cache promotion at cleanup and causes an adopted device to be
    /// invalidated.
    /// </summary>
    private void MarkHardwareCacheUnhealthy(string phase)
    {
        _hwCacheHealthy = false;
    }

    /// <summary>
    /// Raises RecordingError through the event dispatcher, with the phase in the dispatch label.
    /// </summary>
    private void NotifyRecordingError(Exception failure, string phase)
    {
        _eventDispatcher.Post(
            RecordingError,
            failure,
            LogTag,
            "RecordingError during " + phase);
    }

    /// <summary>
    /// Reads the latched failure rather than a caller argument, so every reporter announces the
    /// same first failure. The lifecycle handler and the event each fire at most once.
    /// </summary>
    private void PublishTerminalFailureOnce(string phase)
    {
        var failure = Volatile.Read(ref _terminalFailure);
        if (failure == null)
            return;
        PublishTerminalLifecycleIfReady(failure, phase);
        if (Interlocked.CompareExchange(ref _terminalFailureReported, 1, 0) != 0)
            return;

        NotifyRecordingError(failure.SourceException, phase);
    }

    /// <summary>
    /// Needs both a failure and a registered handler; whichever of the two arrives second triggers
    /// the single post.
    /// </summary>
    private void PublishTerminalLifecycleIfReady(
        ExceptionDispatchInfo? primaryFailure,
        string phase)
    {
        if (primaryFailure == null)
            return;
        var handler = Volatile.Read(ref _terminalFailureHandler);
        if (handler == null)
            return;
        if (Interlocked.CompareExchange(ref _terminalLifecycleFailureReported, 1, 0) != 0)
            return;

        _eventDispatcher.PostLifecycle(
            handler,
            primaryFailure.SourceException,
            LogTag,
            "terminal lifecycle during " + phase);
    }

    /// <summary>
    /// A failure that loses the latch race is logged as secondary unless it is the same exception
    /// object. The local result is then refreshed to the sticky failure.
    /// </summary>
    private void CaptureTerminalStopFailure(
        ref ExceptionDispatchInfo? stopFailure,
        Exception failure,
        string phase)
    {
        if (!LatchTerminalFailure(failure))
        {
            var existing = Volatile.Read(ref _terminalFailure)?.SourceException;
            if (existing is not null && !ReferenceEquals(existing, failure))
            {
                DiagnosticsLogger.Error(
                    LogTag,
                    $"Secondary stop failure during {phase}: {failure}");
            }
        }
        RefreshStickyTerminalFailure(ref stopFailure, phase);
    }

    /// <summary>
    /// Replaces the local stop result with the latched failure. Example: if stop caught a flush
    /// error while an earlier mux failure was latched, the flush error is logged and the mux
    /// failure becomes the result.
    /// </summary>
    private void RefreshStickyTerminalFailure(
        ref ExceptionDispatchInfo? stopFailure,
        string phase)
    {
        var sticky = Volatile.Read(ref _terminalFailure);
        if (sticky is null)
            return;
        if (stopFailure is not null && !ReferenceEquals(stopFailure.SourceException, sticky.SourceException))
        {
            DiagnosticsLogger.Error(
                LogTag,
                $"Secondary stop failure during {phase}: {stopFailure.SourceException}");
        }
        stopFailure = sticky;
    }

    /// <summary>
    /// Captures the stack at latch time, and returns true only for the call that filled the empty
    /// slot.
    /// </summary>
    private bool LatchTerminalFailure(Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        var captured = ExceptionDispatchInfo.Capture(failure);
        return Interlocked.CompareExchange(ref _terminalFailure, captured, null) == null;
    }

    /// <summary>
    /// Builds the container and chooses the video path. With a shared configuration and an NVENC
    /// encoder, it reserves the shared encoder, adds audio and subtitles, and returns. Otherwise it
    /// resolves hardware-frame support, adopts or creates a device, opens a local encoder with
    /// fallback, applies the hardware-encoder policy, then adds audio, subtitles and encode
    /// buffers.
    /// </summary>
    private void PrepareNativeOutput()
    {
        // Guards against HDR settings that changed between argument validation and this point.
        ValidateHdrStartSnapshot();
        Exception? hwFailure = null;
        AVFormatContext* formatCtx = null;
        // FFmpeg chooses the muxer from the output path's extension.
        CheckError(ffmpeg.avformat_alloc_output_context2(&formatCtx, null, null, _outputPath), "avformat_alloc_output_context2");
        // Stored immediately so that cleanup frees the context if a later step throws.
        _formatCtx = formatCtx;

        // Deterministic-priority detection — не открываем все 3
        // кандидата через avcodec_open2 в попытке «кто успеет» (это даёт race).
        _selectedEncoder = DetectBestEncoder();
        // HDR10 is allowed only with hevc_nvenc.
        if (_recordingHdr10Output != null && _selectedEncoder != "hevc_nvenc")
            throw new NotSupportedException(
                "HDR10 recording requires a prepared shared HEVC NVENC encoder; CPU and other backend fallbacks are not qualified.");
        if (Volatile.Read(ref _sharedEncoderConfiguration) != null &&
            _selectedEncoder.EndsWith("_nvenc", StringComparison.Ordinal))
        {
            // Reservation establishes the GPU graph. Only then may AvcodecAudio
            // resolve FFmpeg's shared D3D11 device.
            _gpuPreparationScope.Execute(PrepareSharedVideoEncoder);
            // Audio is set up after the reservation, so the shared D3D11 device already exists for
            // it.
            SetupAudio();
            try { SetupSubtitleStream(); } catch { }
            return;
        }
        // Whether to use QSV derived zero-copy depends on the encoder, the adapter vendor and an
        // environment override.
        var useQsvDerivedZeroCopy = HwEncoderCapabilities.ShouldUseQsvDerivedZeroCopy(
            _selectedEncoder,
            SharedGpuDevice.SelectedAdapterVendorId,
            DevelopmentEnvironment.GetVariable("CALLAVIA_QSV_DERIVED_ZERO_COPY"));
        // Hardware frames stay on only when the encoder accepts D3D11 surfaces directly or through
        // QSV derivation; otherwise frames are read back to CPU NV12.
        if (_core.UseHwFrames && !HwEncoderCapabilities.SupportsD3D11ZeroCopy(_selectedEncoder) && !useQsvDerivedZeroCopy)
        {
            DiagnosticsLogger.Warn(LogTag, $"Encoder '{_selectedEncoder}' не поддерживает D3D11 zero-copy → CPU NV12 readback");
            _core.UseHwFrames = false;
        }

        _core.UseQsvZeroCopy = useQsvDerivedZeroCopy && _core.UseHwFrames;

        // Use cached hardware device context when available
        lock (_encoderCacheLock)
        {
            // Adoption requires hardware frames and a cached device for the current adapter. The
            // core receives its own reference, so the cache entry stays valid after this recorder
            // releases its copy.
            var expectedAdapterIndex = SharedGpuDevice.SelectedAdapterIndex;
            if (_core.UseHwFrames && _cachedHwDevice != null && _cachedHwDevice.Matches(expectedAdapterIndex))
            {
                var cloned = ffmpeg.av_buffer_ref(_cachedHwDevice.HwDeviceCtx);
                if (cloned == null)
                {
                    throw new OutOfMemoryException(
                        "Failed to acquire an independent FFmpeg reference for the cached recording hardware device.");
                }
                _core.AdoptHwDeviceContext(cloned);
                _usingCachedHwDevice = true;
                _adoptedCachedHwDevice = _cachedHwDevice;
            }
        }

        // A hardware setup failure is kept and the run downgrades to CPU readback. The kept
        // failure is then passed to the hardware-encoder policy below, which may reject the run.
        if (_core.UseHwFrames)
        {
            try { _core.SetupHwFrames(); _hwInitSuccess = true; }
            catch (Exception ex)
            {
                hwFailure = ex;
                _hwCacheHealthy = false;
                DiagnosticsLogger.Warn(LogTag, $"hw_frames_ctx setup failed ({(_core.UseQsvZeroCopy ? "QSV derive" : "D3D11VA")}): {ex.Message} → CPU NV12 readback");
                _core.CleanupHwFrames();
                _core.UseHwFrames = false;
            }
        }

        SetupVideoEncoder();
        // Локальная policy-деградация по-прежнему запрещена: выбранный оператором
        // или авто-выбранный HW-кодек либо открывается, либо recording не идёт.
        GpuOutputCapabilityPolicy.EnsureHardwareEncoder(
            "Recording",
            _width,
            _height,
            _frameRate,
            _core.IsUsingHwFrames,
            hwFailure,
            _selectedEncoder,
            SharedGpuDevice.GpuName);
        SetupAudio();
        try { SetupSubtitleStream(); } catch { }

        // CPU conversion buffers are allocated last, once the choice between hardware and CPU
        // frames is final.
        _core.AllocateEncodeBuffers(alwaysAllocSws: false);
    }

    /// <summary>
    /// Reserves a shared encoder keyed by a descriptor built from encoder name, settings,
    /// transform, frame rate, adapter and whether the muxer needs global headers, then mirrors its
    /// codec context into a new stream. Backend, shared flag and reservation are published in that
    /// order, only after the stream exists. Any failure releases the reservation and rethrows the
    /// original exception.
    /// </summary>
    private void PrepareSharedVideoEncoder()
    {
        var configuration = Volatile.Read(ref _sharedEncoderConfiguration)
            ?? throw new InvalidOperationException("Shared encoder configuration is missing.");
        var settings = _settings ?? throw new InvalidOperationException("Recording settings are missing.");
        var encoderName = _selectedEncoder
            ?? throw new InvalidOperationException("Resolved recording encoder is missing.");
        var codec = HardwareEncoderChoiceMap.CodecFromEncoderName(encoderName);
        if (!HardwareEncoderChoiceMap.IsCodecSupportedInContainer(codec, settings.ContainerFormat))
            throw new InvalidOperationException(
                $"Кодек {codec} не поддерживается контейнером {settings.ContainerFormat}.");
        // Muxers with AVFMT_GLOBALHEADER need codec extradata in the file header, so the
        // descriptor must request it.
        var globalHeader = ((*((*_formatCtx).oformat)).flags & ffmpeg.AVFMT_GLOBALHEADER) != 0;
        var descriptor = SharedVideoEncoderDescriptorResolver.ForRecording(
            encoderName,
            settings,
            configuration.VideoTransform,
            _frameRate,
            configuration.AdapterLuid,
            globalHeader);

        var reservation = configuration.Registry
            .ReserveAsync(EncoderShareKey.Create(descriptor))
            .GetAwaiter().GetResult();
        try
        {
            var backend = reservation.GetD3D11Backend();
            SetupSharedVideoStream(backend, codec);
            _openedEncoderPreset = descriptor.Preset;
            Volatile.Write(ref _sharedEncoderBackend, backend);
            Volatile.Write(ref _usedSharedEncoder, 1);
            Volatile.Write(ref _sharedEncoderReservation, reservation);
        }
        catch (Exception setupFailure)
        {
            // A rollback failure is only logged, so the setup failure remains the exception
            // thrown.
            try
            {
                reservation.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
            catch (Exception rollbackFailure)
            {
                DiagnosticsLogger.Error(
                    LogTag,
                    $"Shared reservation rollback failed after {setupFailure.GetType().Name}: {rollbackFailure}");
            }
            ExceptionDispatchInfo.Capture(setupFailure).Throw();
            throw;
        }
    }

    /// <summary>
    /// Creates the video stream from the shared codec context: codec parameters, time base, both
    /// frame rates and a container codec tag.
    /// </summary>
    private unsafe void SetupSharedVideoStream(ID3D11SharedVideoEncoderBackend sharedBackend, VideoCodec codec)
    {
        var encoderCtx = (AVCodecContext*)sharedBackend.VideoCodecContextAddress;
        if (encoderCtx == null)
            throw new InvalidOperationException("Prepared shared recording codec context is missing.");
        var streamCodec = ffmpeg.avcodec_find_encoder(encoderCtx->codec_id);
        if (streamCodec == null)
            throw new InvalidOperationException($"FFmpeg stream codec is unavailable for {codec}.");
        var stream = ffmpeg.avformat_new_stream(_formatCtx, streamCodec);
        if (stream == null) throw new InvalidOperationException("avformat_new_stream failed");
        // The stream id follows creation order, so it equals this stream's index.
        stream->id = (int)_formatCtx->nb_streams - 1;
        CheckError(ffmpeg.avcodec_parameters_from_context(stream->codecpar, encoderCtx), "avcodec_parameters_from_context");
        stream->time_base = encoderCtx->time_base;
        stream->avg_frame_rate = encoderCtx->framerate;
        stream->r_frame_rate = encoderCtx->framerate;
        stream->codecpar->codec_tag = RecordingCodecTagPolicy.Select(
            _formatCtx->oformat, encoderCtx->codec_id);
        _videoStream = stream;
    }

    /// <summary>
    /// Passes when neither the request nor the shared transform carries HDR10. Otherwise both must
    /// exist, with equal HDR settings and the same width and height. Example: a 3840x2160 HDR
    /// request against a 1920x1080 shared transform throws.
    /// </summary>
    private void ValidateHdrConfiguration(
        Hdr10OutputSettings? hdr,
        int width,
        int height)
    {
        var shared = Volatile.Read(ref _sharedEncoderConfiguration);
        if (hdr == null && shared?.VideoTransform.Hdr10Output == null)
            return;
        if (hdr == null || shared == null ||
            shared.VideoTransform.Hdr10Output != hdr ||
            shared.VideoTransform.Width != width || shared.VideoTransform.Height != height)
            throw new NotSupportedException(
                "HDR10 recording requires an explicitly configured shared P010 output with matching geometry and color policy.");
    }

    /// <summary>
    /// Checks that the settings still hold the HDR value captured at start, then re-runs full HDR
    /// validation against the captured geometry.
    /// </summary>
    private void ValidateHdrStartSnapshot()
    {
        if (_settings?.Hdr10Output != _recordingHdr10Output)
            throw new InvalidOperationException(
                "Recording HDR policy changed while the encoder epoch was starting.");
        ValidateHdrConfiguration(_recordingHdr10Output, _width, _height);
    }

    /// <summary>
    /// Physical recorder stop is the one lifecycle boundary that can cross from
    /// cancellation to a terminal stop. Let callback-free blocking I/O enter
    /// FFmpeg's own interrupt handler; durable stop then waits for the worker.
    /// </summary>
    private void ThrowIfRecordingIoFailed(int error, string operation)
    {
        // While a stop request is pending, any negative result is reported as cancellation, since
        // the interrupt callback may be what failed the call.
        if (error < 0 && Volatile.Read(ref _startCancellationRequested) != 0)
            throw new OperationCanceledException($"{operation} was interrupted by a terminal recording stop request.");
        if (error < 0)
        {
            // A failure raised inside the custom AVIO callback is rethrown first, because it is
            // more specific than the FFmpeg code.
            _retainedOutputAvio?.ThrowIfCallbackFailed();
            throw CreateRecordingStorageFailure(error, operation);
        }
    }

    /// <summary>
    /// Names the staging path when an artifact exists, since that is the file actually being
    /// written.
    /// </summary>
    private RecordingOutputStorageException CreateRecordingStorageFailure(int error, string operation)
    {
        var target = _recordingArtifact?.StagingPath ?? _outputPath;
        return RecordingOutputStorageException.FromFfmpeg(operation, error, target);
    }

    /// <summary>
    /// Read when output is prepared, so a change affects only the next start.
    /// </summary>
    public void SetSubtitleStreamEnabled(bool enabled, string language = "und", string title = "Subtitles")
    {
        _subtitleEnabled = enabled;
        _subtitleLanguage = string.IsNullOrWhiteSpace(language) ? "und" : language;
        _subtitleTitle = string.IsNullOrWhiteSpace(title) ? "Subtitles" : title;
    }

    /// <summary>
    /// True only while the current container has a subtitle stream.
    /// </summary>
    public bool IsSubtitleStreamActive => _subtitleStream != null;

    /// <summary>
    /// Stamps the frame with the monotonic clock at submission.
    /// </summary>
    public Task WriteFrameAsync(byte[] frameData)
    {
        return WriteFrameSpan(frameData, MonotonicClock.NowNs);
    }

    /// <summary>
    /// Raw BGRA entry point. Outside recording, or once admission closes, the frame is dropped
    /// silently, and the enqueue result is not passed back to the caller.
    /// </summary>
    public Task WriteFrameSpan(ReadOnlySpan<byte> frameData, long captureTimestampNs)
    {
        using var admissionScope = _cpuVideoAdmissionGate.EnterScope();
        var queue = _videoEncodeQueue;
        if (!_isRecording || queue is null || _recordingStopwatch is null ||
            !queue.IsAdmissionOpen)
        {
            return Task.CompletedTask;
        }
        // Undersized buffers are rejected before anything is queued.
        ValidateCpuFrameExtent(frameData.Length, isNv12: false);
        ArgumentOutOfRangeException.ThrowIfNegative(captureTimestampNs);
        // Raw frames switch the run into timestamp mode; a raw frame after program frames throws.
        if (_cpuVideoTimingMode == 2)
            throw new InvalidOperationException("Raw frames and program frames cannot share an encoder epoch.");
        _cpuVideoTimingMode = 1;
        EnqueueCpuFrame(queue, frameData, captureTimestampNs, false);

        return Task.CompletedTask;
    }

    public bool TryWriteNv12Frame(ReadOnlySpan<byte> nv12Data)
    {
        return TryWriteNv12FrameCore(nv12Data, MonotonicClock.NowNs);
    }

    /// <summary>
    /// Overridable overload that takes a caller timestamp and returns whether the queue accepted
    /// the frame.
    /// </summary>
    public virtual bool TryWriteNv12Frame(ReadOnlySpan<byte> nv12Data, long ptsNs)
        => TryWriteNv12FrameCore(nv12Data, ptsNs);

    /// <summary>
    /// Carries camera timing through to the encoder along with the timestamp.
    /// </summary>
    internal bool TryWriteTimedNv12Frame(
        ReadOnlySpan<byte> nv12Data,
        in Nv12FrameMetadata metadata)
        => TryWriteNv12FrameCore(nv12Data, metadata.TimestampNs, metadata.CameraTiming);

    /// <summary>
    /// NV12 counterpart of WriteFrameSpan. Returns false when admission is closed, otherwise the
    /// queue's acceptance.
    /// </summary>
    private bool TryWriteNv12FrameCore(
        ReadOnlySpan<byte> nv12Data,
        long captureTimestampNs,
        CameraProgramTimingStamp cameraTiming = default)
    {
        using var admissionScope = _cpuVideoAdmissionGate.EnterScope();
        var queue = _videoEncodeQueue;
        if (!_isRecording || queue is null || _recordingStopwatch is null ||
            !queue.IsAdmissionOpen)
        {
            return false;
        }
        ValidateCpuFrameExtent(nv12Data.Length, isNv12: true);
        ArgumentOutOfRangeException.ThrowIfNegative(captureTimestampNs);
        if (_cpuVideoTimingMode == 2)
            throw new InvalidOperationException("Raw frames and program frames cannot share an encoder epoch.");
        _cpuVideoTimingMode = 1;
        return EnqueueCpuFrame(
            queue,
            nv12Data,
            captureTimestampNs,
            isNv12: true,
            cameraTiming: cameraTiming);
    }

    /// <summary>
    /// Reserve-then-copy wrapper; for NV12 the stride equals the width.
    /// </summary>
    internal bool TryWriteProgramNv12Frame(
        ReadOnlySpan<byte> nv12Data,
        int width,
        int height,
        long captureTimestampNs,
        ProgramFrameSpan programSpan)
    {
        return TryReserveCpuProgramFrame(
            width, height, width, nv12Data.Length,
            captureTimestampNs, programSpan, isNv12: true).CommitCopy(nv12Data);
    }

    /// <summary>
    /// BGRA variant with an explicit stride, which must equal width times four.
    /// </summary>
    internal bool TryWriteProgramFrame(
        ReadOnlySpan<byte> bgraData,
        int width,
        int height,
        int stride,
        long captureTimestampNs,
        ProgramFrameSpan programSpan)
    {
        return TryReserveCpuProgramFrame(
            width, height, stride, bgraData.Length,
            captureTimestampNs, programSpan, isNv12: false).CommitCopy(bgraData);
    }

    /// <summary>
    /// Acquires the physical NV12 frame before the worker prepares its pixels.
    /// Callers must write exactly the reservation's complete destination and
    /// then commit it; cancellation returns the pooled buffer unchanged.
    /// </summary>
    internal ProgramFrameReservation TryReserveProgramNv12Frame(
        int width,
        int height,
        long captureTimestampNs,
        ProgramFrameSpan programSpan)
    {
        // Reservation without source data: inputLength -1 skips the length comparison, so only the
        // geometry and the computed size are checked.
        return TryReserveCpuProgramFrame(
            width,
            height,
            width,
            inputLength: -1,
            captureTimestampNs,
            programSpan,
            isNv12: true);
    }

    internal ProgramFrameReservation TryReserveProgramFrame(
        int width,
        int height,
        int stride,
        long captureTimestampNs,
        ProgramFrameSpan programSpan)
    {
        return TryReserveCpuProgramFrame(
            width,
            height,
            stride,
            inputLength: -1,
            captureTimestampNs,
            programSpan,
            isNv12: false);
    }

    /// <summary>
    /// Under the admission gate, checks geometry, span, ordering and mode, maps the span to output
    /// slots, reserves that many queue slots and opens a pooled buffer reservation. Returns a
    /// default reservation whenever the frame is dropped.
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
        using var admissionScope = _cpuVideoAdmissionGate.EnterScope();
        var queue = _videoEncodeQueue;
        if (!_isRecording || queue is null || _recordingStopwatch is null ||
            !queue.IsAdmissionOpen)
        {
            return default;
        }
        // Expected layout for 1920x1080: NV12 has stride 1920 and 1920*1080*3/2 = 3,110,400 bytes;
        // BGRA has stride 7680 and 8,294,400 bytes.
        var expectedStride = isNv12
            ? _width
            : checked(_width * 4);
        var expectedLength = isNv12
            ? checked(_width * _height * 3) / 2
            : checked(expectedStride * _height);
        ValidateCpuFrameExtent(inputLength >= 0 ? inputLength : expectedLength, isNv12);
        if (width != _width || height != _height || stride != expectedStride ||
            (inputLength >= 0 && inputLength != expectedLength))
        {
            throw new ArgumentException(
                "Program frames must match the configured geometry and contain tightly packed pixels in the admitted format.");
        }
        // A span with a nonpositive rate part or no slots does not count as constructed.
        if (programSpan.RateNumerator <= 0 || programSpan.RateDenominator <= 0 ||
            programSpan.SlotCount <= 0)
        {
            throw new ArgumentException(
                "A constructed, nonempty program span is required.",
                nameof(programSpan));
        }
        // The capture time must be at or after the span's end.
        if (captureTimestampNs < programSpan.EndTimestampNs)
        {
            throw new InvalidOperationException(
                "A program frame cannot be admitted before its interval has closed.");
        }
        // Program frames and raw frames cannot mix in one run.
        if (_cpuVideoTimingMode == 1)
            throw new InvalidOperationException("Raw frames and program frames cannot share an encoder epoch.");
        // Program frames are refused on zero-copy and shared-encoder runs.
        if (_core.UseZeroCopy || Volatile.Read(ref _sharedEncoderReservation) != null)
            throw new InvalidOperationException("CPU program intervals cannot be mixed with a shared GPU encoder epoch.");
        _programFrameSampler ??= new OutputFrameSampler(_frameRate, 1);
        var presentation = _programFrameSampler.Map(programSpan);
        // The mode becomes program here even if this frame is dropped just below.
        _cpuVideoTimingMode = 2;
        // Repeated or out-of-order spans are dropped. The slot is recorded even when the mapping
        // yields no presentation slots.
        if (programSpan.FirstSlot <= _lastAttemptedProgramSlot)
            return default;
        _lastAttemptedProgramSlot = programSpan.FirstSlot;
        if (presentation.SlotCount == 0)
            return default;
        // Queue capacity for every presentation slot is reserved up front; a full queue drops the
        // frame.
        if (!queue.TryReserveCpuFrame(presentation.SlotCount))
            return default;
        try
        {
            long token = _programReservation.Open(
                ArrayPool<byte>.Shared,
                length: expectedLength,
                isNv12: isNv12,
                captureTimestampNs: captureTimestampNs,
                presentation: presentation,
                epoch: queue);
            return new ProgramFrameReservation(this, token);
        }
        catch
        {
            // Releases the reserved queue slots if opening the buffer reservation throws.
            queue.CancelReservedCpuFrame(presentation.SlotCount);
            throw;
        }
    }

    Span<byte> IProgramFrameReservationOwner.GetReservedProgramFrameDestination(long token)
    {
        using var admissionScope = _cpuVideoAdmissionGate.EnterScope();
        return _programReservation.Destination(token);
    }

    /// <summary>
    /// A stale token returns false. A commit without a written destination cancels the slots and
    /// throws, and a queue refusal returns the pooled buffer and yields false.
    /// </summary>
    bool IProgramFrameReservationOwner.CommitReservedProgramFrame(long token)
    {
        using var admissionScope = _cpuVideoAdmissionGate.EnterScope();
        if (!_programReservation.Matches(token))
            return false;
        var queue = (BoundedVideoFrameQueue)_programReservation.Epoch!;
        bool isNv12 = _programReservation.IsNv12;
        long captureTimestampNs = _programReservation.CaptureTimestampNs;
        var presentation = _programReservation.Presentation;
        int length = _programReservation.Length;
        var pooled = _programReservation.Close();
        if (pooled == null)
        {
            queue.CancelReservedCpuFrame(presentation.SlotCount);
            throw new InvalidOperationException("A CPU program frame was committed without writing its destination.");
        }

        if (queue.CommitReservedCpuFrame(new VideoFrameItem(
                pooled, captureTimestampNs, isNv12, false, -1, default, presentation), length))
            return true;
        ArrayPool<byte>.Shared.Return(pooled, clearArray: false);
        return false;
    }

    /// <summary>
    /// Stale tokens are ignored. Otherwise the buffer goes back to the pool and the reserved slots
    /// are released.
    /// </summary>
    void IProgramFrameReservationOwner.CancelReservedProgramFrame(long token)
    {
        using var admissionScope = _cpuVideoAdmissionGate.EnterScope();
        if (!_programReservation.Matches(token))
            return;
        var queue = (BoundedVideoFrameQueue)_programReservation.Epoch!;
        var slotCount = _programReservation.Presentation.SlotCount;
        var pooled = _programReservation.Close();
        if (pooled != null)
            ArrayPool<byte>.Shared.Return(pooled, clearArray: false);
        queue.CancelReservedCpuFrame(slotCount);
    }

    /// <summary>
    /// CPU-backed capture has no valid tight layout if its declared extent
    /// disagrees with the encoder. Reject that before an empty/full diagnostic
    /// queue can skip FFmpeg's normal bounds checks.
    /// </summary>
    private void ValidateCpuFrameExtent(int dataLength, bool isNv12)
    {
        // Odd dimensions are rejected because NV12 chroma is subsampled by two in each direction.
        if (_width <= 0 || _height <= 0 || (_width & 1) != 0 || (_height & 1) != 0)
            throw new InvalidOperationException("CPU video requires configured positive, even NV12 dimensions.");
        // Minimum sizes: NV12 needs width*height*3/2 bytes and BGRA needs width*height*4. Longer
        // buffers pass.
        int minimum = isNv12
            ? checked(_width * _height * 3) / 2
            : checked(_width * _height * 4);
        if (dataLength < minimum)
            throw new ArgumentException("The input buffer does not contain the configured video frame.", nameof(dataLength));
    }

    /// <summary>
    /// Thin wrapper that returns the queue's acceptance of the pixels.
    /// </summary>
    private static bool EnqueueCpuFrame(
        BoundedVideoFrameQueue queue,
        ReadOnlySpan<byte> pixels,
        long captureTimestampNs,
        bool isNv12,
        CameraProgramTimingStamp cameraTiming = default) =>
        queue.TryEnqueueCpuFrame(pixels, captureTimestampNs, isNv12, cameraTiming);

    // ─── Video encode thread ─────────────────────────────────────────

    private void StartVideoEncoding()
    {
        // Statistics are reset per run, before the new queue and thread exist.
        _lastVideoQueueHighWatermark = 0;
        Interlocked.Exchange(ref _maxVideoEncodeWorkTicks, 0);
        Interlocked.Exchange(ref _totalVideoEncodeWorkTicks, 0);
        Interlocked.Exchange(ref _videoEncodeWorkSamples, 0);
        _videoEncodeQueue = new BoundedVideoFrameQueue(capacity: 10);
        var runtimeMetrics = Volatile.Read(ref _runtimeMetrics);
        if (runtimeMetrics != null)
        {
            _videoEncodeQueue.AttachRuntimeMetrics(runtimeMetrics);
        }
        // A background thread never keeps the process alive, and above-normal priority favors
        // encoding over frame producers.
        _videoEncodeThread = new Thread(VideoEncodeLoop)
        {
            Name = "CallaVia-VideoEncoder",
            IsBackground = true,
            Priority = ThreadPriority.AboveNormal,
        };
        _videoEncodeThread.Start();
    }

    /// <summary>
    /// Sole consumer of the frame queue. Program items are encoded as slot groups; other items are
    /// encoded with timestamps relative to the first accepted frame. A write error or any encode
    /// failure ends the loop. Every item's lease is abandoned and its pooled buffer returned.
    /// </summary>
    private void VideoEncodeLoop()
    {
        // Video time zero for this run. Until the first accepted frame, each frame is measured
        // from itself.
        long firstFrameCaptureNs = 0;
        bool firstCaptureObserved = false;
        try
        {
            foreach (var item in _videoEncodeQueue!.GetConsumingEnumerable())
            {
                // Ownership of item.Data transfers into the loop body. Every exit path
                // (continue, break, throw) goes through finally → ArrayPool<byte>.Shared.Return.
                var current = item;
                // Lets the failure path compute how many program slots were not accepted.
                var lifetimeCountBeforeFrame = _core.LifetimeAcceptedFrameCount;
                try
                {
                    using var worker = _core.EnterCameraTiming(current.CameraTiming);
                    // Leaves the loop; items still queued are counted as skipped by the drain.
                    if (_writeError)
                    {
                        Volatile.Read(ref _runtimeMetrics)?.AddEncodeSkipped(
                            current.Presentation?.SlotCount ?? 1);
                        break;
                    }

                    if (current.Presentation is { } presentation)
                    {
                        var groupStartedAt = Stopwatch.GetTimestamp();
                        try
                        {
                            using (_writeLock.EnterScope())
                            {
                                // One observation fans out across the exact
                                // span. The first item pays the ordinary semantic
                                // cost; repeats use NVENC's explicit encode-time
                                // duplicate path and cannot inspect the live pool.
                                EncodeCpuProgramGroup(current, presentation);
                            }
                        }
                        finally
                        {
                            ObserveVideoEncodeWork(Stopwatch.GetTimestamp() - groupStartedAt);
                        }
                        continue;
                    }

                    // Example: if the first accepted capture is at 5,000,000,000 ns, a later
                    // capture at 5,033,333,333 ns gets 33,333,333 ns. Every frame before the first
                    // acceptance gets 0.
                    var pts = firstCaptureObserved ? firstFrameCaptureNs : current.CaptureTimestampNs;
                    // Timeline nanoseconds are converted to the encoder epoch
                    // only inside concrete encoder write helpers.
                    var frameTimestampNs = checked(current.CaptureTimestampNs - pts);
                    EncoderFrameAdmissionResult admission = default;
                    var wroteFrame = false;
                    var workStartedAt = Stopwatch.GetTimestamp();
                    try
                    {
                        using (_writeLock.EnterScope())
                        {
                            // Zero-copy GPU items are encoded straight from the shared surface;
                            // CPU items on a zero-copy run fall through and are counted as
                            // skipped.
                            if (_core.UseZeroCopy && current.IsGpuFrame)
                            {
                                admission = _core.EncodeGpuZeroCopyWithLease(
                                    frameTimestampNs,
                                    current.SharedSurfaceIndex,
                                    current.SharedSurfaceLease,
                                    -1,
                                    out _);
                                wroteFrame = true;
                            }
                            else if (!_core.UseZeroCopy || current.IsGpuFrame)
                            {
                                if (_core.UseHwFrames && current.IsNv12)
                                    admission = _core.EncodeHwFrame(current.Data, frameTimestampNs);
                                else
                                    admission = _core.EncodeAndWriteFrame(
                                        current.Data, frameTimestampNs, current.IsNv12);
                                wroteFrame = true;
                            }
                        }
                    }
                    finally
                    {
                        ObserveVideoEncodeWork(Stopwatch.GetTimestamp() - workStartedAt);
                    }

                    if (!wroteFrame)
                    {
                        Volatile.Read(ref _runtimeMetrics)?.AddEncodeSkipped();
                        continue;
                    }

                    // Rejections count as skipped, and a fault returned by the tracker ends the
                    // loop through the catch.
                    var admissionFault = _encoderAdmission.Observe(admission, current.CaptureTimestampNs);
                    if (!admission.IsAccepted)
                        Volatile.Read(ref _runtimeMetrics)?.AddEncodeSkipped();
                    if (admissionFault != null)
                        throw admissionFault;

                    // Only an accepted frame sets the time origin and announces the video start to
                    // the audio encoders.
                    if (!firstCaptureObserved && admission.IsAccepted)
                    {
                        firstFrameCaptureNs = current.CaptureTimestampNs;
                        firstCaptureObserved = true;
                        PublishVideoStartTimestamp(current.CaptureTimestampNs, true);
                    }

                    if (_core.FrameCount % 60 == 0 && _core.FrameCount != _lastLoggedFrame)
                    {
                        _lastLoggedFrame = _core.FrameCount;
                    }
                }
                catch (Exception ex)
                {
                    // Example: a four-slot group that failed after one accepted slot adds three
                    // skipped frames.
                    if (current.Presentation is { } failedPresentation)
                    {
                        var acceptedWithinGroup = _core.LifetimeAcceptedFrameCount - lifetimeCountBeforeFrame;
                        var skipped = failedPresentation.SlotCount - acceptedWithinGroup;
                        if (skipped > 0)
                            Volatile.Read(ref _runtimeMetrics)?.AddEncodeSkipped(skipped);
                    }
                    ReportHardwareTerminalFailure(ex);
                    break;
                }
                finally
                {
                    // Runs for every item, including after break, so no surface lease or pooled
                    // buffer stays held.
                    current.SharedSurfaceLease.Abandon();
                    if (current.Data.Length > 0)
                        ArrayPool<byte>.Shared.Return(current.Data, clearArray: false);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            ReportHardwareTerminalFailure(ex);
        }
    }

    /// <summary>
    /// Sequentially composes one exact evaluated span. HW and CPU AVFrame
    /// paths retain the ordinary queue/admission transaction; forced indices
    /// become submit-time drops and never seed NVENC reference state. Repeats
    /// never sample the compositor, preserving interval isolation even if a
    /// later edit changes a pooled layer.
    /// </summary>
    private void EncodeCpuProgramGroup(VideoFrameItem item, OutputFrameSpan presentation)
    {
        // Requires a CPU item, a run without zero-copy, and a span on the frameRate/1 grid.
        if (item.IsGpuFrame || _core.UseZeroCopy || presentation.SlotCount <= 0 ||
            presentation.RateNumerator != _frameRate || presentation.RateDenominator != 1)
            throw new InvalidOperationException("A nonempty CPU presentation on the configured output grid is required.");
        _currentCpuProgramEpochTimestampNs = presentation.EpochTimestampNs;
        // Only the first slot encodes pixels; each later slot repeats the last frame without
        // resampling. Example: slots 10 to 12 encode once at 10 and repeat at 11 and 12. Any
        // rejected slot throws.
        for (long slot = presentation.FirstSlot; slot < presentation.EndSlot; slot++)
        {
            var admission = slot == presentation.FirstSlot
                ? (_core.UseHwFrames && item.IsNv12
                    ? _core.EncodeHwFrame(item.Data, 0, slot, _cpuProgramFrameAccepted)
                    : _core.EncodeAndWriteFrame(
                        item.Data, 0, item.IsNv12, slot, _cpuProgramFrameAccepted))
                : _core.RepeatLastCpuProgramFrame(slot, _cpuProgramFrameAccepted);
            var fault = _encoderAdmission.Observe(admission, item.CaptureTimestampNs);
            if (fault != null)
                throw fault;
            if (!admission.IsAccepted)
                throw admission.ToException("Scheduled CPU presentation");
        }
    }

    /// <summary>
    /// Publishes the group's epoch timestamp on the first accepted program frame of the run.
    /// </summary>
    private void OnCpuProgramFrameAccepted()
    {
        // The first admitted program frame is the session's active video
        // start, and the paired audio observation uses this same timestamp.
        if (Volatile.Read(ref _videoStartTimestampPublished) == 0)
        {
            PublishVideoStartTimestamp(_currentCpuProgramEpochTimestampNs, true);
        }
    }

    /// <summary>
    /// Closes the queue and joins the worker. The first caller creates the drain task, and
    /// concurrent callers wait for that same task. Failures are latched and rethrown.
    /// </summary>
    private void StopVideoEncoding()
    {
        AssertCanWaitForTerminalVideo(false);
        Task drainTask;
        TaskCompletionSource<bool>? drainCompletion = null;
        BoundedVideoFrameQueue? capturedQueue = null;
        Thread? capturedWorker = null;
        ExceptionDispatchInfo? failure = null;
        using (var admissionScope = EnterTerminalCpuVideoAdmissionGate(ref failure))
        {
            // A drain already exists, so its outcome is reused.
            if (_cpuVideoDrainTask != null)
            {
                drainTask = _cpuVideoDrainTask;
            }
            else
            {
                capturedQueue = _videoEncodeQueue;
                capturedWorker = _videoEncodeThread;
                // Nothing was started, so only a pending interruption is rethrown.
                if (capturedQueue is null && capturedWorker is null)
                {
                    failure?.Throw();
                    return;
                }

                drainCompletion = new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                // Published under the gate so concurrent stops all see one drain.
                drainTask = _cpuVideoDrainTask = drainCompletion.Task;
                Volatile.Write(
                    ref _cpuVideoDrainOwnerThreadId,
                    Environment.CurrentManagedThreadId);
                try
                {
                    // Lets the consumer's enumeration end once the queued items are taken.
                    capturedQueue?.CompleteAdding();
                }
                catch (Exception ex)
                {
                    failure ??= ExceptionDispatchInfo.Capture(ex);
                }
            }
        }

        // Only the thread that created the drain performs it.
        if (drainCompletion != null)
        {
            try
            {
                CompleteCpuVideoDrain(capturedQueue, capturedWorker, failure);
            }
            catch (Exception ex)
            {
                // A drain failure becomes the latched result, so every waiter sees the same
                // exception.
                LatchTerminalFailure(ex);
                failure = Volatile.Read(ref _terminalFailure);
            }
            finally
            {
                Volatile.Write(ref _cpuVideoDrainOwnerThreadId, 0);
                if (failure is null)
                    drainCompletion.TrySetResult(true);
                else
                    drainCompletion.TrySetException(failure.SourceException);
            }
        }

        // Every caller waits on the shared task, and any failure is reported and rethrown.
        try
        {
            WaitForTerminalVideoTask(drainTask);
            failure?.Throw();
        }
        catch (Exception ex)
        {
            ReportTerminalFailure(ex);
            throw;
        }
    }

    /// <summary>
    /// Joins the worker, waiting past 5 s when needed. Then each leftover item is counted as
    /// skipped and its lease and buffer released, outstanding admissions and surface returns are
    /// awaited, and the queue is disposed.
    /// </summary>
    private void CompleteCpuVideoDrain(
        BoundedVideoFrameQueue? queue,
        Thread? worker,
        ExceptionDispatchInfo? failure)
    {
        if (worker != null)
        {
            try
            {
                if (!worker.Join(TimeSpan.FromSeconds(5)))
                {
                    DiagnosticsLogger.Warn(LogTag,
                        "VideoEncodeLoop did not exit within 5s; waiting for physical join before releasing encoder or mux ownership.");
                }
            }
            catch (Exception ex)
            {
                failure ??= ExceptionDispatchInfo.Capture(ex);
            }

            // Interrupts cannot cut this wait short; they are remembered and rethrown later.
            while (worker.IsAlive)
            {
                try { worker.Join(); }
                catch (ThreadInterruptedException ex) { failure ??= ExceptionDispatchInfo.Capture(ex); }
            }
        }

        if (queue != null)
        {
            // Saved before disposal so the runtime snapshot still has it.
            _lastVideoQueueHighWatermark = queue.ReservedOrQueuedFrameHighWatermark;
            while (queue.TryTake(out var remaining))
            {
                Volatile.Read(ref _runtimeMetrics)?.AddEncodeSkipped(
                    remaining.Presentation?.SlotCount ?? 1);
                try { remaining.SharedSurfaceLease.Abandon(); }
                catch (Exception ex) { failure ??= ExceptionDispatchInfo.Capture(ex); }
                finally
                {
                    try
                    {
                        if (remaining.Data.Length > 0)
                            ArrayPool<byte>.Shared.Return(remaining.Data, clearArray: false);
                    }
                    catch (Exception ex) { failure ??= ExceptionDispatchInfo.Capture(ex); }
                }
            }

            // Blocks until no admission reservation or surface return still refers to the queue.
            WaitForCpuQueueOwnership(queue.WaitForAdmissionDrain, ref failure);
            WaitForCpuQueueOwnership(queue.WaitForPendingSurfaceReturns, ref failure);
            _videoEncodeQueue?.Dispose();
        }

        // Queue and thread are cleared under the gate, so admission sees either the live pair or
        // nothing.
        using (var admissionScope = EnterTerminalCpuVideoAdmissionGate(ref failure))
        {
            Volatile.Write(ref _videoEncodeThread, null);
            _videoEncodeQueue = null;
        }
        failure?.Throw();
    }

    /// <summary>
    /// Retries the lock after an interruption, and keeps the first interruption to rethrow after
    /// cleanup.
    /// </summary>
    private Lock.Scope EnterTerminalCpuVideoAdmissionGate(
        ref ExceptionDispatchInfo? failure)
    {
        while (true)
        {
            try { return _cpuVideoAdmissionGate.EnterScope(); }
            catch (ThreadInterruptedException fault)
            {
                failure ??= ExceptionDispatchInfo.Capture(fault);
            }
        }
    }

    /// <summary>
    /// Same retry rule for queue waits: the wait must finish before the queue is disposed.
    /// </summary>
    private static void WaitForCpuQueueOwnership(
        Action wait,
        ref ExceptionDispatchInfo? failure)
    {
        while (true)
        {
            try
            {
                wait();
                return;
            }
            catch (ThreadInterruptedException fault)
            {
                failure ??= ExceptionDispatchInfo.Capture(fault);
            }
        }
    }

    /// <summary>
    /// A terminal operation represents worker joins and I/O, so a thread-pool
    /// interrupt is neither cancellation nor permission to continue on the
    /// public caller. It is taken only after the target produced no outcome.
    /// </summary>
    internal void WaitForTerminalVideoTask(Task task)
    {
        // Waits until the task finishes. An interrupt while the task is still running is
        // remembered and rethrown afterwards. If the task itself fails, that failure propagates
        // instead.
        ExceptionDispatchInfo? interruption = null;
        while (true)
        {
            try
            {
                task.GetAwaiter().GetResult();
                break;
            }
            catch (ThreadInterruptedException ex) when (!task.IsCompleted)
            {
                interruption ??= ExceptionDispatchInfo.Capture(ex);
            }
        }
        interruption?.Throw();
    }

    /// <summary>
    /// Refuses a synchronous wait on the video drain from the encode worker, the drain owner or,
    /// when waitForStart is true, the start owner. StopVideoEncoding passes false because start
    /// rollback calls it on the start thread.
    /// </summary>
    internal void AssertCanWaitForTerminalVideo(bool waitForStart = true)
    {
        var currentId = Environment.CurrentManagedThreadId;
        if ((ReferenceEquals(Thread.CurrentThread, Volatile.Read(ref _videoEncodeThread)) ||
             currentId == Volatile.Read(ref _cpuVideoDrainOwnerThreadId) ||
             (waitForStart && currentId == Volatile.Read(ref _startOwnerThreadId))))
            throw new InvalidOperationException(
                "An encoder worker or lifecycle owner cannot synchronously wait for its own terminal video drain.");
    }

    /// <summary>
    /// Adds to total and sample count, then raises the maximum with a CAS loop. Example: with 4 ms
    /// stored and 6 ms observed, 6 ms is written. If another thread stores 7 ms first, the loop
    /// sees 7 and stops.
    /// </summary>
    private void ObserveVideoEncodeWork(long elapsedTicks)
    {
        Interlocked.Add(ref _totalVideoEncodeWorkTicks, elapsedTicks);
        Interlocked.Increment(ref _videoEncodeWorkSamples);

        var observedMax = Volatile.Read(ref _maxVideoEncodeWorkTicks);
        while (elapsedTicks > observedMax)
        {
            var prior = Interlocked.CompareExchange(ref _maxVideoEncodeWorkTicks, elapsedTicks, observedMax);
            if (prior == observedMax)
                break;
            observedMax = prior;
        }
    }

    private static double StopwatchTicksToMilliseconds(long ticks)
    {
        // Converts Stopwatch ticks to milliseconds using the platform frequency.
        return ticks * 1000.0 / Stopwatch.Frequency;
    }

    /// <summary>
    /// Fixes the shared cutoff generation so that later packets are no longer admitted.
    /// </summary>
    internal void FreezeVideoAdmission()
    {
        Volatile.Read(ref _sharedEncoderReservation)
            ?.PublishTerminalDrainGeneration(ref _sharedPacketCutoffGeneration);
    }

    /// <summary>
    /// Finishes all accepted video before audio is flushed. It waits for the start task, then
    /// drains the shared encoder or stops the local worker. Start and drain failures are reported,
    /// and whatever is latched is rethrown.
    /// </summary>
    public void PrepareForAudioFlush()
    {
        AssertCanWaitForTerminalVideo(true);
        Task? start;
        ExceptionDispatchInfo? cpuStopFailure = null;
        using (var admissionScope = EnterTerminalCpuVideoAdmissionGate(ref cpuStopFailure))
        {
            start = _startTask;
            // Nothing was ever started, so there is nothing to drain.
            if (start is null && !_isRecording && _videoEncodeThread is null &&
                _videoEncodeQueue is null && _cpuVideoDrainTask is null &&
                Volatile.Read(ref _sharedEncoderReservation) is null)
            {
                cpuStopFailure?.Throw();
                return;
            }
        }
        if (start is not null)
        {
            try { WaitForTerminalVideoTask(start); }
            catch (Exception ex) { cpuStopFailure = ExceptionDispatchInfo.Capture(ex); }
        }
        ExceptionDispatchInfo? drainFailure = null;
        try
        {
            DrainAcceptedVideoForAudioFlush();
        }
        catch (Exception ex)
        {
            drainFailure = ExceptionDispatchInfo.Capture(ex);
        }

        if (cpuStopFailure is not null)
            ReportTerminalFailure(cpuStopFailure.SourceException);
        if (drainFailure is not null)
            ReportTerminalFailure(drainFailure.SourceException);
        var terminalFailure = Volatile.Read(ref _terminalFailure);
        if (terminalFailure is null)
            return;

        terminalFailure.Throw();
    }

    /// <summary>
    /// Shared path: publish the cutoff, drain the encoder up to it, then wait for the mux queue.
    /// Local path: stop the worker.
    /// </summary>
    private void DrainAcceptedVideoForAudioFlush()
    {
        var reservation = Volatile.Read(ref _sharedEncoderReservation);
        if (reservation != null)
        {
            // Freeze the acceptance cutoff once, then drain and flush native
            // owners behind every accepted packet before FFmpeg finalizes.
            var cutoffGeneration = reservation.PublishTerminalDrainGeneration(
                ref _sharedPacketCutoffGeneration);
            if (cutoffGeneration < 0)
            {
                // No accepted video existed. Restore normal pre-publication
                // admission; any later attempt must fully re-establish the GPU
                // producer and an authoritative video presentation zero.
                Volatile.Write(ref _sharedMuxPacketAdmission, 0);
                return;
            }
            // Blocks until the encoder has emitted everything up to the cutoff, then waits for the
            // packet queue to drain.
            reservation.BeginTerminalDrainAsync(cutoffGeneration).GetAwaiter().GetResult();
            Volatile.Read(ref _sharedRecordingPackets)?.WaitForDrain();
            return;
        }

        StopVideoEncoding();
    }

    /// <summary>
    /// Runs on the shared encoder's callback thread. Filters by admission state and generation
    /// window, opens the epoch on the first keyframe, and hands an owned clone to the writer queue.
    /// Clone or queue failures throw back to the encoder.
    /// </summary>
    private void OnSharedPacketEncoded(SharedEncodedVideoPacket sharedPacket)
    {
        var packet = (AVPacket*)sharedPacket.NativePacket;
        var admission = Volatile.Read(ref _sharedMuxPacketAdmission);
        // Only packets between the activation and cutoff generations may
        // form the mux epoch.
        if (admission == 0 ||
            sharedPacket.PresentationIdentity < Volatile.Read(ref _sharedPacketActivationGeneration) ||
            sharedPacket.PresentationIdentity > Volatile.Read(ref _sharedPacketCutoffGeneration))
        {
            return;
        }
        // Example: with activation 100, non-keyframe packets 100 and 101 are dropped, and keyframe
        // 102 opens the epoch and moves admission to 2.
        if (admission == 1)
        {
            if (!sharedPacket.IsKeyFrame)
                return;
            BeginSharedMuxVideoEpoch(sharedPacket, packet);
            Volatile.Write(ref _sharedMuxPacketAdmission, 2);
        }
        var clone = ffmpeg.av_packet_clone(packet);
        if (clone == null)
            throw ReportPacketCloneAllocationFailure();
        var queue = Volatile.Read(ref _sharedRecordingPackets);
        // A missing queue or a rejected enqueue frees the clone and throws.
        if (queue == null ||
            !queue.TryEnqueue(new SharedRecordingPacketQueueItem(
                (nint)clone, sharedPacket.PresentationIdentity)))
        {
            ffmpeg.av_packet_free(&clone);
            throw new InvalidOperationException("Shared recording packet queue rejected an encoded packet.");
        }
    }

    /// <summary>
    /// Uses pts, or dts when pts is absent, as zero of the output timeline. The keyframe's
    /// nanosecond timestamp becomes the video start for audio pairing.
    /// </summary>
    private void BeginSharedMuxVideoEpoch(SharedEncodedVideoPacket sharedPacket, AVPacket* packet)
    {
        var packetTimestamp = packet->pts != ffmpeg.AV_NOPTS_VALUE
            ? packet->pts
            : packet->dts;
        if (packetTimestamp == ffmpeg.AV_NOPTS_VALUE || packet->time_base.num <= 0 || packet->time_base.den <= 0)
            throw new InvalidOperationException("Shared recording keyframe has no valid timestamp epoch.");

        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sharedPacket.PresentationTimestampNs);

        Volatile.Write(ref _sharedMuxVideoEpochOffsetPts, packetTimestamp);
        PublishVideoStartTimestamp(sharedPacket.PresentationTimestampNs, true);
    }

    /// <summary>
    /// Local path: each encoder packet is cloned and written directly by this handler. A clone
    /// failure aborts the local encoder; with a shared backend it throws instead.
    /// </summary>
    private void OnPacketEncoded(IntPtr pktPtr)
    {
        var pkt = (AVPacket*)pktPtr;
        // Never write the encoder's packet in place; clone it first so the
        // original pts/dts/time_base stay untouched.
        var clone = ffmpeg.av_packet_clone(pkt);
        if (clone == null)
        {
            var packetCloneFailure = ReportPacketCloneAllocationFailure();
            if (Volatile.Read(ref _sharedEncoderBackend) != null)
                throw packetCloneFailure;
            return;
        }
        WriteOwnedVideoPacket(clone);
    }

    /// <summary>
    /// Takes ownership of the clone and frees it on every path. Shared timestamps are rebased on
    /// the epoch, then rescaled into the stream time base and written interleaved. Audio is drained
    /// after each video packet so both streams advance together.
    /// </summary>
    private unsafe void WriteOwnedVideoPacket(AVPacket* clone)
    {
        ArgumentNullException.ThrowIfNull(clone);
        int wret;
        try
        {
            if (Volatile.Read(ref _sharedEncoderBackend) != null)
            {
                var epochOffset = Volatile.Read(ref _sharedMuxVideoEpochOffsetPts);
                if (epochOffset == ffmpeg.AV_NOPTS_VALUE)
                    throw new InvalidOperationException("Shared recording packet arrived before its output epoch.");
                if (clone->pts != ffmpeg.AV_NOPTS_VALUE)
                    clone->pts = checked(clone->pts - epochOffset);
                if (clone->dts != ffmpeg.AV_NOPTS_VALUE)
                    clone->dts = checked(clone->dts - epochOffset);
            }

            // Example: pts 90 in 1/30 is 3 s, which becomes 3000 in a 1/1000 stream time base.
            ffmpeg.av_packet_rescale_ts(clone, clone->time_base, _videoStream->time_base);
            clone->stream_index = _videoStream->index;
            clone->time_base = _videoStream->time_base;
            var p = clone;
            wret = ffmpeg.av_interleaved_write_frame(_formatCtx, p);
        }
        finally
        {
            var packetHandle = clone;
            ffmpeg.av_packet_free(&packetHandle);
        }

        if (wret < 0)
        {
            // On the local path the core is asked to abort only while no terminal failure is
            // latched yet.
            if (Volatile.Read(ref _sharedEncoderBackend) == null && Volatile.Read(ref _terminalFailure) == null)
            {
                // Never-drop: a failed ordinary mux write means this encoded
                // video epoch cannot be safely completed.
                _core.AbortRequested = true;
            }
            var failure = CreateRecordingStorageFailure(
                wret, "av_interleaved_write_frame(video)");
            ReportMuxWriteFailure(failure);
            // Shared writers expect an exception; the local path returns after reporting.
            if (Volatile.Read(ref _sharedEncoderBackend) != null)
                throw failure; // preserve the prior native boundary for synchronous owners
            return;
        }
        if (wret >= 0 && !_firstVideoPacketWritten)
        {
            _firstVideoPacketWritten = true;
        }
        Interlocked.Increment(ref _successfulMuxVideoPackets);
        // Shared packets are counted as encoded frames in metrics here.
        if (Volatile.Read(ref _sharedEncoderBackend) != null)
            Volatile.Read(ref _runtimeMetrics)?.ReportEncoded();
        if (_externalAudioEncoder != null)
            DrainExternalAudioPackets();
    }

    /// <summary>
    /// Creates the queue and thread together. If the thread cannot start, the queue is disposed and
    /// nothing is published.
    /// </summary>
    private void StartSharedPacketWriter()
    {
        if (_sharedRecordingPackets != null || _sharedPacketWriter != null)
            throw new InvalidOperationException("Shared recording packet writer is already started.");
        var packetQueue = new SharedRecordingPacketQueue(ReleaseSharedRecordingPacket);
        var writer = new Thread(() => SharedPacketWriterLoop(packetQueue))
        {
            IsBackground = true,
            Name = "CallaVia Shared Recording Mux"
        };
        try { writer.Start(); }
        catch
        {
            packetQueue.Dispose();
            throw;
        }
        _sharedRecordingPackets = packetQueue;
        _sharedPacketWriter = writer;
    }

    /// <summary>
    /// Writes each taken packet under the write lock. After the first failure it stops admitting,
    /// reports a hardware terminal failure, fails the attachment, and frees the remaining clones
    /// without writing them. Every item is marked complete so the drain can finish.
    /// </summary>
    private void SharedPacketWriterLoop(SharedRecordingPacketQueue packetQueue)
    {
        var allocatedBefore = GC.GetAllocatedBytesForCurrentThread();
        Exception? writerFailure = null;
        try
        {
            // Returns false once adding is complete and the queue is empty.
            while (packetQueue.Take(out var item))
            {
                try
                {
                    if (writerFailure == null)
                    {
                        using (_writeLock.EnterScope())
                            WriteOwnedVideoPacket((AVPacket*)item.Packet);
                    }
                    else
                    {
                        // A terminal failure already crossed every declared
                        // owner boundary. Keep draining only to free pooled
                        // clone/mux resources; never perform more writes.
                        ReleaseSharedRecordingPacket(item.Packet);
                    }
                }
                catch (Exception failure)
                {
                    writerFailure ??= failure;
                    // Stop accepting but drain queued clones so their pooled
                    // surface/metadata leases are released immediately.
                    packetQueue.CompleteAdding();
                    ReportHardwareTerminalFailure(failure);
                    Volatile.Read(ref _sharedEncoderReservation)?.TryFailAttachment(failure);
                }
                finally
                {
                    // Updated per item, so the snapshot tracks this thread's allocation while it
                    // runs.
                    Volatile.Write(
                        ref _sharedPacketWriterAllocatedBytes,
                        GC.GetAllocatedBytesForCurrentThread() - allocatedBefore);
                    Interlocked.Increment(ref _sharedPacketWriterCompletedItems);
                    packetQueue.CompleteItem();
                }
            }
        }
        finally
        {
            Volatile.Write(
                ref _sharedPacketWriterAllocatedBytes,
                GC.GetAllocatedBytesForCurrentThread() - allocatedBefore);
        }
    }

    /// <summary>
    /// Swapping both fields out makes a second call return early. It then closes the queue, joins
    /// the writer (waiting past 10 s if needed) and disposes the queue.
    /// </summary>
    private void StopSharedPacketWriter()
    {
        var packetQueue = Interlocked.Exchange(ref _sharedRecordingPackets, null);
        var writer = Interlocked.Exchange(ref _sharedPacketWriter, null);
        if (packetQueue == null)
            return;
        try
        {
            packetQueue.CompleteAdding();
            if (writer != null && !writer.Join(TimeSpan.FromSeconds(10)))
            {
                DiagnosticsLogger.Warn(LogTag,
                    "Shared recording packet writer did not stop within 10 seconds; waiting for exact mux ownership.");
                writer.Join();
            }
        }
        finally
        {
            packetQueue.Dispose();
        }
    }

    /// <summary>
    /// Release callback used for clones that the queue frees itself.
    /// </summary>
    private static unsafe void ReleaseSharedRecordingPacket(nint packetPointer)
    {
        var packet = (AVPacket*)packetPointer;
        ffmpeg.av_packet_free(&packet);
    }

    /// <summary>
    /// Aborts the local encoder when there is no shared backend, latches an out-of-memory failure,
    /// and returns it for the caller to throw or drop.
    /// </summary>
    private Exception ReportPacketCloneAllocationFailure()
    {
        if (Volatile.Read(ref _sharedEncoderBackend) == null)
            _core.AbortRequested = true;
        var count = Interlocked.Increment(ref _cloneFailures);
        var failure = new OutOfMemoryException(
            $"Recording packet clone allocation failed at encoded packet #{count}.");
        DiagnosticsLogger.Error(LogTag, failure.Message + " The Never-drop recording is terminating.");
        ReportTerminalFailure(failure);
        return failure;
    }

    /// <summary>
    /// Публикует monotonic capture-timestamp первого accepted video frame в
    /// external audio encoders один раз. A rejected
    /// frame is never an epoch candidate, and no track observes its outcome.
    /// </summary>
    internal void PublishVideoStartTimestamp(long captureTimestampNs, bool acceptedByEncoder)
    {
        // Rejected frames never set the epoch.
        if (!acceptedByEncoder)
            return;
        ArgumentOutOfRangeException.ThrowIfNegative(captureTimestampNs);
        // The first caller wins; later timestamps are ignored.
        if (Interlocked.CompareExchange(ref _videoStartTimestampPublished, 1, 0) != 0)
            return;
        for (int trackIndex = _audioTrackCount, track = 0; track < trackIndex; track++)
            _externalAudioEncoders[track]?.SetVideoStartTimestamp(captureTimestampNs);
    }

    /// <summary>
    /// A setup failure marks the cache unhealthy before rethrowing.
    /// </summary>
    public void SetupSharedTextures(IReadOnlyList<IntPtr> sharedNv12Handles)
    {
        try
        {
            _core.SetupSharedTextures(sharedNv12Handles);
        }
        catch
        {
            MarkHardwareCacheUnhealthy("shared-texture setup");
            throw;
        }
    }

    /// <summary>
    /// Creates the video stream, opens the encoder with fallback, and copies its parameters into
    /// the stream before attaching the context to the core. The software fallback uses the same
    /// codec, so the container check on that codec covers both.
    /// </summary>
    private void SetupVideoEncoder()
    {
        var encoderName = _selectedEncoder ?? DetectBestEncoder();
        // Derive the software fallback from the same codec as the HW encoder,
        // so the container never receives a bitstream of another codec.
        var detectedCodec = HardwareEncoderChoiceMap.CodecFromEncoderName(encoderName);
        var detectedCodecStr = HardwareEncoderChoiceMap.SoftwareEncoder(detectedCodec);
        var codec = ffmpeg.avcodec_find_encoder_by_name(encoderName);
        if (codec == null) codec = ffmpeg.avcodec_find_encoder_by_name(detectedCodecStr);
        if (codec == null) throw new InvalidOperationException($"Не найден ни один энкодер для кодека {detectedCodec}");

        // Container-codec compatibility — surface an incompatible combo before FFmpeg writes
        // a corrupt file.
        if (_settings != null &&
            !HardwareEncoderChoiceMap.IsCodecSupportedInContainer(detectedCodec, _settings.ContainerFormat))
        {
            throw new InvalidOperationException(
                $"Кодек {detectedCodec} не поддерживается контейнером {_settings.ContainerFormat} — "
                + $"выберите MP4/MKV или другой кодек.");
        }

        // The stream is created before the encoder opens, so its id matches its position.
        var stream = ffmpeg.avformat_new_stream(_formatCtx, codec);
        if (stream == null) throw new InvalidOperationException("avformat_new_stream failed");
        stream->id = (int)_formatCtx->nb_streams - 1;

        // May replace the name with the software encoder.
        var encoderCtx = OpenVideoEncoderWithFallback(ref encoderName);
        _selectedEncoder = encoderName;
        DiagnosticsLogger.Log(LogTag, $"Video encoder opened: {encoderName} (hw={_core.UseHwFrames})");

        CheckError(ffmpeg.avcodec_parameters_from_context(stream->codecpar, encoderCtx), "avcodec_parameters_from_context");
        stream->time_base = encoderCtx->time_base;
        stream->avg_frame_rate = encoderCtx->framerate;
        stream->r_frame_rate = encoderCtx->framerate;
        stream->codecpar->codec_tag = RecordingCodecTagPolicy.Select(
            _formatCtx->oformat, encoderCtx->codec_id);
        _videoStream = stream;

        _core.AttachVideoEncoder(encoderCtx);
    }

    /// <summary>
    /// Tries the named encoder with hardware frames, then without them, then the codec's software
    /// encoder. Hardware frames are torn down before any software attempt. Example: hevc_nvenc
    /// failing twice falls back to the HEVC software encoder, and the ref name changes to match.
    /// </summary>
    private AVCodecContext* OpenVideoEncoderWithFallback(ref string encoderName)
    {
        var softwareEncoder = HardwareEncoderChoiceMap.SoftwareEncoder(
            HardwareEncoderChoiceMap.CodecFromEncoderName(encoderName));
        var firstCodec = ffmpeg.avcodec_find_encoder_by_name(encoderName);
        if (firstCodec != null)
        {
            if (_core.UseHwFrames)
            {
                try
                {
                    return OpenEncoderContext(firstCodec, encoderName, useHw: true);
                }
                catch (Exception ex)
                {
                    DiagnosticsLogger.Warn(LogTag,
                        $"HW-энкодер '{encoderName}' D3D11 open failed ({ex.Message}) → CPU NV12 fallback");
                    MarkHardwareCacheUnhealthy("hardware encoder open");
                    _core.UseHwFrames = false;
                    _core.CleanupHwFrames();
                }
            }

            try
            {
                return OpenEncoderContext(firstCodec, encoderName, useHw: false);
            }
            catch (Exception ex)
            {
                DiagnosticsLogger.Warn(LogTag,
                    $"Энкодер '{encoderName}' недоступен на этом железе ({ex.Message}) → программный {softwareEncoder}");
            }
        }
        else
        {
            DiagnosticsLogger.Warn(LogTag,
                $"Энкодер '{encoderName}' не скомпилирован в FFmpeg → программный {softwareEncoder}");
        }

        if (_core.UseHwFrames)
        {
            _core.UseHwFrames = false;
            _core.CleanupHwFrames();
        }

        encoderName = softwareEncoder;
        var fallbackCodec = ffmpeg.avcodec_find_encoder_by_name(encoderName);
        if (fallbackCodec == null)
            throw new InvalidOperationException($"Нет software-энкодера '{encoderName}' для выбранного кодека");
        return OpenEncoderContext(fallbackCodec, encoderName, useHw: false);
    }

    /// <summary>
    /// Builds a context with a 1/frameRate time base, a two-second GOP (60 frames at 30 fps) and no
    /// B-frames. It chooses a pixel format, applies SDR BT.709 limited color, then vendor options.
    /// A failed open frees the context.
    /// </summary>
    private AVCodecContext* OpenEncoderContext(AVCodec* codec, string encoderName, bool useHw)
    {
        var encoderCtx = ffmpeg.avcodec_alloc_context3(codec);
        if (encoderCtx == null) throw new InvalidOperationException("avcodec_alloc_context3 failed");

        encoderCtx->codec_id = codec->id;
        encoderCtx->codec_type = AVMediaType.AVMEDIA_TYPE_VIDEO;
        encoderCtx->width = _width;
        encoderCtx->height = _height;
        encoderCtx->time_base = new AVRational { num = 1, den = _frameRate };
        encoderCtx->framerate = new AVRational { num = _frameRate, den = 1 };
        encoderCtx->gop_size = _frameRate * 2;
        encoderCtx->max_b_frames = 0;

        // Hardware contexts need a frames context: QSV uses the derived QSV frames, otherwise the
        // D3D11 frames.
        if (useHw)
        {
            if (_core.HwFramesCtx == null)
            {
                ffmpeg.avcodec_free_context(&encoderCtx);
                throw new InvalidOperationException("hw_frames_ctx is null on hw encode path");
            }
            if (_core.UseQsvZeroCopy)
            {
                if (_core.QsvFramesCtx == null)
                {
                    ffmpeg.avcodec_free_context(&encoderCtx);
                    throw new InvalidOperationException("QSV frames ctx is null on QSV zero-copy path");
                }
                encoderCtx->pix_fmt = AVPixelFormat.AV_PIX_FMT_QSV;
                encoderCtx->hw_frames_ctx = ffmpeg.av_buffer_ref(_core.QsvFramesCtx);
            }
            else
            {
                encoderCtx->pix_fmt = AVPixelFormat.AV_PIX_FMT_D3D11;
                encoderCtx->hw_frames_ctx = ffmpeg.av_buffer_ref(_core.HwFramesCtx);
            }
        }
        else
        {
            // Vendor encoders fed from CPU take NV12; encoders with no vendor take YUV420P.
            encoderCtx->pix_fmt = HwEncoderCapabilities.VendorOf(encoderName) == default(EncoderVendor)
                ? AVPixelFormat.AV_PIX_FMT_YUV420P
                : AVPixelFormat.AV_PIX_FMT_NV12;
        }

        SoftwareYuvColorContract.SdrBt709Limited.Apply(encoderCtx);

        // Muxers that need global headers require the codec to emit extradata.
        if (((*((*_formatCtx).oformat)).flags & ffmpeg.AVFMT_GLOBALHEADER) != 0)
            encoderCtx->flags |= ffmpeg.AV_CODEC_FLAG_GLOBAL_HEADER;

        ConfigureEncoder(encoderCtx, encoderName);

        var openRet = ffmpeg.avcodec_open2(encoderCtx, codec, null);
        if (openRet < 0)
        {
            ffmpeg.avcodec_free_context(&encoderCtx);
            throw new InvalidOperationException($"avcodec_open2({encoderName}, hw={useHw}) failed: {openRet}");
        }

        return encoderCtx;
    }

    /// <summary>
    /// Maps the quality preset to a tier and applies vendor options, using constant bitrate when a
    /// bitrate is set and a quality value otherwise. NVENC options are required, so a rejected one
    /// throws; other vendors' options are best effort.
    /// </summary>
    private unsafe void ConfigureEncoder(AVCodecContext* ctx, string encoderName)
    {
        if (_settings == null) return;
        _openedEncoderPreset = null;

        var quality = _settings.VideoQuality;
        var bitrateKbps = _settings.VideoBitrate ?? 0;
        var tier = _settings.QualityPreset switch
        {
            RecordingQualityPreset.HighQuality or RecordingQualityPreset.Quality => EncoderQualityTier.Quality,
            RecordingQualityPreset.Speed => EncoderQualityTier.Speed,
            _ => EncoderQualityTier.Balanced
        };

        switch (HwEncoderCapabilities.VendorOf(encoderName))
        {
            case EncoderVendor.Nvidia:
                var nvencPreset = ResolveNvencPreset(encoderName, tier);
                _openedEncoderPreset = nvencPreset;
                // NVENC runs with two B-frames, overriding the zero set on the context.
                ctx->max_b_frames = 2;
                SetRequiredEncoderOption(ctx, encoderName, "preset", nvencPreset);
                SetRequiredEncoderOption(ctx, encoderName, "tune", "hq");
                // Multi-pass lookahead improves first-pass + temporal coding
                // efficiency. Keep the same pass mode for CQ and CBR.
                SetRequiredEncoderOption(ctx, encoderName, "multipass", "qres");
                // Example: 8000 kbps selects cbr with bit_rate 8,000,000; 0 selects vbr with cq
                // taken from VideoQuality.
                SetRequiredEncoderOption(ctx, encoderName, "rc", bitrateKbps > 0 ? "cbr" : "vbr");
                if (bitrateKbps > 0)
                {
                    ctx->bit_rate = bitrateKbps * 1000L;
                }
                else
                {
                    SetRequiredEncoderOption(
                        ctx,
                        encoderName,
                        "cq",
                        quality.ToString(CultureInfo.InvariantCulture));
                }
                SetRequiredEncoderOption(ctx, encoderName, "spatial-aq", "1");
                SetRequiredEncoderOption(ctx, encoderName, "temporal-aq", "1");
                break;

            case EncoderVendor.Intel:
                SetOption(ctx, "preset", HwEncoderCapabilities.PresetFor(EncoderVendor.Intel, tier));
                if (bitrateKbps > 0)
                {
                    ctx->bit_rate = bitrateKbps * 1000L;
                    // QSV lookahead helps with hardware CBR mostly
                    SetOption(ctx, "look_ahead", "1");
                }
                else
                    SetOption(ctx, "global_quality", quality.ToString());
                break;

            case EncoderVendor.Amd:
                SetOption(ctx, "quality", HwEncoderCapabilities.PresetFor(EncoderVendor.Amd, tier));
                SetOption(ctx, "rc", bitrateKbps > 0 ? "cbr" : "qvbr");
                if (bitrateKbps > 0)
                    ctx->bit_rate = bitrateKbps * 1000L;
                else
                    SetOption(ctx, "qp_p", quality.ToString());
                break;

            default:
                // Without a bitrate, encoders of unknown vendor get 5,000,000 bit/s.
                if (bitrateKbps > 0)
                    ctx->bit_rate = bitrateKbps * 1000L;
                else
                    ctx->bit_rate = 5000000;
                break;
        }
    }

    /// <summary>
    /// The result is not checked, so a rejected option keeps FFmpeg's default.
    /// </summary>
    private void SetOption(AVCodecContext* ctx, string key, string value)
    {
        ffmpeg.av_opt_set(ctx->priv_data, key, value, 0);
    }

    /// <summary>
    /// Non-custom presets map by tier. A custom preset uses the requested name if it is p1 to p7,
    /// falls back to Balanced if empty, and otherwise throws a capability error.
    /// </summary>
    private string ResolveNvencPreset(string encoderName, EncoderQualityTier tier)
    {
        if (_settings?.QualityPreset != RecordingQualityPreset.Custom)
            return HwEncoderCapabilities.PresetFor(EncoderVendor.Nvidia, tier);

        var requested = _settings.EncodingPreset;
        if (string.IsNullOrEmpty(requested))
            return HwEncoderCapabilities.PresetFor(EncoderVendor.Nvidia, EncoderQualityTier.Balanced);
        if (HwEncoderCapabilities.IsNvencPreset(requested))
            return requested;

        throw CreateEncoderCapabilityException(
            encoderName,
            detail: $"NVENC preset '{requested}' is not one of p1..p7.");
    }

    /// <summary>
    /// Throws with the FFmpeg code when the encoder rejects the option.
    /// </summary>
    private void SetRequiredEncoderOption(
        AVCodecContext* ctx,
        string encoderName,
        string key,
        string value)
    {
        var rc = ffmpeg.av_opt_set(ctx->priv_data, key, value, 0);
        if (rc >= 0)
            return;

        throw CreateEncoderCapabilityException(
            encoderName,
            rc,
            $"FFmpeg rejected required encoder option '{key}={value}'.");
    }

    /// <summary>
    /// Pixel rate is width*height*fps, for example 1920*1080*60 = 124,416,000; checked arithmetic
    /// throws on overflow.
    /// </summary>
    private GpuOutputCapabilityException CreateEncoderCapabilityException(
        string encoderName,
        int? ffmpegErrorCode = null,
        string? detail = null)
    {
        long requiredRate = checked((long)_width * _height * _frameRate);
        return new GpuOutputCapabilityException(
            new GpuOutputCapabilityDiagnostic(
                OutputKind: "Recording",
                Stage: GpuOutputTransactionStage.Start,
                Capability: GpuOutputCapability.HardwareVideoEncoder,
                Width: _width,
                Height: _height,
                Fps: _frameRate,
                PixelRate: requiredRate,
                EncoderBackend: encoderName,
                FfmpegErrorCode: ffmpegErrorCode),
            detail);
    }

    /// <summary>
    /// Order of choice: an explicit hardware encoder from settings; the prewarmed encoder when the
    /// codec is H.264; the first available vendor encoder when auto acceleration is on; finally the
    /// codec's software encoder.
    /// </summary>
    private string DetectBestEncoder()
    {
        if (!string.IsNullOrEmpty(_settings?.HardwareEncoder))
            return _settings!.HardwareEncoder!;

        var codec = _settings?.Codec ?? VideoCodec.H264;
        if (codec == VideoCodec.H264 && _prewarmCompleted && _prewarmedEncoderName != null)
            return _prewarmedEncoderName;

        if (_settings?.AutoHardwareAcceleration == true)
        {
            var prefix = HardwareEncoderChoiceMap.CodecPrefix(codec);
            var hwCandidates = new[] { $"{prefix}_nvenc", $"{prefix}_qsv", $"{prefix}_amf" };
            foreach (var candidate in HwEncoderCapabilities.FilterByAvailableVendors(
                hwCandidates,
                availableVendorIds: SharedGpuDevice.GetAvailableVendorIds()))
            {
                if (ffmpeg.avcodec_find_encoder_by_name(candidate) != null)
                    return candidate;
            }
        }

        return HardwareEncoderChoiceMap.SoftwareEncoder(codec);
    }

    private void SetupAudio()
    {
        // Audio is opt-in: without an external encoder no audio stream is created.
        if (_externalAudioEncoder == null) return;
        SetupExternalAudioStream();
    }

    /// <summary>
    /// Adds one public audio stream per attached track.
    /// </summary>
    private unsafe void SetupExternalAudioStream()
    {
        // Each track below the count is checked by the setup policy for its encoder, stream and
        // packet.
        for (int track = 0; track < _audioTrackCount; track++)
        {
            var encoder = _externalAudioEncoders[track];
            AudioMuxSetupPolicy.EnsureAvailable(
                encoder != null, AudioMuxResource.ExternalEncoder, "recording", track);
            var stream = ffmpeg.avformat_new_stream(_formatCtx, null);
            AudioMuxSetupPolicy.EnsureAvailable(
                stream != null, AudioMuxResource.Stream, "recording", track);
            // Codec parameters and time base come from the encoder, so stream timing matches its
            // packets.
            encoder!.CopyCodecParameters(stream->codecpar);
            stream->time_base = encoder.TimeBase;
            // Per-track title, language and handler name in the stream metadata.
            var trackTitle = _settings?.GetAudioTrackName(track) ?? $"Track {track + 1}";
            var trackLang = _settings?.GetAudioTrackLanguage(track) ?? "und";
            AVDictionary* md = null;
            ffmpeg.av_dict_set(&md, "title", trackTitle, 0);
            ffmpeg.av_dict_set(&md, "language", trackLang, 0);
            ffmpeg.av_dict_set(&md, "handler_name", trackTitle, 0);
            stream->metadata = md;

            // One reusable packet per track, used by every drain.
            var packet = ffmpeg.av_packet_alloc();
            AudioMuxSetupPolicy.EnsureAvailable(
                packet != null, AudioMuxResource.Packet, "recording", track);
            _audioStreams[track] = stream;
            _audioPackets[track] = packet;
        }
        // The track 0 fields mirror slot 0.
        _audioStream = _audioStreams[0];
        _audioPacket = _audioPackets[0];
    }

    /// <summary>
    /// Конвертирует encoded audio-пакеты из <see cref="AvcodecAudioEncoder"/>
    /// в native pkt и пишет в выходной stream через av_interleaved_write_frame.
    /// PTS пересчитывается из наносекунд в AVStream::time_base.
    /// </summary>
    private unsafe void DrainExternalAudioPackets()
    {
        // Returns early after a write error or when the context is gone.
        if (_writeError || _formatCtx == null) return;
        for (int track = 0; track < _audioTrackCount; track++)
        {
            var encoder = _externalAudioEncoders[track];
            var stream = _audioStreams[track];
            var packet = _audioPackets[track];
            if (encoder == null || stream == null || packet == null) continue;

            EncodedPacket encoded = default;
            // Pulls every ready packet from each track.
            while (encoder.TryGetPacket(out encoded))
            {
            // Example: a 20 ms duration, 20,000,000 ns, becomes 960 in a 1/48000 time base.
            packet->pts = ffmpeg.av_rescale_q(encoded.PtsNs, NsTimeBase, stream->time_base);
            packet->dts = ffmpeg.av_rescale_q(encoded.DtsNs, NsTimeBase, stream->time_base);
            packet->duration = ffmpeg.av_rescale_q(encoded.DurationNs, NsTimeBase, stream->time_base);
            packet->stream_index = stream->index;
            packet->flags = encoded.IsKeyFrame ? ffmpeg.AV_PKT_FLAG_KEY : 0;
            try
            {
                AudioPacketSideDataBridge.CopyToNative(ref encoded, packet);
                // Pins the managed payload so FFmpeg reads it directly during the write.
                fixed (byte* pPayload = encoded.Data)
                {
                    packet->data = pPayload;
                    packet->size = encoded.DataLength;
                    int wret = ffmpeg.av_interleaved_write_frame(_formatCtx, packet);
                    if (wret < 0)
                    {
                        ReportMuxWriteFailure(CreateRecordingStorageFailure(
                            wret, "av_interleaved_write_frame(audio)"));
                        // A write failure ends the whole drain, not just this track.
                        return;
                    }
                }
            }
            finally
            {
                // Detaches the managed buffer and frees side data so the reused packet holds
                // nothing; pooled payloads go back to the pool.
                packet->data = null;
                packet->size = 0;
                ffmpeg.av_packet_free_side_data(packet);
                if (encoded.IsPooled)
                    ArrayPool<byte>.Shared.Return(encoded.Data, clearArray: false);
            }
            }
        }
    }

    // ─── Subtitle / SRT stream (dual mux) ───────────────────────────

    private static readonly AVRational SrtTimeBase = new AVRational { num = 1, den = 1000 };

    /// <summary>
    /// Added only when enabled and the muxer accepts SubRip, with a millisecond time base.
    /// </summary>
    private unsafe void SetupSubtitleStream()
    {
        if (!_subtitleEnabled) return;
        if (_formatCtx == null) return;
        const AVCodecID SubripCodecId = AVCodecID.AV_CODEC_ID_SUBRIP;
        if (ffmpeg.avformat_query_codec(_formatCtx->oformat, SubripCodecId, 0) <= 0)
            return;
        var stream = ffmpeg.avformat_new_stream(_formatCtx, null);
        if (stream == null) return;
        stream->codecpar->codec_type = AVMediaType.AVMEDIA_TYPE_SUBTITLE;
        stream->codecpar->codec_id = SubripCodecId;
        stream->time_base = SrtTimeBase;
        AVDictionary* md = null;
        ffmpeg.av_dict_set(&md, "title", _subtitleTitle, 0);
        ffmpeg.av_dict_set(&md, "language", _subtitleLanguage, 0);
        ffmpeg.av_dict_set(&md, "handler_name", _subtitleTitle, 0);
        stream->metadata = md;
        _subtitleStream = stream;
        _subtitlePacket = ffmpeg.av_packet_alloc();
    }

    /// <summary>
    /// Frees the packet; the stream itself belongs to the format context.
    /// </summary>
    private unsafe void CleanupSubtitleStream()
    {
        if (_subtitlePacket != null)
        {
            var pkt = _subtitlePacket;
            ffmpeg.av_packet_free(&pkt);
            _subtitlePacket = null;
        }
        _subtitleStream = null;
    }

    /// <summary>
    /// Frees native owners and rolls back the artifact. The first failure is rethrown and later
    /// ones are logged.
    /// </summary>
    private unsafe void Cleanup()
    {
        ExceptionDispatchInfo? cleanupFailure = null;
        try
        {
            CleanupNativeOwners();
        }
        catch (Exception failure)
        {
            cleanupFailure = ExceptionDispatchInfo.Capture(failure);
        }

        try
        {
            RollbackRecordingArtifact();
        }
        catch (Exception failure)
        {
            if (cleanupFailure == null)
                cleanupFailure = ExceptionDispatchInfo.Capture(failure);
            else
            {
                DiagnosticsLogger.Error(
                    LogTag,
                    $"Secondary artifact rollback failure during cleanup: {failure}");
            }
        }

        cleanupFailure?.Throw();
    }

    /// <summary>
    /// Phase order: AVIO closes first, then packets and the format context, then codec and hardware
    /// owners, then the core. Each phase runs even after an earlier one fails. The shared snapshot
    /// is saved before the backend is cleared.
    /// </summary>
    private void CleanupNativeOwners()
    {
        ExceptionDispatchInfo? cleanupFailure = null;
        // AVIO must be closed before its native callback registration/opaque
        // driver is released.
        TryRunNativeCleanupPhase(
            CloseOutputIoForCleanup,
            "AVIO close",
            ref cleanupFailure);
        TryRunNativeCleanupPhase(
            CleanupPacketAndFormatOwners,
            "packet and format owners",
            ref cleanupFailure);
        TryRunNativeCleanupPhase(
            CleanupCodecAndHardwareOwners,
            "codec and hardware owners",
            ref cleanupFailure);
        // Dispose the encode core last, after FFmpeg/HW cleanup.
        TryRunNativeCleanupPhase(
            DisposeEncodeCore,
            "encode core final release",
            ref cleanupFailure);
        var sharedBackend = Volatile.Read(ref _sharedEncoderBackend);
        if (sharedBackend != null)
        {
            _lastSharedEncoderRuntimeSnapshot = sharedBackend.GetRuntimeSnapshot();
        }
        Volatile.Write(ref _sharedEncoderBackend, null);
        _headerWritten = false;

        cleanupFailure?.Throw();
    }

    private void DisposeEncodeCore()
    {
        _core.Dispose();
    }

    private void CloseOutputIoForCleanup()
    {
        int ioError = CloseOutputIo();
        if (ioError < 0)
            throw CreateRecordingStorageFailure(ioError, "avio_closep");
    }

    /// <summary>
    /// Frees the local frame and packet only when there is no shared backend, then clears every
    /// audio slot, the subtitle owners and the format context.
    /// </summary>
    private void CleanupPacketAndFormatOwners()
    {
        if (Volatile.Read(ref _sharedEncoderBackend) == null)
            _core.FreeVideoFrameAndPacket();

        const int audioTrackSlots = MaxAudioTracks;
        for (int t = 0; t < audioTrackSlots; t++)
        {
            if (_audioPackets[t] != null)
            {
                var pkt = _audioPackets[t];
                ffmpeg.av_packet_free(&pkt);
            }
            _audioPackets[t] = null;
            _audioStreams[t] = null;
            // Clearing the encoders means they must be attached again before another start.
            _externalAudioEncoders[t] = null;
        }
        _audioPacket = null; _audioStream = null;

        CleanupSubtitleStream();

        _videoStream = null;

        if (_formatCtx != null)
        {
            ffmpeg.avformat_free_context(_formatCtx);
            _formatCtx = null;
        }
    }

    /// <summary>
    /// Skipped for shared backends. An adopted device is dropped from the cache if this run was
    /// unhealthy. A healthy device created by this run is promoted into the cache, replacing any
    /// previous entry.
    /// </summary>
    private void CleanupCodecAndHardwareOwners()
    {
        if (Volatile.Read(ref _sharedEncoderBackend) != null)
            return;

        _core.FreeVideoCodecContext();

        // Cache hardware device context for reuse by next recorder
        if (_usingCachedHwDevice)
        {
            // Frees the shared cache entry only when this run saw a hardware fault.
            if (!_hwCacheHealthy)
                InvalidateAdoptedHardwareCache();
            _core.CleanupHwFrames();
            _usingCachedHwDevice = false;
            _adoptedCachedHwDevice = null;
            _hwInitSuccess = false;
        }
        else if (_hwInitSuccess && _hwCacheHealthy && _core.HwDeviceCtx != null)
        {
            // Promote a reference to the healthy hardware device into the
            // process-wide cache.
            var cloned = ffmpeg.av_buffer_ref(_core.HwDeviceCtx);
            // Records whether the clone became the cached device.
            bool promotedCachedDevice = false;
            lock (_encoderCacheLock)
            {
                if (cloned != null)
                {
                    // The newer device replaces any previous entry, whose reference is released.
                    _cachedHwDevice?.Free();
                    _cachedHwDevice = new CachedHwDevice
                    {
                        HwDeviceCtx = cloned,
                        AdapterIndex = SharedGpuDevice.SelectedAdapterIndex,
                    };
                    cloned = null;
                    promotedCachedDevice = true;
                    if (!_encoderCacheProcessExitHooked)
                    {
                        _encoderCacheProcessExitHooked = true;
                        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
                        {
                            lock (_encoderCacheLock)
                            {
                                _cachedHwDevice?.Free();
                                _cachedHwDevice = null;
                            }
                        };
                    }
                }
            }

            // A clone that was not promoted is released here.
            if (cloned != null)
            {
                // Release the extra reference that was not promoted.
                ffmpeg.av_buffer_unref(&cloned);
            }
            if (!promotedCachedDevice)
            {
                DiagnosticsLogger.Warn(LogTag,
                    "HW device cache promotion skipped because FFmpeg could not clone its AVBufferRef owner.");
            }

            // The core drops its frames and its device reference; the cache keeps its own
            // reference.
            _core.CleanupHwFrames();
            _hwInitSuccess = false;
        }
        else
        {
            _core.CleanupHwFrames();
            _hwInitSuccess = false;
        }

        // The sws context is freed here regardless of zero-copy.
        _core.FreeSws();
    }

    /// <summary>
    /// Keeps the first failure and logs later ones.
    /// </summary>
    private static void TryRunNativeCleanupPhase(
        Action phaseAction,
        string phase,
        ref ExceptionDispatchInfo? cleanupFailure)
    {
        try
        {
            phaseAction();
        }
        catch (Exception secondaryFailure)
        {
            if (cleanupFailure == null)
            {
                cleanupFailure = ExceptionDispatchInfo.Capture(secondaryFailure);
            }
            else
            {
                DiagnosticsLogger.Error(
                    LogTag,
                    $"Secondary native cleanup failure during {phase}: {secondaryFailure}");
            }
        }
    }

    /// <summary>
    /// Publishes, then disposes and forgets the artifact.
    /// </summary>
    private void PublishRecordingArtifact()
    {
        var artifact = _recordingArtifact;
        if (artifact == null)
            return;
        artifact.Publish();
        artifact.Dispose();
        _recordingArtifact = null;
    }

    /// <summary>
    /// Rolls back, and disposes even if the rollback throws.
    /// </summary>
    private void RollbackRecordingArtifact()
    {
        var artifact = _recordingArtifact;
        if (artifact == null)
            return;
        try
        {
            artifact.Rollback();
        }
        finally
        {
            artifact.Dispose();
            _recordingArtifact = null;
        }
    }

    /// <summary>
    /// Frees the shared entry only while it is still the object this run adopted.
    /// </summary>
    private void InvalidateAdoptedHardwareCache()
    {
        var adopted = _adoptedCachedHwDevice;
        if (adopted == null)
            return;
        lock (_encoderCacheLock)
        {
            // A newer recorder may legitimately have begun repopulating the
            // shared cache while this fault was being observed. Only the object
            // actually adopted by this start may be invalidated and freed.
            if (!ReferenceEquals(_cachedHwDevice, _adoptedCachedHwDevice))
                return;
            adopted.Free();
            _cachedHwDevice = null;
        }
    }

    // CheckError surfaces FFmpeg errors from the recording setup paths
    // (e.g. avcodec_parameters_from_context).
    private static unsafe void CheckError(int error, string operation)
    {
        // Turns an FFmpeg error code into an exception carrying its message text.
        if (error < 0)
        {
            const int bufferSize = 1024;
            var buffer = stackalloc byte[bufferSize];
            ffmpeg.av_strerror(error, buffer, bufferSize);
            var message = Marshal.PtrToStringAnsi((IntPtr)buffer);
            throw new InvalidOperationException($"{operation} failed: {message} (error {error})");
        }
    }

    /// <summary>
    /// Nanosecond time base used to rescale audio packet timestamps.
    /// </summary>
    static readonly AVRational NsTimeBase = new() { num = 1, den = 1_000_000_000 };

    /// <summary>
    /// The first caller runs teardown. A second caller from another thread waits for it, while a
    /// re-entrant call on the callback thread returns at once to avoid a deadlock. A retained AVIO,
    /// when present, is detached and disposed.
    /// </summary>
    public unsafe void Dispose()
    {
        AssertCanWaitForTerminalVideo();
        if (Interlocked.Exchange(ref _disposeState, 1) != 0)
        {
            // Reentrancy (callback → Dispose) осуществляется на той же нити,
            // нельзя await Disposed (deadlock на receiving event loop). Для cross-thread
            // re-Entry блокируемся до завершения primary Dispose.
            if (!_eventDispatcher.IsCurrentCallbackThread())
                WaitForTerminalVideoTask(_disposeCompletion.Task);
            return;
        }
        try
        {
            DisposeCore();
        }
        finally
        {
            // Detaching pb before disposal keeps the format context from referring to freed
            // storage.
            var retained = Interlocked.Exchange(ref _retainedOutputAvio, null);
            if (retained != null)
            {
                // Disconnect the pointer first so FFmpeg's own destructor
                // can never tear down a reference to storage we are about to free.
                if (_formatCtx != null)
                    _formatCtx->pb = null;
                retained.Dispose();
            }
            if (_retainedOutputAvio != null)
            {
                if (_formatCtx != null)
                    _formatCtx->pb = null;
                _retainedOutputAvio.Dispose();
                _retainedOutputAvio = null;
            }
            // Releases any waiting Dispose callers.
            _disposeCompletion.TrySetResult();
        }
    }

    /// <summary>
    /// Stops recording, closes the dispatcher, stops video, cleans up and disposes the AVIO.
    /// Failures are logged, never thrown.
    /// </summary>
    private void DisposeCore()
    {
        ExceptionDispatchInfo? terminalFailure = null;
        // The stop failure is kept as the primary result.
        try { WaitForTerminalVideoTask(StopAsync()); }
        catch (Exception ex) { terminalFailure = ExceptionDispatchInfo.Capture(ex); }
        // Closes and drains the event dispatcher before native cleanup begins.
        _eventDispatcher.CloseAndDrain();
        try
        {
            // A repeated call after stop either waits on the finished drain or finds nothing left
            // to stop.
            StopVideoEncoding();
            Cleanup();
        }
        catch (Exception ex)
        {
            // The explicit primary stop failure remains sticky. A later ordinary
            // Dispose failure is diagnostic and never replaces that terminal result.
            if (terminalFailure is null)
                terminalFailure = ExceptionDispatchInfo.Capture(ex);
            else
            {
                DiagnosticsLogger.Error(LogTag,
                    $"Secondary Dispose cleanup failure: {ex}");
            }
        }
        try
        {
            _retainedOutputAvio?.Dispose();
            _retainedOutputAvio = null;
        }
        catch (Exception ex)
        {
            if (terminalFailure is null)
                terminalFailure = ExceptionDispatchInfo.Capture(ex);
            else
            {
                DiagnosticsLogger.Error(LogTag,
                    $"Secondary retained AVIO Dispose failure: {ex}");
            }
        }
        if (terminalFailure != null)
        {
            DiagnosticsLogger.Error(LogTag,
                $"Dispose completed cleanup after terminal stop failure: {terminalFailure.SourceException}");
        }
        // Intentionally no throw: Dispose/coordinator teardown remains non-throwing.
    }
}
