/*
 * Starts a recording output. It builds an OutputPipeline in one of two ways. With a GPU renderer,
 * the compositor driver feeds video through a zero-copy or CPU-readback emit callback. Without
 * one, the portable compositor backend is used. The method then hands the video and track encoders
 * to the pipeline and publishes the OutputInstance under _pipelineLock. Audio sinks are registered
 * with the shared mix driver and video sinks with the compositor service, and only then is the
 * instance committed as running. Leases and encoders are moved into the instance step by step, so
 * the finally block can find and undo whatever was attached if start does not finish. Rollback
 * failures are attached to the captured start exception, or thrown alone when there is none.
 */
using System.Runtime.ExceptionServices;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Windows;
using CallaVia.Studio.Engine.Windows.Components;
using CallaVia.Studio.Engine.Windows.Output;

namespace CallaVia.Studio.Engine;

public sealed partial class SceneGraphCaptureEngine : IAsyncDisposable
{
    /// <summary>
    /// Rollback in the finally block runs whenever pipelineStartedSuccessfully is not true when the
    /// method leaves. That includes the quiet early return taken when the engine is disposing,
    /// which this method never follows with a true flag.
    /// </summary>
    private async Task StartRecordingAsyncCore()
    {
        // Per-frame video emit for the driver-driven path. It returns false when a frame was not
        // submitted or encoded. It stays null on the portable path, and the driver-driven block
        // after Start refuses to continue without it.
        Func<Nv12FrameMetadata, bool>? recordingEmit = null;
        // Set only on the GPU renderer path. Later it decides whether a portable program driver is
        // attached under the lock and whether video sinks are registered with the compositor.
        bool driverDrivenOutput = false;

        try
        {
            if (_gpuRenderer != null)
            {
                pipeline = new OutputPipeline(_scene, config, _gpuRenderer);
                // A zero-copy callback takes precedence over readback. It is wrapped as a tracked
                // submission whose failures are routed to recordingTerminalGate.Observe.
                if (recordingZeroCopyCallback != null)
                {
                    recordingEmit = CreateTrackedGpuSubmissionCallback(
                        "recording GPU submission",
                        OutputSessionKind.Recording,
                        recordingZeroCopyCallback,
                        recordingTerminalGate.Observe,
                        null);
                    useZeroCopy = true;
                }
                // Without zero-copy, a transformed CPU readback must exist. Otherwise there is no
                // way to produce frames at the per-output size, for example a 1280x720 output from
                // a 1920x1080 canvas.
                if (!useZeroCopy)
                {
                    if (recordingTransformedReadback == null)
                        throw new InvalidOperationException(
                            $"Per-output разрешение {config.Width}x{config.Height} не получило ни shared GPU surface, ни transformed CPU-readback; canvas имеет размер {_width}x{_height}.");
                    // Snapshots the encoder into a local, so the lambda calls the encoder present
                    // now rather than whatever videoEncoder holds when a frame arrives.
                    var encoderRef = videoEncoder;
                    int cpuReadbackFailures = 0;
                    var readbackFailureTracker = new Nv12ReadbackFailureTracker(
                        $"recording #{recordingOutputId} CPU readback");
                    // The readback emit simply forwards the NV12 frame to the encoder. Each
                    // rejected frame bumps the local failure counter and is reported to the sink
                    // as false.
                    recordingEmit = metadata =>
                    {
                        if (encoderRef!.TryEncodeNv12Frame(metadata, out _))
                            return true;
                        cpuReadbackFailures++;
                        return false;
                    };
                }
                // Both GPU branches end here, so the pipeline does not drive video itself. Frames
                // arrive through the sink registered in the driver-driven block after Start.
                pipeline.MarkVideoDriverDriven();
                driverDrivenOutput = true;
            }
            else
            {
                // Portable path: the pipeline renders through the compositor backend factory and
                // scales output with the effective scale filter.
                pipeline = new OutputPipeline(_scene, config, _compositorBackendFactory);
                pipeline.ConfigurePortableOutputScale(effectiveSettings.ScaleFilter);
            }
            // The instance takes the elapsed stopwatch, startup metrics, terminal gate and shared
            // output lease. This lets rollback and later stop logic reach all of them through the
            // instance alone.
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
            // Attaching the artifact path lease is a hard precondition. A missing lease throws
            // here, before anything is published.
            recordingInstance.AttachRecordingArtifactPathLease(
                recordingArtifactPathLease ?? throw new InvalidOperationException(
                    "Recording artifact path lease was not acquired."));
            // Clearing the pending holders after the transfer leaves each lease with exactly one
            // owner, the instance, so it cannot be released through both paths.
            recordingArtifactPathLease = null;
            recordingSharedOutputLease = null;
            // From here the pipeline owns the video encoder, and the flag records that handover.
            pipeline.SetVideoEncoder(videoEncoder!);
            videoEncoderOwnedByPipeline = true;
            // Null track slots are skipped but keep their index, so encoder i stays bound to audio
            // track i. Each attached encoder leaves the awaiting-ownership set so it is not
            // released separately.
            for (int i = 0; i < trackEncoders.Length; i++)
            {
                if (trackEncoders[i] == null)
                    continue;
                pipeline.SetAudioEncoder(i, trackEncoders[i]);
                audioEncodersAwaitingPipelineOwnership.Remove(trackEncoders[i]!);
            }
            // Restarts the phase timer so the audio acquisition and publish phases are timed from
            // here.
            phaseStopwatch.Restart();

            // Audio scene items are acquired only when there is at least one audio track.
            // requireWholeSuccess asks for all of them rather than a partial set.
            if (audioTrackCount > 0)
                recordingInstance.AcquiredAudioItems = AcquireAudioSceneItems(
                    mixerAudioTrackCount,
                    requireWholeSuccess: true);

            // The mixer's master sync offset, converted to nanoseconds, becomes the audio PTS
            // offset. Without a mixer service it is 0, which leaves timestamps untouched.
            var recordingAudioPtsOffsetNs = _audioMixerService != null
                ? CallaVia.Studio.Recording.AudioSyncOffsetConverter
                    .ToNanoseconds(_audioMixerService.MasterSyncOffsetSeconds)
                : 0L;
            // Audio is driver-driven only when the compositor exposes a mix driver and there is at
            // least one track. With zero tracks the pipeline's own audio settings apply.
            bool driverDrivenAudio = _compositorService?.AudioMixDriver != null
                && audioTrackCount > 0;
            IPairedVideoStartTimestampSource? separateAudioAlignmentEncoder = null;
            // Separate WAV output is validated before publishing, so a rejected request never
            // becomes visible. It needs the shared mix driver and a track-0 encoder that can
            // report the first video start timestamp.
            if (separateProgramAudioRequested)
            {
                if (!driverDrivenAudio)
                    throw new NotSupportedException(
                        "Separate track WAV files require the shared SceneAudioMixDriver so every source is consumed exactly once.");
                separateAudioAlignmentEncoder = trackEncoders[0] as IPairedVideoStartTimestampSource
                    ?? throw new NotSupportedException(
                        "Separate track WAV files require a paired video-start timestamp contract.");
            }
            // With driver-driven audio, the offset is applied by the audio sinks built below.
            // Otherwise it goes on the pipeline, and only when non-zero.
            if (driverDrivenAudio)
                pipeline.MarkAudioDriverDriven();
            else if (recordingAudioPtsOffsetNs != 0)
                pipeline.AudioPtsOffsetNs = recordingAudioPtsOffsetNs;

            bool engineDisposing;
            // The disposing check, cancellation check and publication all happen inside one lock.
            // A start racing with engine disposal or GPU recovery is therefore either fully added
            // or not added at all.
            lock (_pipelineLock)
            {
                engineDisposing = _engineDisposeRequested || _gpuRecoveryAdmission != null;
                if (!engineDisposing)
                {
                    // Cancellation is checked inside the lock, so a cancelled start throws before
                    // the instance is added to the output set.
                    cancellationToken.ThrowIfCancellationRequested();

                    // Only the portable path needs the shared portable program driver, because the
                    // GPU path is fed by driver-registered sinks.
                    if (!driverDrivenOutput)
                        pipeline.AttachPortableProgramDriver(GetOrCreatePortableProgramDriver());

                    WireAnimationStore(pipeline);
                    AddOutputInstanceLocked(recordingInstance);
                }
            }

            // Rejected publication returns without an exception. The finally block still rolls
            // back the pipeline, encoders and leases already moved into the instance.
            if (engineDisposing)
            {
                DiagnosticsLogger.Warn("SceneGraphCaptureEngine",
                    "StartRecordingAsync: publish отклонён (движок disposing) — старт откатывается.");
                return;
            }

            // The output id exists only after publication, so metrics, admission and sink names
            // use it from here on.
            recordingOutputId = recordingInstance.Id;
            AttachOutputRuntimeMetrics(recordingInstance!, videoEncoder);
            recordingInstance.RuntimeMetricsSession!.PublishVideoFormat(
                config.Width, config.Height, config.Fps, 1);

            // Publishes the start admission with the terminal gate and id, so failures observed
            // from now on belong to this recording.
            RecordingOutputStartAdmission.Publish(
                admission, recordingTerminalGate, recordingOutputId);

            // A single failure delegate is shared by the pipeline, the WAV sink and the audio
            // sinks. Each of them reports into the same terminal gate.
            var recordFailure = new Action<Exception>(recordingTerminalGate.Observe);
            pipeline.SetTerminalFailureRoute(recordFailure);
            RecordingTrackWaveSink? recordingTrackWavSink = null;
            if (separateProgramAudioRequested)
            {
                // The alignment encoder was validated before publishing. This guard only covers
                // that value having been lost in between.
                var alignmentEncoder = separateAudioAlignmentEncoder
                    ?? throw new InvalidOperationException(
                        "Separate track audio alignment encoder was not retained.");
                // The first video start timestamp is read through a lambda each time the sink asks
                // for it, not captured now, so the sink can align WAV audio to video that has not
                // started yet.
                recordingTrackWavSink = new RecordingTrackWaveSink(
                    outputPath,
                    audioTrackCount,
                    48_000,
                    2,
                    960,
                    recordingAudioPtsOffsetNs,
                    () => alignmentEncoder.GetFirstVideoStartTimestampNs(),
                    recordFailure,
                    audioOutputSelection);
                recordingInstance.AttachSeparateAudioSink(recordingTrackWavSink);
            }

            if (driverDrivenAudio)
            {
                // When an output bus is selected, only the track-0 encoder receives the program
                // mix. Otherwise every track encoder gets its own track. In both cases encoded
                // frames are reported to pipeline.MarkEncodedAudioFrame.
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
                // The program summary sink wraps the encoder sink under a per-recording name, so
                // the registered audio path also produces a program summary.
                var recordingProgramSummary = new ProgramSummarySink(
                    recordingAudioSink,
                    $"rec-audio#{recordingOutputId}", 48_000, 2,
                    audioOutputSelection);
                var recordingAudioRegistration = new AudioSinkRegistration(
                    recordingProgramSummary,
                    "rec-audio",
                    recordingInstance.MediaAdmission!,
                    recordingInstance.RuntimeMetricsSession);
                // Order matters: the encoder registration is index 0 and the WAV registration
                // index 1. The leases returned below are read at those same indices.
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
                // A null compositor or mix driver is excluded here, because driverDrivenAudio was
                // only true when the mix driver existed.
                var recordingAudioLeases = _compositorService!.AudioMixDriver!
                    .RegisterAudioSinks(audioRegistrations);
                recordingInstance.AudioSinkLease = recordingAudioLeases[0];
                recordingInstance.ProgramSummary = recordingProgramSummary;
                if (recordingTrackWavSink != null)
                    recordingInstance.SeparateAudioSinkLease = recordingAudioLeases[1];
                // This increment is balanced by DecrementAudioOutputSinkCount, and
                // EnsureSpectrumTap by ReleaseSpectrumTapIfIdle, in the rollback for the audio
                // lease.
                Interlocked.Increment(ref _audioOutputSinkCount);
                EnsureSpectrumTap();

                // Waiting on the selected bus can throw, including on cancellation. The leases are
                // already on the instance, so rollback stops them.
                if (audioOutputSelection != null)
                {
                    await WaitForSelectedAudioBusReadinessAsync(
                        recordingAudioLeases,
                        cancellationToken).ConfigureAwait(false);
                }

                // The level tap is owned by the instance from here. Rollback returns it through
                // ReleaseOutputInstanceAudioLevelTapOwnershipAsync.
                recordingInstance.AcquiredAudioLevelTap =
                    await AcquireAudioLevelTapAsync().ConfigureAwait(false);
            }

            // Two frames are rendered before Start on the GPU path. Any exception from these
            // renders is swallowed, so start continues.
            if (_gpuRenderer != null)
            {
                phaseStopwatch.Restart();
                try
                {
                    _gpuRenderer.RenderFrame();
                    _gpuRenderer.RenderFrame();
                }
                catch (Exception)
                {
                }
            }

            phaseStopwatch.Restart();

            // The pipeline starts before the GPU preparation is released and before the path and
            // timers are set.
            pipeline.Start();
            // The preparation is taken out of its holder before disposal, so it is disposed once
            // even if disposal throws.
            if (recordingGpuPreparation != null)
            {
                var preparation = recordingGpuPreparation;
                recordingGpuPreparation = null;
                await preparation.DisposeAsync().ConfigureAwait(false);
            }

            // Путь записи фиксируется только после успешного предзапуска:
            // отказавший старт не оставляет ложный Path.
            recordingInstance.Path = outputPath;
            // Elapsed time and duration metrics start only after the pipeline is running and the
            // path is fixed.
            recordingElapsed.Restart();
            startupMetrics.MarkDurationStarted(MonotonicClock.NowNs);

            if (driverDrivenOutput)
            {
                if (recordingEmit == null)
                    throw new InvalidOperationException(
                        "Driver-driven recording requires an emit callback (zero-copy or CPU-readback)");

                var recordingPipeline = pipeline;
                // A shared-encoder session needs the D3D11 factory to expose the committed D3D11
                // sink for this encoder. Any other factory or sink type aborts start.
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
                    // One tracker per session checks submitted frames. Failed submissions, and any
                    // failure the tracker reports, go to the terminal gate. Other results are
                    // ignored.
                    var submissionTracker = new GpuFrameSubmissionTracker(
                        "recording shared GPU submission");
                    recordingInstance.SharedSubmissionObserverLease =
                        committedSharedGpuSink.Subscribe((metadata, result) =>
                        {
                            switch (result)
                            {
                                case SharedGpuFrameSubmissionResult.Failed:
                                    recordingTerminalGate.Observe(new InvalidOperationException(
                                        "Shared recording surface submission failed"));
                                    break;
                                case SharedGpuFrameSubmissionResult.Submitted:
                                    var failure = submissionTracker.Observe(metadata);
                                    if (failure != null)
                                        recordingTerminalGate.Observe(failure);
                                    break;
                            }
                        });
                    // The observer is subscribed before the output is activated and the sink
                    // registered, so the first submitted frame is already observed.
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
                    // The synchronous program-frame sink is chosen only for CPU readback with an
                    // encoder that accepts program frames. Every other case uses the cadence sink
                    // with the emit callback.
                    if (!useZeroCopy
                        && recordingTransformedReadback != null
                        && videoEncoder is IProgramFrameNv12Encoder)
                    {
                        // One bounded program frame is copied into a slot the
                        // encoder consumes directly.
                        recordingGpuSink = new SynchronousProgramFrameGpuOutputSink(
                            fallbackBackpressureSlots: 0,
                            expectedFpsNumerator: config.Fps,
                            onFrame: (metadata, producedSpan) =>
                                videoEncoder.TryEncodeNv12Frame(
                                    metadata, producedSpan, out _),
                            gateClosed: () => _scene.PauseGate?.IsOpen == false && !videoEncoder.ForceKeyFrame,
                            onFailure: failure => recordingTerminalGate.Observe(failure),
                            onSyncFrame: recordingPipeline.MarkRecordedFrames);
                    }
                    else
                    {
                        // Cadence follows recordingFpsPlan's numerator and denominator. Failed
                        // emits are counted locally, while sink failures go to the terminal gate.
                        recordingGpuSink = new FrameCadenceGpuOutputSink(
                            fallbackBackpressureSlots: 0,
                            onFrame: metadata =>
                            {
                                if (!recordingEmit(metadata))
                                    recordingSubmitFailures++;
                            },
                            expectedFpsNumerator: recordingFpsPlan.CadenceNumerator,
                            expectedFpsDenominator: recordingFpsPlan.CadenceDenominator,
                            offsetReset: () => true,
                            gateClosed: () => _scene.PauseGate?.IsOpen == false && !videoEncoder!.ForceKeyFrame,
                            onFailure: failure => recordingTerminalGate.Observe(failure),
                            onReadback: null,
                            zeroCopy: useZeroCopy);
                    }
                    // With no compositor service the lease stays null, and rollback then has no
                    // video lease to stop.
                    recordingInstance.VideoSinkLease = _compositorService?
                        .RegisterVideoSink(
                            recordingGpuSink,
                            $"rec#{recordingInstance.Id}",
                            recordingInstance.MediaAdmission!,
                            recordingInstance.RuntimeMetricsSession);
                }
                // Sink readiness is timestamped before recordingRegistration is disposed. Rollback
                // disposes the registration too when start fails later.
                startupMetrics.MarkSinkReady(MonotonicClock.NowNs);
                recordingRegistration?.Dispose();
            }

            // Commits the running state and hands in callbacks that publish the single output
            // update and the full output snapshot.
            recordingInstance.CommitRunning(
                output => _external.PublishOutputUpdate(output),
                () => _external.Publish(SnapshotOutputs()));

            // Set after CommitRunning, so any earlier throw triggers rollback. The timer starts
            // that follow are not covered by it.
            pipelineStartedSuccessfully = true;
            EnsureMetricsTimerRunning();
            EnsurePropertySyncTimerRunning();
        }
        catch (Exception ex)
        {
            // Captured so rollback failures can be attached to the source exception. The bare
            // rethrow keeps the original stack.
            recordingStartFailure = ExceptionDispatchInfo.Capture(ex);
            throw;
        }
        finally
        {
            if (!pipelineStartedSuccessfully)
            {
                // The instance is unpublished first and its media admission stopped, so sinks stop
                // taking frames before their leases are detached.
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
                        // A stop bounded to 2 s adds the lease's drain task only when it reports
                        // Performed. If the stop throws, admission is closed and the drain is
                        // kept, so pipeline disposal still waits for it.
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
                        // Cleared in finally so the instance never keeps a lease that rollback has
                        // already handled.
                        recordingInstance.VideoSinkLease = null;
                    }
                }

                // The audio lease is stopped the same way as the video lease. Its finally also
                // undoes the sink count and spectrum tap taken when it was registered.
                if (recordingInstance?.AudioSinkLease is { } recordingAudioLease)
                {
                    try
                    {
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

                // The separate WAV lease drains like the others, under its own abort label.
                if (recordingInstance?.SeparateAudioSinkLease is { } recordingWavLease)
                {
                    try
                    {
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

                // A failing registration dispose is recorded, and when a start exception exists it
                // is attached to it as the renderer return failure.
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
                                // A failure returned by DisposeSharedOutputLease is rethrown with
                                // its original stack, so the catch below records it like any other
                                // rollback error.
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

                            // Audio item ownership is released even when the pipeline dispose
                            // above failed, because this runs in that block's finally.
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

                // Runs even when recordingInstance is null, so the separate audio rollback always
                // gets a chance at its own state.
                try { await RollbackSeparateAudioSinkAsync(recordingInstance).ConfigureAwait(false); }
                catch (Exception ex)
                {
                    (recordingAbortCleanupFailures ??= []).Add(ex);
                    if (recordingStartFailure != null)
                        AttachOutputRollbackFailure(recordingStartFailure.SourceException,
                            ex, "recording separate audio start");
                }

                // A single rollback failure is kept as it is, and two or more are wrapped in one
                // AggregateException. For example, a failed tap release plus a failed shared-lease
                // release yields an aggregate of two.
                Exception? rollbackFailure = recordingAbortCleanupFailures is { Count: > 0 }
                    ? recordingAbortCleanupFailures.Count == 1
                        ? recordingAbortCleanupFailures[0]
                        : new AggregateException(
                            "Recording start rollback failed.",
                            recordingAbortCleanupFailures)
                    : null;
                // Metrics complete with the start exception when rollback was clean, or with null
                // after the early return. A failed rollback marks them failed instead.
                if (rollbackFailure == null)
                {
                    CompleteOutputRuntimeMetrics(
                        recordingInstance, recordingStartFailure?.SourceException);
                }
                else
                {
                    FailOutputRuntimeMetrics(recordingInstance, rollbackFailure);
                }

                // A rollback failure is thrown only when there is no start failure. Otherwise the
                // start exception propagates from the catch with the rollback errors attached.
                if (rollbackFailure != null && recordingStartFailure == null)
                    ExceptionDispatchInfo.Capture(rollbackFailure).Throw();
            }
        }
    }
}
