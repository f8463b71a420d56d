/*
 * Defines the narrow interfaces through which crash capture reaches native Windows calls: writing
 * crash or snapshot dumps, writing minidumps with or without exception information, flushing the
 * dump file, opening the target process, checking for a remote debugger and closing raw handles.
 * Failures are reported as a false return together with an HRESULT or Win32 code in an out
 * parameter, not as exceptions. Two enums give the artifact operation names and the minidump
 * flags.
 */
using System.Runtime.Versioning;

namespace CallaVia.Studio.CrashRecovery.Windows;

internal interface INativeCrashDumpWriter
{
    NativeCrashDumpResult Write(NativeCrashDumpRequest request);
    NativeCrashDumpResult WriteProcessSnapshot(ProcessSnapshotDumpRequest request);
}

internal interface IWindowsMiniDumpApi
{
    bool WriteDump(
        nint processHandle,
        uint processId,
        nint fileHandle,
        WindowsMiniDumpType dumpType,
        in MiniDumpExceptionInformation exceptionInformation,
        out int failureHResult);

    bool WriteDumpWithoutExceptionInformation(
        nint processHandle,
        uint processId,
        nint fileHandle,
        WindowsMiniDumpType dumpType,
        out int failureHResult);

    bool FlushFile(nint fileHandle, out int failureWin32Code);
}

/// <summary>
/// Adds process and handle calls to the minidump calls and is disposable, so one object can own
/// whatever native state those calls need.
/// </summary>
internal interface IWindowsCrashNativeApi : IWindowsMiniDumpApi, IDisposable
{
    nint OpenProcessForMiniDump(uint processId, out int failureWin32Code);

    bool TryGetRemoteDebuggerAttached(
        nint processHandle,
        out bool debuggerAttached,
        out int failureWin32Code);

    void CloseNativeHandle(nint handle);
}

internal enum NativeCrashArtifactOperation
{
    Reserve,
    AccessReservation,
    CompleteCleanShutdown
}

/// <summary>
/// These are combinable bits, so asking for unloaded modules and thread info together gives 0x20 |
/// 0x1000 = 0x1020; Normal (0) adds nothing.
/// </summary>
[Flags]
internal enum WindowsMiniDumpType : uint
{
    Normal = 0,
    WithUnloadedModules = 0x00000020,
    WithThreadInfo = 0x00001000
}
