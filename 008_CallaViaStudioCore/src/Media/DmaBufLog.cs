/*
 * Debug hook; under Conditional, calls compile away unless DEBUG_VERBOSE is defined.
 */
using System.Diagnostics;

namespace CallaVia.Studio.Core.Media;

internal static class DmaBufLog
{
    [Conditional("DEBUG_VERBOSE")]
    internal static void Write(string message)
    {
    }
}
