/*
 * Lists the Mini scenario runtime's effects, rejection reasons and input signals. None is the
 * first rejection reason, so an unset reason reads as None.
 */
namespace CallaVia.Studio.Services.Mini.Runtime;

internal enum MiniScenarioRuntimeEffectKind
{
    BeginCountdown,
    StartRecording,
    StopRecording,
    RejectPublishedTake,
    ResetScroll,
}

internal enum MiniScenarioRuntimeRejectionReason
{
    None,
    NoOpenScenario,
    ScenarioAlreadyOpen,
    TakeInProgress,
    InvalidState,
    StaleSession,
    StaleTake,
    DuplicateCompletion,
}

internal enum MiniScenarioRuntimeSignalKind
{
    Open,
    Close,
    ResetScroll,
    Start,
    CountdownElapsed,
    RecordingStarted,
    CancelCountdown,
    Stop,
    StartOver,
    PublicationSucceeded,
    RejectionSucceeded,
    Fail,
}
