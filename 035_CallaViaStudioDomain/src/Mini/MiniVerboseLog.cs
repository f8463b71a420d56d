/*
 * Empty logging hook; because of Conditional, calls to it compile away unless DEBUG_VERBOSE is
 * defined.
 */
using System.Diagnostics;

namespace CallaVia.Studio.Domain.Mini;

internal static class MiniVerboseLog
{
    [Conditional("DEBUG_VERBOSE")]
    internal static void Write(string message)
    {
    }
}
