/*
 * Turns crash and hang dump requests into minidump writes through IWindowsMiniDumpApi, always with
 * ProductionDumpType. A crash dump is first written with the faulting thread's exception
 * information. If that fails with the access error code, it is retried without exception
 * information and still reported as a success. A hang snapshot is always written without exception
 * information. Each successful write is followed by a flush, and a failed flush turns the result
 * into a failure; requests with zero handles or IDs throw ArgumentException before any native
 * call.
 */
namespace CallaVia.Studio.CrashRecovery.Windows;

internal sealed class WindowsMiniDumpWriter : INativeCrashDumpWriter
{
    /// <summary>
    /// HRESULT form of the access error; this is the only failure code that leads to the degraded
    /// retry.
    /// </summary>
    private const int HResultErrorNoAccess = unchecked((int)0x800703E6);

    internal const WindowsMiniDumpType ProductionDumpType =
        WindowsMiniDumpType.WithUnloadedModules | WindowsMiniDumpType.WithThreadInfo;

    private readonly IWindowsMiniDumpApi _api;

    public WindowsMiniDumpWriter(IWindowsMiniDumpApi api)
    {
        ArgumentNullException.ThrowIfNull(api);
        _api = api;
    }

    public NativeCrashDumpResult Write(NativeCrashDumpRequest request)
    {
        ValidateRequest(request);
        // The request's fields are packed into the exception-information structure that the first
        // write passes by reference.
        var exception = new MiniDumpExceptionInformation(
            request.FaultingThreadId,
            request.ExceptionPointers,
            request.ClientPointers);

        if (!_api.WriteDump(
                request.ProcessHandle,
                request.ProcessId,
                request.FileHandle,
                ProductionDumpType,
                in exception,
                out var hResult))
        {
            // For example, a first write failing with this code and a retry that succeeds and
            // flushes gives a success whose code is still this HRESULT.
            if (hResult == HResultErrorNoAccess)
            {
                if (!_api.WriteDumpWithoutExceptionInformation(
                        request.ProcessHandle,
                        request.ProcessId,
                        request.FileHandle,
                        ProductionDumpType,
                        out var degradedHResult))
                {
                    return new NativeCrashDumpResult(false, "minidump_degraded_write_failed", degradedHResult);
                }
                if (!_api.FlushFile(request.FileHandle, out var degradedFlushError))
                {
                    return new NativeCrashDumpResult(false, "minidump_flush_failed", degradedFlushError);
                }
                // The result keeps the first attempt's code, which records that the dump lacks the
                // exception stream.
                return new NativeCrashDumpResult(
                    true,
                    "minidump_captured_without_exception_stream",
                    hResult);
            }
            // Any other failure code gets no retry.
            return new NativeCrashDumpResult(false, "minidump_write_failed", hResult);
        }
        // The dump counts as captured only after the file buffers are flushed.
        if (!_api.FlushFile(request.FileHandle, out var flushError))
        {
            return new NativeCrashDumpResult(false, "minidump_flush_failed", flushError);
        }

        return new NativeCrashDumpResult(true, "minidump_captured_with_exception_stream");
    }

    /// <summary>
    /// A snapshot has no faulting thread or exception, so it needs only the process, its ID and the
    /// file.
    /// </summary>
    public NativeCrashDumpResult WriteProcessSnapshot(ProcessSnapshotDumpRequest request)
    {
        ValidateProcessSnapshotRequest(request);
        if (!_api.WriteDumpWithoutExceptionInformation(
                 request.ProcessHandle,
                 request.ProcessId,
                 request.FileHandle,
                 ProductionDumpType,
                 out var hResult))
        {
            return new NativeCrashDumpResult(false, "hang_minidump_write_failed", hResult);
        }

        if (!_api.FlushFile(request.FileHandle, out var flushError))
        {
            return new NativeCrashDumpResult(false, "hang_minidump_flush_failed", flushError);
        }

        return new NativeCrashDumpResult(true, "hang_minidump_captured");
    }

    /// <summary>
    /// The checks run in order and the first zero field throws; ClientPointers is passed through
    /// unchecked.
    /// </summary>
    private static void ValidateRequest(NativeCrashDumpRequest request)
    {
        if (request.ProcessHandle == nint.Zero)
        {
            throw new ArgumentException("Process handle must be non-zero.", nameof(request));
        }

        if (request.ProcessId == 0)
        {
            throw new ArgumentException("Process ID must be non-zero.", nameof(request));
        }

        if (request.FileHandle == nint.Zero)
        {
            throw new ArgumentException("File handle must be non-zero.", nameof(request));
        }

        if (request.FaultingThreadId == 0)
        {
            throw new ArgumentException("Faulting thread ID must be non-zero.", nameof(request));
        }

        if (request.ExceptionPointers == nint.Zero)
        {
            throw new ArgumentException("Exception pointers must be non-zero.", nameof(request));
        }
    }

    private static void ValidateProcessSnapshotRequest(ProcessSnapshotDumpRequest request)
    {
        if (request.ProcessHandle == nint.Zero)
        {
            throw new ArgumentException("Process handle must be non-zero.", nameof(request));
        }

        if (request.ProcessId == 0)
        {
            throw new ArgumentException("Process ID must be non-zero.", nameof(request));
        }

        if (request.FileHandle == nint.Zero)
        {
            throw new ArgumentException("File handle must be non-zero.", nameof(request));
        }
    }
}
