/*
 * Starts one recording output and returns its engine id, or 0 when the engine refuses the start.
 * The audio selection is validated first and a start transaction is opened and linked to
 * cancellation. Then the code resolves the color, frame-rate and resolution plans, builds
 * per-track audio encoders, and picks a zero-copy GPU, readback or CPU frame path. Under the
 * output transition lock it installs the output instance, then opens, paces and starts the video
 * encoder and hands encoder ownership to the pipeline. An outer finally disposes what the pipeline
 * did not take, abandons the artifact path lease on failure, releases GPU preparation, completes
 * the transaction and settles the admission.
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
using CallaVia.Studio.Domain.Alice;
using CallaVia.Studio.Domain.Audio;
using CallaVia.Studio.Domain.Ndi;
using CallaVia.Studio.Domain.Overlays;
using CallaVia.Studio.Domain.Vtuber;
using CallaVia.Studio.Domain.Vtuber.Tracking;
using CallaVia.Studio.Domain.WebRtc;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Compositing;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.FFmpeg.Output;
using CallaVia.Studio.Engine.Rendering;
using CallaVia.Studio.Engine.Audio;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Rtmp;
using CallaVia.Studio.Engine.Transitions.Gpu;
using CallaVia.Studio.Engine.Vtuber;
using CallaVia.Studio.Engine.Windows;
using CallaVia.Studio.Engine.Windows.Output;
using CallaVia.Studio.Licensing;
using CallaVia.Studio.Mcp;
using CallaVia.Studio.Mcp.Tools;
using CallaVia.Studio.Ndi;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.Alice;
using CallaVia.Studio.Services.Alice.Actions;
using CallaVia.Studio.Services.Ai;
using CallaVia.Studio.Services.WebRtc;

namespace CallaVia.Studio.Engine;

// The later release's recording start, as SceneGraphCaptureEngine.RecordingStart.cs held it in the first commit
// (transactional recording audio, the combined audio encoder, TryRegisterSceneOutputResource, the
// callback slice ...). It names members that exist nowhere; the built start in RecordingStart.cs joins RecordingStartGate,
// RecordingStartBody and OutputWiring instead. Kept out of the build.
public sealed partial class SceneGraphCaptureEngine : IAsyncDisposable
{
    /// <summary>
    /// Returns the installed instance id when the pipeline start completes and 0 when the start
    /// transaction is refused; validation, cancellation and startup faults leave as exceptions.
    /// Once past the validation and transaction steps, every exit runs the outer finally, which
    /// settles the admission through CompleteStart or CompleteAbortCleanup.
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
        // A caller that passes no metrics still gets an object stamped with the output path and
        // the current monotonic time, so the later Mark calls and RetainUnattachedRecordingFailure
        // always have a target.
        startupMetrics ??= new RecordingStartupMetrics(outputPath, MonotonicClock.NowNs);
        // Per-call recorder settings replace the engine-wide _settings for this start only;
        // everything below reads effectiveSettings.
        var effectiveSettings = recorderSettings ?? _settings;
        var audioOutputSelection = effectiveSettings.AudioOutputSelection;
        try
        {
            // The audio selection is checked against the scene's current routing before any
            // encoder, lease or transaction exists.
            ValidateAudioOutputSelectionForAdmission(audioOutputSelection, _scene.AudioRouting);
        }
        catch
        {
            // Nothing has been allocated yet, so the abort counts as fully cleaned up. The
            // validation exception is rethrown unchanged.
            admission?.CompleteAbortCleanup(abortSucceeded: true);
            throw;
        }
        var separateProgramAudio = effectiveSettings.SaveSeparateAudioTrack;
        var recordingElapsed = new Stopwatch();
        var recordingOutputId = 0;
        RecordingOutputInstance? recordingInstance = null;
        // Only the first routed failure is kept, because of ??= under
        // _recordingStartupFailureGate, and the output id the gate passes is ignored. The gate
        // itself sends failures that arrive before publication to its Yield event instead of this
        // action.
        var recordingTerminalGate = new OutputTerminalRouteGate((_, exception) =>
        {
            lock (_recordingStartupFailureGate)
            {
                _preStartRecordingFailure ??=
                    ExceptionDispatchInfo.Capture(exception);
            }
        });
        // When the video encoder can cancel its own start, its RequestStartCancellation is handed
        // to the transaction. Cancelling the transaction can then reach the encoder as well.
        var startTransaction = TryBeginStartTransaction(
            OutputKind.Recording,
            videoEncoder is IOutputStartCancellation startCancellation
                ? startCancellation.RequestStartCancellation
                : null);
        // A null transaction means the engine is shutting down. The call returns 0 instead of
        // throwing, after keeping the metrics as an unattached failure and settling the admission
        // as a clean abort.
        if (startTransaction is null)
        {
            DiagnosticsLogger.Warn(
                nameof(SceneGraphCaptureEngine),
                "StartRecordingAsync отклонён: движок disposing.");
            MetricsExporter.RetainUnattachedRecordingFailure(startupMetrics);
            admission?.CompleteAbortCleanup(abortSucceeded: true);
            return 0;
        }

        // UnsafeRegister skips capturing the ExecutionContext. The static lambda receives the
        // transaction as state, so no closure is allocated. The registration is disposed in the
        // last finally, after all other cleanup.
        var cancellationRegistration = cancellationToken.UnsafeRegister(static state =>
            ((OutputLifecycleTransaction)state!).RequestStartCancellation(), startTransaction);
        try
        {
            // These two flags drive the outer finally. videoEncoderOwnedByPipeline decides whether
            // the video encoder is disposed there. pipelineStartedSuccessfully decides the return
            // value, lease abandonment, projection restore and which admission outcome is
            // reported.
            var videoEncoderOwnedByPipeline = false;
            var pipelineStartedSuccessfully = false;
            var projectionWasRunning = false;
            // Holds the first exception that escapes the start body. It is passed to
            // ReleaseFailedEncoderPreparationAsync, and it stops a GPU recovery failure from
            // replacing the original exception.
            ExceptionDispatchInfo? preStartFailure = null;
            PortableProgramDriver.EncoderPreparationRegistration? recordingGpuPreparation = null;
            // Allocated only on the first cleanup failure. A null or empty list at the end,
            // together with a clean GPU release, reports the abort as fully cleaned up.
            List<Exception>? abortCleanupFailures = null;
            RecordingZeroCopyOutputCallback? recordingZeroCopyCallback = null;
            RecordingTransformedReadbackCallback? recordingTransformedReadback = null;
            Output.IOutputResourceLease? recordingSharedOutputLease = null;
            Exception? recordingZeroCopySetupFailure = null;
            // Every audio encoder in this list is disposed in the outer finally unless the list is
            // cleared when the pipeline takes ownership. A caller-supplied encoder is included, so
            // a failed start disposes it too.
            var audioEncodersAwaitingPipelineOwnership = new List<IAudioEncoder>();
            if (audioEncoder is not null) audioEncodersAwaitingPipelineOwnership.Add(audioEncoder);
            // The separate program-audio path is derived from the video path only when a separate
            // track is requested. The path lease may still replace it.
            var separateAudioOutputPath = separateProgramAudio
                ? CreateSeparateAudioOutputPath(outputPath)
                : null;
            RecordingArtifactPathLease? recordingArtifactPathLease = null;

            try
            {
                // Declared before the inner try so the capability-gate lambda captures the
                // variable. The lambda then reads the value assigned later, not the value at
                // capture time.
                var transactionalRecordingEncoder = default(IExternalCommitGatedVideoEncoder);
                try
                {
            // This is the last point where cancellation leaves without any lease or encoder having
            // been created by this method.
            cancellationToken.ThrowIfCancellationRequested();
            var recordingColorPlan = OutputColorPlan.Resolve(effectiveSettings.Hdr10Output);
            recordingColorPlan.ValidateCodec(effectiveSettings.Codec);
            // HDR recording needs all of the following: an AvcodecVideoEncoder, a D3D11 renderer
            // factory exposing a scene HDR10 output, and a scene SDR-white level equal to the
            // plan's. Any mismatch throws before the path lease is acquired.
            if (recordingColorPlan.IsHdr &&
                (videoEncoder is not AvcodecVideoEncoder ||
                 _rendererFactory is not D3D11SceneRendererFactory recordingHdrRenderer ||
                 recordingHdrRenderer.SceneHdr10Output is not { } recorderSceneHdr ||
                 recorderSceneHdr.SdrWhiteNits != recordingColorPlan.Hdr10Output.SdrWhiteNits))
                throw new NotSupportedException(
                    "HDR recording requires the matching F16 Program canvas " +
                    "and a P010 GPU encoder route.");

                    // The lease decides the final video and separate-audio paths. Both locals are
                    // overwritten with the leased paths, so the encoder config and the installed
                    // output use the leased names, not the requested ones.
                    recordingArtifactPathLease =
                        RecordingArtifactPathLease.Acquire(
                            outputPath,
                            separateAudioOutputPath);
                    outputPath = recordingArtifactPathLease.VideoPath;
                    separateAudioOutputPath =
                        recordingArtifactPathLease.SeparateAudioPath;
                    // Frame rates of zero or below fall back to 30, and the track count is clamped
                    // to 1..6 (0 gives 1, 8 gives 6). Width, height and AudioTrackCount are
                    // overwritten again below.
                    var config = new CompositorConfig
                    {
                        SceneSize = ResolveSceneSize(),
                        Width = _width,
                        Height = _height,
                        Fps = effectiveSettings.FrameRate > 0 ? effectiveSettings.FrameRate : 30,
                        AudioTrackCount = Math.Clamp(effectiveSettings.AudioTrackCount, 1, 6),
                        DropPolicy = DropPolicy.DropNew
                    };
                    // The requested rate is planned against a fixed 60 fps canvas. When WasCapped
                    // is set, the warning logs both values. In every case config.Fps takes the
                    // plan's EffectiveFps.
                    var recordingFpsPlan = OutputFpsPlan.Compute(
                        60,
                        config.Fps);
                    if (recordingFpsPlan.WasCapped)
                        DiagnosticsLogger.Warn(
                            nameof(SceneGraphCaptureEngine),
                            $"Запись: запрошенный fps {config.Fps} выше canvas 60 — ограничено до {recordingFpsPlan.EffectiveFps}.");
                    config.Fps = recordingFpsPlan.EffectiveFps;

                    // The GPU renderer core is made to exist before the resolution plan, which is
                    // computed on the assumption that recording uses the GPU scene.
                    EnsureGpuRendererCore();

                    // The plan can snap the requested per-output size to dimensions the NV12 path
                    // accepts; the warning reports the original and snapped sizes. The plan's
                    // VideoTransform and zero-copy flag are used by the render callbacks further
                    // down.
                    var recordingResolutionPlan = OutputResolutionPlan.Compute(
                        _width,
                        _height,
                        effectiveSettings.OutputWidth,
                        effectiveSettings.OutputHeight,
                        recordingUsesGpuScene: true,
                        effectiveSettings.ScaleFilter,
                        recordingColorPlan.Hdr10Output);
                    var recordingOutW = recordingResolutionPlan.Width;
                    var recordingOutH = recordingResolutionPlan.Height;
                    if (recordingResolutionPlan.Snapped)
                        DiagnosticsLogger.Warn(
                            nameof(SceneGraphCaptureEngine),
                            $"Запись: per-output разрешение {effectiveSettings.OutputWidth}x{effectiveSettings.OutputHeight} " +
                            $"нормализовано до NV12-safe {recordingOutW}x{recordingOutH}.");

                    config.Width = recordingOutW;
                    config.Height = recordingOutH;

                    // The encoder sees the snapped size and the capped frame rate. Its
                    // SourceColorPlan is filled in only after the color plan is finalized inside
                    // the renderer registration.
                    var encoderConfig = new EncoderConfig
                    {
                        Width = config.Width,
                        Height = config.Height,
                        Fps = config.Fps,
                        OutputPath = outputPath
                    };

                    // Without a mixer service the channel list is an empty array, so the Count
                    // checks in the capability gate read 0 instead of failing on null.
                    var activeAudioMixerChannels = _audioMixerService?.GetActiveAudioChannels()
                        ?? Array.Empty<IAudioChannel>();
                    var recordingAudioRequested =
                        _audioMixerService is not null ||
                        // An externally supplied encoder owns one container
                        // track.
                        audioEncoder is not null ||
                        separateProgramAudio ||
                        audioOutputSelection is not null;
                    // The track count comes from the active mixer channels and the configured
                    // count, and only counts as wanted when at least one audio source was
                    // requested above.
                    var audioTrackCount = ComputeAudioTrackCount(
                        activeAudioMixerChannels,
                        effectiveSettings.AudioTrackCount,
                        recordingAudioRequested);
                    // A per-output audio selection always records exactly one program track,
                    // whatever the mixer layout.
                    if (audioOutputSelection is not null)
                        // Per-output muxed audio is one program track.
                        audioTrackCount = 1;
                    // A caller's encoder is a single mux track, so asking for more than one track
                    // is rejected. The throw happens inside the try, so the finally still disposes
                    // that encoder, because it is already in the ownership list.
                    if (audioEncoder is not null)
                    {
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

                    // With a per-output selection, the mixer is fed 6 tracks while the file
                    // carries 1. For example, selection present gives audioTrackCount 1 and
                    // config.AudioTrackCount 6; without a selection both values are equal.
                    var mixerAudioTrackCount = audioOutputSelection is null
                        ? audioTrackCount
                        : 6;
                    config.AudioTrackCount = mixerAudioTrackCount;

                    // The array keeps at least one slot. When the track count is 0 and there is no
                    // caller encoder, the loop never runs, slot 0 stays null, and audioEncoder
                    // becomes null below.
                    var trackEncoders = new IAudioEncoder[Math.Max(1, audioTrackCount)];
                    if (audioEncoder is not null) trackEncoders[0] = audioEncoder;
                    if (audioEncoder is null)
                    {
                        for (var t = 0; t < audioTrackCount; t++)
                        {
                            var enc = new AvcodecAudioEncoder();
                            // Each new encoder joins the ownership list before EnableGlobalHeader
                            // and Initialize. An encoder whose Initialize throws is therefore
                            // still disposed in the finally.
                            audioEncodersAwaitingPipelineOwnership.Add(enc);
                            enc.EnableGlobalHeader();
                            enc.Initialize(CreateRecordingAudioEncoderConfig(effectiveSettings));
                            trackEncoders[t] = enc;
                        }

                        // The single-track encoder drives the encode loop.
                        var primaryAudioEncoder = audioTrackCount > 0 ? trackEncoders[0] : null;
                        {
                            // The audioEncoder parameter is replaced by the first track encoder,
                            // so later calls see the primary track encoder (or null) as the
                            // recording's audio encoder.
                            audioEncoder = primaryAudioEncoder;
                        }
                    }

            // Hands every track encoder in slot order to the video encoder's muxer before the
            // video encoder is opened.
            SceneGraphCaptureEngine.WireRecordingAudioEncodersToMuxer(
                        videoEncoder, trackEncoders);

                    // Only the Avcodec encoder is wired to the GPU pipeline. Its GPU preparation
                    // actions run through a compositor output-pipeline registration that waits for
                    // thread affinity, and its terminal failures are sent to the route gate's
                    // Observe.
                    if (videoEncoder is AvcodecVideoEncoder recordingVideoEncoder)
                    {
                        if (_gpuRenderer is not null &&
                            _compositorService is { } recordingCompositor)
                            recordingVideoEncoder.InnerOutput
                                .SetGpuPreparationScope(action =>
                                    ExternalRendererRegistration.Execute(
                                        recordingCompositor
                                            .RegisterOutputPipeline(),
                                        action,
                                        waitForAffinity: true));
                        // On a live D3D11 renderer the factory must accept this encoder with the
                        // plan's video transform. A refusal throws instead of continuing without
                        // the shared encoder registry.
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
                        recordingVideoEncoder.InnerOutput.EnableHwFrames();
                        recordingVideoEncoder.InnerOutput
                            .SetTerminalFailureHandler(
                                recordingTerminalGate.Observe);
                    }

                    // The previous projection state is saved before the standalone projection
                    // pipeline is stopped. The finally uses it to bring the preview back only when
                    // the start fails.
                    projectionWasRunning = _projecting;
                    await StopStandaloneProjectionPipelineAsync()
                        .ConfigureAwait(false);

                    // Built as a lambda so it runs after encoder preparation. It is invoked only
                    // for non-transactional encoders.
                    Action recordingFinalCapabilityGate = () =>
                    {
                        var transactionalRecordingAudio =
                            transactionalRecordingEncoder is not null
                            ? activeAudioMixerChannels
                            : Array.Empty<IAudioChannel>();
                        // The combined encoder path applies only with one track, at least one
                        // active mixer channel, and a combined mux request in the settings or
                        // selection.
                        var combinedRecordingAudioEncoder = audioTrackCount == 1 &&
                                                            activeAudioMixerChannels.Count > 0 &&
                                                            SceneGraphCaptureEngine
                                                                .IsCombinedAudioMuxRequested(
                                                                    effectiveSettings,
                                                                    audioOutputSelection);
                        // The mixer audio is required only when channels are active and neither a
                        // separate track nor the combined encoder carries them.
                        var mixerAudioRequired =
                            activeAudioMixerChannels.Count > 0 &&
                            !separateProgramAudio &&
                            !combinedRecordingAudioEncoder;
                        // Audio muxing support is demanded only when the audio policy requires it
                        // and the recording's audio source is not a project source owned outside
                        // the mixer. A missing or unknown project source, or one with MixerOwned
                        // disposition, keeps the demand.
                        if (ShouldRequireRecordingAudioCapability(
                                _audioMixerService,
                                separateProgramAudio,
                                transactionalRecordingAudio.Count,
                                effectiveSettings.AudioTrackCount,
                                RecordingAudioRequiredEarly: false,
                                recordingColorPlan.IsHdr,
                                mixerAudioRequired) &&
                            (!effectiveSettings.AudioSource.IsProject(out var ownerId) ||
                             !_scene.AudioSources.TryGetValue(ownerId, out var owner) ||
                             owner.Disposition == AudioSourceDisposition.MixerOwned))
                            RequireEncoderCapability(
                                nameof(IVideoEncoder.SupportsAudioMuxing),
                                audioEncoder,
                                videoEncoder.SupportsAudioMuxing);
                    };

                    var phaseStopwatch = Stopwatch.StartNew();

                    var transactionalStart = false;
                    transactionalRecordingEncoder = videoEncoder as IExternalCommitGatedVideoEncoder;
                    PooledInt32ImageProducer? recordingImageProducer = null;
                    // Three frame paths follow. A transactional encoder only sets the flag. A
                    // prepared encoder that wants GPU preparation registers with the portable
                    // program driver at the encoder size and color plan. Any other encoder gets a
                    // pooled CPU image producer.
                    if (transactionalRecordingEncoder is not null)
                    {
                        transactionalStart = true;
                    }
                    else if (videoEncoder is IPreparedProgramVideoEncoder preparedRecorder &&
                        preparedRecorder.WantsGpuPreparation)
                    {
                        // The registration is kept for the whole start: its generation is checked
                        // under the output transition lock, its pacing is configured later, and
                        // the finally releases it.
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
                        // CPU fallback: produce BGRA buffers per frame (e.g. no GPU adapter).
                        #pragma warning disable CS0618
                        recordingImageProducer = new PooledInt32ImageProducer(dirty =>
                            _compositorService!.BorrowForRender(dirty).Image);
                        #pragma warning restore CS0618
                        // The CPU producer initializes on the thread pool. The token can only keep
                        // the task from starting; it does not interrupt initialization once it is
                        // running.
                        await Task.Run(
                            () => recordingImageProducer!.InitializeOrThrowAsync(),
                            cancellationToken);
                    }
                    cancellationToken.ThrowIfCancellationRequested();

                    if (!transactionalStart)
                        recordingFinalCapabilityGate();

                    // The mixer's master volume is copied into the scene before rendering starts.
                    if (_audioMixerService is not null)
                        _scene.MasterVolume = _audioMixerService.MasterVolume;
                    phaseStopwatch.Restart();
                    EnsureGpuRendererCore();

                    var useZeroCopy = false;
                    // A renderer registration exists only when a GPU renderer is present. The
                    // whole remaining start runs inside ExecuteAsync with waitForAffinity, so
                    // renderer bindings are set on the registration's side.
                    var recordingRegistration = _gpuRenderer is not null
                        ? _compositorService?.RegisterOutputPipeline()
                        : null;
                    List<Task>? recordingAbortDrainTasks = null;
                    await ExternalRendererRegistration.ExecuteAsync(
                        recordingRegistration,
                        async () =>
                        {
                    // The content color space is fixed to the output's required space, and the GPU
                    // preparation is retargeted to the same plan. Both callbacks and the encoder
                    // config then agree on one plan.
                    recordingColorPlan = recordingColorPlan.WithContentColorSpace(
                        recordingColorPlan.RequiredOutputContentColorSpace);
                    recordingGpuPreparation?.UpdateTargetOutputPlan(recordingColorPlan);
                    // Zero-copy needs a GPU renderer and a resolution plan that allows zero-copy
                    // at runtime.
                    useZeroCopy = _gpuRenderer is not null &&
                                  recordingResolutionPlan.RuntimeCanUseZeroCopy;
                    Output.IOutputResourceLease? capturedOutputLease = null;
                    if (useZeroCopy)
                    {
                        if (videoEncoder is AvcodecVideoEncoder recordingArtifactEncoder)
                        {
                            if (!AvcodecVideoEncoder.TryRegisterSceneOutputResource(
                                    recordingInstance!.Id,
                                    out capturedOutputLease))
                                throw new OperationCanceledException();
                            cancellationToken.ThrowIfCancellationRequested();
                            // The zero-copy callback acquires an encoder slot under the final
                            // color plan and holds a commit on the artifact path lease for that
                            // frame. Finishing the slot applies the plan's video transform.
                            recordingZeroCopyCallback = capturedOutputLease
                                .CreateZeroCopyCallback(
                                    (device, output, resources) =>
                                        AvcodecVideoEncoder.AcquireProjectionOnlyGpuOutputSlotForInnerOutput(
                                            device,
                                            output,
                                            resources,
                                            recordingColorPlan,
                                            () => recordingArtifactPathLease!.HoldCommit(),
                                            recordingColorPlan.RequiredOutputContentColorSpace),
                                    (device, output, resource) =>
                                        AvcodecVideoEncoder
                                            .FinishCommittedProjectionOnlyGpuOutputSlotForInnerOutput(
                                                device,
                                                output,
                                                resource,
                                                recordingResolutionPlan.VideoTransform));
                            // The transformed readback callback works in three stages: acquire a
                            // readback slot, render it with the plan's transform, then finish the
                            // committed slot.
                            recordingTransformedReadback = capturedOutputLease
                                .CreateTransformedReadbackCallback(
                                    (device, output, resources) =>
                                        AvcodecVideoEncoder
                                            .AcquireProjectionOnlyTransformedReadbackSlotForInnerOutput(
                                                device,
                                                output,
                                                resources),
                                    (device, output, resource, bindings, snapshot, layout,
                                     destination) =>
                                        AvcodecVideoEncoder
                                            .RenderProjectionOnlyTransformedReadbackSlotForInnerOutput(
                                                device,
                                                output,
                                                resource,
                                                bindings,
                                                snapshot,
                                                layout,
                                                destination,
                                                recordingResolutionPlan.VideoTransform),
                                    (device, output, resource) =>
                                        AvcodecVideoEncoder
                                            .FinishCommittedProjectionOnlyTransformedReadbackSlotForInnerOutput(
                                                device,
                                                output,
                                                resource));
                            // The outer finally disposes this lease whenever the field is set.
                            recordingSharedOutputLease = capturedOutputLease;
                        }
                    }

                    // The content slice is taken from the renderer's latest frame identity at the
                    // encoder size. Only the readback fallback reads its Df11 ratio.
                    var callbackSlice = OutputColorPlan.GetContentSlice(
                        _gpuRenderer!.LatestFrameIdentity,
                        encoderConfig.Width,
                        encoderConfig.Height,
                        recordingColorPlan.RequiredOutputContentColorSpace,
                        recordingColorPlan);
                    // The zero-copy callback is chosen when useZeroCopy is set, otherwise the
                    // transformed readback, otherwise a plain readback. The plain readback's tone
                    // plan is the HDR10 plan for HDR. For SDR it is a linear readback plan only
                    // when the filter uses a linear carrier, the output size differs from the
                    // renderer size (for example 1920x1080 to 1280x720), and the D3D11 factory
                    // resolves one; otherwise null.
                    var callback = useZeroCopy
                        ? recordingZeroCopyCallback!
                        : recordingTransformedReadback != null
                        ? recordingTransformedReadback
                        : SceneRenderCallbackFactory.CreateReadbackCallback(
                            callbackSlice.Df11BaseNumerator,
                            callbackSlice.Df11BaseDenominator,
                            encoderConfig.Width,
                            encoderConfig.Height,
                            recordingResolutionPlan.AntiAliasingAllowed,
                            recordingColorPlan.RequiredOutputContentColorSpace,
                            recordingColorPlan.IsHdr
                                ? recordingColorPlan.Hdr10Output
                                : (OutputColorPlan.FilterUsesLinearCarrier(effectiveSettings.ScaleFilter) &&
                                   (encoderConfig.Width != _gpuRenderer.Width ||
                                    encoderConfig.Height != _gpuRenderer.Height) &&
                                   _rendererFactory is D3D11SceneRendererFactory recordingLinearRenderer &&
                                   OutputColorPlan.TryResolveLinearSdrReadback(
                                       recordingLinearRenderer.SceneHdr10Output,
                                       _gpuRenderer.RenderPipelinePath,
                                       out var linearReadbackPlan)
                                    ? linearReadbackPlan
                                    : null));

                    // The renderer gets the lease's slot acquirer (null without a lease), the
                    // chosen callback and the plan's transform.
                    _gpuRenderer!.SetZeroCopyOutput(
                        capturedOutputLease?.AcquireZeroCopySlot,
                        callback,
                        recordingResolutionPlan.VideoTransform);
                    // The portable output binding is finished before the reserved registration
                    // starts, so the registration never starts without its binding.
                    FinishPortableProgramOutputBinding(recordingGpuPreparation);
                    recordingRegistration?.StartReserved();
                    // The current delegate is copied first because callback is reassigned next.
                    // Without the copy, the wrapper would call itself instead of the scene
                    // callback.
                    var sceneRenderCallback = callback;
                    callback = generation =>
                    {
                        generation.RequireValidSequence(generation.Sequence);
                        return sceneRenderCallback(generation);
                    };

                    // The sink produces frames from the CPU producer when one exists, and
                    // otherwise from the GPU renderer at the encoder size with exact-sequence
                    // waiting. Audio stays off this sink, and terminal failures go to the same
                    // route gate.
                    var recordingSink = SilentProgramGeneration.CreateOutputSink(
                        () => callback(default),
                        produceImage: () => recordingImageProducer ?? _gpuRenderer
                            .ProduceFrameWithGeneration(
                                dirty: null,
                                sliceOwner: SilentProgramGeneration.Slice2d,
                                encoderConfig.Width,
                                encoderConfig.Height,
                                waitForExactSequence: true,
                                slicePurpose: CanvasPipelineOwner.BufferedOutput,
                                outputTransform: recordingResolutionPlan.VideoTransform,
                                outputColorPlan: recordingColorPlan)
                            .BoundImage,
                        audioEncoder: null,
                        encoderConfig: encoderConfig,
                        outputColorPlan: recordingColorPlan,
                        helper: _helper,
                        outputGeneration: _gpuRenderer.OutputGenerationCallbackSource!,
                        terminalSink: recordingTerminalGate);

                    _gpuRenderer!.RequestRender();

                    // The compositor recording is told to fail its start on an encoder fault. It
                    // treats the output producer as prepared only when no CPU producer was
                    // created.
                    _compositorService!.StartRecording(
                        outputWidth: encoderConfig.Width,
                        outputHeight: encoderConfig.Height,
                        fps: config.Fps,
                        videoEncoder: videoEncoder,
                        audioEncoder: audioEncoder,
                        startFailsOnEncoderFault: true,
                        gpuRenderer: false,
                        surface: _videoSurface,
                        sink: recordingSink,
                        preparedOutputProducer: recordingImageProducer is null,
                        cancellationToken: cancellationToken);

                    // The helper starts on the thread pool; the token can only stop the task from
                    // starting.
                    await Task.Run(() => _helper.StartRecording(encoderConfig), cancellationToken)
                        .ConfigureAwait(false);
                    startupMetrics!.MarkRendererStart(MonotonicClock.NowNs);
                    CompositorStartupException? startupFailure = null;
            // Without GPU preparation the generation is the default value, and
            // IsCurrentOutputTransition decides whether that still counts as current.
            var recordingGeneration =
                recordingGpuPreparation?.Generation ?? default;
            var separateAudioEncoder =
                separateAudioOutputPath is null
                    ? null
                    : new AvcodecAudioEncoder();
            OutputTerminalRouteGate? publicationTerminalGate = null;
            // Installation happens under _outputTransitionGate. A superseded output transition or
            // a cancelled token throws before anything is installed, and the instance becomes
            // visible together with its audio runtime, separate-audio settings and readiness
            // guard.
            lock (_outputTransitionGate)
            {
                if (!IsCurrentOutputTransition(recordingGeneration))
                    throw new OperationCanceledException();
                cancellationToken.ThrowIfCancellationRequested();

                recordingInstance = startTransaction.InstallAuthorizedOutput(
                    OutputKind.Recording,
                    outputPath,
                    recordingElapsed,
                    startupMetrics,
                    audio: new RecordingAudioRuntime(
                        audioEncoder,
                        trackEncoders,
                        SceneGraphCaptureEngine.ComputeRecordingAudioBitsPerSecond(
                            effectiveSettings)),
                    separateAudioEncoder: separateAudioEncoder,
                    separateAudioOutputPath:
                        separateProgramAudio ? separateAudioOutputPath : null,
                    separateAudioBitrate:
                        separateProgramAudio
                            ? effectiveSettings.SeparateAudioBitrateBitsPerSecond
                            : 0,
                    audioOutputSelection: audioOutputSelection);
                recordingOutputId = recordingInstance.Id;
                // An id of 0 is refused, because 0 is both this method's refusal result and the
                // test that decides whether the finally abandons the gate.
                if (recordingOutputId == 0)
                    throw new InvalidOperationException(
                        "Recorder route reserved the sole owner-0 Program sentinel.");
                publicationTerminalGate = recordingTerminalGate;
                // Removing a handler first means RetainStartupDiedFailure is subscribed exactly
                // once. Removing a handler that was never added does nothing.
                publicationTerminalGate.Yield -= RetainStartupDiedFailure;
                publicationTerminalGate.Yield += RetainStartupDiedFailure;
                if (videoEncoder is AvcodecVideoEncoder recordingReadinessGuard)
                    recordingInstance!.ReadinessGuard =
                        recordingReadinessGuard.DetachLivenessGuard();
                recordingInstance!.StartupConfigurationCompleted = true;
            }
            // Set only now because the color plan was finalized inside the renderer registration.
            encoderConfig.SourceColorPlan = recordingColorPlan;
            await videoEncoder.OpenAsync(encoderConfig, cancellationToken)
                .ConfigureAwait(false);
            startupMetrics!.MarkEncodeOpen(MonotonicClock.NowNs);
            cancellationToken.ThrowIfCancellationRequested();

            var activeRecording = _recordingRuntime.ActiveRecording;
            var recordingPreparationAdmissionWait = Stopwatch.StartNew();
            var recordingPreparationAdmissionWaitResult = EncoderPreparationAdmissionWaitResult.Completed;
            // Encoders without a liveness guard first wait until no other encoder preparation is
            // active. Cancellation is rethrown; any other wait failure is logged, and the start
            // goes on.
            var videoEncoderHasLivenessGuard = videoEncoder is IEncoderLivenessGuard;
            if (!videoEncoderHasLivenessGuard)
            {
                try
                {
                    await EncoderPreparationAdmission.Shared
                        .WaitForNoActivePreparationAsync(cancellationToken)
                        .ConfigureAwait(false);
                    recordingPreparationAdmissionWaitResult = EncoderPreparationAdmissionWaitResult.Completed;
                }
                catch (OperationCanceledException)
                {
                    recordingPreparationAdmissionWaitResult = EncoderPreparationAdmissionWaitResult.Canceled;
                    throw;
                }
                catch (Exception ex)
                {
                    recordingPreparationAdmissionWaitResult = EncoderPreparationAdmissionWaitResult.Completed;
                    DiagnosticsLogger.Warn(
                        "SceneGraphCaptureEngine",
                        $"Recording preparation admission wait failed ({ex.GetType().Name}); recorder startup continues to the capability gate.");
                }
                finally
                {
                    recordingPreparationAdmissionWait.Stop();
                }
            }

            // Phase provenance records whether frames arrive by the zero-copy callback or by
            // readback.
            activeRecording.StartPhaseSummary(
                callbackProvenance: useZeroCopy
                    ? RecordingPhaseProvenanceSchema.RecordingZeroCopyCallbackFraming
                    : RecordingPhaseProvenanceSchema.RecordingReadbackCallbackFraming,
                inputProvenance: RecordingPhaseProvenanceSchema.SceneRenderSource,
                outputProvenance: RecordingPhaseProvenanceSchema.FfmpegMuxSink,
                startupProvenance: RecordingPhaseProvenanceSchema.RecordingStartupPrepare);
            activeRecording.StartAudioMetrics();
            // The audio source margin is derived for one frame at the encoder rate.
            var audioSyncMarginNs =
                RecordingTimingContract.DeriveAudioSourceMarginNs(1, encoderConfig.Fps);
            RecordingTimingContract timing;
            try
            {
                // Zero-copy starts also get the fixed video boundary latency and frame-pacing
                // sources taken from the recording's dispatch times. Readback starts pass 0 and
                // null.
                timing = activeRecording.PipelineOrchestrator.Start(
                    outputWidth: config.Width,
                    outputHeight: config.Height,
                    fps: config.Fps,
                    councilEffective: videoEncoder.SupportsAudioMuxing || audioEncoder is not null,
                    audioSourceMarginNsOverride: audioSyncMarginNs,
                    projectTotalLatencyNsHint: activeRecording.ProjectTotalLatencyNsHint,
                    audioBaseLatencyNs: 0,
                    videoDeviceBeforeRenderBoundaryNsSnapshot:
                        useZeroCopy
                            ? activeRecording.FixedVideoBoundaryLatencyNs
                            : 0,
                    videoRenderNsSource: () => MonotonicClock.NowNs,
                    framePacingTriggerNsSource: useZeroCopy
                        ? () => activeRecording.SourceDispatchNs
                        : null,
                    framePacingTriggerNsAtEncodeNsSource: useZeroCopy
                        ? renderReadyNs => activeRecording.FirstSubmittedSourceDispatchAtOrBeforeRenderReadyNs(
                            renderReadyNs)
                        : null)!;
            }
            catch (Exception timingEx)
            {
                // Audio metrics and the phase summary are stopped, then the encoder is aborted.
                // Only when Abort throws is Dispose tried, and a Dispose failure is recorded as a
                // cleanup failure. The bare throw rethrows the timing exception, not the cleanup
                // failure.
                DiagnosticsLogger.Error(
                    nameof(SceneGraphCaptureEngine),
                    $"Endpoint-timing authority fault: {timingEx.Message}");
                activeRecording.StopAudioMetrics();
                activeRecording.StopPhaseSummary();
                try { videoEncoder.Abort(); }
                catch
                {
                    try { videoEncoder.Dispose(); }
                    catch (Exception cleanupEx)
                    {
                        abortCleanupFailures ??= [];
                        abortCleanupFailures.Add(cleanupEx);
                        RecordGpuRecoveryCleanupFailure(
                            cleanupEx,
                            videoEncoder);
                    }
                }
                throw;
            }
            // For zero-copy Avcodec recordings, the runtime compensation policy and the pacing use
            // the effective boundary latency from the timing mode's plan. The GPU preparation then
            // acquires frame slots from the encoder's inner output.
            if (useZeroCopy)
            {
                if (videoEncoder is AvcodecVideoEncoder recordingAvcodecVideo)
                {
                    var recordingPlan =
                        RecordingTimingContract.RuntimeAudioVideoRenderingPlan(
                            activeRecording.TimingMode,
                            1,
                            encoderConfig.Fps,
                            activeRecording.FixedVideoBoundaryLatencyNs,
                            activeRecording.RuntimeCompensationPolicyVersion);
                    recordingAvcodecVideo.InnerOutput.StartRuntimeCompensationPolicy(
                        activeRecording.RuntimeCompensationPolicyVersion,
                        FallbackCallbackPresentationBoundaryBeforeRenderReadyNs:
                            recordingPlan.EffectiveFixedVideoBoundaryLatencyNs,
                        absoluteRobustPacingDeadlineIncludesPresentationBoundaryBeforeRenderReady: false,
                        FramePacer.VariableJitterCoverageNs(1, config.Fps));
                    recordingAvcodecVideo.InnerOutput.ConfigureRecordingRuntimePacing(
                        activeRecording.TimingMode,
                        1,
                        recordingPlan.EffectiveFixedVideoBoundaryLatencyNs,
                        FramePacer.VariableJitterCoverageNs(1, config.Fps),
                        recordingPlan.VideoPresentationPeriodNs,
                        audioReceiveMarginNs: audioSyncMarginNs,
                        effectiveFrameDurationNanoseconds:
                            timing.EffectiveOutputFrameDurationNanoseconds);
                    recordingGpuPreparation?.EnableRuntimePacing(
                        recordingAvcodecVideo.InnerOutput
                            .TryAcquireRuntimeFrameSlot);
                }
            }
            try
            {
                // Pacing is activated only after the encoder has started, so the GPU preparation
                // never paces against an encoder that failed to start. A failed start uses the
                // same abort-then-dispose cleanup as the timing fault.
                await videoEncoder.StartAsync(cancellationToken).ConfigureAwait(false);
                if (useZeroCopy)
                    recordingGpuPreparation?.ActivateRuntimePacing();
            }
            catch
            {
                activeRecording.StopAudioMetrics();
                activeRecording.StopPhaseSummary();
                try { videoEncoder.Abort(); }
                catch
                {
                    try { videoEncoder.Dispose(); }
                    catch (Exception cleanupEx)
                    {
                        abortCleanupFailures ??= [];
                        abortCleanupFailures.Add(cleanupEx);
                        RecordGpuRecoveryCleanupFailure(
                            cleanupEx,
                            videoEncoder);
                    }
                }
                throw;
            }
            cancellationToken.ThrowIfCancellationRequested();
            // A compositor startup failure recorded during the encoder start is thrown here, so a
            // start that already failed never reaches ownership transfer.
            startupFailure = _compositorService!.StartupFailure;
            if (startupFailure is not null)
                throw startupFailure;
            // The hardening controller watches three parts of the instance: audio generation,
            // completion generation and mux completion. If the token is cancelled during the
            // settle wait, the controller is downgraded to Unavailable.
            _recordingPreparationHardeningController =
                PipelineHardeningController.AttachDiagnostics(
                    "recording:preparation",
                    recordingInstance!.Id,
                    [
                        recordingInstance.AudioGenerationArbiter,
                        recordingInstance.CompletionGeneration,
                        recordingInstance.MuxCompletion
                    ]);
            var completionRegistration = cancellationToken.UnsafeRegister(static state =>
                ((PipelineHardeningController)state!).Downgrade(
                    new OperationCanceledException(),
                    PipelineHardeningMode.Unavailable), _recordingPreparationHardeningController);
            try
            {
                // The jitter slot is reserved after a minimum active settle time. Zero-copy
                // recordings also wait for runtime preparation before the registration is
                // reserved.
                await ReserveProgramJitterSlotAfterStableDelayAsync(
                        activeRecording,
                        PerformanceHostDetector
                            .MinimumActiveSettleDurationForIsolatedJitterSlot(),
                        requireActivePreparationWindow: true,
                        cancellationToken)
                    .ConfigureAwait(false);
                if (useZeroCopy)
                    await WaitForRuntimePreparationAsync(
                            activeRecording,
                            cancellationToken,
                            requireActivePipelines: false)
                        .ConfigureAwait(false);
                ExternalRendererRegistration.Reserve(recordingRegistration!);
                // The flag is set before terminal registration, so a route that dies after
                // publication is treated as an owned recording and its artifacts are not
                // abandoned. The running recording now owns its encoders.
                pipelineStartedSuccessfully = true;
                videoEncoderOwnedByPipeline = true;
                // Clearing the list here means the finally disposes no audio encoder once the
                // pipeline owns them.
                audioEncodersAwaitingPipelineOwnership.Clear();
                // Registered drops the local reference to the gate. RouteDead throws, but
                // ownership is already transferred, so the finally keeps the artifacts and
                // encoders. Any other result logs the error, stores a startup failure, aborts the
                // encoder and continues as a started recording.
                switch (recordingTerminalGate
                            .RegisterAfterStartPublication())
                {
                    case TerminalRouteRegistration.Registered:
                        publicationTerminalGate = null;
                        break;

                    case TerminalRouteRegistration.RouteDead:
                        throw new InvalidOperationException(
                            "Recording route became terminal after atomic publication.");

                    default:
                        DiagnosticsLogger.Error(
                            nameof(SceneGraphCaptureEngine),
                            "Recording publication lost terminal-route custody before route registration.");
                        lock (_recordingStartupFailureGate)
                        {
                            _preStartRecordingFailure ??=
                                ExceptionDispatchInfo.Capture(
                                    new InvalidOperationException(
                                        "Recording publication lost terminal-route custody."));
                        }
                        videoEncoder.Abort();
                        publicationTerminalGate = null;
                        break;
                }
                // The runtime is marked active only when a transactional encoder reports that
                // media activation has started.
                if (transactionalRecordingEncoder is not null &&
                    transactionalRecordingEncoder.MediaActivationStarted)
                    activeRecording.OutputRuntimeActive = true;
            }
            finally
            {
                // The cancellation hook is removed and startup preparation is completed on every
                // exit from this block, successful or not.
                completionRegistration.Dispose();
                activeRecording.CompleteStartupPreparation();
            }
            // The start returns only after the recording reports muxing ready; cancellation during
            // the wait propagates.
            await WaitForRecordingMuxingReadyAsync(
                    activeRecording,
                    cancellationToken)
                .ConfigureAwait(false);
            DiagnosticsLogger.Info(nameof(SceneGraphCaptureEngine),
                $"Запись — Format=Output ({config.Width}×{config.Height} @ {config.Fps} fps, {(useZeroCopy ? "GPU-direct" : "Managed byte[]")})");
                        },
                        waitForAffinity: true).ConfigureAwait(false);

                    // Returns 0 when the body finished without setting the started flag.
                    return pipelineStartedSuccessfully ? recordingInstance!.Id : 0;
                }
                catch (Exception ex)
                {
                    // Only the first exception is kept as the start failure; later rethrows do not
                    // replace it.
                    preStartFailure ??= ExceptionDispatchInfo.Capture(ex);
                    throw;
                }
            }
            finally
            {
                // The video encoder is disposed only when the pipeline never took ownership. A
                // dispose failure is logged and counted against the abort cleanup.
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
                // The remaining audio encoders are disposed one by one. A failure in one does not
                // stop the others, and each failure is recorded with its index.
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
                // On a failed start, the instance's artifact lease and this method's path lease
                // are both abandoned. A failure from either counts against abort cleanup, and the
                // local lease is cleared afterwards.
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
                // When no output was installed, abandoning the gate drops any failure it was
                // holding and stops later routing.
                if (recordingOutputId == 0)
                    recordingTerminalGate.Abandon();

                // Restore the projection preview only on a failed start.
                if (!pipelineStartedSuccessfully && projectionWasRunning)
                {
                    try
                    {
                        if (_projecting) EnsureCompositorRunning();
                    }
                    catch (Exception restoreException)
                    {
                        DiagnosticsLogger.Warn(
                            nameof(SceneGraphCaptureEngine),
                            $"StartRecording abort: projection reconcile failed: {restoreException.Message}");
                    }
                }
                // The GPU preparation release is told about the start failure, if any. It returns
                // its own failure instead of throwing.
                var gpuRecoveryFailure = await ReleaseFailedEncoderPreparationAsync(
                        recordingGpuPreparation,
                        preStartFailure?.SourceException)
                    .ConfigureAwait(false);
                if (!pipelineStartedSuccessfully)
                    MetricsExporter.RetainUnattachedRecordingFailure(startupMetrics);

                // StartCompletion is signalled before the transaction completes, so anything
                // waiting on the instance sees the start end first.
                recordingInstance?.StartCompletion.TrySetResult();
                CompleteStartTransaction(startTransaction);
                // A failed start reports a clean abort only with no cleanup failures and a clean
                // GPU release. A started recording reports whether the GPU release was clean.
                if (!pipelineStartedSuccessfully)
                    admission?.CompleteAbortCleanup(
                        (abortCleanupFailures is null || abortCleanupFailures.Count == 0) &&
                        gpuRecoveryFailure is null);
                else
                    admission?.CompleteStart(gpuRecoveryFailure is null);
                // A GPU release failure is thrown only when no start failure is already in flight.
                // After a successful start this throw replaces the return value and skips the
                // status post below.
                if (gpuRecoveryFailure is not null && preStartFailure is null)
                    ExceptionDispatchInfo.Capture(gpuRecoveryFailure).Throw();

                // The Recording status is posted only after the admission is settled and no GPU
                // recovery failure was thrown.
                if (pipelineStartedSuccessfully)
                    _observerEvents.Post(StatusChanged, RecordingStatus.Recording, "recording status");
            }
        }
        finally
        {
            // The cancellation link to the transaction is removed last, after the transaction has
            // completed.
            cancellationRegistration.Dispose();
        }
    }
}
