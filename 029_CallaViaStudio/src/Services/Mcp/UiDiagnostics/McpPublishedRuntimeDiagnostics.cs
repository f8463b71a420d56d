/*
 * Turns the engine's published output-session and audio-driver pages into plain anonymous objects
 * for the diagnostics response. CaptureOutputs and CaptureAudio each time one paged read from
 * MetricsExporter with the monotonic nanosecond clock, passing the request's offset, limit and
 * expected revision straight through. They then hand the page to OutputPage or AudioPage. Those
 * mappers copy each entry, translate enums into fixed lowercase strings with a fallback for
 * unlisted values, and wrap the list with the page's cursor and revision fields. AudioProducer
 * also replaces non-finite doubles with null and lists the affected field names.
 */
using System;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Output;
using Engine = CallaVia.Studio.Engine;
using CallaVia.Studio.Mcp.UiDiagnostics;

namespace CallaVia.Studio.Services.Mcp.UiDiagnostics;

internal static class McpPublishedRuntimeDiagnostics
{
    internal static object CaptureOutputs(
        McpUiDiagnosticsRequest request,
        System.Threading.CancellationToken cancellationToken)
    {
        // The started and completed stamps bracket only the exporter call, not the mapping that
        // follows.
        var started = MonotonicClock.NowNs;
        var page = MetricsExporter.GetPublishedOutputPage(
            request.Offset, request.Limit, request.ExpectedRevision, cancellationToken);
        var completed = MonotonicClock.NowNs;
        // Checked again after the read, so mapping is skipped when cancellation arrived during the
        // call.
        cancellationToken.ThrowIfCancellationRequested();
        return OutputPage(page, started, completed, cancellationToken);
    }

    /// <summary>
    /// Follows the same pattern as CaptureOutputs, but over the audio-driver page.
    /// </summary>
    internal static object CaptureAudio(
        McpUiDiagnosticsRequest request,
        System.Threading.CancellationToken cancellationToken)
    {
        var started = MonotonicClock.NowNs;
        var page = MetricsExporter.GetPublishedAudioPage(
            request.Offset, request.Limit, request.ExpectedRevision, cancellationToken);
        var completed = MonotonicClock.NowNs;
        cancellationToken.ThrowIfCancellationRequested();
        return AudioPage(page, started, completed, cancellationToken);
    }

    /// <summary>
    /// Builds the response for an output page that has already been read. The caller's started and
    /// completed timestamps are copied into the envelope unchanged.
    /// </summary>
    internal static object OutputPage(
        OutputRuntimePublishedPage page,
        long started,
        long completed,
        System.Threading.CancellationToken cancellationToken)
    {
        // The result array has exactly one entry per page entry, in page order, so an empty page
        // gives an empty outputs array.
        var outputs = new object[page.Outputs.Length];
        for (var i = 0; i < outputs.Length; i++)
        {
            // Cancellation is checked once per entry, so a long page throws midway rather than
            // returning a partially filled array.
            cancellationToken.ThrowIfCancellationRequested();
            var observation = page.Outputs[i];
            var snapshot = observation.Snapshot;
            // Kind and lifecycle values outside the listed cases become "unknown". streamDelay is
            // copied only when the observation reports it as available; otherwise null is written
            // even if the snapshot holds a value. inputCoherent, renderQueue and encoderQueue are
            // constant "unknown" strings.
            outputs[i] = new
            {
                sessionId = observation.SessionId,
                outputId = observation.OutputId,
                kind = observation.Kind switch
                {
                    Engine.OutputSessionKind.Recording => "recording",
                    Engine.OutputSessionKind.Streaming => "streaming",
                    Engine.OutputSessionKind.VirtualCamera => "virtual_camera",
                    Engine.OutputSessionKind.Ndi => "ndi",
                    _ => "unknown",
                },
                lifecycle = snapshot.Lifecycle switch
                {
                    OutputRuntimeMetricsLifecycle.Starting => "starting",
                    OutputRuntimeMetricsLifecycle.Running => "running",
                    OutputRuntimeMetricsLifecycle.Stopping => "stopping",
                    OutputRuntimeMetricsLifecycle.Terminal => "terminal",
                    OutputRuntimeMetricsLifecycle.Faulted => "faulted",
                    _ => "unknown",
                },
                isTerminal = observation.IsTerminal,
                queuePairsCoherent = observation.QueuePairsCoherent,
                streamDelayAvailable = observation.StreamDelayAvailable,
                videoFormat = snapshot.VideoFormat,
                openedEncoder = snapshot.OpenedEncoder,
                inputCoherent = "unknown",
                renderQueue = "unknown",
                encoderQueue = "unknown",
                totals = new
                {
                    renderAttempted = snapshot.RenderAttempted,
                    renderLagged = snapshot.RenderLagged,
                    downloadFailed = snapshot.DownloadFailed,
                    sinkQueueDropped = snapshot.SinkQueueDropped,
                    encodeSkipped = snapshot.EncodeSkipped,
                    encoded = snapshot.Encoded,
                    muxDropped = snapshot.MuxDropped,
                    networkDropped = snapshot.NetworkDropped,
                    consumeFailed = snapshot.ConsumeFailed,
                },
                queues = new
                {
                    sinkDepth = snapshot.SinkQueueDepth,
                    sinkHighWatermark = snapshot.SinkQueueHighWatermark,
                    encodeDepth = snapshot.EncodeQueueDepth,
                    encodeHighWatermark = snapshot.EncodeQueueHighWatermark,
                    networkDepth = snapshot.NetworkQueueDepth,
                    networkHighWatermark = snapshot.NetworkQueueHighWatermark,
                },
                streamDelay = observation.StreamDelayAvailable ? snapshot.StreamDelay : (OutputStreamDelayMetrics?)null,
                programPath = snapshot.ProgramPath,
            };
        }
        // The page metadata (revision, offset, counts, busy, stale and truncation flags,
        // evictions) is copied unchanged from the exporter page, so MetricsExporter sets its
        // meaning. Only the outputs array is built here.
        return new
        {
            process = Environment.ProcessId,
            clockDomain = "dotnet_stopwatch_nanoseconds",
            startedNs = started,
            completedNs = completed,
            captureCompatibilityTruncated = false,
            captureTruncated = true,
            privacyClassification = "unknown",
            textOriginKnown = "unknown",
            registryRevision = page.RegistryRevision,
            offset = page.Offset,
            totalCount = page.TotalCount,
            nextOffset = page.NextOffset,
            busy = page.Busy,
            staleCursor = page.StaleCursor,
            cursorTruncated = page.Truncated,
            membershipChangedDuringRead = page.MembershipChangedDuringRead,
            terminalSnapshotEvictions = page.TerminalSnapshotEvictions,
            outputs,
        };
    }

    /// <summary>
    /// Builds the response for an audio page that has already been read, with one entry per driver
    /// in page order. The completed timestamp serves as the reference time for each producer's age.
    /// </summary>
    internal static object AudioPage(
        AudioDiagnosticsPublishedPage page,
        long started,
        long completed,
        System.Threading.CancellationToken cancellationToken)
    {
        var drivers = new object[page.Drivers.Length];
        for (var i = 0; i < drivers.Length; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var status = page.Drivers[i];
            // The producer observation is nullable. A driver without one gets a null producer
            // field rather than a zeroed object.
            AudioDiagnosticsPublishedObservation? producer = status.Producer;
            // readState maps Available and Incoherent explicitly and every other value to
            // "never_published". listenersReleased is always true and monitorReleaseDrained is
            // always "unknown" in this shape. The driver's LifecycleGeneration is passed on so
            // AudioProducer can compare it with the producer's loop generation.
            drivers[i] = new
            {
                driverId = status.DriverId,
                lifecycleGeneration = status.LifecycleGeneration,
                loopActive = status.LoopActive,
                droppedBatches = status.DroppedBatches,
                droppedSourceObservations = status.DroppedSourceObservations,
                readState = status.ReadState switch
                {
                    AudioDiagnosticsPublishedReadState.Available => "available",
                    AudioDiagnosticsPublishedReadState.Incoherent => "incoherent",
                    _ => "never_published",
                },
                listenersReleased = true,
                monitorReleaseDrained = "unknown",
                producer = producer is null
                    ? null
                    : AudioProducer(producer.Value, status.LifecycleGeneration, completed),
            };
        }
        // The page metadata is copied unchanged from the audio page and placed around the mapped
        // drivers array.
        return new
        {
            process = Environment.ProcessId,
            clockDomain = "dotnet_stopwatch_nanoseconds",
            startedNs = started,
            completedNs = completed,
            captureCompatibilityTruncated = false,
            captureTruncated = true,
            privacyClassification = "unknown",
            textOriginKnown = false,
            processFreshness = false,
            registryRevision = page.RegistryRevision,
            offset = page.Offset,
            totalCount = page.TotalCount,
            nextOffset = page.NextOffset,
            busy = page.Busy,
            staleCursor = page.StaleCursor,
            cursorTruncated = page.Truncated,
            membershipChangedDuringRead = page.MembershipChangedDuringRead,
            drivers,
        };
    }

    /// <summary>
    /// Maps one producer observation. coherentLoop is true only when the producer's loop generation
    /// equals the driver's lifecycle generation. A capture time is valid when it lies in [0,
    /// completed], and age is completed minus the capture time. For example, captured at 900 with
    /// completed at 1000 gives an ageNs of 100, while a negative or later timestamp gives
    /// captureTimeValid false and a null ageNs.
    /// </summary>
    private static object AudioProducer(
        AudioDiagnosticsPublishedObservation p,
        long lifecycleGeneration,
        long completed)
    {
        // Collects the dotted names of fields whose value was not finite. The capacity of 11
        // matches the eleven Finite calls below, so the list never has to grow.
        var unavailable = new System.Collections.Generic.List<string>(11);
        // Returns the value unchanged when it is finite; otherwise it records the field name and
        // returns null. For example, a momentary loudness of negative infinity gives momentaryLufs
        // null and adds "loudness.momentaryLufs" to unavailableValues.
        double? Finite(double value, string field)
        {
            if (double.IsFinite(value)) return value;
            unavailable.Add(field);
            return null;
        }
        var program = p.Program;
        var loudness = p.Loudness;
        // The anonymous-object initializer evaluates left to right, so names in unavailableValues
        // appear in field order, with program fields before loudness fields. A missing
        // preClampPeak stays null and is not listed; only a present, non-finite peak is recorded
        // as unavailable.
        return new
        {
            publicationGeneration = p.PublicationGeneration,
            capturedAtNs = p.CapturedAtNs,
            loopGeneration = p.LoopGeneration,
            coherentLoop = p.LoopGeneration == lifecycleGeneration,
            captureTimeValid = p.CapturedAtNs >= 0 && p.CapturedAtNs <= completed,
            ageNs = p.CapturedAtNs >= 0 && p.CapturedAtNs <= completed ? completed - p.CapturedAtNs : (long?)null,
            sourceCount = p.SourceCount,
            busCount = p.BusCount,
            unresolvedSendCount = p.UnresolvedSendCount,
            historyBatchAccepted = p.HistoryBatchAccepted,
            program = new
            {
                hasOutput = program.HasOutput,
                programWindowStartNs = program.ProgramWindowStartNs,
                programWindowEndNs = program.ProgramWindowEndNs,
                placement = program.Placement,
                clippedSamples = program.ClippedSamples,
                nonFiniteSamples = program.NonFiniteSamples,
                sourceReadDiscontinuities = program.SourceReadDiscontinuities,
                sourceTimingRestarts = program.SourceTimingRestarts,
                limiterOverloadFrames = program.LimiterOverloadFrames,
                limiterGain = Finite(program.LimiterGain, "program.limiterGain"),
                preClampPeak = program.PreClampPeak is { } peak
                    ? Finite(peak, "program.preClampPeak")
                    : (double?)null,
            },
            monitor = p.Monitor,
            loudness = new
            {
                momentaryLufs = Finite(loudness.MomentaryLufs, "loudness.momentaryLufs"),
                shortTermLufs = Finite(loudness.ShortTermLufs, "loudness.shortTermLufs"),
                integratedLufs = Finite(loudness.IntegratedLufs, "loudness.integratedLufs"),
                loudnessRangeLu = Finite(loudness.LoudnessRangeLu, "loudness.loudnessRangeLu"),
                truePeakDbtp = Finite(loudness.TruePeakDbtp, "loudness.truePeakDbtp"),
                samplePeakDbfs = Finite(loudness.SamplePeakDbfs, "loudness.samplePeakDbfs"),
                measuredSeconds = Finite(loudness.MeasuredSeconds, "loudness.measuredSeconds"),
                maxMomentaryLufs = Finite(loudness.MaxMomentaryLufs, "loudness.maxMomentaryLufs"),
                maxShortTermLufs = Finite(loudness.MaxShortTermLufs, "loudness.maxShortTermLufs"),
            },
            unavailableValues = unavailable.ToArray(),
        };
    }
}
