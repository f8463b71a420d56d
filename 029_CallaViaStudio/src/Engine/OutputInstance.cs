/*
 * Holds the state the engine keeps for one output between start and stop: its pipeline, optional
 * sink and shared leases, media admission gate, start and stop completion sources, and runtime
 * metrics. Ownership flags and single-slot resources are changed through Interlocked, so a
 * resource can be attached once and can be taken by only one caller. Start is published through
 * CommitRunning, which accepts only the Starting state. Metrics move from running to stopping to a
 * terminal or faulted observation, and only the first terminal failure is recorded.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Engine;

/// <summary>
/// One registered output of the engine (recording, stream, virtual camera or projection): its
/// pipeline, the leases it holds on the compositor and audio mix, and its start/stop state.
/// The id is given by <see cref="OutputRegistry.Add"/>.
/// </summary>
internal sealed class OutputInstance
{
    /// <summary>
    /// This is 0 until the first TryMarkTerminalFailure and 1 after it; the ownership flags below
    /// are also ints, so Interlocked.Exchange can read and clear them in one step.
    /// </summary>
    private int _terminalMarked;
    private int _ownsAudioLevelTap;
    private int _ownsAudioItems;
    private RecordingArtifactPathLease? _recordingArtifactPathLease;
    private RecordingTrackWaveSink? _separateAudioSink;

    internal IDisposable? SharedSubmissionObserverLease;

    internal OutputInstance(
        OutputKind kind,
        OutputPipeline pipeline,
        object? videoFrameSource = null,
        string? channelId = null)
    {
        ArgumentNullException.ThrowIfNull(pipeline);
        Kind = kind;
        Pipeline = pipeline;
        VideoFrameSource = videoFrameSource;
        VirtualCameraChannelId = channelId;
        MediaAdmission = new OutputMediaAdmissionGate($"{kind}");
    }

    internal int Id { get; set; }
    internal OutputKind Kind { get; }
    internal OutputPipeline Pipeline { get; }
    internal object? VideoFrameSource { get; }
    internal string? VirtualCameraChannelId { get; }
    internal OutputStartState StartState { get; set; }
    internal OutputMediaAdmissionGate MediaAdmission { get; }
    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting start or stop from running inline on the
    /// thread that completes it.
    /// </summary>
    internal TaskCompletionSource StartCompletion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    internal TaskCompletionSource StopCompletion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal string? Path { get; set; }
    internal Stopwatch? RecordingElapsed { get; init; }
    internal RecordingStartupMetrics? RecordingStartup { get; init; }
    internal OutputTerminalRouteGate? RecordingTerminalGate { get; init; }
    internal IDisposable? SharedOutputLease { get; set; }
    internal IDisposable? FailedSharedOutputLease { get; set; }
    internal Exception? SharedOutputCleanupFailure { get; set; }
    internal IDisposable? SharedVideoSinkLease { get; set; }
    internal ExternalRendererRegistration? ExternalRendererRegistration { get; set; }

    internal OutputSinkLease<IGpuOutputSink>? VideoSinkLease { get; set; }
    internal OutputSinkLease<IAudioOutputSink>? AudioSinkLease { get; set; }
    internal OutputSinkLease<IAudioOutputSink>? SeparateAudioSinkLease { get; set; }
    internal ProgramSummarySink? ProgramSummary { get; set; }
    internal string? SeparateAudioPath { get; set; }
    internal ImmutableArray<string> SeparateAudioPaths { get; set; } = ImmutableArray<string>.Empty;

    internal OutputRuntimeMetricsSession? RuntimeMetricsSession { get; private set; }
    internal OutputRuntimeMetricsObservation? TerminalRuntimeMetricsObservation { get; private set; }

    internal Exception? TerminalFailure { get; private set; }

    internal bool AcquiredAudioLevelTap
    {
        // Volatile access makes a flag set on one thread visible to others; the TryRelease methods
        // clear it atomically.
        get => Volatile.Read(ref _ownsAudioLevelTap) != 0;
        set => Volatile.Write(ref _ownsAudioLevelTap, value ? 1 : 0);
    }

    internal bool AcquiredAudioItems
    {
        get => Volatile.Read(ref _ownsAudioItems) != 0;
        set => Volatile.Write(ref _ownsAudioItems, value ? 1 : 0);
    }

    /// <summary>Only the first terminal failure is kept; later ones return false.</summary>
    internal bool TryMarkTerminalFailure(Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        // Exchange returns the previous value, so only the caller that sees 0 stores its
        // exception. For example, if two failures race, the first sees 0 and returns true, and the
        // second sees 1 and returns false.
        if (Interlocked.Exchange(ref _terminalMarked, 1) != 0) return false;
        TerminalFailure = failure;
        return true;
    }

    /// <summary>
    /// After the flag was set, only the first caller gets true, so overlapping stop paths release
    /// the tap once.
    /// </summary>
    internal bool TryReleaseAudioLevelTapOwnership() => Interlocked.Exchange(ref _ownsAudioLevelTap, 0) != 0;

    internal bool TryReleaseAudioItemsOwnership() => Interlocked.Exchange(ref _ownsAudioItems, 0) != 0;

    internal void StopMediaAdmission() => MediaAdmission.StopAccepting();

    /// <summary>Closes media admission at the current monotonic time and returns that cutoff.</summary>
    internal long StopMediaAdmissionAtCurrentTimestamp()
    {
        // The clock is read once, so the gate and the caller share the same cutoff value.
        var cutoff = MonotonicClock.NowNs;
        MediaAdmission.StopAcceptingAt(cutoff);
        return cutoff;
    }

    internal void AttachRecordingArtifactPathLease(RecordingArtifactPathLease lease)
    {
        ArgumentNullException.ThrowIfNull(lease);
        // The lease is stored only when the slot is empty; a second attach throws instead of
        // overwriting, and overwriting would lose the first lease.
        if (Interlocked.CompareExchange(ref _recordingArtifactPathLease, lease, null) is not null)
            throw new InvalidOperationException($"Output {Kind}#{Id} already owns a recording artifact path lease.");
    }

    /// <summary>
    /// The slot is cleared as its content is returned, so a lease is handed out at most once; later
    /// calls return null.
    /// </summary>
    internal RecordingArtifactPathLease? TakeRecordingArtifactPathLease() =>
        Interlocked.Exchange(ref _recordingArtifactPathLease, null);

    internal void AttachSeparateAudioSink(RecordingTrackWaveSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        if (Interlocked.CompareExchange(ref _separateAudioSink, sink, null) is not null)
            throw new InvalidOperationException($"Output {Kind}#{Id} already owns a separate audio sink.");
    }

    internal RecordingTrackWaveSink? TakeSeparateAudioSink() => Interlocked.Exchange(ref _separateAudioSink, null);

    internal void AttachRuntimeMetricsSession(OutputRuntimeMetricsSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Attaching a second session throws instead of replacing the first.
        if (RuntimeMetricsSession is not null)
            throw new InvalidOperationException($"Output {Kind}#{Id} already has runtime metrics.");
        RuntimeMetricsSession = session;
    }

    internal void MarkRuntimeMetricsRunning() => RuntimeMetricsSession?.MarkRunning();

    internal void MarkRuntimeMetricsStopping() => RuntimeMetricsSession?.MarkStopping();

    internal void CompleteRuntimeMetrics()
    {
        // The terminal observation is stored only when a session was attached; otherwise it stays
        // null.
        if (RuntimeMetricsSession is { } session)
            TerminalRuntimeMetricsObservation = session.CompleteTerminal();
    }

    internal void FailRuntimeMetrics()
    {
        if (RuntimeMetricsSession is { } session)
            TerminalRuntimeMetricsObservation = session.CompleteFaulted();
    }

    /// <summary>
    /// Moves the output from Starting to Running inside <paramref name="execute"/>, which decides
    /// where the publication runs (for example under a renderer registration);
    /// <paramref name="beforeRunning"/> runs first in the same place.
    /// </summary>
    internal void CommitRunning(Action<Action> execute, Action? beforeRunning = null)
    {
        ArgumentNullException.ThrowIfNull(execute);
        // The state check and the publication run inside execute, so they share whatever context
        // execute supplies.
        execute(() =>
        {
            beforeRunning?.Invoke();
            // This check runs after beforeRunning, so it sees any state change made there. For
            // example, a second CommitRunning finds Running and throws.
            if (StartState != OutputStartState.Starting)
                throw new InvalidOperationException($"Output {Kind}#{Id} cannot publish Running from {StartState}.");
            StartState = OutputStartState.Running;
            MarkRuntimeMetricsRunning();
        });
    }
}
