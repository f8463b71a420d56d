/*
 * Runs as a helper process that watches one target process through a 64-byte memory-mapped IPC
 * file and three named events, all named by a shared token. Run parses the arguments and turns any
 * exception into an exit code. RunCore then checks the schema word, opens the target by the
 * process id stored in the IPC file, and signals ready. It waits on the request event in 250 ms
 * slices, and each timeout gives the hang watchdog a turn on the same shared memory. When a
 * request arrives, the command word chooses either a crash dump into the pending file or an
 * immediate exit. Outcomes are reported through exit codes and a JSON status file placed next to
 * the dump path.
 */
using System.IO.MemoryMappedFiles;
using System.Diagnostics;
using System.Text.Json;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace CallaVia.Studio.CrashRecovery.Windows;

public static class WindowsNativeCrashDumperChild
{
    /// <summary>
    /// Parse reads options only after the first occurrence of this flag, and ignores any arguments
    /// before it.
    /// </summary>
    public const string RequestFlag = "--callavia-native-crash-dumper";

    public static bool IsRequested(IReadOnlyList<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        // Matching is ordinal, so a flag that differs only in case does not count.
        return arguments.Contains(RequestFlag, StringComparer.Ordinal);
    }

    /// <summary>
    /// Exit codes are 2 when not on Windows and 3 for any exception, including argument parse
    /// errors. Otherwise the code comes from RunCore: 0 for success or precondition-only, 4 when
    /// the target cannot be opened, 5 when the target exits, 6 for an invalid command and 7 when
    /// capture fails.
    /// </summary>
    public static int Run(IReadOnlyList<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        if (!OperatingSystem.IsWindows())
        {
            return 2;
        }

        try
        {
            return RunCore(Parse(arguments));
        }
        catch (Exception)
        {
            return 3;
        }
    }

    [SupportedOSPlatform("windows")]
    private static unsafe int RunCore(ChildConfiguration configuration)
    {
        // The IPC fields read here are an int32 schema at offset 0, an int32 command at 4, a
        // uint32 process id at 8, a uint32 thread id at 12 and an int64 exception-pointers value
        // at 16.
        const int IpcBytes = 64;
        const int IpcSchemaVersion = 2;
        const int CommandCapture = 1;
        const int CommandPreconditionOnly = 2;
        // The events are opened, not created, so the parent must already have created them under
        // the same token, user and session. If one is missing, OpenExisting throws, and Run
        // returns 3.
        var scope = new NamedWaitHandleOptions
        {
            CurrentUserOnly = true,
            CurrentSessionOnly = true
        };
        using var requestEvent = EventWaitHandle.OpenExisting(
            "CallaVia.NativeCrash.Request." + configuration.Token,
            scope);
        using var completeEvent = EventWaitHandle.OpenExisting(
            "CallaVia.NativeCrash.Complete." + configuration.Token,
            scope);
        using var readyEvent = EventWaitHandle.OpenExisting(
            "CallaVia.NativeCrash.Ready." + configuration.Token,
            scope);
        // The file must already exist. leaveOpen keeps the mapping from disposing the stream, and
        // both are disposed by their using declarations.
        using var ipcStream = new FileStream(
            configuration.IpcPath,
            FileMode.Open,
            FileAccess.ReadWrite,
            FileShare.ReadWrite | FileShare.Delete);
        using var ipcFile = MemoryMappedFile.CreateFromFile(
            ipcStream,
            mapName: null,
            capacity: IpcBytes,
            MemoryMappedFileAccess.ReadWrite,
            HandleInheritability.None,
            leaveOpen: true);
        using var ipcAccessor = ipcFile.CreateViewAccessor(0, IpcBytes, MemoryMappedFileAccess.ReadWrite);
        int schemaVersion = ipcAccessor.ReadInt32(0);
        if (schemaVersion != IpcSchemaVersion)
        {
            throw new WindowsNativeCrashHandlerException(
                "native_crash_ipc_schema_unsupported",
                $"IPC schema {schemaVersion} is unsupported.");
        }

        // The process id is read once, so it stays fixed for the whole life of this helper.
        uint processId = ipcAccessor.ReadUInt32(8);
        var pointerSource = (byte*)null;
        // AcquirePointer takes a reference on the view handle, which the outer finally releases.
        // PointerOffset moves past any page alignment so statePointer is the start of the 64-byte
        // view.
        ipcAccessor.SafeMemoryMappedViewHandle.AcquirePointer(ref pointerSource);
        var statePointer = pointerSource + ipcAccessor.PointerOffset;
        try
        {
            using var nativeApi = WindowsMiniDumpNativeApi.Create();
            // A zero handle means the open failed. The status file records the failure code, and
            // no events are signalled.
            nint processHandle = nativeApi.OpenProcessForMiniDump(processId, out int processFailure);
            if (processHandle == IntPtr.Zero)
            {
                WriteStatus(
                    configuration.PendingDumpPath,
                    new NativeCrashDumpResult(false, "minidump_target_open_failed", processFailure));
                return 4;
            }
            try
            {
                // This Process object is used only to poll HasExited. The unchecked cast
                // reinterprets the uint id without an overflow check.
                using var process = Process.GetProcessById(unchecked((int)processId));
                var watchdogState = new SharedMemoryHangWatchdogState(statePointer);
                var clock = new WindowsUnbiasedInterruptClock();
                var watchdog = new HangWatchdogDeadlineEvaluator(watchdogState, clock);
                // Ready is set only after the watchdog exists, so the parent sees ready only once
                // hang monitoring is active.
                readyEvent.Set();
                while (true)
                {
                    // The exit check runs before the request is acted on. A request that arrives
                    // just as the target exits therefore returns 5 without a dump.
                    bool requested = requestEvent.WaitOne(TimeSpan.FromMilliseconds(250));
                    if (process.HasExited)
                    {
                        return 5;
                    }
                    if (requested)
                    {
                        break;
                    }

                    EvaluateHangWatchdog(
                        configuration.HangDumpPath,
                        nativeApi,
                        processHandle,
                        processId,
                        watchdog);
                }

                // The command is read only after the request event fires, so the parent must write
                // it before signalling.
                int command = ipcAccessor.ReadInt32(4);
                if (command == CommandPreconditionOnly)
                {
                    return 0;
                }
                if (command != CommandCapture)
                {
                    WriteStatus(
                        configuration.PendingDumpPath,
                        new NativeCrashDumpResult(
                            false,
                            "native_crash_ipc_command_invalid",
                            command));
                    return 6;
                }

                uint faultingThreadId = ipcAccessor.ReadUInt32(12);
                nint exceptionPointers = new nint(ipcAccessor.ReadInt64(16));
                var result = CaptureDump(
                    configuration.PendingDumpPath,
                    nativeApi,
                    processHandle,
                    processId,
                    faultingThreadId,
                    exceptionPointers);
                // completeEvent is set only on the capture path, after the status is flushed. The
                // precondition-only and invalid-command returns leave it unset.
                WriteStatus(configuration.PendingDumpPath, result);
                completeEvent.Set();
                return result.IsSuccess ? 0 : 7;
            }
            finally
            {
                // Runs on every return after a successful open, including exits 5, 6 and 0.
                nativeApi.CloseNativeHandle(processHandle);
            }
        }
        finally
        {
            ipcAccessor.SafeMemoryMappedViewHandle.ReleasePointer();
        }
    }

    /// <summary>
    /// FileMode.Open requires the parent to have created the pending dump file already.
    /// WriteThrough skips the OS write cache so the dump reaches the disk directly.
    /// </summary>
    private static NativeCrashDumpResult CaptureDump(
        string pendingDumpPath,
        IWindowsMiniDumpApi nativeApi,
        nint processHandle,
        uint processId,
        uint faultingThreadId,
        nint exceptionPointers)
    {
        using var dumpStream = new FileStream(
            pendingDumpPath,
            FileMode.Open,
            FileAccess.ReadWrite,
            FileShare.Read | FileShare.Write | FileShare.Delete,
            bufferSize: 4096,
            FileOptions.WriteThrough);
        var writer = new WindowsMiniDumpWriter(nativeApi);
        return writer.Write(new NativeCrashDumpRequest(
            processHandle,
            processId,
            dumpStream.SafeFileHandle.DangerousGetHandle(),
            faultingThreadId,
            exceptionPointers,
            IncludeIndirectlyReferencedMemory: true));
    }

    /// <summary>
    /// Called on each 250 ms timeout. A failed debugger probe counts as "not attached", and its
    /// failure code goes into the status as the secondary diagnostic. Evaluations other than
    /// Claimed and InvalidConfiguration do nothing.
    /// </summary>
    private static void EvaluateHangWatchdog(
        string publishedHangDumpPath,
        IWindowsCrashNativeApi nativeApi,
        nint processHandle,
        uint processId,
        HangWatchdogDeadlineEvaluator evaluator)
    {
        bool debuggerProbeSucceeded = nativeApi.TryGetRemoteDebuggerAttached(
            processHandle,
            out bool debuggerAttached,
            out int probeFailure);
        var evaluation = evaluator.Evaluate(debuggerProbeSucceeded && debuggerAttached);
        if (evaluation == HangWatchdogEvaluation.Claimed)
        {
            var result = CaptureAndPublishHangDump(
                publishedHangDumpPath,
                nativeApi,
                processHandle,
                processId);
            // The status goes to the hang dump path plus ".status.json". Because WriteStatus uses
            // CreateNew, any later status for the same path is dropped silently.
            WriteStatus(
                publishedHangDumpPath,
                result,
                debuggerProbeSucceeded ? null : "hang_debugger_probe_failed",
                debuggerProbeSucceeded ? null : probeFailure);
            return;
        }
        if (evaluation == HangWatchdogEvaluation.InvalidConfiguration)
        {
            WriteStatus(
                publishedHangDumpPath,
                new NativeCrashDumpResult(
                    false,
                    "hang_watchdog_ipc_configuration_invalid",
                    null),
                debuggerProbeSucceeded ? null : "hang_debugger_probe_failed",
                debuggerProbeSucceeded ? null : probeFailure);
        }
    }

    /// <summary>
    /// Writes the dump to a ".pending" sibling first and publishes it under the final name only
    /// after the write succeeds and the file starts with the minidump signature. For example,
    /// hang.dmp is written as hang.dmp.pending and then either renamed to hang.dmp or archived as
    /// hang.dmp.invalid.
    /// </summary>
    private static NativeCrashDumpResult CaptureAndPublishHangDump(
        string publishedHangDumpPath,
        IWindowsMiniDumpApi nativeApi,
        nint processHandle,
        uint processId)
    {
        string pendingPath = publishedHangDumpPath + ".pending";
        string invalidPath = publishedHangDumpPath + ".invalid";
        try
        {
            NativeCrashDumpResult result;
            // CreateNew fails if a ".pending" file is left over, and that IOException becomes
            // hang_minidump_artifact_io_failed.
            using (var dumpStream = new FileStream(
                pendingPath,
                FileMode.CreateNew,
                FileAccess.ReadWrite,
                FileShare.Read,
                bufferSize: 4096,
                FileOptions.WriteThrough))
            {
                var writer = new WindowsMiniDumpWriter(nativeApi);
                result = writer.WriteProcessSnapshot(new ProcessSnapshotDumpRequest(
                    processHandle,
                    processId,
                    dumpStream.SafeFileHandle.DangerousGetHandle()));
            }
            // The stream is already closed here, so the signature check reads the finished file.
            if (!result.IsSuccess)
            {
                ArchiveInvalidHangEvidence(pendingPath, invalidPath);
                return result;
            }
            if (!HasMiniDumpSignature(pendingPath))
            {
                ArchiveInvalidHangEvidence(pendingPath, invalidPath);
                return new NativeCrashDumpResult(
                    false,
                    "hang_minidump_invalid_or_partial",
                    null);
            }
            // File.Move does not overwrite, so an existing published dump makes this throw, and
            // the catch reports an IO failure.
            File.Move(pendingPath, publishedHangDumpPath);
            return result;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new NativeCrashDumpResult(
                false,
                "hang_minidump_artifact_io_failed",
                exception.HResult);
        }
    }

    /// <summary>
    /// File.Move throws if the ".invalid" file already exists. CaptureAndPublishHangDump catches
    /// that as an artifact IO failure.
    /// </summary>
    private static void ArchiveInvalidHangEvidence(string pendingPath, string invalidPath)
    {
        if (File.Exists(pendingPath))
        {
            File.Move(pendingPath, invalidPath);
        }
    }

    /// <summary>
    /// Compares the first four bytes with ASCII "MDMP". A file with fewer than four bytes, or a
    /// read that returns fewer, gives false.
    /// </summary>
    private static bool HasMiniDumpSignature(string path)
    {
        Span<byte> signature = stackalloc byte[4];
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return stream.Read(signature) == signature.Length &&
            signature.SequenceEqual("MDMP"u8);
    }

    /// <summary>
    /// Reads option/value pairs after the request flag; if an option repeats, the last value wins.
    /// For example, "--ipc a --dump b --hang-dump c --token" followed by 32 hex digits succeeds. An
    /// option with no value, an unknown option or a token not in GUID "N" form throws. Paths are
    /// made absolute against the current directory.
    /// </summary>
    private static ChildConfiguration Parse(IReadOnlyList<string> arguments)
    {
        int requestIndex = -1;
        for (int index = 0; index < arguments.Count; index++)
        {
            if (string.Equals(arguments[index], RequestFlag, StringComparison.Ordinal))
            {
                requestIndex = index;
                break;
            }
        }
        if (requestIndex < 0)
        {
            throw new ArgumentException("Missing " + RequestFlag + ".", nameof(arguments));
        }

        string? ipcPath = null;
        string? pendingDumpPath = null;
        string? hangDumpPath = null;
        string? token = null;
        for (int index = requestIndex + 1; index < arguments.Count; index++)
        {
            string option = arguments[index];
            if (index + 1 >= arguments.Count)
            {
                throw new ArgumentException("Missing value for helper option '" + option + "'.", nameof(arguments));
            }

            // The pre-increment consumes the value, so each pass advances by two.
            string value = arguments[++index];
            switch (option)
            {
                case "--ipc":
                    ipcPath = value;
                    break;
                case "--dump":
                    pendingDumpPath = value;
                    break;
                case "--hang-dump":
                    hangDumpPath = value;
                    break;
                case "--token":
                    token = value;
                    break;
                default:
                    throw new ArgumentException("Unknown helper option '" + option + "'.", nameof(arguments));
            }
        }

        if (string.IsNullOrWhiteSpace(ipcPath) ||
            string.IsNullOrWhiteSpace(pendingDumpPath) ||
            string.IsNullOrWhiteSpace(hangDumpPath) ||
            string.IsNullOrWhiteSpace(token) ||
            !Guid.TryParseExact(token, "N", out _))
        {
            throw new ArgumentException("Native crash helper arguments are incomplete or invalid.", nameof(arguments));
        }

        return new ChildConfiguration(
            Path.GetFullPath(ipcPath),
            Path.GetFullPath(pendingDumpPath),
            Path.GetFullPath(hangDumpPath),
            token);
    }

    /// <summary>
    /// Writes the result as JSON to the given path plus ".status.json", with schema version 1 and
    /// the current UTC time. CreateNew means the first status for a path is the only one kept.
    /// </summary>
    private static void WriteStatus(
        string pendingDumpPath,
        NativeCrashDumpResult result,
        string? secondaryDiagnosticCode = null,
        int? secondaryFailureHResult = null)
    {
        try
        {
            var status = new NativeCrashStatus(
                1,
                DateTimeOffset.UtcNow,
                result.IsSuccess,
                result.DiagnosticCode,
                result.FailureHResult,
                secondaryDiagnosticCode,
                secondaryFailureHResult);
            byte[] statusBytes = JsonSerializer.SerializeToUtf8Bytes(status);
            using var statusStream = new FileStream(
                pendingDumpPath + ".status.json",
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.Read,
                bufferSize: 4096,
                FileOptions.WriteThrough);
            statusStream.Write(statusBytes);
            // The flush to disk finishes before RunCore sets completeEvent, so the status is on
            // disk before the parent is signalled.
            statusStream.Flush(flushToDisk: true);
        }
        catch (Exception)
        {
            // Nothing can be reported if even the adjacent status file cannot be written.
        }
    }

    /// <summary>
    /// Holds absolute paths and a token that has already been checked as a GUID in "N" format.
    /// </summary>
    private sealed record ChildConfiguration(
        string IpcPath,
        string PendingDumpPath,
        string HangDumpPath,
        string Token);

    /// <summary>
    /// Serialized with System.Text.Json's default options, so the JSON property names match these
    /// parameter names.
    /// </summary>
    private sealed record NativeCrashStatus(
        int SchemaVersion,
        DateTimeOffset TimestampUtc,
        bool IsSuccess,
        string DiagnosticCode,
        int? FailureHResult,
        string? SecondaryDiagnosticCode,
        int? SecondaryFailureHResult);
}
