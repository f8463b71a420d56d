/*
 * Holds a verbose log call that is compiled out of callers unless DEBUG_VERBOSE is defined.
 */
using System.Diagnostics;

namespace CallaVia.Studio.CrashRecovery.Windows;

internal static class NativeCrashVerboseLog
{
    [Conditional("DEBUG_VERBOSE")]
    public static void Write(string message)
    {
        _ = message;
    }
}
