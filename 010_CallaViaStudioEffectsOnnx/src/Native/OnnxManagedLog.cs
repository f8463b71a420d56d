/*
 * Writes a managed diagnostic line to Trace as an error, then appends it with a UTC round-trip
 * timestamp to a per-user log file. A lock serializes these appends within the process.
 */
using System.Diagnostics;
using System.IO;
using System.Security;

namespace CallaVia.Studio.Effects.Onnx.Native;

internal static class OnnxManagedLog
{
    private static readonly Lock Gate = new();

    /// <summary>
    /// Record managed diagnostics through the process trace sink and best-effort local file.
    /// </summary>
    internal static void Write(string message)
    {
        Trace.TraceError($"[ONNX] {message}");
        try
        {
            using (Gate.EnterScope())
            {
                var directory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "CallaVia", "Studio", "Logs");
                Directory.CreateDirectory(directory);
                File.AppendAllText(Path.Combine(directory, "callavia_onnx_managed.log"), FormattableString.Invariant($"{DateTimeOffset.UtcNow:O} {message}{Environment.NewLine}"));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            // Only I/O, access and security failures are caught, and the message is traced again
            // so it is not lost. Any other exception reaches the caller.
            Trace.TraceError($"[ONNX] Cannot write diagnostic log: {ex.Message}; {message}");
        }
    }
}
