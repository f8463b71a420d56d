/*
 * Declares the take controller. Start and StartOver take a countdown in seconds, while
 * CancelCountdown and Stop take no arguments.
 */
using CallaVia.Studio.Domain.Mini.Takes;

namespace CallaVia.Studio.Services.Mini.Takes;

public interface IMiniTakeController
{
    MiniTakeLifecycleState State { get; }
    MiniTakeCommandResult Start(int countdownSeconds);
    MiniTakeCommandResult CancelCountdown();
    MiniTakeCommandResult Stop();
    MiniTakeCommandResult StartOver(int countdownSeconds);
}
