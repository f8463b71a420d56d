using System.Diagnostics;

namespace CallaVia.Studio.Camera.Windows;

/// <summary>
/// Compile-time gated verbose frame tracing for the DirectShow delivery path. Calls are
/// compiled only when <c>DEBUG_VERBOSE</c> is defined.
/// </summary>
internal static class DirectShowFrameTrace
{
    /// <summary>
    /// The empty body is never reached unless the symbol is defined, and without the symbol the
    /// call sites and their argument evaluation are removed.
    /// </summary>
    [Conditional("DEBUG_VERBOSE")]
    internal static void Write(string message)
    {
    }
}
