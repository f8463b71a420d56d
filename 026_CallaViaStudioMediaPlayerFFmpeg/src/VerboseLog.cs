/*
 * Logging stub: calls compile in only under DEBUG_VERBOSE, doing nothing.
 */
using System.Diagnostics;
namespace CallaVia.Studio.MediaPlayer.FFmpeg;

internal static class VerboseLog
{
    [Conditional("DEBUG_VERBOSE")]
    internal static void Write(string message) { }
}
