/*
 * Starts one streaming output as a start transaction. It resolves settings, normalizes resolution
 * and frame rate, prepares the audio encoder, and initializes the video encoder on one of three
 * paths: external-commit gated, prepared GPU, or plain. It then builds an OutputPipeline,
 * publishes it under the pipeline lock, starts it and commits it as running. On failure, the
 * finally block releases whatever this start still owns and then completes the transaction. A
 * terminal-route gate turns a terminal failure of the encoder's inner output into an abort of this
 * start plus a fault report, using the helpers further down.
 */
using System.Runtime.ExceptionServices;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.FFmpeg.Output;
using CallaVia.Studio.Engine.FFmpeg.Streaming;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Windows;
using CallaVia.Studio.Engine.Windows.Output;
using CallaVia.Studio.Recording;
using CallaVia.Studio.Services;


namespace CallaVia.Studio.Engine;

public sealed partial class SceneGraphCaptureEngine : IAsyncDisposable
{
    #region Streaming

    /// <summary>
    /// Returns the published output id. It returns 0 when the transaction cannot begin or the
    /// publish is rejected, and rethrows other failures after rollback. The video encoder is
    /// disposed here unless it was handed to the pipeline.
    /// </summary>
    public async Task<int> StartStreamingAsync(
        string rtmpUrl,
        IVideoEncoder videoEncoder,
        IAudioEncoder? audioEncoder = null,
        StreamingSettings? perCallSettings = null)
    {
        // Per-call settings replace the engine-wide streaming settings as a whole; fields are not
        // merged.
        StreamingSettings settings = perCallSettings ?? _streamingSettings;
        // Runs before any transaction or encoder work, so an invalid audio selection throws with
        // nothing to roll back.
        ValidateAudioOutputSelectionForAdmission(settings.AudioOutputSelection, _scene.AudioRouting);

        // Stays 0 until the instance is published; the finally block uses 0 to decide that the
        // terminal gate must be abandoned.
        int streamingOutputId = 0;
        // Captured by the gate callback below. A terminal failure that arrives before the instance
        // is built aborts with a null instance.
        OutputInstance? streamingInstance = null;
        // The callback starts the abort first, then releases anyone waiting on StartCompletion,
        // then faults the output under the id the gate reports.
        var terminalRouteGate = new OutputTerminalRouteGate((id, _) =>
        {
            // The abort task is passed into the fault task, so the fault report waits for the
            // abort to finish.
            Task abortTask = AbortStreamingStartAsync(streamingInstance);
            streamingInstance?.StartCompletion.TrySetResult();
            Task faultTask = FaultStartedOutputAsync(
                id,
                abortTask,
                "SceneGraphCaptureEngine",
                "Terminal-записывающий выход ошибочно стартовал как streaming.");
            // Nobody awaits the fault task, so this only logs it if it faults.
            ObserveBackground(faultTask, nameof(StartStreamingAsync));
        });

        // Detached prepared admission needs a completion handle owned by THIS
        // start transaction. The engine-global prepared CTS only disambiguates
        // shutdown/recovery and must not cancel an unrelated valid start.
        PreparedEncoderStartCancellation? preparedVideoEncoderWithGpuAdmission =
            videoEncoder is IPreparedProgramVideoEncoder preparedCandidate &&
                preparedCandidate.WantsGpuPreparation
                ? new PreparedEncoderStartCancellation()
                : null;

        // The outer try/finally also covers the early return when the transaction cannot begin,
        // which the inner finally does not reach.
        try
        {
            // The cancellation handed to the transaction is this start's own handle for prepared
            // GPU encoders. Otherwise it is the encoder's own start cancellation if it has one, or
            // else null.
            Action? startCancellation;
            if (preparedVideoEncoderWithGpuAdmission is not null)
            {
                startCancellation = preparedVideoEncoderWithGpuAdmission.RequestCancellation;
            }
            else
            {
                startCancellation = videoEncoder is IOutputStartCancellation outputStartCancellation
                    ? outputStartCancellation.RequestStartCancellation
                    : null;
            }

            // A null transaction means the engine is disposing; the caller gets 0.
            var startTransaction = TryBeginStartTransaction(OutputKind.Streaming, startCancellation);
            if (startTransaction is null)
            {
                DiagnosticsLogger.Warn(nameof(SceneGraphCaptureEngine),
                    "StartStreamingAsync отклонён: движок disposing.");
                return 0;
            }

            // While this is false, the finally block disposes the video encoder.
            bool admitted = false;
            // Holds an audio encoder the finally block must dispose. It starts as the caller's
            // encoder and becomes null once the pipeline takes ownership.
            IAudioEncoder? admittedAudioEncoder = audioEncoder;
            IDisposable? streamingSharedOutputLease = null;
            // Rollback state read by the finally block: the prepared-encoder registration, whether
            // projection was stopped for this start, whether the start committed, and the failure
            // that ended it.
            PortableProgramDriver.EncoderPreparationRegistration? portableEncoderPreparation = null;
            bool streamingPortablePresentationNeeded = false;
            bool streamingCommitted = false;
            Exception? streamingAttemptFailure = null;
            try
            {
                StreamingSettings streamingSettings = settings;
                // HDR is rejected before any encoder or pipeline setup.
                if (streamingSettings.Hdr10Output is not null)
                {
                    throw new NotSupportedException(
                        "HDR streaming requires a qualified P010 transport route; the active streaming path is SDR.");
                }
                // Missing or non-positive dimensions default to 1920x1080. For example, a width of
                // 0 requests 1920, which is then passed through NV12 normalization.
                int requestedWidth = streamingSettings.StreamingWidth > 0 ? streamingSettings.StreamingWidth : 1920;
                int requestedHeight = streamingSettings.StreamingHeight > 0 ? streamingSettings.StreamingHeight : 1080;
                (int streamWidth, int streamHeight) = OutputResolutionPlan.NormalizeNv12Dimensions(requestedWidth, requestedHeight);

                // Один ScaleKernel для всех путей (graphics/video driven) и оба бэкенда
                // (rtmp / mpegts).
                OutputScaleKernel streamingScaleKernel = OutputResolutionPlan.ResolveScaleKernel(
                    _width, _height, streamWidth, streamHeight, streamingSettings.ScaleFilter);
                // The transform is fixed to SDR NV12 BT.709 limited range, matching the HDR
                // rejection above.
                OutputVideoTransform streamingVideoTransform = OutputVideoTransform.Create(
                    streamWidth,
                    streamHeight,
                    streamingScaleKernel,
                    streamingSettings.ScaleFilter,
                    VideoSurfaceDescriptor.SdrNv12Bt709Limited,
                    hdr10Output: null);
                // Warns only when normalization actually changed the requested size.
                if (streamWidth != requestedWidth || streamHeight != requestedHeight)
                {
                    DiagnosticsLogger.Warn(nameof(SceneGraphCaptureEngine),
                        $"Streaming output {requestedWidth}x{requestedHeight} normalized to NV12-safe {streamWidth}x{streamHeight} before renderer/encoder setup.");
                }

                // Clamp streaming fps to the 60 fps canvas cadence: a higher request
                // would only repeat frames.
                int streamFps = streamingSettings.StreamingFrameRate > 0 ? streamingSettings.StreamingFrameRate : 30;
                // A non-positive requested rate becomes 30 before capping, so an unset rate
                // streams at 30 unless the canvas rate is lower.
                var effectiveFps = OutputFpsPlan.Compute(SceneCompositorService.CanvasFps, streamFps);
                if (effectiveFps.WasCapped)
                    DiagnosticsLogger.Warn(nameof(SceneGraphCaptureEngine),
                        $"Streaming fps {streamFps} exceeds canvas 60; encoder and surface cadence are capped to {effectiveFps.EffectiveFps}.");

                // The compositor config carries the normalized size and the capped frame rate.
                var config = new CompositorConfig
                {
                    SceneSize = ResolveSceneSize(),
                    Width = streamWidth,
                    Height = streamHeight,
                    Fps = effectiveFps.EffectiveFps,
                    DropPolicy = DropPolicy.Block // streaming: never drop
                };

                // The encoder mirrors the compositor's size and rate, and its output path is the
                // RTMP URL.
                var encoderConfig = new EncoderConfig
                {
                    Width = config.Width,
                    Height = config.Height,
                    Fps = config.Fps,
                    OutputPath = rtmpUrl
                };

                // Флагнутые аудио-треки для стрима (без shell — подмножество полей записи).
                var streamAudioTracks = _audioMixerService?.GetActiveAudioChannels()
                                        ?? Array.Empty<IAudioChannel>();

                // If audio is disabled, we must not allocate/track an audio stream in the muxer.
                if (!streamingSettings.EnableAudio && audioEncoder is not null)
                {
                    // Only the local variable is cleared. admittedAudioEncoder still refers to the
                    // caller's encoder and is never cleared on this path, so the finally block
                    // disposes it whether or not the start succeeds.
                    audioEncoder = null;
                }

                // After the step above, a non-null audio encoder implies EnableAudio. Audio is
                // live when it is enabled and either a mixer or an encoder exists.
                bool enableAudioNow = streamingSettings.EnableAudio && (_audioMixerService is not null || audioEncoder is not null);

                // Without a supplied encoder the stream gets its own AAC encoder.
                // The RTMP global-header flag must be set before Initialize.
                if (audioEncoder is null && enableAudioNow)
                {
                    // The bitrate is configured in kbps and converted to bps; the default of 160
                    // becomes 160000.
                    int streamAudioBitrate = (streamingSettings.AudioBitrate > 0 ? streamingSettings.AudioBitrate : 160) * 1000;
                    var streamingAudioEncoder = new AvcodecAudioEncoder();
                    streamingAudioEncoder.EnableGlobalHeader();
                    streamingAudioEncoder.Initialize(CreateStreamingAudioEncoderConfig(streamingSettings, streamAudioBitrate));
                    audioEncoder = streamingAudioEncoder;
                    // Marks the engine-created encoder for disposal in the finally block until the
                    // pipeline takes it.
                    admittedAudioEncoder = streamingAudioEncoder;
                }
                // Wire the encoder's packets → streaming muxer (supplied or own encoder).
                WireStreamingAudioEncoderToMuxer(videoEncoder, audioEncoder);

                // Both streaming backends send terminal failures of their inner output to the
                // gate, whose callback aborts this start.
                if (videoEncoder is AvcodecStreamingEncoder rtmpForFault)
                {
                    rtmpForFault.InnerOutput.SetTerminalFailureHandler(terminalRouteGate.Observe);
                }
                if (videoEncoder is CrossPlatformStreamingEncoder mpegTsForFault)
                {
                    mpegTsForFault.InnerOutput.SetTerminalFailureHandler(terminalRouteGate.Observe);
                }

                // These three are filled in by the capability gate closure below and read after
                // encoder initialization.
                bool useGpuStreaming = false;
                AvcodecStreamingEncoder? streamingGpuEncoder = null;
                Func<Interfaces.Nv12FrameMetadata, GpuFrameSubmissionResult>? streamingZeroCopyCallback = null;

                // The GPU renderer is ensured first, so the check below sees whether it exists.
                EnsureGpuRendererCore();

                // Windows: the streaming encoder shares the live D3D11 renderer's device.
                if (_gpuRenderer is not null)
                {
                    // Only the AvcodecStreamingEncoder type is prepared for GPU frames here; other
                    // encoders stay on the portable path.
                    if (videoEncoder is AvcodecStreamingEncoder gpuStreamingEncoder)
                    {
                        var streamingCompositor = _compositorService;
                        if (streamingCompositor is not null)
                        {
                            // GPU preparation work the inner output runs is wrapped in a
                            // compositor output-pipeline registration.
                            gpuStreamingEncoder.InnerOutput.SetGpuPreparationScope(work =>
                                ExternalRendererRegistration.Execute(streamingCompositor.RegisterOutputPipeline(), work));
                        }

                        // The shared-encoder check applies only when the renderer factory is the
                        // D3D11 one; other factories skip it.
                        if (_rendererFactory is D3D11SceneRendererFactory d3d11RendererFactory &&
                            !d3d11RendererFactory.TryConfigureSharedVideoEncoder(videoEncoder, streamingVideoTransform))
                        {
                            throw new InvalidOperationException(
                                "The live D3D11 renderer did not provide its shared video encoder registry.");
                        }

                        // Hardware frames are enabled and the encoder is kept as the GPU zero-copy
                        // candidate.
                        gpuStreamingEncoder.InnerOutput.EnableHwFrames();
                        streamingGpuEncoder = gpuStreamingEncoder;
                    }
                }

                // Verifies the rendered-surface capability before the output is admitted.
                Action streamingFinalCapabilityGate = () =>
                {
                    // Assigns useGpuStreaming, the zero-copy callback and the shared-output lease
                    // through captured locals. Exactly one of the two call sites below runs it.
                    useGpuStreaming = PrepareStreamingZeroCopy(
                        streamingGpuEncoder, videoEncoder, streamingVideoTransform, config,
                        out streamingZeroCopyCallback, out streamingSharedOutputLease);
                    FinalizeRenderedSurfaceCapability(useGpuStreaming);
                };

                // Encoders gated on an external commit initialize and run the capability gate
                // together on a worker thread.
                bool streamingTransactionalExternalCommit = false;
                var transactionalStreamingEncoder =
                    videoEncoder as IExternalCommitGatedVideoEncoder;
                if (transactionalStreamingEncoder is not null)
                {
                    streamingTransactionalExternalCommit = true;

                    // An idle projection pipeline keeps compositor reference-count 1
                    // alive. OutputPipeline.Start deliberately does not acquire a
                    // second count; the projection pipeline must release first or a
                    // valid streaming admission can block forever.
                    if (_gpuRenderer is not null && _compositorService is not null)
                    {
                        // Remembers whether projection was running, so the code after init and the
                        // finally block can restore it.
                        streamingPortablePresentationNeeded = _projecting;
                        await StopStandaloneProjectionPipelineAsync().ConfigureAwait(false);
                    }

                    // A missing capability fails the whole start and the abort path
                    // below releases every prepared resource.
                    await Task.Run(() =>
                    {
                        // Initialize runs inside a compositor registration, and the capability
                        // gate follows on the same worker, so a failure in either surfaces through
                        // the await.
                        ExternalRendererRegistration.Execute(
                            _compositorService?.RegisterOutputPipeline(),
                            () => videoEncoder.Initialize(encoderConfig));
                        streamingFinalCapabilityGate();
                        return Task.CompletedTask;
                    }).ConfigureAwait(false);
                }
                else if (videoEncoder is IPreparedProgramVideoEncoder preparedVideoEncoder &&
                    preparedVideoEncoder.WantsGpuPreparation)
                {
                    // Register the prepared video workload under the portable program
                    // driver, then initialize the encoder against that registration.
                    portableEncoderPreparation = GetOrCreatePortableProgramDriver()
                        .RegisterEncoderPreparation(
                            encoderConfig.Width,
                            encoderConfig.Height,
                            preparedVideoEncoder.PrepareGpuInput,
                            preparedVideoEncoderWithGpuAdmission!.Token);
                    // Uses this start's own token, so only this start's cancellation, not
                    // engine-wide state, can cancel the prepared initialization.
                    await InitializePreparedPortableEncoderAsync(
                        preparedVideoEncoder,
                        encoderConfig,
                        portableEncoderPreparation,
                        preparedVideoEncoderWithGpuAdmission.Token).ConfigureAwait(false);
                }
                else
                {
                    // Plain encoders are initialized off the calling thread.
                    await Task.Run(() => { videoEncoder.Initialize(encoderConfig); }).ConfigureAwait(false);
                }
                // The two non-transactional paths run the capability gate here, after
                // initialization.
                if (!streamingTransactionalExternalCommit)
                {
                    streamingFinalCapabilityGate();
                }

                // Non-GPU startup must not stop projection. Restore the ordinary
                // presentation driver only if an unexpected handoff interrupted it.
                if (!useGpuStreaming && streamingPortablePresentationNeeded && _projecting)
                {
                    // Runs only when the start fell back to the portable path after projection had
                    // been stopped for it.
                    EnsureCompositorRunning();
                }

                // GPU streaming renders through the shared GPU renderer; otherwise the pipeline
                // uses the compositor backend factory.
                OutputPipeline streamingPipeline = useGpuStreaming
                    ? new OutputPipeline(_scene, config, _gpuRenderer!)
                    : new OutputPipeline(_scene, config, _compositorBackendFactory);

                if (!useGpuStreaming)
                {
                    streamingPipeline.ConfigurePortableOutputScale(streamingSettings.ScaleFilter);
                }

                // The shared-output lease moves into the instance. Nulling the local next keeps
                // the finally block from disposing a lease the instance now owns.
                var streamingInst = new OutputInstance(OutputKind.Streaming, streamingPipeline)
                {
                    SharedOutputLease = streamingSharedOutputLease
                };
                // From here the terminal gate callback aborts this instance instead of a null one.
                streamingInstance = streamingInst;
                streamingSharedOutputLease = null;

                if (useGpuStreaming)
                {
                    streamingPipeline.MarkVideoDriverDriven();
                }
                streamingPipeline.SetVideoEncoder(videoEncoder);
                // The pipeline now owns the video encoder, so the finally block no longer disposes
                // it.
                admitted = true;

                // The program audio encoder feeds the stream live; from here the
                // pipeline owns it.
                if (audioEncoder is not null)
                {
                    streamingPipeline.SetProgramAudioEncoder(audioEncoder);
                    // Clearing the local hands audio encoder ownership to the pipeline, so the
                    // finally block skips it.
                    admittedAudioEncoder = null;
                }
                // The mixer's master sync offset in seconds is converted to nanoseconds; with no
                // mixer it is 0.
                long audioPtsOffset = _audioMixerService is null
                    ? 0L
                    : AudioSyncOffsetConverter.ToNanoseconds(_audioMixerService.MasterSyncOffsetSeconds);

                // When the compositor has an audio mix driver, it feeds the encoder through a sink
                // registered below. Otherwise any non-zero offset is applied on the pipeline
                // itself.
                bool sharedLiveStreamAudio = _compositorService?.AudioMixDriver is not null && audioEncoder is not null;
                if (sharedLiveStreamAudio)
                {
                    streamingPipeline.MarkAudioDriverDriven();
                }
                else if (audioPtsOffset != 0)
                {
                    streamingPipeline.AudioPtsOffsetNs = audioPtsOffset;
                }

                try
                {
                    bool publishRejected;
                    // Publishing is checked and done under the pipeline lock, so a dispose or GPU
                    // recovery that starts concurrently either rejects this publish or sees the
                    // new instance.
                    using (_pipelineLock.EnterScope())
                    {
                        publishRejected = _engineDisposeRequested || _gpuRecoveryAdmission is not null;
                        if (!publishRejected)
                        {
                            if (!useGpuStreaming)
                            {
                                // Only portable (non-GPU) pipelines attach to the portable program
                                // driver.
                                streamingPipeline.AttachPortableProgramDriver(GetOrCreatePortableProgramDriver());
                            }

                            WireAnimationStore(streamingPipeline);
                            AddOutputInstanceLocked(streamingInst);
                        }
                    }

                    if (publishRejected)
                    {
                        DiagnosticsLogger.Warn(nameof(SceneGraphCaptureEngine),
                            "StartStreamingAsync: publish отклонён (движок disposing) — старт откатывается.");
                        // The instance is already admitted, so the abort path, not the finally
                        // block, releases its encoder. The finally block still abandons the gate,
                        // because the id is still 0.
                        await AbortStreamingStartAsync(streamingInst).ConfigureAwait(false);
                        return 0;
                    }

                    // A non-zero id from here tells the finally block not to abandon the gate.
                    streamingOutputId = streamingInst.Id;
                    AttachOutputRuntimeMetrics(streamingInst, videoEncoder);
                    streamingInst.RuntimeMetricsSession!.PublishVideoFormat(config.Width, config.Height, config.Fps, 1);
                    // After Publish, terminal failures fault the output under this id; the same
                    // route is given to the pipeline and the audio sink.
                    terminalRouteGate.Publish(streamingOutputId);
                    Action<Exception> streamingTerminalRoute = terminalRouteGate.Observe;
                    streamingPipeline.SetTerminalFailureRoute(streamingTerminalRoute);

                    if (sharedLiveStreamAudio)
                    {
                        // The encoder sink applies the sync offset and reports terminal failures
                        // through the same route as video.
                        var sink = EncoderAudioSink.CreateProgram(
                            audioEncoder!, audioPtsOffset,
                            streamingPipeline.MarkEncodedAudioFrame, streamingTerminalRoute,
                            streamingSettings.AudioOutputSelection);
                        // The summary sink wraps the encoder sink, labeled with the output id.
                        var summarySink = new ProgramSummarySink(
                            sink, $"stream-audio#{streamingOutputId}",
                            48000,
                            2,
                            streamingSettings.AudioOutputSelection);
                        // The lease is kept on the instance so teardown can unregister the sink
                        // from the mix driver.
                        streamingInst.AudioSinkLease = _compositorService!.AudioMixDriver!.RegisterAudioSink(
                            summarySink, "stream-audio",
                            streamingInst.MediaAdmission, streamingInst.RuntimeMetricsSession);
                        Interlocked.Increment(ref _audioOutputSinkCount);
                        EnsureSpectrumTap();
                        if (streamingSettings.AudioOutputSelection is not null)
                        {
                            // With an explicit output selection, startup waits for the selected
                            // bus to be ready. Only a prepared GPU start can cancel the wait.
                            await WaitForSelectedAudioBusReadinessAsync(
                                [streamingInst.AudioSinkLease],
                                preparedVideoEncoderWithGpuAdmission?.Token ?? CancellationToken.None)
                                .ConfigureAwait(false);
                        }

                        streamingInst.ProgramSummary = summarySink;
                    }

                    if (_audioMixerService is not null)
                    {
                        // Copies the mixer's master volume into the scene before audio items are
                        // acquired.
                        _scene.MasterVolume = _audioMixerService.MasterVolume;
                    }

                    if (enableAudioNow)
                    {
                        // Audio scene items are acquired only when audio is live; the instance
                        // keeps them for release at teardown.
                        streamingInst.AcquiredAudioItems = AcquireAudioSceneItems(
                            ComputeAudioTrackCount(streamAudioTracks, _settings.AudioTrackCount, true), false);
                    }

                    // The GPU pipeline starts inside a compositor registration, together with sink
                    // registration and zero-copy wiring; the portable pipeline just starts.
                    if (useGpuStreaming)
                        ExternalRendererRegistration.Execute(_compositorService?.RegisterOutputPipeline(), () =>
                        {
                            StartStreamingPipelineAndRegisterSink(
                                streamingInst, streamingGpuEncoder, videoEncoder, streamingZeroCopyCallback,
                                streamingTerminalRoute, effectiveFps, streamWidth, streamHeight);
                        });
                    else
                        streamingPipeline.Start();

                    // Once the pipeline runs, the preparation registration is released here. The
                    // local is nulled first, so the finally block's release sees null.
                    if (portableEncoderPreparation is not null)
                    {
                        var preparationRegistration = portableEncoderPreparation;
                        portableEncoderPreparation = null;
                        await preparationRegistration.DisposeAsync().ConfigureAwait(false);
                    }

                    // CommitRunning gets the publish-running work, wrapped in a registration, and
                    // a last capability check run at commit.
                    streamingInst.CommitRunning(
                        work => ExternalRendererRegistration.Execute(_compositorService?.RegisterOutputPipeline(),
                            () => PublishStreamingRunning(videoEncoder, work)),
                        () => FinalizeRenderedSurfaceCapability(useGpuStreaming));
                }
                catch (Exception publishFailure)
                {
                    // The original failure is captured so it is rethrown with its own stack after
                    // cleanup. A cleanup failure is attached to it, not thrown in its place.
                    ExceptionDispatchInfo original = ExceptionDispatchInfo.Capture(publishFailure);
                    try
                    {
                        await AbortStreamingStartAsync(streamingInst).ConfigureAwait(false);
                    }
                    catch (Exception releaseFailure)
                    {
                        DiagnosticsLogger.Error(nameof(SceneGraphCaptureEngine),
                            $"StartStreaming abort cleanup failed after {publishFailure.GetType().Name}: {releaseFailure}");
                        AttachOutputRollbackFailure(publishFailure, releaseFailure, "streaming start");
                    }
                    original.Throw();
                }

                // Reached only after commit. The property sync timer is ensured and the start is
                // marked committed before the id is returned.
                EnsurePropertySyncTimerRunning();
                streamingCommitted = true;
                return streamingInst.Id;
            }
            catch (Exception startException)
            {
                // Recorded so the finally block can pass it to the preparation release and avoid
                // replacing it with a release failure.
                streamingAttemptFailure = startException;
                throw;
            }
            finally
            {
                // Disposes this start's cancellation handle; the outer finally does the same.
                preparedVideoEncoderWithGpuAdmission?.Dispose();
                // A video encoder never handed to a pipeline is disposed here, and a dispose
                // failure is recorded and logged rather than thrown.
                if (!admitted)
                {
                    try { videoEncoder.Dispose(); }
                    catch (Exception encoderDisposeEx)
                    {
                        RecordGpuRecoveryCleanupFailure(encoderDisposeEx, videoEncoder);
                        DiagnosticsLogger.Warn(nameof(SceneGraphCaptureEngine),
                            $"StartStreaming abort: pre-pipeline video encoder dispose failed: {encoderDisposeEx.Message}");
                    }
                }

                // Still set only if the capability gate acquired a lease but no instance took it
                // over.
                if (streamingSharedOutputLease is not null)
                {
                    try
                    {
                        streamingSharedOutputLease.Dispose();
                    }
                    catch (Exception leaseDisposeEx)
                    {
                        RecordGpuRecoveryCleanupFailure(leaseDisposeEx, streamingSharedOutputLease);
                        DiagnosticsLogger.Warn(nameof(SceneGraphCaptureEngine),
                            $"StartStreaming abort: pre-pipeline shared-output lease dispose failed: {leaseDisposeEx.Message}");
                    }
                    finally
                    {
                        streamingSharedOutputLease = null;
                    }
                }

                // The ReferenceEquals guard keeps an object that serves as both video and audio
                // encoder from being disposed here a second time.
                if (admittedAudioEncoder is not null && !ReferenceEquals(admittedAudioEncoder, videoEncoder))
                {
                    try { admittedAudioEncoder.Dispose(); }
                    catch (Exception encoderDisposeEx)
                    {
                        RecordGpuRecoveryCleanupFailure(encoderDisposeEx, admittedAudioEncoder);
                        DiagnosticsLogger.Warn(nameof(SceneGraphCaptureEngine),
                            $"StartStreaming abort: pre-pipeline audio encoder dispose failed: {encoderDisposeEx.Message}");
                    }
                }

                // An id of 0 means nothing was published, so the gate stops routing terminal
                // failures.
                if (streamingOutputId == 0)
                {
                    // No OutputRegistration is created unless publish succeeds.
                    terminalRouteGate.Abandon();
                }

                // If projection was stopped on behalf of this start but the start
                // did not commit output, restore the projection driver.
                if (!streamingCommitted && streamingPortablePresentationNeeded)
                {
                    // Restores projection when it was stopped for this start and the start did not
                    // commit. A failure here is only logged, so it cannot mask the start's own
                    // outcome.
                    try
                    {
                        if (_projecting)
                        {
                            EnsureCompositorRunning();
                        }
                    }
                    catch (Exception projectionReconcileEx)
                    {
                        DiagnosticsLogger.Warn(nameof(SceneGraphCaptureEngine),
                            $"StartStreaming abort: projection reconcile failed: {projectionReconcileEx.Message}");
                    }
                }

                // The local is cleared before the release. After a successful start this passes
                // null, because the registration was already disposed above.
                var failedPreparation = portableEncoderPreparation;
                portableEncoderPreparation = null;
                Exception? preparedReleaseFailure =
                    await ReleaseFailedEncoderPreparationAsync(
                        failedPreparation,
                        streamingAttemptFailure).ConfigureAwait(false);

                // Releases anyone waiting on the instance's start, on success and failure alike.
                streamingInstance?.StartCompletion.TrySetResult();
                CompleteStartTransaction(startTransaction);
                // A preparation release failure is thrown only when the attempt itself did not
                // fail. On an otherwise successful start, it replaces the returned id with an
                // exception.
                if (preparedReleaseFailure is not null && streamingAttemptFailure is null)
                {
                    ExceptionDispatchInfo.Capture(preparedReleaseFailure).Throw();
                }
            }
        }
        finally
        {
            // Covers the early return when the transaction could not begin.
            preparedVideoEncoderWithGpuAdmission?.Dispose();
        }
    }

    /// <summary>
    /// Faults an output whose start was already published: waits for its abort, then reports the
    /// failure to the streaming terminal handler and observers under the published id.
    /// </summary>
    private async Task FaultStartedOutputAsync(int outputId, Task abort, string source, string message)
    {
        // The base failure carries the message. If the awaited abort also throws, both are wrapped
        // in one AggregateException under the same message.
        Exception failure = new InvalidOperationException(message);
        try
        {
            await abort.ConfigureAwait(false);
        }
        catch (Exception abortFailure)
        {
            failure = new AggregateException(message, failure, abortFailure);
        }

        // Logged first, then reported under the published id.
        DiagnosticsLogger.Error(source, $"Output #{outputId} faulted after publish: {failure}");
        NotifyStreamingTerminal(outputId, failure);
    }

    /// <summary>Logs the fault of a task nobody awaits.</summary>
    private static void ObserveBackground(Task task, string context) =>
        task.ContinueWith(
            static (completed, state) => DiagnosticsLogger.Error(nameof(SceneGraphCaptureEngine),
                $"{state}: background task failed: {completed.Exception!.GetBaseException()}"),
            context,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

    /// <summary>
    /// Last check before an output is admitted: the compositor's render driver must still be alive,
    /// and a GPU-driven output needs the GPU renderer that renders its surfaces.
    /// </summary>
    private void FinalizeRenderedSurfaceCapability(bool gpuDriven)
    {
        // A null compositor skips the render-driver check. GPU-driven outputs also need a live GPU
        // renderer, and portable outputs do not.
        _compositorService?.ThrowIfRenderDriverFailed();
        if (gpuDriven && _gpuRenderer is null)
            throw new InvalidOperationException("A GPU-driven output has no GPU renderer for its surfaces.");
    }

    #endregion
}
