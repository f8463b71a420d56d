/*
 * A debug trace hook whose calls compile away unless DEBUG_VERBOSE is defined.
 */
using System.Diagnostics;

namespace CallaVia.Studio.ScreenCapture;

internal static class CapturedWindowPointerTrace
{
    [Conditional("DEBUG_VERBOSE")]
    public static void Write(string message)
    {
    }
}
