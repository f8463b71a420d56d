/*
 * Maps a request to open the take menu to a menu kind, giving Touch only for touch-menu stops.
 */
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio;

internal static class RecordingTakeMenuRouting
{
    internal static RecordingTakeMenuKind Resolve(
        bool openMenu,
        RecordingStopOrigin stopOrigin)
    {
        if (!openMenu)
        {
            return RecordingTakeMenuKind.None;
        }

        // Every other stop origin yields no menu.
        return stopOrigin == RecordingStopOrigin.TouchMenu
            ? RecordingTakeMenuKind.Touch
            : RecordingTakeMenuKind.None;
    }
}
