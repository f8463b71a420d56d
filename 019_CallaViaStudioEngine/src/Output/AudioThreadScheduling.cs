/*
 * Raises the calling thread's scheduling for a mix loop and undoes it afterwards. EnterProAudio
 * tries the Windows MMCSS task and falls back to the highest managed priority; the Scope it
 * returns records which path was taken. Exit reads that Scope to choose the matching undo. Both
 * must run on the same thread, because the fallback changes and restores the current thread's
 * priority.
 */
using System.Runtime.InteropServices;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// Raises the calling audio thread for the span of a mix loop: the MMCSS "Pro Audio" task on
/// Windows, the highest managed thread priority elsewhere.
/// </summary>
internal static partial class AudioThreadScheduling
{
    /// <summary>
    /// A non-zero handle means MMCSS was joined; zero means only the priority may have been raised.
    /// </summary>
    internal readonly record struct Scope(nint MmcssHandle, ThreadPriority PreviousPriority);

    internal static Scope EnterProAudio(string owner)
    {
        // Captured first, so Exit can restore it whichever path is taken.
        var previous = Thread.CurrentThread.Priority;
        if (OperatingSystem.IsWindows())
        {
            uint taskIndex = 0;
            var handle = AvSetMmThreadCharacteristicsW("Pro Audio", ref taskIndex);
            // On success the managed priority is left alone, and Exit then reverts only the MMCSS
            // handle.
            if (handle != nint.Zero)
                return new Scope(handle, previous);
            DiagnosticsLogger.Log(nameof(AudioThreadScheduling),
                $"{owner}: MMCSS registration failed (error {Marshal.GetLastPInvokeError()}); raising thread priority instead.");
        }
        // A failed priority change is only logged; the Scope still carries the old priority, so
        // Exit's restore is harmless.
        try { Thread.CurrentThread.Priority = ThreadPriority.Highest; }
        catch (Exception exception) when (exception is ThreadStateException or PlatformNotSupportedException)
        {
            DiagnosticsLogger.Log(nameof(AudioThreadScheduling), $"{owner}: thread priority unchanged ({exception.GetType().Name}).");
        }
        return new Scope(nint.Zero, previous);
    }

    internal static void Exit(Scope scope, string owner)
    {
        // Only the MMCSS registration is undone here, because that path never changed the managed
        // priority.
        if (scope.MmcssHandle != nint.Zero)
        {
            if (!AvRevertMmThreadCharacteristics(scope.MmcssHandle))
                DiagnosticsLogger.Log(nameof(AudioThreadScheduling),
                    $"{owner}: MMCSS revert failed (error {Marshal.GetLastPInvokeError()}).");
            return;
        }
        try { Thread.CurrentThread.Priority = scope.PreviousPriority; }
        catch (Exception exception) when (exception is ThreadStateException or PlatformNotSupportedException) { }
    }

    [LibraryImport("avrt.dll", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    private static partial nint AvSetMmThreadCharacteristicsW(string taskName, ref uint taskIndex);

    [LibraryImport("avrt.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool AvRevertMmThreadCharacteristics(nint handle);
}
