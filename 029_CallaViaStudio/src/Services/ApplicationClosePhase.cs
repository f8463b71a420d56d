/*
 * Steps of closing the application, from window closing through confirmation and shutdown request
 * to shutdown core completion, with Truncated last.
 */
namespace CallaVia.Studio.Services;

enum ApplicationClosePhase
{
    WindowClosingEntered,
    WindowClosingVetoed,
    WindowClosingHandlerCompleted,
    ConfirmationOpened,
    ConfirmationResult,
    ConfirmationFailed,
    ShutdownRequest,
    ShutdownRequested,
    ShutdownDeferred,
    ShutdownPreparationCancelled,
    ShutdownPreparationFailed,
    ShutdownCoreStarted,
    ShutdownCoreCompleted,
    Truncated
}
