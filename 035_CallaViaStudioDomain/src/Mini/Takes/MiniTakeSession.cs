namespace CallaVia.Studio.Domain.Mini.Takes;

/// <summary>Stage at which a Mini take failed.</summary>
public enum MiniTakeFailureCode
{
    Start,
    Starting = Start,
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

/// <summary>What the operator chose to do with a finished take.</summary>
public enum MiniTakeTerminalIntent
{
    None,
    Keep,
    RejectAndRestart,
}
