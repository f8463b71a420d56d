/*
 * Loads the native crash bridge library and calls its install and uninstall exports through
 * unmanaged function pointers. Install passes the shared block pointer, the request and completion
 * events and the dump timeout in milliseconds. A non-zero native result is mapped to a diagnostic
 * code in a WindowsNativeCrashHandlerException. The returned object keeps the module loaded until
 * CompleteCleanShutdown uninstalls the handler and, on success, frees the module.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace CallaVia.Studio.CrashRecovery.Windows;

internal sealed class WindowsNativeCrashBridge
{
    internal const string LibraryFileName = "CallaVia.Studio.CrashRecovery.Native.dll";
    private readonly IntPtr _moduleHandle;
    /// <summary>
    /// Flag swapped to 1 on the first CompleteCleanShutdown call, before uninstall runs, so later
    /// calls return without calling uninstall again.
    /// </summary>
    private int _uninstallState;

    private WindowsNativeCrashBridge(IntPtr moduleHandle) => _moduleHandle = moduleHandle;

    /// <summary>
    /// Loads the native bridge and installs its vectored handler, which writes the dump command
    /// into the shared block, sets the request event and waits for completion.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static unsafe WindowsNativeCrashBridge Install(
        string libraryPath,
        nint ipcPointer,
        nint requestEvent,
        nint completionEvent,
        TimeSpan dumpCompletionTimeout)
    {
        IntPtr module;
        try
        {
            module = NativeLibrary.Load(libraryPath);
        }
        catch (Exception exception) when (exception is DllNotFoundException or BadImageFormatException)
        {
            // Only these two load failures are wrapped; no module exists yet, so there is nothing
            // to free.
            throw new WindowsNativeCrashHandlerException(
                "native_crash_bridge_unavailable",
                "The native crash bridge '" + libraryPath + "' could not be loaded.",
                exception);
        }

        try
        {
            var install = (delegate* unmanaged<nint, nint, nint, uint, int>)NativeLibrary.GetExport(
                module,
                "CallaViaNativeCrashInstall");
            // The checked cast throws OverflowException for a timeout that is negative by a
            // millisecond or more or above uint.MaxValue milliseconds, and the catch below frees
            // the module; 30 seconds is passed as 30000.
            int result = install(ipcPointer, requestEvent, completionEvent, checked((uint)dumpCompletionTimeout.TotalMilliseconds));
            if (result != 0)
            {
                throw new WindowsNativeCrashHandlerException(
                    DiagnosticForInstallResult(result),
                    $"Native crash bridge install failed with code {result}.");
            }

            return new WindowsNativeCrashBridge(module);
        }
        catch
        {
            // Any failure after loading, including a missing export from GetExport or a non-zero
            // install result, frees the module and rethrows the original exception.
            NativeLibrary.Free(module);
            throw;
        }
    }

    /// <summary>Removes the native handler once; a later call does nothing.</summary>
    internal unsafe void CompleteCleanShutdown()
    {
        if (Interlocked.Exchange(ref _uninstallState, 1) != 0)
        {
            return;
        }

        var uninstall = (delegate* unmanaged<int>)NativeLibrary.GetExport(
            _moduleHandle,
            "CallaViaNativeCrashUninstall");
        // The export is looked up again on each shutdown from the module handle kept by this
        // instance.
        int result = uninstall();
        if (result != 0)
        {
            throw new WindowsNativeCrashHandlerException(
                DiagnosticForUninstallResult(result),
                $"Native crash bridge uninstall failed with code {result}.");
        }

        NativeLibrary.Free(_moduleHandle);
    }

    /// <summary>
    /// Install codes 1 to 3 map to specific diagnostics; any other non-zero code gets the generic
    /// one.
    /// </summary>
    private static string DiagnosticForInstallResult(int result)
    {
        return result switch
        {
            1 => "native_crash_bridge_arguments_invalid",
            2 => "native_crash_bridge_already_installed",
            3 => "native_crash_bridge_vectored_install_failed",
            _ => "native_crash_bridge_install_failed"
        };
    }

    /// <summary>
    /// Uninstall codes 4 to 6 map to specific diagnostics; any other non-zero code gets the generic
    /// one.
    /// </summary>
    private static string DiagnosticForUninstallResult(int result)
    {
        return result switch
        {
            4 => "native_crash_bridge_vectored_remove_failed",
            5 => "native_crash_bridge_state_invalid",
            6 => "native_crash_bridge_callback_drain_timeout",
            _ => "native_crash_bridge_uninstall_failed"
        };
    }
}
