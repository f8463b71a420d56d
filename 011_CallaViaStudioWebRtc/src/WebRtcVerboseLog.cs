using System.Diagnostics;

namespace CallaVia.Studio.WebRtc;

/// <summary>High-rate WebRTC media tracing. Compiled out of release/production builds.</summary>
internal static class WebRtcVerboseLog
{
    /// <summary>
    /// Calls vanish at compile time unless DEBUG_VERBOSE is defined, and so does building their
    /// argument strings.
    /// </summary>
    [Conditional("DEBUG_VERBOSE")]
    internal static void Write(string message)
        => Trace.WriteLine(message);
}
