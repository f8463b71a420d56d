/*
 * Contracts for output sinks: start cancellation, a paired video start timestamp, hooks around
 * program audio wave writes, and program frame sinks that decide per frame and capture timestamp
 * whether to emit. Also enumerates backpressure policies, frame pump stop outcomes and sink lease
 * states.
 */
using CallaVia.Studio.Engine.Interfaces;

namespace CallaVia.Studio.Engine.Output;

public interface IOutputStartCancellation
{
    void RequestStartCancellation();
}

public interface IPairedVideoStartTimestampSource
{
    bool TryGetVideoStartTimestamp(out long videoStartTimestampNs);

    /// <summary>The video start time, or null while it is not yet known.</summary>
    long? GetFirstVideoStartTimestampNs() =>
        TryGetVideoStartTimestamp(out var videoStartTimestampNs) ? videoStartTimestampNs : null;
}

internal interface IProgramAudioWaveSinkHooks
{
    /// <summary>
    /// Receives the number of samples about to be written, ahead of the write; BeforePublish is the
    /// separate hook before publication.
    /// </summary>
    void BeforeWrite(int sampleCount);
    void BeforePublish();
}

public interface IProgramFrameOutputSink : IGpuOutputSink
{
    bool ShouldEmit(ProgramFrameSpan programSpan, long captureTimestampNs);
}

public interface IProgramSurfaceOutputSink : IProgramFrameOutputSink, IGpuOutputSink
{
    void EmitProgram(GpuProgramFrameMetadata programFrame);
}

public enum OutputBackpressurePolicy
{
    NoSilentDrop,
    PriorityDrop,
    LatestBounded
}

/// <summary>
/// TimedOut aliases TimedOutOwned, so both names report the same outcome.
/// </summary>
public enum OutputFramePumpStopResult
{
    Stopped,
    TimedOutOwned,
    TimedOut = TimedOutOwned
}

internal enum OutputSinkLeaseState
{
    Running,
    StopRequested,
    Drained
}

/// <summary>
/// Every alias except ConfirmedStopped equals TimedOutOwned, so code matching on Performed,
/// Draining or LateSink also matches any timeout, and ConfirmedStopped matches Drained.
/// </summary>
internal enum OutputSinkLeaseStopResult
{
    Drained,
    TimedOutOwned,
    ConfirmedStopped = Drained,
    TimedOut = TimedOutOwned,
    TimedOutRetained = TimedOutOwned,
    LateSink = TimedOutOwned,
    Draining = TimedOutOwned,
    AwaitingQuiescence = TimedOutOwned,
    Performed = TimedOutOwned
}
