/*
 * Writes a millisecond-timestamped debug line; the Conditional attribute drops every call unless
 * the caller's build defines DEBUG_VERBOSE.
 */
using System.Diagnostics;
using System.Globalization;

namespace CallaVia.Studio.Domain.Input;

internal static class InputVerboseLog
{
    [Conditional("DEBUG_VERBOSE")]
    internal static void Write(string message)
    {
        Debug.WriteLine($"[{DateTimeOffset.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture)}] {message}");
    }
}
