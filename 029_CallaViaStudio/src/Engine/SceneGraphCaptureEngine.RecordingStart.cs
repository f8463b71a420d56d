/*
 * Starts one recording output and returns its output id, or 0 when the engine refuses the start.
 * It checks the audio selection and opens a start transaction. It then works out the color,
 * frame-rate and resolution plans and builds the video encoder and one audio encoder per track.
 * Inside a renderer registration it builds an OutputPipeline and publishes an OutputInstance under
 * _pipelineLock. It attaches video and audio sinks to the compositor drivers and starts the
 * pipeline. Ownership of the encoders, the path lease and the shared output lease moves from
 * locals to the pipeline or instance step by step. The two finally blocks dispose or roll back
 * whatever has not been handed over, and each exit path reports to the admission whether the start
 * completed or its abort cleanup succeeded.
 */
using System;
using System.Collections.Concurrent;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia.Media;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Audio;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.FFmpeg.Output;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Rendering;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Windows;
using CallaVia.Studio.Engine.Windows.Components;
using CallaVia.Studio.Engine.Windows.Output;
using CallaVia.Studio.Licensing;
using CallaVia.Studio.Mcp;
using CallaVia.Studio.Mcp.Tools;
using CallaVia.Studio.Ndi;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.Alice;
using CallaVia.Studio.Services.WebRtc;

namespace CallaVia.Studio.Engine;

public sealed partial class SceneGraphCaptureEngine : IAsyncDisposable
{
    /// <summary>
    /// Returns the published instance id after a successful start. Returns 0 when the transaction
    /// is refused because the engine is disposing, or when publication is refused under
    /// _pipelineLock. Every other failure is rethrown after rollback. The caller-supplied
    /// audioEncoder is added to the pending-ownership list, so a failed start disposes it too.
    /// </summary>
    private async Task<int> PrepareAndStartRecordingAsync(
        IVideoEncoder videoEncoder,
        RecordingStartupMetrics? startupMetrics,
        CancellationToken cancellationToken,
        RecordingOutputStartAdmission? admission,
        string outputPath,
        RecorderSettings? recorderSettings = null,
        IAudioEncoder? audioEncoder = null)
    {
        // Without caller metrics, a fresh record stamped with the current monotonic time is
        // created. Later Mark calls and the failure retention calls always have an object to work
        // on.
        startupMetrics ??= new RecordingStartupMetrics(outputPath, MonotonicClock.NowNs);
        // Caller settings replace the engine-wide _settings for this start only. Every later read
        // goes through effectiveSettings.
        var effectiveSettings = recorderSettings ?? _settings;
        var audioOutputSelection = effectiveSettings.AudioOutputSelection;
        try
        {
            // Validation runs before any resource is taken. A failure therefore only needs the
            // admission told that abort cleanup succeeded before the exception is rethrown.
            ValidateAudioOutputSelectionForAdmission(audioOutputSelection, _scene.AudioRouting);
        }
        catch
        {
            admission?.CompleteAbortCleanup(abortSucceeded: true);
            throw;
        }
        // recordingOutputId stays 0 until the instance is published. The outer finally reads 0 as
        // "never published" and abandons the terminal gate.
        var separateProgramAudio = effectiveSettings.SaveSeparateAudioTrack;
        var recordingElapsed = new Stopwatch();
        var recordingOutputId = 0;
        // The gate's lambda captures this variable and uses the null-forgiving operator. Routing
        // to ReportRecordingTerminal only happens after Publish, and by then the instance has been
        // assigned.
        OutputInstance? recordingInstance = null;
        // The gate keeps the first failure reported before publication and routes it, or any
        // later one, to the recording's terminal report once the output id is published.
        var recordingTerminalGate = new OutputTerminalRouteGate((outputId, exception) =>
            ReportRecordingTerminal(recordingInstance!, outputId, exception));
        // When the encoder implements IOutputStartCancellation, its RequestStartCancellation is
        // passed to the transaction, so cancelling the transaction can also interrupt an encoder
        // that is starting. A null result is handled as "engine disposing".
        var startTransaction = TryBeginStartTransaction(
            OutputKind.Recording,
            videoEncoder is IOutputStartCancellation startCancellation
                ? startCancellation.RequestStartCancellation
                : null);
        if (startTransaction is null)
        {
            // No instance exists yet, so the failure metrics are kept unattached. The admission is
            // completed as a clean abort, and 0 tells the caller nothing was started.
            DiagnosticsLogger.Warn(
                nameof(SceneGraphCaptureEngine),
                "StartRecordingAsync отклонён: движок disposing.");
            MetricsExporter.RetainUnattachedRecordingFailure(startupMetrics);
            admission?.CompleteAbortCleanup(abortSucceeded: true);
            return 0;
        }

        // Cancelling the caller's token forwards to the transaction's start cancellation. The
        // static lambda takes the transaction as state instead of capturing it. UnsafeRegister
        // does not flow the ExecutionContext into the callback. The registration is disposed in
        // the outermost finally.
        var cancellationRegistration = cancellationToken.UnsafeRegister(static state =>
            ((OutputLifecycleTransaction)state!).RequestStartCancellation(), startTransaction);
        try
        {
            // videoEncoderOwnedByPipeline decides whether the outer finally disposes the video
            // encoder. It turns true only after pipeline.SetVideoEncoder.
            var videoEncoderOwnedByPipeline = false;
            // pipelineStartedSuccessfully is set only after every sink is wired and the instance
            // is marked running. Both finally blocks use it to pick rollback or completion.
            var pipelineStartedSuccessfully = false;
            var projectionWasRunning = false;
            // preStartFailure holds the first exception seen anywhere in the start. It decides
            // whether cleanup failures may be thrown instead of being attached to it.
            ExceptionDispatchInfo? preStartFailure = null;
            PortableProgramDriver.EncoderPreparationRegistration? recordingGpuPreparation = null;
            List<Exception>? abortCleanupFailures = null;
            // These callbacks and the shared lease are filled by the final capability gate. Each
            // GPU handoff route leaves exactly one of the two callbacks non-null.
            Func<Nv12FrameMetadata, GpuFrameSubmissionResult>? recordingZeroCopyCallback = null;
            Func<Nv12FrameMetadata, Nv12ReadbackResult>? recordingTransformedReadback = null;
            IDisposable? recordingSharedOutputLease = null;
            Exception? recordingZeroCopySetupFailure = null;
            // Every audio encoder not yet owned by the pipeline is listed here, including one the
            // caller supplied. The outer finally disposes whatever is still listed.
            var audioEncodersAwaitingPipelineOwnership = new List<IAudioEncoder>();
            if (audioEncoder is not null) audioEncodersAwaitingPipelineOwnership.Add(audioEncoder);
            // A separate audio path is derived only when the separate program audio track is
            // enabled. Otherwise it stays null into the path lease.
            var separateAudioOutputPath = separateProgramAudio
                ? CreateSeparateAudioOutputPath(outputPath)
                : null;
            RecordingArtifactPathLease? recordingArtifactPathLease = null;

            try
            {
                // Declared outside the inner try so the capability-gate path and the transactional
                // initialization share the same reference.
                var transactionalRecordingEncoder = default(IExternalCommitGatedVideoEncoder);
                try
                {
            // Cancellation is checked before the HDR check and the path lease, so an early cancel
            // takes nothing.
            cancellationToken.ThrowIfCancellationRequested();
            // The color plan comes from the HDR10 setting and must accept the chosen codec before
            // any encoder work starts.
            var recordingColorPlan = OutputColorPlan.Resolve(effectiveSettings.Hdr10Output);
            recordingColorPlan.ValidateCodec(effectiveSettings.Codec);
            // HDR recording is allowed only with an AvcodecVideoEncoder and a D3D11 renderer
            // factory that exposes a scene HDR10 output. That output's SDR white level must equal
            // the plan's. Any mismatch throws NotSupportedException.
            if (recordingColorPlan.IsHdr &&
                (videoEncoder is not AvcodecVideoEncoder ||
                 _rendererFactory is not D3D11SceneRendererFactory recordingHdrRenderer ||
                 recordingHdrRenderer.SceneHdr10Output is not { } recorderSceneHdr ||
                 recorderSceneHdr.SdrWhiteNits != recordingColorPlan.Hdr10Output.SdrWhiteNits))
                throw new NotSupportedException(
                    "HDR recording requires the matching F16 Program canvas " +
                    "and a P010 GPU encoder route.");

                    // The lease may hand back paths other than those requested. outputPath and
                    // separateAudioOutputPath are reassigned, so the encoder config, WAV sink and
                    // instance Path all use the leased files.
                    recordingArtifactPathLease =
                        RecordingArtifactPathLease.Acquire(
                            outputPath,
                            separateAudioOutputPath);
                    outputPath = recordingArtifactPathLease.VideoPath;
                    separateAudioOutputPath =
                        recordingArtifactPathLease.SeparateAudioPath;
                    // A FrameRate of 0 or less falls back to 30 fps. The track count is clamped to
                    // 1..6, so 0 becomes 1 and 8 becomes 6, though the count is replaced again
                    // further down. DropNew is the pipeline's drop policy.
                    var config = new CompositorConfig
                    {
                        SceneSize = ResolveSceneSize(),
                        Width = _width,
                        Height = _height,
                        Fps = effectiveSettings.FrameRate > 0 ? effectiveSettings.FrameRate : 30,
                        AudioTrackCount = Math.Clamp(effectiveSettings.AudioTrackCount, 1, 6),
                        DropPolicy = DropPolicy.DropNew
                    };
                    // The requested rate is checked against the canvas rate. When the plan reports
                    // it was capped, a warning is logged, and config.Fps takes the effective value
                    // in every case.
                    var recordingFpsPlan = OutputFpsPlan.Compute(
                        SceneCompositorService.CanvasFps,
                        config.Fps);
                    if (recordingFpsPlan.WasCapped)
                        DiagnosticsLogger.Warn(
                            nameof(SceneGraphCaptureEngine),
                            $"Запись: запрошенный fps {config.Fps} выше canvas 60 — ограничено до {recordingFpsPlan.EffectiveFps}.");
                    config.Fps = recordingFpsPlan.EffectiveFps;

                    // Makes sure the GPU renderer exists before _gpuRenderer is tested by the
                    // encoder wiring and the capability gate below.
                    EnsureGpuRendererCore();

                    // The per-output size is planned against the canvas size with scaling enabled.
                    // NV12 needs even dimensions for its half-resolution chroma plane, so the plan
                    // can snap the request, and a warning then shows both sizes. The plan's
                    // VideoTransform is reused for zero-copy and readback setup.
                    var recordingResolutionPlan = OutputResolutionPlan.Compute(
                        _width,
                        _height,
                        effectiveSettings.OutputWidth,
                        effectiveSettings.OutputHeight,
                        scalingAvailable: true,
                        effectiveSettings.ScaleFilter,
                        recordingColorPlan.Hdr10Output);
                    var recordingOutW = recordingResolutionPlan.Width;
                    var recordingOutH = recordingResolutionPlan.Height;
                    if (recordingResolutionPlan.Snapped)
                        DiagnosticsLogger.Warn(
                            nameof(SceneGraphCaptureEngine),
                            $"Запись: per-output разрешение {effectiveSettings.OutputWidth}x{effectiveSettings.OutputHeight} " +
                            $"нормализовано до NV12-safe {recordingOutW}x{recordingOutH}.");

                    // From here on config holds the output size while _width and _height keep the
                    // canvas size. The sinks later compare the two to tell whether the output is
                    // unscaled.
                    config.Width = recordingOutW;
                    config.Height = recordingOutH;

                    // The encoder receives the final output size, the effective fps and the leased
                    // video path.
                    var encoderConfig = new EncoderConfig
                    {
                        Width = config.Width,
                        Height = config.Height,
                        Fps = config.Fps,
                        OutputPath = outputPath
                    };

                    // With no mixer service, an empty channel list is used, so the track count
                    // depends only on the settings and the request flag.
                    var activeAudioMixerChannels = _audioMixerService?.GetActiveAudioChannels()
                        ?? Array.Empty<IAudioChannel>();
                    // Audio counts as requested when a mixer exists, a caller encoder was
                    // supplied, separate WAV output is on, or an output bus is selected.
                    // ComputeAudioTrackCount receives this flag together with the active channels.
                    var recordingAudioRequested =
                        _audioMixerService is not null ||
                        // An externally supplied encoder owns one container
                        // track.
                        audioEncoder is not null ||
                        separateProgramAudio ||
                        audioOutputSelection is not null;
                    var audioTrackCount = ComputeAudioTrackCount(
                        activeAudioMixerChannels,
                        effectiveSettings.AudioTrackCount,
                        recordingAudioRequested);
                    // A selected output bus is muxed as a single program track, whatever
                    // ComputeAudioTrackCount returned.
                    if (audioOutputSelection is not null)
                        // Per-output muxed audio is one program track.
                        audioTrackCount = 1;
                    if (audioEncoder is not null)
                    {
                        // A caller encoder fills only track 0. If the mixer layout would need, for
                        // example, three tracks, the start fails with ArgumentException instead of
                        // dropping two of them.
                        if (audioTrackCount > 1)
                            throw new ArgumentException(
                                "A caller-supplied recording audio encoder represents one mux " +
                                "track; multi-track recording requires one AvcodecAudioEncoder " +
                                "per track.",
                                nameof(audioEncoder));
                        // Explicit user encoder for the first/only muxed
                        // track.
                        audioTrackCount = 1;
                    }

                    // With a bus selection the mixer is still configured for six tracks while only
                    // one is muxed. Without one, the mixer and the mux use the same count.
                    var mixerAudioTrackCount = audioOutputSelection is null
                        ? audioTrackCount
                        : 6;
                    config.AudioTrackCount = mixerAudioTrackCount;

                    // The array always has at least one slot, so trackEncoders[0] can be read even
                    // with zero tracks; in that case the slot stays null.
                    var trackEncoders = new IAudioEncoder[Math.Max(1, audioTrackCount)];
                    if (audioEncoder is not null) trackEncoders[0] = audioEncoder;
                    if (audioEncoder is null)
                    {
                        // Each new encoder joins the pending-ownership list before Initialize. If
                        // Initialize throws, the outer finally still disposes the half-built
                        // encoder. The global header is enabled before Initialize.
                        for (var t = 0; t < audioTrackCount; t++)
                        {
                            var enc = new AvcodecAudioEncoder();
                            audioEncodersAwaitingPipelineOwnership.Add(enc);
                            enc.EnableGlobalHeader();
                            enc.Initialize(CreateRecordingAudioEncoderConfig(effectiveSettings));
                            trackEncoders[t] = enc;
                        }

                        // The single-track encoder drives the encode loop.
                        var primaryAudioEncoder = audioTrackCount > 0 ? trackEncoders[0] : null;
                        {
                            // When the engine builds the encoders, audioEncoder becomes the
                            // track-0 encoder. It stays null when no track was created.
                            audioEncoder = primaryAudioEncoder;
                        }
                    }

            // Hands every track encoder to the video encoder's muxer before the video encoder is
            // initialized.
            SceneGraphCaptureEngine.WireRecordingAudioEncodersToMuxer(
                        videoEncoder, trackEncoders);

                    if (videoEncoder is AvcodecVideoEncoder recordingVideoEncoder)
                    {
                        // GPU preparation work of the Avcodec output runs under an output-pipeline
                        // registration on the compositor, so preparation happens while the
                        // registration is held.
                        if (_gpuRenderer is not null &&
                            _compositorService is { } recordingCompositor)
                            recordingVideoEncoder.InnerOutput
                                .SetGpuPreparationScope(action =>
                                    ExternalRendererRegistration.Execute(
                                        recordingCompositor
                                            .RegisterOutputPipeline(),
                                        action));
                        // With a live D3D11 renderer, the shared encoder registry must accept this
                        // encoder and its output transform. A refusal aborts the start.
                        if (_gpuRenderer is not null &&
                            _rendererFactory
                                is D3D11SceneRendererFactory
                                    recordingRendererFactory &&
                            !recordingRendererFactory
                                .TryConfigureSharedVideoEncoder(
                                    videoEncoder,
                                    recordingResolutionPlan
                                        .VideoTransform))
                            throw new InvalidOperationException(
                                "The live D3D11 renderer did not provide " +
                                "its shared video encoder registry.");
                        // Hardware frames are enabled, and the encoder's own terminal failures are
                        // sent through the gate. They are held there until publication and then
                        // reach the recording's terminal report.
                        recordingVideoEncoder.InnerOutput.EnableHwFrames();
                        recordingVideoEncoder.InnerOutput
                            .SetTerminalFailureHandler(
                                recordingTerminalGate.Observe);
                    }

                    // The projection state is saved before the standalone projection pipeline is
                    // stopped, so the outer finally can restore the preview after a failed start.
                    projectionWasRunning = _projecting;
                    await StopStandaloneProjectionPipelineAsync()
                        .ConfigureAwait(false);

                    // This gate runs later: right after preparation for ordinary encoders, and at
                    // the encoder's own commit point for transactional encoders. It sets up the GPU
                    // handoff route and checks it before the encoders commit.
                    Action recordingFinalCapabilityGate = () =>
                    {
            // Zero-copy setup runs first. A GpuOutputCapabilityException leaves the gate at once.
            // Any other failure is kept and logged, and the policy check below decides whether a
            // fallback is allowed.
            try
            {
                if (_rendererFactory is not null && _gpuRenderer is not null)
                    _rendererFactory.TrySetupZeroCopy(_gpuRenderer, videoEncoder, recordingResolutionPlan.VideoTransform, out recordingZeroCopyCallback, out recordingSharedOutputLease);
            }
            catch (GpuOutputCapabilityException)
            {
                throw;
            }
            catch (Exception ex)
            {
                recordingZeroCopySetupFailure = ex;
                DiagnosticsLogger.Warn("SceneGraphCaptureEngine", "Zero-copy setup failed; evaluating final output fallback policy: " + ex.Message);
            }

            // Transformed CPU readback is tried only when zero-copy produced no callback. A
            // readback failure replaces the zero-copy failure in the value given to the policy
            // check.
            if (recordingZeroCopyCallback == null)
            {
                try
                {
                    if (_rendererFactory is not null && _gpuRenderer is not null)
                        _rendererFactory.TrySetupTransformedCpuReadback(_gpuRenderer, recordingResolutionPlan.VideoTransform, out recordingTransformedReadback, out recordingSharedOutputLease);
                }
                catch (Exception ex)
                {
                    recordingZeroCopySetupFailure = ex;
                    DiagnosticsLogger.Warn("SceneGraphCaptureEngine", "Transformed CPU-readback setup failed: " + ex.Message);
                }
            }

            // Gathers what the policy needs: whether hardware encoding was requested, which
            // encoder actually opened, whether it is the shared encoder, and the GPU name. All of
            // these are null or false for a non-Avcodec encoder.
            var avcodecEncoder = videoEncoder as AvcodecVideoEncoder;
            bool hardwareRequested = avcodecEncoder is not null && HardwareEncoderChoiceMap.IsHardwareEncodingRequested(effectiveSettings);
            string? openedEncoder = avcodecEncoder?.InnerOutput.GetRuntimeSnapshot().OpenedEncoder;
            bool usesSharedEncoder = avcodecEncoder?.InnerOutput.UsesSharedVideoEncoder ?? false;
            string? gpuName = avcodecEncoder is not null ? SharedGpuDevice.GpuName : null;
            // The policy check gets the commit stage, whether a zero-copy callback exists and the
            // last setup failure. Any exception it throws leaves the gate, and with it the encoder
            // initialization or the direct call below.
            GpuOutputCapabilityPolicy.EnsureSharedSurface(
                "Recording", recordingOutW, recordingOutH, config.Fps,
                recordingZeroCopyCallback != null, recordingZeroCopySetupFailure,
                usesSharedEncoder, hardwareRequested, GpuOutputTransactionStage.Commit,
                openedEncoder, gpuName, null, null, null);
                    };

                    var phaseStopwatch = Stopwatch.StartNew();

                    var transactionalStart = false;
                    // The reference is null unless the encoder supports an external commit gate.
                    // That fact selects the first start path.
                    transactionalRecordingEncoder = videoEncoder as IExternalCommitGatedVideoEncoder;
                    // Three start paths: a transactional encoder commits externally, a prepared
                    // encoder receives GPU-prepared input, and everything else is initialized
                    // directly.
                    if (transactionalRecordingEncoder is not null)
                    {
                        transactionalStart = true;
            // The output-preparation registration exists only with a GPU renderer. It is handed to
            // ExecuteNativeEncoderPreparationAsync, which runs the encoder's initialization with
            // the capability gate as its commit callback.
            IDisposable? preparation = _gpuRenderer is not null
                ? _compositorService?.RegisterOutputPreparation()
                : null;
            await ExecuteNativeEncoderPreparationAsync(
                preparation,
                () => transactionalRecordingEncoder.InitializeWithExternalCommitGateAsync(encoderConfig, recordingFinalCapabilityGate)).ConfigureAwait(false);
                    }
                    else if (videoEncoder is IPreparedProgramVideoEncoder preparedRecorder &&
                        preparedRecorder.WantsGpuPreparation)
                    {
                        // A prepared portable encoder registers its GPU input preparation with the
                        // portable program driver, using the encoder size and color plan. The
                        // registration is disposed right after pipeline.Start. If the start fails,
                        // it is released through ReleaseFailedEncoderPreparationAsync in the outer
                        // finally.
                        recordingGpuPreparation = GetOrCreatePortableProgramDriver()
                            .RegisterEncoderPreparation(
                                encoderConfig.Width,
                                encoderConfig.Height,
                                preparedRecorder.PrepareGpuInput,
                                cancellationToken,
                                recordingColorPlan);
                        await InitializePreparedPortableEncoderAsync(
                            preparedRecorder,
                            encoderConfig,
                            recordingGpuPreparation,
                            cancellationToken)
                            .ConfigureAwait(false);
                    }
                    else
                    {
                        // Plain encoders get only the encoder config. For them the capability gate
                        // runs after initialization returns.
                        await videoEncoder.InitializeAsync(encoderConfig);
                    }
                    // Checks cancellation again after the possibly long encoder initialization and
                    // before any GPU route is set up for plain encoders.
                    cancellationToken.ThrowIfCancellationRequested();

                    // Transactional encoders already ran the gate at their commit point. Every
                    // other path runs it exactly once here.
                    if (!transactionalStart)
                        recordingFinalCapabilityGate();

                    // The scene's master volume takes the mixer's current value before the
                    // pipeline starts reading scene audio.
                    if (_audioMixerService is not null)
                        _scene.MasterVolume = _audioMixerService.MasterVolume;
                    phaseStopwatch.Restart();
                    EnsureGpuRendererCore();

                    var useZeroCopy = false;
                    // The output-pipeline registration exists only with a GPU renderer. Because
                    // returnRegistration is false, the code inside disposes it itself: after the
                    // sink is ready on success, or during rollback on failure.
                    var recordingRegistration = _gpuRenderer is not null
                        ? _compositorService?.RegisterOutputPipeline()
                        : null;
                    // Collects the drain tasks of sink leases stopped during rollback. The
                    // pipeline may only be disposed after they finish.
                    List<Task>? recordingAbortDrainTasks = null;
                    await ExternalRendererRegistration.ExecuteAsync(
                        recordingRegistration,
                        async () =>
                        {
        Func<Nv12FrameMetadata, bool>? recordingEmit = null;
        bool driverDrivenOutput = false;
        OutputPipeline pipeline;
        // Captures the exception that aborted the start, so rollback failures can be attached to
        // it instead of hiding it.
        ExceptionDispatchInfo? recordingStartFailure = null;
        List<Exception>? recordingAbortCleanupFailures = null;

        try
        {
            if (_gpuRenderer != null)
            {
                // With a GPU renderer, the pipeline is built on the renderer. Its video is later
                // driven by the compositor sink instead of the portable program driver.
                pipeline = new OutputPipeline(_scene, config, _gpuRenderer);
                if (recordingZeroCopyCallback != null)
                {
                    // The zero-copy callback is wrapped in a tracker that reports terminal
                    // submission failures to the gate. useZeroCopy picks GPU-direct handling in
                    // the sinks below.
                    recordingEmit = CreateTrackedGpuSubmissionCallback(
                        "recording GPU submission",
                        OutputSessionKind.Recording,
                        recordingZeroCopyCallback,
                        recordingTerminalGate.Observe,
                        null);
                    useZeroCopy = true;
                }
                if (!useZeroCopy)
                {
                    // Without zero-copy, transformed readback is the only remaining route. If the
                    // capability gate left both callbacks null, the start fails and the message
                    // shows both output and canvas sizes.
                    if (recordingTransformedReadback == null)
                        throw new InvalidOperationException(
                            $"Per-output разрешение {config.Width}x{config.Height} не получило ни shared GPU surface, ни transformed CPU-readback; canvas имеет размер {_width}x{_height}.");
                    var encoderRef = videoEncoder;
                    // The closure below keeps its own failure counter and a readback tracker for
                    // each recording, so log throttling and terminal detection do not mix with
                    // other outputs.
                    int cpuReadbackFailures = 0;
                    var readbackFailureTracker = new Nv12ReadbackFailureTracker(
                        $"recording #{recordingOutputId} CPU readback");
                    var readRecordingFrame = recordingTransformedReadback;
                    recordingEmit = metadata =>
                    {
            // The emit callback returns true only when a frame reached the encoder. A pending
            // readback returns false without counting a failure. Any other status counts as a lost
            // frame.
            var readback = readRecordingFrame(metadata);
            // CPU-readback path for files: NV12 comes back as Y-then-UV planes with stride.
            if (readback.IsReady)
            {
                readbackFailureTracker.Observe(Nv12ReadbackStatus.Ready);
                // An encoder that accepts program frames also gets the output size and the program
                // interval. A readback without that interval aborts with an exception. Other
                // encoders get the bare NV12 bytes and timestamp, and the frame is counted as a
                // legacy CPU fallback.
                if (encoderRef is IProgramFrameNv12Encoder programEncoder)
                {
                    recordingInstance?.RuntimeMetricsSession?.ReportProgramCpuReadback();
                    var span = readback.Metadata.ProgramSpan
                        ?? throw new InvalidOperationException("Program recording readback lost its source interval.");
                    return programEncoder.TryEncodeProgramNv12Frame(
                        readback.Data.Span, config.Width,
                        config.Height, readback.Metadata.TimestampNs, span);
                }

                recordingInstance?.RuntimeMetricsSession?.ReportLegacyCpuFallbackFrame();
                return encoderRef.TryEncodeNv12Frame(
                    readback.Data.Span, readback.Metadata.TimestampNs);
            }

            if (readback.Status == Nv12ReadbackStatus.Pending)
            {
                readbackFailureTracker.Observe(Nv12ReadbackStatus.Pending);
                return false;
            }

            recordingInstance?.RuntimeMetricsSession?.ReportDownloadFailed();
            // Logging is throttled: failures 1, 2 and 3 are logged, then only every 120th, such as
            // 120 and 240. Separately, the tracker can turn a run of failures into a terminal
            // exception for the gate.
            var failures = ++cpuReadbackFailures;
            if (failures <= 3 || failures % 120 == 0)
                DiagnosticsLogger.Warn("SceneGraphCaptureEngine", $"CPU-readback sink (rec): {readback.Status} #{failures} — кадр записи потерян (download_failed)");
            var terminal = readbackFailureTracker.Observe(readback.Status);
            if (terminal is not null)
                recordingTerminalGate.Observe(terminal);
            return false;
                    };
                }
                // Marks the GPU pipeline's video as driver-driven. driverDrivenOutput later
                // selects compositor sink registration and skips attaching the portable program
                // driver.
                pipeline.MarkVideoDriverDriven();
                driverDrivenOutput = true;
            }
            else
            {
                // Without a GPU renderer, the pipeline uses the compositor backend factory with
                // the configured scale filter. The portable program driver is attached to it under
                // the lock.
                pipeline = new OutputPipeline(_scene, config, _compositorBackendFactory);
                pipeline.ConfigurePortableOutputScale(effectiveSettings.ScaleFilter);
            }
            // The instance takes the stopwatch, the startup metrics, the terminal gate and the
            // shared output lease. Publication and rollback then work only through the instance.
            recordingInstance = new OutputInstance(
                OutputKind.Recording,
                pipeline,
                null,
                null)
            {
                RecordingElapsed = recordingElapsed,
                RecordingStartup = startupMetrics,
                RecordingTerminalGate = recordingTerminalGate,
                SharedOutputLease = recordingSharedOutputLease
            };
            // The path lease moves into the instance, and the local is cleared so the outer
            // finally does not abandon it a second time. The same applies to the shared output
            // lease.
            recordingInstance.AttachRecordingArtifactPathLease(
                recordingArtifactPathLease ?? throw new InvalidOperationException(
                    "Recording artifact path lease was not acquired."));
            recordingArtifactPathLease = null;
            recordingSharedOutputLease = null;
            // After SetVideoEncoder the pipeline owns the encoder, and the outer finally no longer
            // disposes it.
            pipeline.SetVideoEncoder(videoEncoder!);
            videoEncoderOwnedByPipeline = true;
            // Null slots are skipped. Each attached encoder leaves the pending list, so only
            // unattached encoders are disposed on failure.
            for (int i = 0; i < trackEncoders.Length; i++)
            {
                if (trackEncoders[i] == null)
                    continue;
                pipeline.SetAudioEncoder(i, trackEncoders[i]);
                audioEncodersAwaitingPipelineOwnership.Remove(trackEncoders[i]!);
            }
            phaseStopwatch.Restart();

            // The scene's audio items are acquired under the recording demand; the instance records
            // whether it owns them, so rollback returns only what was taken.
            if (audioTrackCount > 0)
                recordingInstance.AcquiredAudioItems = AcquireAudioSceneItems(
                    mixerAudioTrackCount,
                    forRecording: true);

            // The mixer's master sync offset, in seconds, becomes a nanosecond PTS offset. Without
            // a mixer the offset is 0.
            var recordingAudioPtsOffsetNs = _audioMixerService != null
                ? CallaVia.Studio.Recording.AudioSyncOffsetConverter
                    .ToNanoseconds(_audioMixerService.MasterSyncOffsetSeconds)
                : 0L;
            // Driver-driven audio needs the compositor's audio mix driver and at least one muxed
            // track.
            bool driverDrivenAudio = _compositorService?.AudioMixDriver != null
                && audioTrackCount > 0;
            IPairedVideoStartTimestampSource? separateAudioAlignmentEncoder = null;
            if (separateProgramAudio)
            {
                // Separate WAV tracks need driver-driven audio and a track-0 encoder that can
                // report the paired video start timestamp. Either gap throws NotSupportedException
                // before publication.
                if (!driverDrivenAudio)
                    throw new NotSupportedException(
                        "Separate track WAV files require the shared SceneAudioMixDriver so every source is consumed exactly once.");
                separateAudioAlignmentEncoder = trackEncoders[0] as IPairedVideoStartTimestampSource
                    ?? throw new NotSupportedException(
                        "Separate track WAV files require a paired video-start timestamp contract.");
            }
            // When driver-driven, the offset is not set on the pipeline, because it is passed to
            // the audio sinks below instead. Otherwise a non-zero offset is applied on the
            // pipeline.
            if (driverDrivenAudio)
                pipeline.MarkAudioDriverDriven();
            else if (recordingAudioPtsOffsetNs != 0)
                pipeline.AudioPtsOffsetNs = recordingAudioPtsOffsetNs;

            bool engineDisposing;
            // The disposal check, a last cancellation check, driver attachment, animation wiring
            // and instance registration all happen under one lock. A concurrent dispose or GPU
            // recovery then either sees the instance fully registered or never sees it.
            lock (_pipelineLock)
            {
                engineDisposing = _engineDisposeRequested || _gpuRecoveryAdmission != null;
                if (!engineDisposing)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (!driverDrivenOutput)
                        pipeline.AttachPortableProgramDriver(GetOrCreatePortableProgramDriver());

                    WireAnimationStore(pipeline);
                    AddOutputInstanceLocked(recordingInstance);
                }
            }

            // A refused publish returns without setting pipelineStartedSuccessfully. The finally
            // rolls the start back, and the method returns 0.
            if (engineDisposing)
            {
                DiagnosticsLogger.Warn("SceneGraphCaptureEngine",
                    "StartRecordingAsync: publish отклонён (движок disposing) — старт откатывается.");
                return;
            }

            // The id exists only after registration. Runtime metrics are attached before the video
            // format is published to them.
            recordingOutputId = recordingInstance.Id;
            AttachOutputRuntimeMetrics(recordingInstance!, videoEncoder);
            recordingInstance.RuntimeMetricsSession!.PublishVideoFormat(
                config.Width, config.Height, config.Fps, 1);

            // Publishing gives the admission the gate and the new id. After this the admission is
            // completed with CompleteStart or CompleteAbortCleanup in the outer finally.
            RecordingOutputStartAdmission.Publish(
                admission, recordingTerminalGate, recordingOutputId);

            // Pipeline failures and the audio sinks share one delegate that feeds the gate.
            var recordFailure = new Action<Exception>(recordingTerminalGate.Observe);
            pipeline.SetTerminalFailureRoute(recordFailure);
            RecordingTrackWaveSink? recordingTrackWavSink = null;
            if (separateProgramAudio)
            {
                // The WAV sink writes beside the leased video path. Its video-start provider
                // returns null until the track-0 encoder can report the timestamp.
                var alignmentEncoder = separateAudioAlignmentEncoder
                    ?? throw new InvalidOperationException(
                        "Separate track audio alignment encoder was not retained.");
                recordingTrackWavSink = new RecordingTrackWaveSink(
                    outputPath,
                    audioTrackCount,
                    48_000,
                    2,
                    960,
                    recordingAudioPtsOffsetNs,
                    () => alignmentEncoder.TryGetVideoStartTimestamp(out var timestamp)
                        ? timestamp
                        : null,
                    recordFailure,
                    audioOutputSelection);
                recordingInstance.AttachSeparateAudioSink(recordingTrackWavSink);
            }

            if (driverDrivenAudio)
            {
                // With a bus selection, only the track-0 encoder receives the selected program
                // audio. Otherwise one sink feeds every track encoder. Both apply the PTS offset
                // and mark encoded audio frames on the pipeline.
                var recordingAudioSink = audioOutputSelection != null
                    ? EncoderAudioSink.CreateProgram(
                        trackEncoders[0] ?? throw new InvalidOperationException(
                            "A selected audio output bus requires one recording encoder."),
                        recordingAudioPtsOffsetNs,
                        pipeline.MarkEncodedAudioFrame,
                        recordFailure,
                        audioOutputSelection)
                    : new EncoderAudioSink(
                        trackEncoders,
                        recordingAudioPtsOffsetNs,
                        pipeline.MarkEncodedAudioFrame,
                        recordFailure);
                // The program summary wraps the encoder sink and is what gets registered with the
                // mix driver.
                var recordingProgramSummary = new ProgramSummarySink(
                    recordingAudioSink,
                    $"rec-audio#{recordingOutputId}", 48_000, 2,
                    audioOutputSelection);
                var recordingAudioRegistration = new AudioSinkRegistration(
                    recordingProgramSummary,
                    "rec-audio",
                    recordingInstance.MediaAdmission!,
                    recordingInstance.RuntimeMetricsSession);
                // The leases come back in registration order. Index 0 is the encoder sink, and
                // index 1, present only with a WAV sink, is the separate-audio sink.
                AudioSinkRegistration[] audioRegistrations =
                    recordingTrackWavSink == null
                        ? [recordingAudioRegistration]
                        :
                        [
                            recordingAudioRegistration,
                            new AudioSinkRegistration(
                                recordingTrackWavSink,
                                $"rec-audio-wav#{recordingOutputId}",
                                recordingInstance.MediaAdmission!,
                                recordingInstance.RuntimeMetricsSession)
                        ];
                var recordingAudioLeases = _compositorService!.AudioMixDriver!
                    .RegisterAudioSinks(audioRegistrations);
                recordingInstance.AudioSinkLease = recordingAudioLeases[0];
                recordingInstance.ProgramSummary = recordingProgramSummary;
                if (recordingTrackWavSink != null)
                    recordingInstance.SeparateAudioSinkLease = recordingAudioLeases[1];
                // This increment is matched by DecrementAudioOutputSinkCount in rollback, so a
                // failed attempt leaves the engine count unchanged.
                Interlocked.Increment(ref _audioOutputSinkCount);
                EnsureSpectrumTap();

                if (audioOutputSelection != null)
                {
                    // With a selected bus, the start waits until the registered leases report the
                    // bus ready. A cancellation here goes into the rollback path.
                    await WaitForSelectedAudioBusReadinessAsync(
                        recordingAudioLeases,
                        cancellationToken).ConfigureAwait(false);
                }

                // Taken last in the audio setup. Rollback releases it through
                // ReleaseOutputInstanceAudioLevelTapOwnershipAsync.
                recordingInstance.AcquiredAudioLevelTap =
                    await AcquireAudioLevelTapAsync().ConfigureAwait(false);
            }

            if (_gpuRenderer != null)
            {
                phaseStopwatch.Restart();
                try
                {
                    // Two frames are rendered before the pipeline starts. Any exception they throw
                    // is discarded, and the start continues.
                    _gpuRenderer.RenderFrame();
                    _gpuRenderer.RenderFrame();
                }
                catch (Exception)
                {
                }
            }

            phaseStopwatch.Restart();

            // After Start, the GPU preparation registration is cleared before it is disposed. The
            // outer finally then passes null to ReleaseFailedEncoderPreparationAsync and cannot
            // release it twice.
            pipeline.Start();
            if (recordingGpuPreparation != null)
            {
                var preparation = recordingGpuPreparation;
                recordingGpuPreparation = null;
                await preparation.DisposeAsync().ConfigureAwait(false);
            }

            // Путь записи фиксируется только после успешного предзапуска:
            // отказавший старт не оставляет ложный Path.
            recordingInstance.Path = outputPath;
            // Elapsed time and the startup duration mark both start only once the pipeline is
            // running.
            recordingElapsed.Restart();
            startupMetrics.MarkDurationStarted(MonotonicClock.NowNs);

            if (driverDrivenOutput)
            {
                // A driver-driven pipeline must have an emit callback from either the zero-copy or
                // the readback route.
                if (recordingEmit == null)
                    throw new InvalidOperationException(
                        "Driver-driven recording requires an emit callback (zero-copy or CPU-readback)");

                var recordingPipeline = pipeline;
                // A shared Avcodec encoder gets its frames from the D3D11 shared GPU sink. The
                // sink must be a D3D11SharedVideoEncoderGpuSink, or the start fails.
                if (videoEncoder is AvcodecVideoEncoder avcodecOutput
                    && avcodecOutput.InnerOutput.UsesSharedVideoEncoder)
                {
                    if (!(_rendererFactory is D3D11SceneRendererFactory d3d11RendererFactory
                            && d3d11RendererFactory.TryGetSharedVideoEncoderGpuSink(
                                videoEncoder, out var sharedGpuSink))
                        || sharedGpuSink is not D3D11SharedVideoEncoderGpuSink
                            committedSharedGpuSink)
                    {
                        throw new InvalidOperationException(
                            "The prepared shared recording session did not expose its production GPU sink.");
                    }
                    var submissionTracker = new GpuFrameSubmissionTracker(
                        "recording shared GPU submission");
                    // The observer reports each submission to the metrics and to a tracker that
                    // can raise a terminal failure through the gate. Only frames actually queued
                    // mark a recorded frame on the pipeline.
                    recordingInstance.SharedSubmissionObserverLease =
                        committedSharedGpuSink.Subscribe((currentFrame, result) =>
                        {
            MetricsExporter.ReportGpuFrameSubmission(OutputSessionKind.Recording, result.Admission.Status);
            var admission = result.Admission;
            ReportSharedProgramGpuSubmission(
                recordingInstance.RuntimeMetricsSession,
                in currentFrame,
                in admission,
                result.CurrentFrameQueued);
            var terminal = submissionTracker.Observe(result.Admission, currentFrame);
            if (terminal is not null)
                recordingTerminalGate.Observe(terminal);
            if (result.CurrentFrameQueued)
                recordingPipeline.MarkRecordedFrame();
                        });
                    // The shared output is activated before its sink is registered with the
                    // compositor. Without a compositor the registration throws.
                    avcodecOutput.InnerOutput.ActivateSharedGpuOutput();
                    recordingInstance.SharedVideoSinkLease = (_compositorService
                        ?? throw new InvalidOperationException(
                            "Shared recording requires the compositor render driver."))
                        .RegisterSharedVideoSink(sharedGpuSink);
                }
                else
                {
                    int recordingSubmitFailures = 0;
                    IGpuOutputSink recordingGpuSink;
                    // CPU readback into a program-frame encoder uses a synchronous sink. It copies
                    // one bounded program frame and marks every accepted presentation as recorded.
                    if (!useZeroCopy
                        && recordingTransformedReadback != null
                        && videoEncoder is IProgramFrameNv12Encoder)
                    {
                        // One bounded program frame is copied into a slot the
                        // encoder consumes directly.
                        recordingGpuSink = new SynchronousProgramFrameGpuOutputSink(
                            0,
                            config.Fps,
                            (frame, span) => recordingEmit(frame),
                            () => config.Width == _width && config.Height == _height,
                            failure => recordingTerminalGate.Observe(CreateNv12PipelineException(
                                $"recording #{recordingOutputId}", failure)),
                            presentationsAccepted: recordingPipeline.MarkRecordedFrames);
                    }
                    else
                    {
                        // Any other route uses a cadence sink paced by the fps plan's numerator
                        // and denominator. A rejected frame throws on the readback route. On the
                        // zero-copy route it is only logged, throttled to failures 1 to 3 and then
                        // every 120th.
                        recordingGpuSink = new FrameCadenceGpuOutputSink(
                            0,
                            currentFrame =>
                            {
            if (recordingEmit(currentFrame))
            {
                recordingPipeline.MarkRecordedFrame();
                return;
            }
            if (!useZeroCopy)
                throw new InvalidOperationException(
                    "Recording encoder rejected an admitted NV12 frame.");
            if (useZeroCopy)
            {
                var failures = ++recordingSubmitFailures;
                if (failures <= 3 || failures % 120 == 0)
                    DiagnosticsLogger.Warn("SceneGraphCaptureEngine", $"Recording zero-copy frame submit failed #{failures}: generation={currentFrame.Generation}");
            }
                            },
                            recordingFpsPlan.CadenceNumerator,
                            recordingFpsPlan.CadenceDenominator,
                            static () => false,
                            () => config.Width == _width && config.Height == _height,
                            failure => recordingTerminalGate.Observe(CreateNv12PipelineException(
                                $"recording #{recordingOutputId}", failure)));
                    }
                    // The video sink is registered under a name made from the instance id. The
                    // lease is kept on the instance so rollback can stop it.
                    recordingInstance.VideoSinkLease = _compositorService?
                        .RegisterVideoSink(
                            recordingGpuSink,
                            $"rec#{recordingInstance.Id}",
                            recordingInstance.MediaAdmission!,
                            recordingInstance.RuntimeMetricsSession);
                }
                // Once the sink is registered, the startup metric is marked and the renderer
                // registration ends. On this success path nothing else disposes it.
                startupMetrics.MarkSinkReady(MonotonicClock.NowNs);
                recordingRegistration?.Dispose();
            }

            PublishOutputRunning(recordingInstance);

            // The flag is set before the gate publishes. A terminal failure observed from now on
            // goes to the recording report and does not trigger rollback.
            pipelineStartedSuccessfully = true;
            // Failures kept by the gate before this point, and any later one, now reach the
            // recording's terminal report.
            recordingTerminalGate.Publish(recordingOutputId);
            EnsureMetricsTimerRunning();
            EnsurePropertySyncTimerRunning();
            DiagnosticsLogger.Info(nameof(SceneGraphCaptureEngine),
                $"Запись — Format=Output ({config.Width}×{config.Height} @ {config.Fps} fps, {(useZeroCopy ? "GPU-direct" : "Managed byte[]")})");
        }
        catch (Exception ex)
        {
            // The failure is captured so rollback errors can be attached to it, then rethrown into
            // the outer catch.
            recordingStartFailure = ExceptionDispatchInfo.Capture(ex);
            throw;
        }
        finally
        {
            if (!pipelineStartedSuccessfully)
            {
                // Rollback runs roughly in reverse order of setup: unregister the instance and
                // stop media admission, detach every sink lease, release the level tap and
                // renderer registration, dispose the pipeline, then undo the WAV sink.
                if (recordingInstance != null)
                {
                    OutputInstance? removed;
                    lock (_pipelineLock)
                        RemoveOutputInstanceLocked(recordingInstance.Id, out removed);
                    recordingInstance.StopMediaAdmission();
                }

                // Clean each sink lease by its own reference, so neither can make
                // the rollback abandon the remaining resource.
                if (recordingInstance?.SharedVideoSinkLease != null)
                {
                    try { DisposeSharedVideoSinkLease(recordingInstance); }
                    catch (Exception ex)
                    {
                        DiagnosticsLogger.Warn("SceneGraphCaptureEngine",
                            $"StartRecording abort: shared video-sink detach failed: {ex.Message}");
                        (recordingAbortCleanupFailures ??= []).Add(ex);
                    }
                }

                if (recordingInstance?.VideoSinkLease is { } recordingVideoLease)
                {
                    try
                    {
                        // Stopping waits up to 2 seconds. If the stop ran, its drain task is kept.
                        // If it threw, sink admission is closed and that drain is kept, so the
                        // pipeline is disposed only after the lease really drains.
                        if (_compositorService?.StopVideoSink(
                                recordingVideoLease, TimeSpan.FromSeconds(2))
                            == OutputSinkLeaseStopResult.Performed)
                        {
                            (recordingAbortDrainTasks ??= []).Add(recordingVideoLease.DrainCompletion);
                        }
                    }
                    catch (Exception ex)
                    {
                        DiagnosticsLogger.Warn("SceneGraphCaptureEngine",
                            $"StartRecording abort: video-sink detach failed: {ex.Message}");
                        (recordingAbortDrainTasks ??= []).Add(CloseSinkAdmissionAndRetainDrain(
                            recordingVideoLease, "recording-start-abort-video"));
                    }
                    finally
                    {
                        recordingInstance.VideoSinkLease = null;
                    }
                }

                if (recordingInstance?.AudioSinkLease is { } recordingAudioLease)
                {
                    try
                    {
                        // Same stop-or-close rule as the video lease. The finally also undoes the
                        // sink count increment and may release the spectrum tap, whatever the stop
                        // result.
                        if (_compositorService?.AudioMixDriver.StopAudioSink(
                                recordingAudioLease, TimeSpan.FromSeconds(2))
                            == OutputSinkLeaseStopResult.Performed)
                        {
                            (recordingAbortDrainTasks ??= []).Add(recordingAudioLease.DrainCompletion);
                        }
                    }
                    catch (Exception ex)
                    {
                        DiagnosticsLogger.Warn("SceneGraphCaptureEngine",
                            $"StartRecording abort: audio-sink detach failed: {ex.Message}");
                        (recordingAbortDrainTasks ??= []).Add(CloseSinkAdmissionAndRetainDrain(
                            recordingAudioLease, "recording-start-abort-audio"));
                    }
                    finally
                    {
                        recordingInstance.AudioSinkLease = null;
                        // Keep the engine-level sink count and spectrum tap ownership
                        // balanced for every aborted attempt.
                        DecrementAudioOutputSinkCount();
                        ReleaseSpectrumTapIfIdle();
                    }
                }

                if (recordingInstance?.SeparateAudioSinkLease is { } recordingWavLease)
                {
                    try
                    {
                        // The WAV lease follows the same stop-or-close rule, and its slot on the
                        // instance is cleared in every case.
                        if (_compositorService?.AudioMixDriver.StopAudioSink(
                                recordingWavLease, TimeSpan.FromSeconds(2))
                            == OutputSinkLeaseStopResult.Performed)
                        {
                            (recordingAbortDrainTasks ??= []).Add(recordingWavLease.DrainCompletion);
                        }
                    }
                    catch (Exception ex)
                    {
                        DiagnosticsLogger.Warn("SceneGraphCaptureEngine",
                            $"StartRecording abort: separate-audio sink detach failed: {ex.Message}");
                        (recordingAbortDrainTasks ??= []).Add(CloseSinkAdmissionAndRetainDrain(
                            recordingWavLease, "recording-start-abort-separate-audio"));
                    }
                    finally
                    {
                        recordingInstance.SeparateAudioSinkLease = null;
                    }
                }

                // Exception filters cannot await; keep ownership release in the finally.
                if (recordingInstance != null)
                {
                    try
                    {
                        await ReleaseOutputInstanceAudioLevelTapOwnershipAsync(recordingInstance).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        DiagnosticsLogger.Warn("SceneGraphCaptureEngine",
                            $"StartRecording abort: audio-level tap release failed: {ex.Message}");
                        (recordingAbortCleanupFailures ??= []).Add(ex);
                    }
                }

                // Disposing the renderer registration is needed on failure, because only the
                // success path disposes it earlier. Its failure is attached to the start failure
                // when there is one.
                try { recordingRegistration?.Dispose(); }
                catch (Exception ex)
                {
                    (recordingAbortCleanupFailures ??= []).Add(ex);
                    if (recordingStartFailure != null)
                        AttachOutputRollbackFailure(recordingStartFailure.SourceException,
                            ex, "recording renderer return");
                    DiagnosticsLogger.Warn("SceneGraphCaptureEngine",
                        $"StartRecording abort: driver-pause unregister failed: {ex.Message}");
                }

                if (recordingInstance != null)
                {
                    // Sink callbacks can already hold lease references, so the pipeline
                    // is disposed only after every lease has drained.
                    if (recordingAbortDrainTasks is { Count: > 0 })
                    {
                        // Pipeline disposal is deferred until every kept drain task completes.
                        try
                        {
                            await SchedulePipelineDisposeAfterDrain(
                                recordingInstance,
                                Task.WhenAll(recordingAbortDrainTasks),
                                "recording-start-abort",
                                false,
                                true).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            (recordingAbortCleanupFailures ??= []).Add(ex);
                            if (recordingStartFailure != null)
                                AttachOutputRollbackFailure(recordingStartFailure.SourceException,
                                    ex, "recording start");
                        }
                    }
                    else
                    {
                        // With no drains pending, the observer lease and pipeline are disposed at
                        // once. The shared output lease and audio items are then released in the
                        // finally, even when the dispose throws.
                        try
                        {
                            DisposeSharedSubmissionObserverLease(recordingInstance);
                            DisposeTrackedOutputPipeline(recordingInstance);
                        }
                        catch (Exception ex)
                        {
                            (recordingAbortCleanupFailures ??= []).Add(ex);
                            DiagnosticsLogger.Error("SceneGraphCaptureEngine",
                                $"StartRecording abort dispose failed: {ex}");
                            if (recordingStartFailure != null)
                                AttachOutputRollbackFailure(recordingStartFailure.SourceException,
                                    ex, "recording start");
                        }
                        finally
                        {
                            try
                            {
                                // DisposeSharedOutputLease returns its failure instead of
                                // throwing. The failure is rethrown so the catch records it like
                                // every other cleanup error.
                                if (DisposeSharedOutputLease(recordingInstance, out _)
                                    is { } sharedReleaseFailure)
                                    ExceptionDispatchInfo.Capture(sharedReleaseFailure).Throw();
                            }
                            catch (Exception ex)
                            {
                                (recordingAbortCleanupFailures ??= []).Add(ex);
                                if (recordingStartFailure != null)
                                    AttachOutputRollbackFailure(
                                        recordingStartFailure.SourceException,
                                        ex, "recording shared output lease");
                            }

                            try { ReleaseOutputInstanceAudioItemsOwnership(recordingInstance); }
                            catch (Exception ex)
                            {
                                (recordingAbortCleanupFailures ??= []).Add(ex);
                                if (recordingStartFailure != null)
                                    AttachOutputRollbackFailure(recordingStartFailure.SourceException,
                                        ex, "recording audio items");
                            }
                        }
                    }
                }

                // Called on every failed start, even when no instance was created. Its failure is
                // collected like the others.
                try { await RollbackSeparateAudioSinkAsync(recordingInstance).ConfigureAwait(false); }
                catch (Exception ex)
                {
                    (recordingAbortCleanupFailures ??= []).Add(ex);
                    if (recordingStartFailure != null)
                        AttachOutputRollbackFailure(recordingStartFailure.SourceException,
                            ex, "recording separate audio start");
                }

                // One cleanup failure is used as it is. Two or more are wrapped, so three detach
                // failures become one AggregateException with three inner exceptions.
                Exception? rollbackFailure = recordingAbortCleanupFailures is { Count: > 0 }
                    ? recordingAbortCleanupFailures.Count == 1
                        ? recordingAbortCleanupFailures[0]
                        : new AggregateException(
                            "Recording start rollback failed.",
                            recordingAbortCleanupFailures)
                    : null;
                // Runtime metrics are completed with the start failure, if any, when rollback was
                // clean. Otherwise they are failed with the rollback failure.
                if (rollbackFailure == null)
                {
                    CompleteOutputRuntimeMetrics(
                        recordingInstance, recordingStartFailure?.SourceException);
                }
                else
                {
                    FailOutputRuntimeMetrics(recordingInstance, rollbackFailure);
                }

                // A rollback failure is thrown only when the start itself did not fail. Otherwise
                // the start failure keeps propagating, with rollback errors attached to it.
                if (rollbackFailure != null && recordingStartFailure == null)
                    ExceptionDispatchInfo.Capture(rollbackFailure).Throw();
            }
        }
                        },
                        returnRegistration: false).ConfigureAwait(false);

                    // Only a successful start returns the id. A refused publish ends the lambda
                    // without an exception, so 0 is returned.
                    return pipelineStartedSuccessfully ? recordingInstance!.Id : 0;
                }
                catch (Exception ex)
                {
                    // Keeps the first failure, including the one rethrown from the inner start,
                    // for the preparation release and for deciding whether to throw cleanup
                    // failures.
                    preStartFailure ??= ExceptionDispatchInfo.Capture(ex);
                    throw;
                }
            }
            finally
            {
                // Runs on every exit. It disposes only what was never handed to the pipeline or
                // instance, and collects each failure for the admission result and GPU recovery.
                if (!videoEncoderOwnedByPipeline)
                {
                    try
                    {
                        videoEncoder.Dispose();
                    }
                    catch (Exception cleanupEx)
                    {
                        abortCleanupFailures ??= [];
                        abortCleanupFailures.Add(cleanupEx);
                        RecordGpuRecoveryCleanupFailure(
                            cleanupEx,
                            videoEncoder);
                        DiagnosticsLogger.Warn(
                            nameof(SceneGraphCaptureEngine),
                            $"StartRecording abort: pre-pipeline video encoder dispose failed: {cleanupEx.Message}");
                    }
                }
                // The lease is still local only if the instance never took it. It is cleared
                // whether or not disposal succeeds.
                if (recordingSharedOutputLease is not null)
                {
                    try
                    {
                        recordingSharedOutputLease.Dispose();
                    }
                    catch (Exception cleanupEx)
                    {
                        abortCleanupFailures ??= [];
                        abortCleanupFailures.Add(cleanupEx);
                        RecordGpuRecoveryCleanupFailure(
                            cleanupEx,
                            recordingSharedOutputLease);
                        DiagnosticsLogger.Warn(
                            nameof(SceneGraphCaptureEngine),
                            $"StartRecording abort: pre-pipeline shared-output lease dispose failed: {cleanupEx.Message}");
                    }
                    finally
                    {
                        recordingSharedOutputLease = null;
                    }
                }
                // Disposes audio encoders never attached to the pipeline. After a successful start
                // only null-slot leftovers could remain, and the list is emptied either way.
                for (var audioEncoderIndex = 0;
                     audioEncoderIndex < audioEncodersAwaitingPipelineOwnership.Count;
                     audioEncoderIndex++)
                {
                    try
                    {
                        audioEncodersAwaitingPipelineOwnership[audioEncoderIndex].Dispose();
                    }
                    catch (Exception cleanupEx)
                    {
                        abortCleanupFailures ??= [];
                        abortCleanupFailures.Add(cleanupEx);
                        RecordGpuRecoveryCleanupFailure(
                            cleanupEx,
                            audioEncodersAwaitingPipelineOwnership[audioEncoderIndex]);
                        DiagnosticsLogger.Warn(
                            nameof(SceneGraphCaptureEngine),
                            $"StartRecording abort: pre-pipeline audio encoder[{audioEncoderIndex}] dispose failed: {cleanupEx.Message}");
                    }
                }
                audioEncodersAwaitingPipelineOwnership.Clear();
                Exception? recordingArtifactLeaseFailure;
                // On failure, the path lease is abandoned whether the instance holds it or it is
                // still local. Both failures count toward the admission's cleanup result.
                if (!pipelineStartedSuccessfully)
                {
                    recordingArtifactLeaseFailure =
                        AbandonRecordingArtifactPathLease(
                            recordingInstance);
                    if (recordingArtifactLeaseFailure is not null)
                    {
                        abortCleanupFailures ??= [];
                        abortCleanupFailures.Add(recordingArtifactLeaseFailure);
                    }
                    try
                    {
                        recordingArtifactPathLease?.Abandon();
                    }
                    catch (Exception pathCleanupException)
                    {
                        abortCleanupFailures ??= [];
                        abortCleanupFailures.Add(pathCleanupException);
                        DiagnosticsLogger.Warn(
                            nameof(SceneGraphCaptureEngine),
                            $"Recording start-abort path lease close failed: {pathCleanupException.Message}");
                    }
                    recordingArtifactPathLease = null;
                }
                // An id of 0 means the gate was never published, so failures it holds are dropped
                // instead of waiting for a route.
                if (recordingOutputId == 0)
                    recordingTerminalGate.Abandon();

                // Restore the projection preview only on a failed start.
                if (!pipelineStartedSuccessfully && projectionWasRunning)
                {
                    try
                    {
                        // The preview is restarted only when projection is still requested at this
                        // point. A failure here is logged and does not affect the start result.
                        if (_projecting) EnsureCompositorRunning();
                    }
                    catch (Exception restoreException)
                    {
                        DiagnosticsLogger.Warn(
                            nameof(SceneGraphCaptureEngine),
                            $"StartRecording abort: projection reconcile failed: {restoreException.Message}");
                    }
                }
                // Releases a GPU preparation registration that pipeline.Start did not consume. A
                // release failure is returned and not thrown.
                var gpuRecoveryFailure = await ReleaseFailedEncoderPreparationAsync(
                        recordingGpuPreparation,
                        preStartFailure?.SourceException)
                    .ConfigureAwait(false);
                if (!pipelineStartedSuccessfully)
                    MetricsExporter.RetainUnattachedRecordingFailure(startupMetrics);

                // Anyone waiting on the instance's start completion is released whatever the
                // result. The transaction is then closed.
                recordingInstance?.StartCompletion.TrySetResult();
                CompleteStartTransaction(startTransaction);
                // After a failed start, the admission learns whether every cleanup step, including
                // GPU preparation release, succeeded. After a success it learns only whether the
                // preparation release failed.
                if (!pipelineStartedSuccessfully)
                    admission?.CompleteAbortCleanup(
                        (abortCleanupFailures is null || abortCleanupFailures.Count == 0) &&
                        gpuRecoveryFailure is null);
                else
                    admission?.CompleteStart(gpuRecoveryFailure is null);
                // A preparation release failure is thrown only when nothing else failed first.
                if (gpuRecoveryFailure is not null && preStartFailure is null)
                    ExceptionDispatchInfo.Capture(gpuRecoveryFailure).Throw();

                // The status change is posted only after every cleanup and admission step has
                // finished.
                if (pipelineStartedSuccessfully)
                    _observerEvents.Post(StatusChanged, RecordingStatus.Recording, "recording status");
            }
        }
        finally
        {
            // Runs last on every path, so a late cancellation of the token can no longer reach a
            // transaction that has already been completed.
            cancellationRegistration.Dispose();
        }
    }
}
