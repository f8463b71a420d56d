/*
 * Value types that carry the inputs and outcome of a native dump write: exception details for the
 * faulting thread, requests naming the process and the target file handle, and a success flag with
 * a diagnostic code and an optional HRESULT.
 */
namespace CallaVia.Studio.CrashRecovery.Windows;

internal readonly struct MiniDumpExceptionInformation
{
    public readonly uint ThreadId;
    public readonly nint ExceptionPointers;
    /// <summary>
    /// Stored as a 4-byte 0 or 1 instead of a bool; ClientPointers converts it back.
    /// </summary>
    private readonly int _clientPointers;

    public MiniDumpExceptionInformation(uint threadId, nint exceptionPointers, bool clientPointers)
    {
        ThreadId = threadId;
        ExceptionPointers = exceptionPointers;
        _clientPointers = clientPointers ? 1 : 0;
    }

    public bool ClientPointers => _clientPointers != 0;
}

internal readonly record struct NativeCrashDumpRequest(
    nint ProcessHandle,
    uint ProcessId,
    nint FileHandle,
    uint FaultingThreadId,
    nint ExceptionPointers,
    bool ClientPointers = true,
    bool IncludeIndirectlyReferencedMemory = false);

internal readonly record struct ProcessSnapshotDumpRequest(
    nint ProcessHandle,
    uint ProcessId,
    nint FileHandle);

internal readonly record struct NativeCrashDumpResult(
    bool IsSuccess,
    string DiagnosticCode,
    int? FailureHResult = null);
