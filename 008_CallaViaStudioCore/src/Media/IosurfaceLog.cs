using System.Diagnostics;

namespace CallaVia.Studio.Core.Media;

/// <summary>
/// Verbose trace entry point; calls are compiled out unless DEBUG_VERBOSE
/// is defined, so callers need no #if guards.
/// </summary>
internal static class IosurfaceLog
{
    /// <summary>
    /// The body is empty, and the call and its argument are dropped unless DEBUG_VERBOSE is
    /// defined.
    /// </summary>
    [Conditional("DEBUG_VERBOSE")]
    internal static void Write(string message)
    {
    }
}
