/*
 * Wires streaming and NDI outputs into the compositor's GPU render path and tears them down again.
 * For streaming, PrepareStreamingZeroCopy decides whether the hardware-frame path applies and sets
 * up the zero-copy callback and lease. StartStreamingPipelineAndRegisterSink then starts the
 * pipeline and attaches either a shared-encoder observer or a cadence sink to the compositor.
 * StopAndTrackOutputAsync reverses this in a fixed order (stop, dispose the pipeline, release the
 * shared lease, dispose the registration), folding every failure into one rethrown exception. The
 * nested scope classes hold the state that NDI sender creation, failure reporting and readback
 * share across callbacks.
 */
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
    /// <summary>
    /// Runs the work inside a registration of the compositor's output pipeline, passing true as the
    /// third argument as the zero-copy setup below also does.
    /// </summary>
    private static void ExecuteOutputWiring(SceneCompositorService compositor, Action work)
    {
        ExternalRendererRegistration.Execute(compositor.RegisterOutputPipeline(), work, true);
    }

    /// <summary>
    /// An encoder with start publication decides when the running state becomes visible; any other
    /// encoder publishes right away.
    /// </summary>
    private static void PublishStreamingRunning(IVideoEncoder videoEncoder, Action publishGraphRunning)
    {
        if (videoEncoder is IOutputStartPublication publication)
        {
            // Returns right after committing, so the running state is never published a second
            // time by the fallback call below.
            publication.CommitRunning(publishGraphRunning);
            return;
        }
        publishGraphRunning();
    }

    /// <summary>
    /// Decides whether the stream takes the GPU zero-copy path and, when it does, sets up the
    /// zero-copy submission; the callback and lease are handed out before any capability failure
    /// so the caller's cleanup owns them.
    /// </summary>
    private bool PrepareStreamingZeroCopy(
        AvcodecStreamingEncoder? gpuEncoder,
        IVideoEncoder videoEncoder,
        OutputVideoTransform videoTransform,
        CompositorConfig config,
        out Func<Nv12FrameMetadata, GpuFrameSubmissionResult>? zeroCopyCallback,
        out IDisposable? sharedOutputLease)
    {
        // Both outputs start null, so the false return (no GPU encoder, or one not using hardware
        // frames) hands the caller nothing to clean up.
        zeroCopyCallback = null;
        sharedOutputLease = null;
        // A render driver that has already failed surfaces here, before any zero-copy setup is
        // attempted.
        _compositorService?.ThrowIfRenderDriverFailed();
        if (gpuEncoder is null || !gpuEncoder.InnerOutput.IsUsingHwFrames)
            return false;

        // Locals are needed because C# lambdas cannot capture out parameters; the finally block
        // copies them out afterwards.
        Func<Nv12FrameMetadata, GpuFrameSubmissionResult>? callback = null;
        IDisposable? lease = null;
        try
        {
            ExternalRendererRegistration.Execute(
                _compositorService?.RegisterOutputPipeline(),
                () =>
                {
                    var succeeded = false;
                    Exception? setupFailure = null;
                    try
                    {
                        // Short-circuiting means TrySetupStreamingZeroCopy is only called when
                        // both factory and renderer exist, and success also requires a non-null
                        // callback.
                        succeeded = _rendererFactory is not null
                                    && _gpuRenderer is not null
                                    && _rendererFactory.TrySetupStreamingZeroCopy(
                                        _gpuRenderer, videoEncoder, videoTransform, out callback, out lease)
                                    && callback is not null;
                    }
                    catch (GpuOutputCapabilityException)
                    {
                        // Capability exceptions propagate unchanged; any other exception is logged
                        // and kept so RequireStreamingZeroCopySurface receives it with the success
                        // flag and the configured size and rate.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        setupFailure = ex;
                        DiagnosticsLogger.Warn("SceneGraphCaptureEngine", $"Streaming zero-copy setup failed: {ex.Message}");
                    }
                    RequireStreamingZeroCopySurface(succeeded, config.Width, config.Height, config.Fps, setupFailure);
                },
                true);
        }
        finally
        {
            // Out parameters alias the caller's variables, so these assignments are visible to the
            // caller even when the registered work throws.
            zeroCopyCallback = callback;
            sharedOutputLease = lease;
        }
        // Reached only when the registered setup returned without throwing.
        return true;
    }

    /// <summary>
    /// Starts a GPU-driven streaming pipeline, then feeds it: a shared encoder is observed through
    /// its production GPU sink, anything else gets a cadence sink over the zero-copy callback.
    /// </summary>
    private void StartStreamingPipelineAndRegisterSink(
        OutputInstance instance,
        AvcodecStreamingEncoder? gpuEncoder,
        IVideoEncoder videoEncoder,
        Func<Nv12FrameMetadata, GpuFrameSubmissionResult>? zeroCopyCallback,
        Action<Exception> terminalRoute,
        OutputFpsPlan.Result fpsPlan,
        int streamWidth,
        int streamHeight)
    {
        int outputId = instance.Id;
        // The pipeline is started before either path attaches its observer or sink.
        instance.Pipeline.Start();

        // The shared-encoder path subscribes to GPU sink results instead of registering a
        // cadence sink. It returns early, so the two paths never both run.
        if (gpuEncoder?.InnerOutput.UsesSharedVideoEncoder ?? false)
        {
            // All three checks must pass: the factory is the D3D11 one, it exposes a sink for this
            // encoder, and that sink is the concrete shared type offering Subscribe; any miss
            // throws.
            if (_rendererFactory is not D3D11SceneRendererFactory factory
                || !factory.TryGetSharedVideoEncoderGpuSink(videoEncoder, out var sharedSink)
                || sharedSink is not D3D11SharedVideoEncoderGpuSink sharedVideoSink)
                throw new InvalidOperationException("The prepared shared streaming session did not expose its production GPU sink.");

            var submissionTracker = new GpuFrameSubmissionTracker($"streaming #{outputId} shared GPU submission");
            // Captured by the local function, so the count persists across every submission result
            // for this output.
            var sharedSubmitFailures = 0;
            void OnSharedSubmission(Nv12FrameMetadata frame, SharedGpuFrameSubmissionResult result)
            {
                MetricsExporter.ReportGpuFrameSubmission(OutputSessionKind.Stream, result.Admission.Status);
                var admission = result.Admission;
                ReportSharedProgramGpuSubmission(instance.RuntimeMetricsSession, in frame, in admission, result.CurrentFrameQueued);

                // A non-null result from the tracker is the terminal exception for this output and
                // goes to the caller's terminal route.
                var terminal = submissionTracker.Observe(result.Admission, frame);
                if (terminal is not null)
                    terminalRoute(terminal);

                if (result.Admission.Status == GpuFrameSubmissionStatus.Rejected)
                {
                    var failures = ++sharedSubmitFailures;
                    // Throttles logging: rejections 1, 2 and 3 are logged, then only every 120th
                    // (120, 240, ...).
                    if (failures <= 3 || failures % 120 == 0)
                        DiagnosticsLogger.Warn("SceneGraphCaptureEngine",
                            $"Streaming zero-copy backpressure #{failures}: generation={frame.Generation}");
                }
            }

            // The observer is subscribed and its lease stored on the instance before the shared
            // output is activated, so no submission result comes in without being observed.
            instance.SharedSubmissionObserverLease = sharedVideoSink.Subscribe(OnSharedSubmission);
            // gpuEncoder is non-null here because the ?? false test only passes when it is.
            gpuEncoder!.InnerOutput.ActivateSharedGpuOutput();
            var compositorService = _compositorService
                ?? throw new InvalidOperationException("Shared streaming requires the compositor render driver.");
            // Stored on the instance so teardown can release the shared sink registration.
            instance.SharedVideoSinkLease = compositorService.RegisterSharedVideoSink(sharedSink);
            return;
        }

        // A separate counter for the cadence path, with the same throttling rule as the shared
        // path.
        var submitFailures = 0;
        var trackedStreamEmit = CreateTrackedGpuSubmissionCallback(
            $"streaming #{outputId} GPU submission",
            OutputSessionKind.Stream,
            zeroCopyCallback!,
            terminalRoute,
            frame =>
            {
                var failures = ++submitFailures;
                if (failures <= 3 || failures % 120 == 0)
                    DiagnosticsLogger.Warn("SceneGraphCaptureEngine",
                        $"Streaming zero-copy backpressure #{failures}: generation={frame.Generation}");
            });
        // The cadence comes from the fps plan, so the output rate can differ from the compositor
        // rate. The size check lets the sink know whether the stream matches the scene. The bool
        // result of an emit is dropped: rejections already reach the backpressure log and the
        // terminal route.
        var sink = new FrameCadenceGpuOutputSink(
            1,
            frame => trackedStreamEmit(frame),
            fpsPlan.CadenceNumerator,
            fpsPlan.CadenceDenominator,
            StreamingSkipFrameGate,
            () => streamWidth == _width && streamHeight == _height,
            failure => terminalRoute(CreateNv12PipelineException($"streaming #{outputId}", failure)),
            null,
            true);
        // Through the null-conditional, the lease stays null when there is no compositor service.
        instance.VideoSinkLease = _compositorService?.RegisterVideoSink(
            sink,
            $"stream#{outputId}",
            instance.MediaAdmission,
            instance.RuntimeMetricsSession);
    }

    // Zero-copy streaming submits GPU surfaces, so its sink never asks for an NV12 readback.
    private static bool StreamingSkipFrameGate() => false;

    /// <summary>
    /// Each teardown step runs even if an earlier one failed; failures are combined and rethrown
    /// once at the end with their original stack trace.
    /// </summary>
    private async Task StopAndTrackOutputAsync(OutputInstance instance, ExternalRendererRegistration? registration)
    {
        Exception? failure = null;
        try
        {
            // A stop failure is only recorded, so disposal is still attempted.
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
            // Failures nest in order: stop failing with A and disposal with B gives
            // AggregateException(A, B); a later lease failure C gives
            // AggregateException(AggregateException(A, B), C).
            failure = failure is null ? exception : new AggregateException(failure, exception);

            // A pipeline that could not be disposed is recorded as the registration's retained
            // owner.
            if (registration is not null)
                registration.RetainedOwner = instance;

            try
            {
                // A failure while recording the recovery cleanup is folded into the same exception
                // rather than replacing it.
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
            // When disposal failed but there is no registration, the lease is still released,
            // since no registration is left to keep the instance.
            var leaseReleased = false;
            try
            {
                // DisposeSharedOutputLease returns its failure instead of throwing; rethrowing it
                // sends it through the catch below with its original stack trace.
                var sharedLeaseFailure = DisposeSharedOutputLease(instance, out leaseReleased);
                if (sharedLeaseFailure is not null)
                    ExceptionDispatchInfo.Capture(sharedLeaseFailure).Throw();
            }
            catch (Exception exception)
            {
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

            // The registration is released only after the shared lease has been fully released.
            if (leaseReleased)
            {
                try
                {
                    registration?.Dispose();
                }
                catch (Exception exception)
                {
                    // A registration disposal failure is combined like the others, so the caller
                    // still sees earlier failures.
                    failure = failure is null ? exception : new AggregateException(failure, exception);
                }
            }
        }

        if (failure is not null)
            ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>
    /// Carries the engine and the start operation so sender creation and failure reporting can
    /// reach them from callbacks.
    /// </summary>
    private sealed class NdiStartScope
    {
        public SceneGraphCaptureEngine engine;
        public NdiStartOperation operation;

        internal INdiOutputSender CreateSender()
        {
            // The sender is named after the configured source name, and its messages go to the
            // warning log.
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
            // Async sender failures are always scheduled as fatal, wrapping the original
            // exception.
            startScope.engine.ScheduleNdiPipelineFailure(
                startScope.operation,
                session,
                new Nv12PipelineFailure(
                    Nv12PipelineFailureKind.Fatal,
                    new InvalidOperationException("NDI async sender failed and its native buffer ownership is unknown.", ex)));
        }

        internal void ReportNv12Failure(Nv12PipelineFailure failure)
        {
            // NV12 pipeline failures are passed on with their own kind unchanged.
            startScope.engine.ScheduleNdiPipelineFailure(startScope.operation, session, failure);
        }
    }

    private sealed partial class NdiReadbackScope
    {
        public int w;

        public int h;

        public ISceneRenderer renderer;

        /// <summary>
        /// Filled by SetupReadback with the readback function returned by the renderer factory.
        /// </summary>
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
            // The scale kernel is resolved from the engine's scene size to the NDI size with
            // bicubic as the requested filter, and the output is SDR NV12 in BT.709 limited range.
            var outputTransform = OutputVideoTransform.Create(
                w, h,
                OutputResolutionPlan.ResolveScaleKernel(engine._width, engine._height, w, h, OutputScaleFilter.Bicubic),
                OutputScaleFilter.Bicubic,
                VideoSurfaceDescriptor.SdrNv12Bt709Limited,
                null);
            // Throws unless a factory exists, setup succeeds and the readback is non-null; the
            // readback lease is written straight into the session through the out argument.
            if (engine._rendererFactory is null
                || !engine._rendererFactory.TrySetupTransformedCpuReadback(renderer, outputTransform, out fixedReadback, out sessionScope.session.ReadbackLease)
                || fixedReadback is null)
                throw new InvalidOperationException("NDI requires an owned fixed-size GPU readback.");
        }

        internal void SendProgramSlot(nint ptr, OutputFrameSpan span, long slot)
        {
            // Every slot gets its own timestamp from the span, whether it sends or repeats.
            var timestampNs = span.TimestampNs(slot);
            // Only the first slot sends pixels; later slots repeat that frame. For a span whose
            // first slot is 10 and which covers slots 10 to 12, slot 10 sends the NV12 buffer
            // while slots 11 and 12 call RepeatProgramVideoFrame.
            if (slot == span.FirstSlot)
            {
                programSender.SendProgramVideoNv12(ptr, w, h, stride, fps, 1, timestampNs);
                return;
            }
            programSender.RepeatProgramVideoFrame(timestampNs);
        }
    }
}
