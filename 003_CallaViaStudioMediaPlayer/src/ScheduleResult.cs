/*
 * Immutable pair returned by the scheduler: the frame to show, which may be null, and the action
 * to take.
 */
using CallaVia.Studio.MediaPlayer.Interfaces;

namespace CallaVia.Studio.MediaPlayer;

public readonly record struct ScheduleResult
{
    public readonly IVideoFrame? Frame;
    public readonly ScheduleAction Action;

    public ScheduleResult(IVideoFrame? frame, ScheduleAction action)
    {
        Frame = frame;
        Action = action;
    }
}
