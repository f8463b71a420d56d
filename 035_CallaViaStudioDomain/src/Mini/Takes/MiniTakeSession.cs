namespace CallaVia.Studio.Domain.Mini.Takes;

/// <summary>Stage at which a Mini take failed.</summary>
public enum MiniTakeFailureCode
{
    Start,
    Starting = Start,
    Recording,
    Publishing,
    Discarding,
    PublicationRejected,
    RejectionRejected,
    StartRejected,
    StopRejected,
    PublicationFailed = Publishing,
    PublishedTakeDiscardFailed = Discarding,
    RecordingEngine = Recording,
    RecordingFailed = Recording,
    RecordingStartFailed = Start,
}

/// <summary>Phase of the presentation's Mini take cursor.</summary>
public enum MiniTakePhase
{
    Idle,
    Countdown,
    Starting,
    Recording,
    Publishing,
    Discarding,
    /// <summary>
    /// Faulted is a separate phase, so a failure must be handled before the cursor returns to Idle.
    /// </summary>
    Faulted,
    StoppingAfterUnrecordedCancellation,
    StoppingForCompletedTake,
    CountingDown = Countdown,
    Failed = Faulted,
    Finalizing = Publishing,
    NotStarted = Idle,
    Rejecting = Discarding,
}

/// <summary>What the operator chose to do with a finished take.</summary>
public enum MiniTakeTerminalIntent
{
    None,
    Keep,
    RejectAndRestart,
    AcceptAndPublish = Keep,
    Discard = RejectAndRestart,
}
