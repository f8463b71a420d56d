namespace CallaVia.Studio.Services.Recording;

/// <summary>Where a recording output's start ended, seen from its acceptance (AC) point.</summary>
internal enum RecordingOutputStartOutcomeKind
{
    ReachedAC,
    StoppedBeforeACTruthful,
    FailedBeforeACTruthful,
}

/// <summary>
/// How a recording output's start settled. An output that is running or was accepted for encoding
/// reached the AC point; otherwise it failed before it unless the outcome says it was stopped.
/// </summary>
internal readonly record struct RecordingOutputStartSettlement
{
    internal RecordingOutputStartSettlement(
        bool AcceptedForEncoding = false,
        bool InputDrainConfirmed = false,
        bool IsRunning = false,
        bool EngineExecutionSettled = false,
        bool StopPerformed = false,
        RecordingOutputStartOutcomeKind? Outcome = null)
    {
        this.AcceptedForEncoding = AcceptedForEncoding;
        this.InputDrainConfirmed = InputDrainConfirmed;
        this.IsRunning = IsRunning;
        this.EngineExecutionSettled = EngineExecutionSettled;
        this.StopPerformed = StopPerformed;
        this.Outcome = Outcome ?? (AcceptedForEncoding || IsRunning
            ? RecordingOutputStartOutcomeKind.ReachedAC
            : RecordingOutputStartOutcomeKind.FailedBeforeACTruthful);
    }

    internal bool AcceptedForEncoding { get; }
    internal bool InputDrainConfirmed { get; }
    internal bool IsRunning { get; }
    internal bool EngineExecutionSettled { get; }
    internal bool StopPerformed { get; }
    internal RecordingOutputStartOutcomeKind Outcome { get; }
}
