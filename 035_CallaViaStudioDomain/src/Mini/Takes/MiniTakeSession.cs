namespace CallaVia.Studio.Domain.Mini.Takes;

/// <summary>Stage at which a Mini take failed.</summary>
public enum MiniTakeFailureCode
{
    Start,
    Recording,
    Publishing,
    Discarding,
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
}

/// <summary>Why a Mini take request was rejected.</summary>
public enum MiniTakeRejectionReason
{
    None,
    NoOpenScenario,
    InvalidState,
    StaleSession,
    StaleTake,
    /// <summary>
    /// DuplicateCompletion rejects a second completion for the same take rather than applying it
    /// twice.
    /// </summary>
    DuplicateCompletion,
}

/// <summary>What the operator chose to do with a finished take.</summary>
public enum MiniTakeTerminalIntent
{
    None,
    Keep,
    RejectAndRestart,
}
