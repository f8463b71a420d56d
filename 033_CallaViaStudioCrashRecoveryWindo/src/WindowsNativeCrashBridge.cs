using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace CallaVia.Studio.CrashRecovery.Windows;

internal sealed class WindowsNativeCrashBridge
{
    internal const string LibraryFileName = "CallaVia.Studio.CrashRecovery.Native.dll";
    private readonly IntPtr _moduleHandle;
    private int _uninstallState;

    /// <summary>
    /// Native install result codes 1 to 3 map to fixed diagnostics; any other value is reported as
    /// a generic install failure.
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
    /// Uninstall uses codes 4 to 6, separate from the install codes; other values are reported as a
    /// generic uninstall failure.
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
