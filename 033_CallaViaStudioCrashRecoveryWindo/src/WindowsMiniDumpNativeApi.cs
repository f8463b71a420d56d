/*
 * Wraps the Windows calls used to capture a minidump. MiniDumpWriteDump is bound at run time from
 * dbghelp.dll in the system directory, and kernel32 calls open the target process, flush and close
 * handles and check for a remote debugger. Create is the only constructor path; it loads the
 * library, binds the export to a delegate and frees the library if a listed load error occurs. The
 * instance holds that module until Dispose frees it once. Native failures come back as false with
 * the last error in an out parameter, not as exceptions.
 */
using System.Runtime.InteropServices;

namespace CallaVia.Studio.CrashRecovery.Windows;

internal sealed partial class WindowsMiniDumpNativeApi :
    IWindowsCrashNativeApi, IWindowsMiniDumpApi, IDisposable
{
    /// <summary>
    /// Module handle returned by NativeLibrary.Load in Create; it is freed only in Dispose.
    /// </summary>
    private readonly IntPtr _dbgHelpModule;
    private readonly MiniDumpWriteDumpDelegate _writeDump;
    /// <summary>
    /// Set to 1 by the first Dispose; every wrapper method checks it before making a native call.
    /// </summary>
    private int _disposed;

    private WindowsMiniDumpNativeApi(
        IntPtr dbgHelpModule,
        MiniDumpWriteDumpDelegate writeDump)
    {
        _dbgHelpModule = dbgHelpModule;
        _writeDump = writeDump;
    }

    public static WindowsMiniDumpNativeApi Create()
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new WindowsNativeCrashHandlerException(
                "native_crash_platform_unavailable",
                "Windows native crash capture is available only on Windows.");
        }

        // Resolves the OS-owned dbghelp.dll only from the System directory.
        var systemDirectory = Environment.SystemDirectory;
        if (string.IsNullOrWhiteSpace(systemDirectory))
        {
            throw new WindowsNativeCrashHandlerException(
                "windows_system_directory_unavailable",
                "Environment.SystemDirectory is unavailable.");
        }

        var libraryPath = Path.Combine(systemDirectory, "dbghelp.dll");
        var module = IntPtr.Zero;
        try
        {
            module = NativeLibrary.Load(libraryPath);
            var exported = NativeLibrary.GetExport(module, "MiniDumpWriteDump");
            var writeDump = Marshal
                .GetDelegateForFunctionPointer<MiniDumpWriteDumpDelegate>(exported);
            return new WindowsMiniDumpNativeApi(module, writeDump);
        }
        catch (Exception ex) when (
            ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            // Load can throw before module is assigned, so Free runs only when the load succeeded
            // and a later step failed.
            if (module != IntPtr.Zero)
            {
                NativeLibrary.Free(module);
            }

            throw new WindowsNativeCrashHandlerException(
                "dbghelp_minidump_capability_unavailable",
                $"MiniDumpWriteDump is unavailable from '{libraryPath}'.",
                ex);
        }
    }

    public unsafe bool WriteDump(
        nint processHandle,
        uint processId,
        nint fileHandle,
        WindowsMiniDumpType dumpType,
        in MiniDumpExceptionInformation exceptionInformation,
        out int failureHResult)
    {
        ThrowIfDisposed();
        // The in parameter is copied to a local so that its address can be taken and passed as the
        // exception-information pointer for this synchronous call.
        var stackExceptionParameter = exceptionInformation;
        var result = _writeDump(
            processHandle,
            processId,
            fileHandle,
            dumpType,
            (IntPtr)(&stackExceptionParameter),
            IntPtr.Zero,
            IntPtr.Zero);
        // This reads the error saved after the delegate call, which the delegate's SetLastError
        // setting records; success reports 0.
        failureHResult = result == 0 ? Marshal.GetLastPInvokeError() : 0;
        return result != 0;
    }

    /// <summary>
    /// Same call with a null exception-information pointer, for cases with no faulting exception
    /// context.
    /// </summary>
    public bool WriteDumpWithoutExceptionInformation(
        nint processHandle,
        uint processId,
        nint fileHandle,
        WindowsMiniDumpType dumpType,
        out int failureHResult)
    {
        ThrowIfDisposed();
        var result = _writeDump(
            processHandle,
            processId,
            fileHandle,
            dumpType,
            IntPtr.Zero,
            IntPtr.Zero,
            IntPtr.Zero);
        failureHResult = result == 0 ? Marshal.GetLastPInvokeError() : 0;
        return result != 0;
    }

    [LibraryImport(
        "kernel32.dll",
        SetLastError = true,
        EntryPoint = "FlushFileBuffers")]
    private static partial int FlushFileBuffers(nint fileHandle);

    public bool FlushFile(nint fileHandle, out int failureWin32Code)
    {
        ThrowIfDisposed();
        var result = FlushFileBuffers(fileHandle);
        failureWin32Code = result == 0 ? Marshal.GetLastPInvokeError() : 0;
        return result != 0;
    }

    [LibraryImport(
        "kernel32.dll",
        SetLastError = true,
        EntryPoint = "OpenProcess")]
    private static partial nint OpenProcess(
        uint desiredAccess,
        int inheritHandle,
        uint processId);

    /// <summary>
    /// The caller owns a non-zero returned handle and releases it through CloseNativeHandle; a zero
    /// result comes with the error code.
    /// </summary>
    public nint OpenProcessForMiniDump(uint processId, out int failureWin32Code)
    {
        ThrowIfDisposed();
        var result = OpenProcess(0x00000410u, 0, processId);
        failureWin32Code = result == nint.Zero ? Marshal.GetLastPInvokeError() : 0;
        return result;
    }

    [LibraryImport(
        "kernel32.dll",
        EntryPoint = "CloseHandle")]
    private static partial int CloseHandle(nint handle);

    public void CloseNativeHandle(nint handle)
    {
        ThrowIfDisposed();
        // A zero handle is skipped, so a failed OpenProcess result can be passed here without a
        // native call.
        if (handle != IntPtr.Zero)
        {
            CloseHandle(handle);
        }
    }

    [LibraryImport(
        "kernel32.dll",
        SetLastError = true,
        EntryPoint = "CheckRemoteDebuggerPresent")]
    private static partial int CheckRemoteDebuggerPresent(
        nint processHandle,
        out int debuggerPresent);

    public bool TryGetRemoteDebuggerAttached(
        nint processHandle,
        out bool debuggerAttached,
        out int failureWin32Code)
    {
        ThrowIfDisposed();
        var result = CheckRemoteDebuggerPresent(processHandle, out var debuggerPresent);
        // When the call fails, debuggerAttached is false, so the return value must be checked
        // before the flag means anything.
        debuggerAttached = result != 0 && debuggerPresent != 0;
        failureWin32Code = result != 0 ? 0 : Marshal.GetLastPInvokeError();
        return result != 0;
    }

    public void Dispose()
    {
        // The exchange lets only the first call free the module, even when calls race; later calls
        // return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        NativeLibrary.Free(_dbgHelpModule);
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
    }

    /// <summary>
    /// The explicit interface member forwards to the public WriteDump so both paths share the
    /// disposal check.
    /// </summary>
    bool IWindowsMiniDumpApi.WriteDump(
        nint processHandle,
        uint processId,
        nint fileHandle,
        WindowsMiniDumpType dumpType,
        in MiniDumpExceptionInformation exceptionInformation,
        out int failureHResult) => WriteDump(
            processHandle,
            processId,
            fileHandle,
            dumpType,
            in exceptionInformation,
            out failureHResult);

    /// <summary>
    /// SetLastError on the delegate makes the runtime save the native last error, so
    /// GetLastPInvokeError works after _writeDump.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi, SetLastError = true)]
    private delegate int MiniDumpWriteDumpDelegate(
        nint processHandle,
        uint processId,
        nint fileHandle,
        WindowsMiniDumpType dumpType,
        nint exceptionInformation,
        nint userStreamInformation,
        nint callbackInformation);
}
