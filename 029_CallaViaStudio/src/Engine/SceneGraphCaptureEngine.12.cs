using System.Runtime.ExceptionServices;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Windows;
using CallaVia.Studio.Engine.Windows.Components;
using CallaVia.Studio.Engine.Windows.Output;
using CallaVia.Studio.Ndi;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Engine;

public sealed partial class SceneGraphCaptureEngine : IAsyncDisposable
{
    private static void ExecuteOutputWiring(SceneCompositorService compositor, Action work)
    {
        ExternalRendererRegistration.Execute(compositor.RegisterOutputPipeline(), work, true);
    }

    private sealed class StreamingEncoderScope
    {
        public SceneGraphCaptureEngine engine;
        public IVideoEncoder videoEncoder;

        internal void PublishRunning(Action publishGraphRunning)
        {
            // An encoder with start publication decides when the running state becomes visible.
            // Any other encoder publishes right away.
            if (videoEncoder is IOutputStartPublication publication)
            {
                publication.CommitRunning(publishGraphRunning);
                return;
            }
            publishGraphRunning();
        }
    }

    private sealed class StreamingInstanceScope
    {
        public OutputInstance? streamingInstance;
        public Func<Nv12FrameMetadata, GpuFrameSubmissionResult>? streamingZeroCopyCallback;
        public IDisposable? streamingSharedOutputLease;
        public int streamingOutputId;
        public StreamingEncoderScope encoderScope;

        internal void RouteTerminal(int outputId, Exception failure)
        {
            var instance = streamingInstance;
            // The terminal route must belong to the same output instance. If the id differs, the
            // output has been replaced, and reporting the failure against the new instance would
            // end the wrong session.
            if (instance is null || instance.Id != outputId)
                throw new InvalidOperationException($"Streaming terminal route lost its exact output instance for id {outputId}.");
            encoderScope.engine.ReportStreamingTerminal(instance, outputId, failure);
        }

        internal void PublishInstanceRunning()
        {
            encoderScope.engine.PublishOutputRunning(streamingInstance);
        }
    }

    private sealed class StreamingSetupScope
    {
        public bool useGpuStreaming;
        public AvcodecStreamingEncoder? sEncGpu;
        public OutputVideoTransform streamingVideoTransform;
        public CompositorConfig config;
        public IExternalCommitGatedVideoEncoder transactionalStreamingEncoder;
        public EncoderConfig encoderConfig;
        public Action streamingFinalCapabilityGate;
        public OutputPipeline pipeline;
        public OutputFpsPlan.Result streamingFpsPlan;
        public int streamWidth;
        public int streamHeight;
        public StreamingInstanceScope instanceScope;

        internal void PrepareZeroCopy()
        {
            instanceScope.encoderScope.engine._compositorService?.ThrowIfRenderDriverFailed();
            // Zero-copy is used only when the GPU encoder really runs on hardware frames.
            // Otherwise setup is skipped and the CPU path is used.
            useGpuStreaming = sEncGpu is not null && sEncGpu.InnerOutput.IsUsingHwFrames;
            if (!useGpuStreaming)
                return;

            ExternalRendererRegistration.Execute(
                instanceScope.encoderScope.engine._compositorService?.RegisterOutputPipeline(),
                SetupZeroCopy,
                true);
        }

        internal void SetupZeroCopy()
        {
            var engine = instanceScope.encoderScope.engine;
            var streamingZeroCopySucceeded = false;
            Exception? streamingZeroCopySetupFailure = null;
            try
            {
                // Success also requires a non-null callback. A factory that returns true but no
                // callback still counts as failed.
                streamingZeroCopySucceeded = engine._rendererFactory is not null
                                             && engine._gpuRenderer is not null
                                             && engine._rendererFactory.TrySetupStreamingZeroCopy(
                                                 engine._gpuRenderer, instanceScope.encoderScope.videoEncoder, streamingVideoTransform,
                                                 out instanceScope.streamingZeroCopyCallback,
                                                 out instanceScope.streamingSharedOutputLease)
                                             && instanceScope.streamingZeroCopyCallback is not null;
            }
            catch (GpuOutputCapabilityException)
            {
                throw;
            }
            catch (Exception ex)
            {
                streamingZeroCopySetupFailure = ex;
                DiagnosticsLogger.Warn("SceneGraphCaptureEngine", $"Streaming zero-copy setup failed: {ex.Message}");
            }
            RequireStreamingZeroCopySurface(
                streamingZeroCopySucceeded,
                config.Width,
                config.Height,
                config.Fps,
                streamingZeroCopySetupFailure);
        }

        internal async Task PrepareEncoderAsync()
        {
            var engine = instanceScope.encoderScope.engine;
            // A preparation registration is taken only when a GPU renderer exists. With no
            // renderer, preparation runs without one.
            var streamingPreparation = engine._gpuRenderer is not null
                ? engine._compositorService?.RegisterOutputPreparation()
                : null;
            await ExecuteNativeEncoderPreparationAsync(
                streamingPreparation,
                () => transactionalStreamingEncoder.InitializeWithExternalCommitGateAsync(
                    encoderConfig,
                    streamingFinalCapabilityGate)).ConfigureAwait(false);
        }

        internal void InitializeEncoder()
        {
            instanceScope.encoderScope.videoEncoder.Initialize(encoderConfig);
        }

        internal bool MatchesSceneSize()
        {
            return streamWidth == instanceScope.encoderScope.engine._width
                   && streamHeight == instanceScope.encoderScope.engine._height;
        }
    }

    private sealed class StreamingStartScope
    {
        public Action<Exception> streamingTerminalRoute;
        public StreamingSetupScope setup;

        internal void StartPipelineAndRegisterSink()
        {
            var instanceScope = setup.instanceScope;
            var engine = instanceScope.encoderScope.engine;
            // The pipeline is started before any sink is registered, so frames delivered to the
            // sink always have a running pipeline.
            setup.pipeline.Start();

            // The shared-encoder path subscribes to GPU sink results instead of registering a
            // cadence sink. Its method returns early, so the two paths never both run.
            if (setup.sEncGpu?.InnerOutput.UsesSharedVideoEncoder ?? false)
            {
                var sharedObserver = new SharedStreamingSubmissionObserver { start = this };
                if (engine._rendererFactory is not D3D11SceneRendererFactory factory
                    || !factory.TryGetSharedVideoEncoderGpuSink(instanceScope.encoderScope.videoEncoder, out var sharedSink)
                    || sharedSink is not D3D11SharedVideoEncoderGpuSink sharedVideoSink)
                    throw new InvalidOperationException("The prepared shared streaming session did not expose its production GPU sink.");

                sharedObserver.submissionTracker = new GpuFrameSubmissionTracker(
                    $"streaming #{instanceScope.streamingOutputId} shared GPU submission");
                sharedObserver.streamingSubmitFailures = 0;
                // The observer is subscribed and its lease stored on the instance before the
                // shared output is activated. This way no submission result comes in without being
                // observed.
                var observerLease = sharedVideoSink.Subscribe(sharedObserver.OnSharedSubmission);
                instanceScope.streamingInstance!.SharedSubmissionObserverLease = observerLease;
                setup.sEncGpu!.InnerOutput.ActivateSharedGpuOutput();
                var compositorService = engine._compositorService
                    ?? throw new InvalidOperationException("Shared streaming requires the compositor render driver.");
                instanceScope.streamingInstance.SharedVideoSinkLease = compositorService.RegisterSharedVideoSink(sharedSink);
                return;
            }

            var callbacks = new StreamingSubmissionCallbacks { streamingSubmitFailures = 0 };
            callbacks.trackedStreamEmit = CreateTrackedGpuSubmissionCallback(
                $"streaming #{instanceScope.streamingOutputId} GPU submission",
                OutputSessionKind.Stream,
                instanceScope.streamingZeroCopyCallback,
                streamingTerminalRoute,
                callbacks.OnBackpressure);
            // The cadence numerator and denominator come from the fps plan, so the output rate can
            // differ from the compositor rate. MatchesSceneSize lets the sink check that the
            // stream size matches the scene.
            var sink = new FrameCadenceGpuOutputSink(
                1,
                callbacks.Emit,
                setup.streamingFpsPlan.CadenceNumerator,
                setup.streamingFpsPlan.CadenceDenominator,
                StreamingSkipFrameGate,
                setup.MatchesSceneSize,
                RoutePipelineFailure,
                null,
                true);
            instanceScope.streamingInstance!.VideoSinkLease = engine._compositorService?.RegisterVideoSink(
                sink,
                $"stream#{instanceScope.streamingInstance.Id}",
                instanceScope.streamingInstance.MediaAdmission,
                instanceScope.streamingInstance.RuntimeMetricsSession);
        }

        internal void RoutePipelineFailure(Nv12PipelineFailure failure)
        {
            streamingTerminalRoute(CreateNv12PipelineException(
                $"streaming #{setup.instanceScope.streamingOutputId}", failure));
        }
    }

    private sealed class SharedStreamingSubmissionObserver
    {
        public GpuFrameSubmissionTracker submissionTracker;
        public int streamingSubmitFailures;
        public StreamingStartScope start;

        internal void OnSharedSubmission(Nv12FrameMetadata frame, SharedGpuFrameSubmissionResult result)
        {
            MetricsExporter.ReportGpuFrameSubmission(OutputSessionKind.Stream, result.Admission.Status);
            var admission = result.Admission;
            ReportSharedProgramGpuSubmission(
                start.setup.instanceScope.streamingInstance!.RuntimeMetricsSession,
                in frame,
                in admission,
                result.CurrentFrameQueued);

            var terminal = submissionTracker.Observe(result.Admission, frame);
            if (terminal is not null)
                start.streamingTerminalRoute(terminal);

            // Only rejected admissions count toward the throttled backpressure log. Terminal
            // escalation is decided separately by the tracker above.
            if (result.Admission.Status == GpuFrameSubmissionStatus.Rejected)
            {
                var failures = ++streamingSubmitFailures;
                if (failures <= 3 || failures % 120 == 0)
                    DiagnosticsLogger.Warn(
                        "SceneGraphCaptureEngine",
                        $"Streaming zero-copy backpressure #{failures}: generation={frame.Generation}");
            }
        }
    }

    private sealed class StreamingSubmissionCallbacks
    {
        public int streamingSubmitFailures;
        public Func<Nv12FrameMetadata, bool> trackedStreamEmit;

        internal void OnBackpressure(Nv12FrameMetadata frame)
        {
            var failures = ++streamingSubmitFailures;
            if (failures <= 3 || failures % 120 == 0)
                DiagnosticsLogger.Warn(
                    "SceneGraphCaptureEngine",
                    $"Streaming zero-copy backpressure #{failures}: generation={frame.Generation}");
        }

        internal void Emit(Nv12FrameMetadata frame)
        {
            // The bool result is dropped. Rejections are already handled by the tracked callback
            // through OnBackpressure and the terminal route.
            trackedStreamEmit(frame);
        }
    }

    /// <summary>
    /// Tears down an output in a fixed order: stop the pipeline, dispose it, release the shared GPU
    /// lease, then dispose the registration. Each step runs only if the one before it fully
    /// succeeded, and all failures are rethrown together at the end.
    /// </summary>
    private async Task StopAndTrackOutputAsync(OutputInstance instance, ExternalRendererRegistration? registration)
    {
        Exception? failure = null;
        // A stop failure is caught and kept, so disposal and lease release are still tried. It is
        // rethrown only at the end.
        try
        {
            await instance.Pipeline.StopAsync().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            failure = exception;
        }

        var pipelineDisposed = false;
        try
        {
            DisposeTrackedOutputPipeline(instance);
            pipelineDisposed = true;
        }
        catch (Exception exception)
        {
            // Failures build up instead of replacing each other. For example, a stop failure plus
            // a dispose failure becomes AggregateException(stop, dispose), and a later cleanup
            // failure wraps that again.
            failure = failure is null ? exception : new AggregateException(failure, exception);

            if (registration is not null)
                registration.RetainedOwner = instance;

            try
            {
                RecordGpuRecoveryCleanupFailure(failure, instance);
            }
            catch (Exception cleanupException)
            {
                failure = new AggregateException(failure, cleanupException);
            }
        }

        // The pipeline owns renderer/resource activity used by capability adapters. Only release the
        // transaction-lifetime lease after that pipeline has been fully disposed.
        if (pipelineDisposed || registration is null)
        {
            var leaseReleased = false;
            try
            {
                // A failure to release the lease comes back as a value rather than a throw. It is
                // rethrown here so it goes through the same catch as a thrown one, and the
                // original stack is kept.
                var sharedLeaseFailure = DisposeSharedOutputLease(instance, out leaseReleased);
                if (sharedLeaseFailure is not null)
                    ExceptionDispatchInfo.Capture(sharedLeaseFailure).Throw();
            }
            catch (Exception exception)
            {
                failure = failure is null ? exception : new AggregateException(failure, exception);

                // If the lease could not be released, the registration keeps the instance as owner
                // so the lease is not orphaned. The registration is then left alive, because
                // leaseReleased stays false.
                if (registration is not null)
                    registration.RetainedOwner = instance;

                try
                {
                    RecordGpuRecoveryCleanupFailure(failure, instance);
                }
                catch (Exception cleanupException)
                {
                    failure = new AggregateException(failure, cleanupException);
                }
            }

            // The registration is released only after the shared lease has been fully released.
            if (leaseReleased)
            {
                try
                {
                    registration?.Dispose();
                }
                catch (Exception exception)
                {
                    failure = failure is null ? exception : new AggregateException(failure, exception);
                }
            }
        }

        // One combined failure is raised only after every teardown step has been tried.
        if (failure is not null)
            ExceptionDispatchInfo.Capture(failure).Throw();
    }

    private sealed class NdiStartScope
    {
        public SceneGraphCaptureEngine engine;
        public NdiStartOperation operation;

        internal INdiOutputSender CreateSender()
        {
            return engine._ndiSenderFactory.Create(operation.Config.SourceName, msg =>
            {
                DiagnosticsLogger.Warn("NdiSender", msg);
            });
        }
    }

    private sealed class NdiSessionScope
    {
        public NdiOutputSession session;
        public NdiStartScope startScope;

        internal void ReportAsyncFailure(Exception ex)
        {
            // After an async sender failure, native buffer ownership is unknown, so the failure is
            // always raised as Fatal.
            startScope.engine.ScheduleNdiPipelineFailure(
                startScope.operation,
                session,
                new Nv12PipelineFailure(
                    Nv12PipelineFailureKind.Fatal,
                    new InvalidOperationException("NDI async sender failed and its native buffer ownership is unknown.", ex)));
        }

        internal void ReportNv12Failure(Nv12PipelineFailure failure)
        {
            startScope.engine.ScheduleNdiPipelineFailure(startScope.operation, session, failure);
        }
    }

    private sealed partial class NdiReadbackScope
    {
        public int w;

        public int h;

        public ISceneRenderer renderer;

        public Func<Nv12FrameMetadata, Nv12ReadbackResult>? fixedReadback;

        public INdiProgramOutputSender programSender;

        public int stride;

        public int fps;

        public Nv12ReadbackFailureTracker readbackFailureTracker;

        public OutputRuntimeMetricsSession runtimeMetrics;

        public long ndiFailures;

        public Exception ndiReadbackException;

        public OutputFramePump pump;

        public NdiSessionScope sessionScope;

        internal void SetupReadback()
        {
            var engine = sessionScope.startScope.engine;
            var outputTransform = OutputVideoTransform.Create(
                w, h,
                OutputResolutionPlan.ResolveScaleKernel(engine._width, engine._height, w, h, OutputScaleFilter.Bicubic),
                OutputScaleFilter.Bicubic,
                VideoSurfaceDescriptor.SdrNv12Bt709Limited,
                null);
            // NDI needs a fixed-size transformed readback. If the factory is missing, setup is
            // refused, or no readback function is produced, the NDI start fails.
            if (engine._rendererFactory is null
                || !engine._rendererFactory.TrySetupTransformedCpuReadback(renderer, outputTransform, out fixedReadback, out sessionScope.session.ReadbackLease)
                || fixedReadback is null)
                throw new InvalidOperationException("NDI requires an owned fixed-size GPU readback.");
        }

        internal void SendProgramSlot(nint ptr, OutputFrameSpan span, long slot)
        {
            var timestampNs = span.TimestampNs(slot);
            // Only the first slot of a span sends pixels. Later slots repeat that frame at their
            // own timestamps, so a span covering three slots sends one frame and two repeats.
            if (slot == span.FirstSlot)
            {
                programSender.SendProgramVideoNv12(ptr, w, h, stride, fps, 1, timestampNs);
                return;
            }
            programSender.RepeatProgramVideoFrame(timestampNs);
        }
    }
}
