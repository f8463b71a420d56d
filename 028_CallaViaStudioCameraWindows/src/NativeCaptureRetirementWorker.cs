/*
 * Runs a caller's operation on its own long-running thread that joins the COM multithreaded
 * apartment, then reports the result through callbacks. Run calls CoUninitialize only if
 * initialization succeeded. An exception from initialization, the operation, the tail or completed
 * itself goes to failed and is traced.
 */
using System.Runtime.InteropServices;

namespace CallaVia.Studio.Camera.Windows;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static partial class NativeCaptureRetirementWorker
{
    private const uint COINIT_MULTITHREADED = 0;

    [LibraryImport("ole32.dll", EntryPoint = "CoInitializeEx")]
    private static partial int CoInitializeEx(IntPtr reserved, uint concurrencyModel);

    [LibraryImport("ole32.dll", EntryPoint = "CoUninitialize")]
    private static partial void CoUninitialize();

    /// <summary>
    /// LongRunning asks the default scheduler for a dedicated thread rather than a pool thread, so
    /// the apartment set up in Run belongs to that thread only.
    /// </summary>
    internal static Task Start(Action operation, Action completed, Action<Exception> failed, Action? apartmentTail = null)
    {
        return Task.Factory.StartNew(
            () => Run(operation, completed, failed, apartmentTail),
            CancellationToken.None,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);
    }

    private static void Run(Action operation, Action completed, Action<Exception> failed, Action? apartmentTail)
    {
        try
        {
            var initialized = false;
            try
            {
                // ThrowExceptionForHR throws only for failing HRESULTs, so an already-initialized
                // thread still counts as initialized and gets its matching CoUninitialize.
                Marshal.ThrowExceptionForHR(CoInitializeEx(IntPtr.Zero, COINIT_MULTITHREADED));
                initialized = true;
                operation();
                apartmentTail?.Invoke();
            }
            finally
            {
                if (initialized)
                {
                    CoUninitialize();
                }
            }
            // Completed runs after COM teardown, and an exception it throws is routed to failed.
            completed();
        }
        catch (Exception ex)
        {
            failed(ex);
            System.Diagnostics.Trace.TraceError($"[NativeCaptureRetirementWorker] Native retirement quarantined: {ex}");
        }
    }
}
