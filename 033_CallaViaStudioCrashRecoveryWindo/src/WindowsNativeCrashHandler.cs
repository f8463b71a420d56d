/*
 * Installs one process-wide native crash capture for a run. Install reserves the dump artifact and
 * creates a 64-byte memory-mapped IPC file. It then creates three named events, starts a helper
 * process that receives the file and dump paths, and waits for the helper to signal readiness.
 * Only then does it load the native bridge, handing it the mapped pointer and raw event handles.
 * The hang watchdog heartbeat keeps its state in that same mapped block. Every later lifecycle
 * call takes _lifecycleSync and checks a clean-shutdown state that moves from Active to Stopping
 * and then to Completed or Failed. CompleteCleanShutdown stops the bridge and helper and removes
 * the run's files.
 */
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace CallaVia.Studio.CrashRecovery.Windows;

public sealed partial class WindowsNativeCrashHandler
{
    /// <summary>
    /// Values of _cleanShutdownState. Only Active allows watchdog work, and Completed and Failed
    /// are terminal.
    /// </summary>
    private const int CleanShutdownActive = 0;
    private const int CleanShutdownStopping = 1;
    private const int CleanShutdownCompleted = 2;
    private const int CleanShutdownFailed = 3;
    private static readonly TimeSpan HelperReadyTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan DumpCompletionTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan HelperStopTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Process-wide install gate: 0 means not installed, 1 means an install is in progress, and 2
    /// means installed.
    /// </summary>
    private static int s_installState;

    private readonly WindowsNativeCrashBridge _bridge;
    private readonly NativeCrashArtifactOwner _artifact;
    private readonly string _ipcPath;
    private readonly FileStream _ipcFile;
    private readonly MemoryMappedFile _ipcMapping;
    private readonly MemoryMappedViewAccessor _ipcView;
    private readonly EventWaitHandle _requestEvent;
    private readonly EventWaitHandle _completionEvent;
    private readonly EventWaitHandle _readyEvent;
    private readonly Process _helperProcess;
    private readonly WindowsHangWatchdogHeartbeat _hangWatchdogHeartbeat;
    private readonly string _hangDumpPath;
    private readonly object _lifecycleSync = new();
    /// <summary>
    /// Start of the 64-byte IPC block, already shifted by the view's PointerOffset.
    /// ReleaseResources releases it once and then sets it to null.
    /// </summary>
    private unsafe byte* _ipcPointer;
    private Exception? _cleanShutdownFailure;
    private int _cleanShutdownState;

    private unsafe WindowsNativeCrashHandler(
        WindowsNativeCrashBridge bridge,
        NativeCrashArtifactOwner artifact,
        string ipcPath,
        FileStream ipcFile,
        MemoryMappedFile ipcMapping,
        MemoryMappedViewAccessor ipcView,
        byte* ipcPointer,
        EventWaitHandle requestEvent,
        EventWaitHandle completionEvent,
        EventWaitHandle readyEvent,
        Process helperProcess,
        WindowsHangWatchdogHeartbeat hangWatchdogHeartbeat,
        string hangDumpPath)
    {
        _bridge = bridge;
        _artifact = artifact;
        _ipcPath = ipcPath;
        _ipcFile = ipcFile;
        _ipcMapping = ipcMapping;
        _ipcView = ipcView;
        _ipcPointer = ipcPointer;
        _requestEvent = requestEvent;
        _completionEvent = completionEvent;
        _readyEvent = readyEvent;
        _helperProcess = helperProcess;
        _hangWatchdogHeartbeat = hangWatchdogHeartbeat;
        _hangDumpPath = hangDumpPath;
    }

    public string ReservedDumpPath => _artifact.ReservedPath;

    public string PublishedDumpPath => _artifact.PublishedPath;

    public string PublishedHangDumpPath => _hangDumpPath;

    /// <summary>
    /// Each acquired resource is kept in a local so the catch block can undo a partly finished
    /// install in reverse and rethrow. On success, ownership of every resource passes to the new
    /// handler.
    /// </summary>
    public static unsafe WindowsNativeCrashHandler Install(
        string dumpDirectoryPath,
        Guid runId,
        NativeCrashHelperLaunch helperLaunch)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dumpDirectoryPath);
        ArgumentNullException.ThrowIfNull(helperLaunch);
        if (runId == Guid.Empty)
        {
            throw new ArgumentException("Run ID must be non-empty.", nameof(runId));
        }
        if (!OperatingSystem.IsWindows())
        {
            throw new WindowsNativeCrashHandlerException(
                "native_crash_platform_unavailable",
                "Windows native crash capture is available only on Windows.",
                null);
        }
        // The compare-exchange from 0 to 1 lets only one caller proceed. A second or concurrent
        // install fails here without touching any resources.
        if (Interlocked.CompareExchange(ref s_installState, 1, 0) != 0)
        {
            throw new WindowsNativeCrashHandlerException(
                "native_crash_handler_already_installed",
                "The process-wide native crash handler is already installed.",
                null);
        }

        NativeCrashArtifactOwner? artifact = null;
        WindowsNativeCrashBridge? bridge = null;
        FileStream? ipcFile = null;
        MemoryMappedFile? mapping = null;
        MemoryMappedViewAccessor? view = null;
        EventWaitHandle? requestEvent = null;
        EventWaitHandle? completionEvent = null;
        EventWaitHandle? readyEvent = null;
        Process? helperProcess = null;
        byte* pointer = null;
        // With the "N" format the run ID becomes 32 hex digits without hyphens, and the same
        // digits are reused as the suffix of the event names and the helper's token.
        var ipcPath = Path.Combine(dumpDirectoryPath, $"native_{runId:N}.ipc");
        var hangDumpPath = Path.Combine(dumpDirectoryPath, $"hang_{runId:N}.dmp");
        try
        {
            artifact = NativeCrashArtifactOwner.Reserve(dumpDirectoryPath, runId);
            ipcFile = CreateIpcFile(ipcPath);
            // The mapping capacity of 64 bytes matches the length that CreateIpcFile sets on the
            // file. leaveOpen keeps ipcFile under this code's own disposal.
            mapping = MemoryMappedFile.CreateFromFile(
                ipcFile,
                mapName: null,
                64,
                MemoryMappedFileAccess.ReadWrite,
                HandleInheritability.None,
                leaveOpen: true);
            view = mapping.CreateViewAccessor(0, 64, MemoryMappedFileAccess.ReadWrite);
            // AcquirePointer adds a reference to the view handle, and the later ReleasePointer
            // must balance it. The view may begin at an aligned address before the requested
            // offset, so PointerOffset is added to reach byte 0 of the block.
            view.SafeMemoryMappedViewHandle.AcquirePointer(ref pointer);
            pointer += view.PointerOffset;
            NativeCrashIpcLayout.Initialize(pointer, (uint)Environment.ProcessId);
            var suffix = runId.ToString("N");
            // Limits the named events to the same user and session, and the helper started below
            // runs in both.
            var waitHandleOptions = new NamedWaitHandleOptions
            {
                CurrentUserOnly = true,
                CurrentSessionOnly = true
            };
            // The request and completion events reset automatically, so each Set wakes a single
            // wait. The ready event is manual-reset and stays signaled once the helper has set it.
            requestEvent = new EventWaitHandle(
                false,
                EventResetMode.AutoReset,
                "CallaVia.NativeCrash.Request." + suffix,
                waitHandleOptions);
            completionEvent = new EventWaitHandle(
                false,
                EventResetMode.AutoReset,
                "CallaVia.NativeCrash.Complete." + suffix,
                waitHandleOptions);
            readyEvent = new EventWaitHandle(
                false,
                EventResetMode.ManualReset,
                "CallaVia.NativeCrash.Ready." + suffix,
                waitHandleOptions);
            helperProcess = StartHelper(
                helperLaunch,
                ipcPath,
                artifact.ReservedPath,
                hangDumpPath,
                suffix);
            // Without a ready signal within 10 seconds, the error code tells apart a helper that
            // exited (its exit code goes in the message) from one that is still running.
            if (!readyEvent.WaitOne(HelperReadyTimeout))
            {
                throw new WindowsNativeCrashHandlerException(
                    helperProcess.HasExited
                        ? "native_crash_helper_exited_before_ready"
                        : "native_crash_helper_ready_timeout",
                    helperProcess.HasExited
                        ? $"Native crash helper exited with code {helperProcess.ExitCode} before readiness."
                        : $"Native crash helper did not become ready within {HelperReadyTimeout}.",
                    null);
            }

            var nativeBridgePath = Path.Combine(
                AppContext.BaseDirectory,
                "CallaVia.Studio.CrashRecovery.Native.dll");
            // The raw event handles stay valid only while the EventWaitHandle objects are alive.
            // For this reason, clean shutdown stops the bridge before ReleaseResources disposes
            // them.
            bridge = WindowsNativeCrashBridge.Install(
                nativeBridgePath,
                (nint)pointer,
                requestEvent.SafeWaitHandle.DangerousGetHandle(),
                completionEvent.SafeWaitHandle.DangerousGetHandle(),
                DumpCompletionTimeout);
            // The watchdog state is written into the same mapped block whose file path the helper
            // was given.
            var hangWatchdogHeartbeat = new WindowsHangWatchdogHeartbeat(
                new SharedMemoryHangWatchdogState(pointer),
                new WindowsUnbiasedInterruptClock(),
                WindowsThreadIdentity.GetCurrent);
            var handler = new WindowsNativeCrashHandler(
                bridge,
                artifact,
                ipcPath,
                ipcFile,
                mapping,
                view,
                pointer,
                requestEvent,
                completionEvent,
                readyEvent,
                helperProcess,
                hangWatchdogHeartbeat,
                hangDumpPath);
            // Setting the state to 2 marks the install as finished, and nothing in this file sets
            // it back after a success.
            Volatile.Write(ref s_installState, 2);
            return handler;
        }
        catch
        {
            // An error from stopping the bridge is swallowed so that the remaining cleanup still
            // runs before the original exception is rethrown.
            try
            {
                bridge?.CompleteCleanShutdown();
            }
            catch (Exception)
            {
            }
            // The pointer is released only if AcquirePointer actually set it.
            if (pointer != null)
            {
                view?.SafeMemoryMappedViewHandle.ReleasePointer();
            }
            view?.Dispose();
            mapping?.Dispose();
            ipcFile?.Dispose();
            requestEvent?.Dispose();
            completionEvent?.Dispose();
            readyEvent?.Dispose();
            // A helper that is still running is killed along with its child processes, so no
            // dumper is left waiting on events that are about to be disposed.
            if (helperProcess is not null && !helperProcess.HasExited)
            {
                helperProcess.Kill(entireProcessTree: true);
            }
            helperProcess?.Dispose();
            TryDeleteExact(ipcPath);
            artifact?.CompleteCleanShutdown();
            // Resetting the gate to 0 after a failed install lets a later Install call try again.
            Volatile.Write(ref s_installState, 0);
            throw;
        }
    }

    /// <summary>
    /// Arming after shutdown has started throws ObjectDisposedException, whereas pulsing and
    /// disarming only return or do nothing.
    /// </summary>
    public void ArmHangWatchdog(TimeSpan timeout)
    {
        lock (_lifecycleSync)
        {
            ThrowIfCleanShutdownStarted();
            _hangWatchdogHeartbeat.Arm(timeout);
        }
    }

    /// <summary>
    /// The lock keeps a pulse from interleaving with the change out of Active. After that change,
    /// callers get ShuttingDown rather than an exception.
    /// </summary>
    public HangWatchdogPulseResult PulseHangWatchdog()
    {
        lock (_lifecycleSync)
        {
            return Volatile.Read(ref _cleanShutdownState) == CleanShutdownActive
                ? _hangWatchdogHeartbeat.Pulse()
                : HangWatchdogPulseResult.ShuttingDown;
        }
    }

    public void DisarmHangWatchdog()
    {
        lock (_lifecycleSync)
        {
            if (Volatile.Read(ref _cleanShutdownState) == CleanShutdownActive)
            {
                _hangWatchdogHeartbeat.Disarm();
            }
        }
    }

    /// <summary>
    /// Calling this again after it completed does nothing. After a failure, each call throws with
    /// the first failure attached, and a call made while Stopping reports reentrancy. Any exception
    /// in the sequence moves the state to Failed for good.
    /// </summary>
    public void CompleteCleanShutdown()
    {
        lock (_lifecycleSync)
        {
            var currentState = Volatile.Read(ref _cleanShutdownState);
            if (currentState == CleanShutdownCompleted)
            {
                return;
            }
            if (currentState == CleanShutdownFailed)
            {
                throw new WindowsNativeCrashHandlerException(
                    "native_crash_clean_shutdown_previously_failed",
                    "Native crash handler clean shutdown previously failed and cannot be retried.",
                    _cleanShutdownFailure);
            }
            if (currentState != CleanShutdownActive)
            {
                throw new WindowsNativeCrashHandlerException(
                    "native_crash_clean_shutdown_reentrant",
                    "Native crash handler clean shutdown is already in progress.",
                    null);
            }

            // Moving to Stopping before any other step makes concurrent pulse, arm and disarm
            // calls see that shutdown has started.
            Volatile.Write(ref _cleanShutdownState, CleanShutdownStopping);
            _hangWatchdogHeartbeat.Disarm();
            try
            {
                // The bridge is stopped first so that native code can no longer use the shared
                // block or the event handles while the helper is being stopped.
                _bridge.CompleteCleanShutdown();
                // The command is written into the shared block before the request event is set, so
                // the helper finds it already there when it wakes. A clean stop is then measured
                // by the helper exiting.
                WriteCommand(2, 0, nint.Zero);
                _requestEvent.Set();
                if (!_helperProcess.WaitForExit((int)HelperStopTimeout.TotalMilliseconds))
                {
                    throw new WindowsNativeCrashHandlerException(
                        "native_crash_helper_stop_timeout",
                        $"Native crash helper did not stop within {HelperStopTimeout}.",
                        null);
                }
                // An exit code other than zero counts as a failed clean shutdown even though the
                // helper stopped.
                if (_helperProcess.ExitCode != 0)
                {
                    throw new WindowsNativeCrashHandlerException(
                        "native_crash_helper_clean_exit_failed",
                        $"Native crash helper exited with code {_helperProcess.ExitCode} during clean shutdown.",
                        null);
                }
                // The mapping, file stream and events are released before their files are deleted.
                // The status file path is the reserved dump path with ".status.json" appended.
                _artifact.CompleteCleanShutdown();
                ReleaseResources();
                DeleteExactForCleanShutdown(_artifact.ReservedPath + ".status.json");
                DeleteExactForCleanShutdown(_ipcPath);
                Volatile.Write(ref _cleanShutdownState, CleanShutdownCompleted);
            }
            catch (Exception exception)
            {
                _cleanShutdownFailure = exception;
                Volatile.Write(ref _cleanShutdownState, CleanShutdownFailed);
                throw;
            }
        }
    }

    /// <summary>
    /// Any state other than Active, including Completed and Failed, is treated as disposed.
    /// </summary>
    private void ThrowIfCleanShutdownStarted()
    {
        if (Volatile.Read(ref _cleanShutdownState) != CleanShutdownActive)
        {
            throw new ObjectDisposedException(nameof(WindowsNativeCrashHandler));
        }
    }

    /// <summary>
    /// CreateNew makes creation fail if a file for this run ID already exists. The share flags let
    /// the helper open the file and allow it to be deleted while open. Its length is set to 64 and
    /// flushed to disk before it is mapped, so the mapping has a file of the full size behind it.
    /// </summary>
    private static FileStream CreateIpcFile(string ipcPath)
    {
        var stream = new FileStream(
            ipcPath,
            FileMode.CreateNew,
            FileAccess.ReadWrite,
            FileShare.ReadWrite | FileShare.Delete,
            4096,
            FileOptions.WriteThrough);
        stream.SetLength(64);
        stream.Flush(flushToDisk: true);
        return stream;
    }

    /// <summary>
    /// The optional assembly path is added before the flags so it reaches the executable as its
    /// first argument. ArgumentList passes each path as a separate argument, so spaces in a path do
    /// not split it. A null result from Process.Start becomes a handler exception.
    /// </summary>
    private static Process StartHelper(
        NativeCrashHelperLaunch launch,
        string ipcPath,
        string pendingDumpPath,
        string hangDumpPath,
        string token)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = launch.ExecutablePath,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Directory.GetCurrentDirectory()
        };
        if (launch.ManagedAssemblyPath is not null)
        {
            startInfo.ArgumentList.Add(launch.ManagedAssemblyPath);
        }
        startInfo.ArgumentList.Add("--callavia-native-crash-dumper");
        startInfo.ArgumentList.Add("--ipc");
        startInfo.ArgumentList.Add(ipcPath);
        startInfo.ArgumentList.Add("--dump");
        startInfo.ArgumentList.Add(pendingDumpPath);
        startInfo.ArgumentList.Add("--hang-dump");
        startInfo.ArgumentList.Add(hangDumpPath);
        startInfo.ArgumentList.Add("--token");
        startInfo.ArgumentList.Add(token);

        return Process.Start(startInfo)
            ?? throw new WindowsNativeCrashHandlerException(
                "native_crash_helper_start_failed",
                "Failed to start native crash helper '" + launch.ExecutablePath + "'.",
                null);
    }

    /// <summary>
    /// The pointer is released before the view is disposed, and setting it to null stops a second
    /// release. The process object is disposed here, but the helper has already exited.
    /// </summary>
    private unsafe void ReleaseResources()
    {
        if (_ipcPointer is not null)
        {
            _ipcView.SafeMemoryMappedViewHandle.ReleasePointer();
            _ipcPointer = null;
        }
        _ipcView.Dispose();
        _ipcMapping.Dispose();
        _ipcFile.Dispose();
        _requestEvent.Dispose();
        _completionEvent.Dispose();
        _readyEvent.Dispose();
        _helperProcess.Dispose();
    }

    /// <summary>
    /// Used only when undoing a failed install: I/O and access errors are ignored so they do not
    /// replace the exception being rethrown.
    /// </summary>
    private static void TryDeleteExact(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// During clean shutdown, a file that cannot be removed is reported as a handler exception.
    /// That exception reaches CompleteCleanShutdown's catch and marks the shutdown as Failed.
    /// </summary>
    private static void DeleteExactForCleanShutdown(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new WindowsNativeCrashHandlerException(
                "native_crash_clean_artifact_cleanup_failed",
                "Failed to remove clean-shutdown artifact '" + path + "'.",
                exception);
        }
    }
}
