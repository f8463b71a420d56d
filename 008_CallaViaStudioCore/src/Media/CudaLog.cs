/*
 * Logging hook whose calls compile away unless DEBUG_VERBOSE is defined.
 */
using System.Diagnostics;

namespace CallaVia.Studio.Core.Media;

internal static class CudaLog
{
    [Conditional("DEBUG_VERBOSE")]
    internal static void Write(string message)
    {
    }
}
