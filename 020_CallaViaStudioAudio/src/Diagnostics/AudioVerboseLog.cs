using System.Diagnostics;

namespace CallaVia.Studio.Audio.Diagnostics;

/// <summary>Verbose-only audio library diagnostics that compile out of Release.</summary>
internal static class AudioVerboseLog
{
    /// <summary>
    /// Calls to this method, including building the message argument, are removed unless
    /// DEBUG_VERBOSE is defined.
    /// </summary>
    [Conditional("DEBUG_VERBOSE")]
    internal static void Write(string message)
    {
    }
}
