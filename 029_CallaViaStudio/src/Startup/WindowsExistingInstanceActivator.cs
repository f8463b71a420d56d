/*
 * Finds another process with this process's name that has a main window, restores that window and
 * asks Windows to bring it to the front. On other systems it does nothing and returns false.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace CallaVia.Studio.Startup;

/// <summary>Brings the running instance's main window to the front (Windows only).</summary>
internal static partial class WindowsExistingInstanceActivator
{
    private const int SwRestore = 9;

    internal static bool TryActivate()
    {
        if (!OperatingSystem.IsWindows())
            return false;
        using var current = Process.GetCurrentProcess();
        // Only the first match that has a window is tried, and its SetForegroundWindow result is
        // returned. Each Process object is disposed.
        foreach (var process in Process.GetProcessesByName(current.ProcessName))
        {
            using (process)
            {
                if (process.Id == current.Id || process.MainWindowHandle == IntPtr.Zero)
                    continue;
                ShowWindow(process.MainWindowHandle, SwRestore);
                return SetForegroundWindow(process.MainWindowHandle);
            }
        }
        return false;
    }

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetForegroundWindow(IntPtr window);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool ShowWindow(IntPtr window, int command);
}
