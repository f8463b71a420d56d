/*
 * Lists why a take command was rejected; None = 0 means accepted, which
 * MiniTakeCommandResult.IsAccepted tests. Members after None count up implicitly, and Busy is
 * pinned to 19, the same value as its implicit position.
 */
namespace CallaVia.Studio.Domain.Mini.Takes;

/// <summary>
/// Stable reason for a rejected mini recording lifecycle command.
/// </summary>
public enum MiniTakeRejectionReason
{
    None = 0,
    WrongPhase,
    ImmediateStartWhileCountdown,
    ImmediateStartWhileDiscarding,
    StaleGeneration,
    StaleTake,
    PendingRestart,
    NoPendingRestart,
    DiscardWhilePublishing,
    StopWhileCountdown,
    StopWhileStarting,
    RequestImmediateRestartWhilePublishing,
    TerminalIntentAlreadyLatched,
    InvalidCountdown,
    FaultNotRecoverable,
    NoOpenScenario,
    InvalidState,
    StaleSession,
    DuplicateCompletion,
    Busy = 19,
}
