/*
 * Windows-only discovery of which running programs play audio. ApplicationAudioProcessCatalog
 * walks a Toolhelp process snapshot and splits processes into those whose creation time and image
 * path can be read and those that cannot. ApplicationAudioSessionCatalog collects the PIDs that
 * own sessions on active render endpoints, recording COM failures as issues.
 * ApplicationAudioProcessResolver maps a watched executable path to a single process of a
 * snapshot. ApplicationAudioProcessBinding then opens a waitable handle on that process and
 * compares creation times, so a reused PID is rejected rather than taken for the observed process.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using NAudio.CoreAudioApi;

namespace CallaVia.Studio.Engine.Windows.Components.Audio;

/// <summary>One readable process lifetime: the PID plus its creation time tells PID reuse apart.</summary>
internal readonly record struct ApplicationAudioProcess(
    int ProcessId,
    int ParentProcessId,
    long CreationTimeUtcTicks,
    string ExecutablePath);

/// <summary>A process whose image path or start time could not be read; a zero creation time means unknown.</summary>
internal readonly record struct ApplicationAudioUnreadableProcess(
    int ProcessId,
    int ParentProcessId,
    long CreationTimeUtcTicks,
    string ExecutableName,
    string Reason);

/// <summary>
/// Together the two lists should hold each PID at most once; the resolver rejects a snapshot that
/// does not.
/// </summary>
internal sealed record ApplicationAudioProcessSnapshot(
    IReadOnlyList<ApplicationAudioProcess> Processes,
    IReadOnlyList<ApplicationAudioUnreadableProcess> UnreadableProcesses);

/// <summary>
/// Operation names the failing step, and HResult carries the COM error code.
/// </summary>
internal readonly record struct ApplicationAudioSessionIssue(string Operation, int HResult);

internal sealed record ApplicationAudioSessionSnapshot(
    IReadOnlyList<int> ProcessIds,
    IReadOnlyList<ApplicationAudioSessionIssue> Issues);

/// <summary>
/// Process is non-null only when Status is Resolved.
/// </summary>
internal readonly record struct ApplicationAudioProcessResolution(
    ApplicationAudioResolutionStatus Status,
    ApplicationAudioProcess? Process);

/// <summary>Enumerates every process with its parent, image path and creation time (Toolhelp snapshot).</summary>
internal static unsafe partial class ApplicationAudioProcessCatalog
{
    private const uint Th32csSnapProcess = 0x2;
    /// <summary>
    /// Limited query rights, which are enough for GetProcessTimes and QueryFullProcessImageNameW.
    /// </summary>
    private const uint ProcessQueryLimitedInformation = 0x1000;

    internal static ApplicationAudioProcessSnapshot ReadSnapshot()
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Application audio discovery requires Windows.");
        var processes = new List<ApplicationAudioProcess>();
        var unreadable = new List<ApplicationAudioUnreadableProcess>();
        // On failure this call returns INVALID_HANDLE_VALUE (-1), not 0, which is why the check
        // compares with -1.
        nint snapshot = CreateToolhelp32Snapshot(Th32csSnapProcess, 0);
        if (snapshot == -1)
            throw new InvalidOperationException($"CreateToolhelp32Snapshot failed: {Marshal.GetLastPInvokeError()}");
        try
        {
            ProcessEntry32 entry = default;
            // Process32FirstW fails unless Size holds the structure size before the first call.
            entry.Size = (uint)sizeof(ProcessEntry32);
            // The one entry is reused for every process, and the loop ends when Process32NextW
            // returns 0.
            for (bool more = Process32FirstW(snapshot, &entry) != 0; more; more = Process32NextW(snapshot, &entry) != 0)
            {
                int pid = (int)entry.ProcessId;
                int parent = (int)entry.ParentProcessId;
                // PID 0 is the idle pseudo-process; it owns nothing.
                if (pid == 0) continue;
                // ExeFile is a null-terminated fixed buffer, and the string is read up to the
                // terminator.
                string name = new(entry.ExeFile);
                // A process that fails either read is still recorded, with its Toolhelp name and
                // the reason, so the resolver can tell "not running" apart from "could not check".
                if (TryReadProcess(pid, out string? path, out long creation, out string reason))
                    processes.Add(new ApplicationAudioProcess(pid, parent, creation, path!));
                else
                    unreadable.Add(new ApplicationAudioUnreadableProcess(pid, parent, creation, name, reason));
            }
        }
        finally
        {
            CloseHandle(snapshot);
        }

        return new ApplicationAudioProcessSnapshot(processes, unreadable);
    }

    /// <summary>
    /// Reads the creation time first and the image path second. When a call fails, reason names
    /// that call and its Win32 error, and creationTicks keeps whatever was already read, so it
    /// stays 0 only if the time itself was unavailable.
    /// </summary>
    private static bool TryReadProcess(int pid, out string? path, out long creationTicks, out string reason)
    {
        path = null;
        creationTicks = 0;
        // OpenProcess returns 0 on failure, unlike the snapshot call.
        nint handle = OpenProcess(ProcessQueryLimitedInformation, 0, (uint)pid);
        if (handle == 0)
        {
            reason = $"OpenProcess failed ({Marshal.GetLastPInvokeError()})";
            return false;
        }

        try
        {
            if (GetProcessTimes(handle, out long created, out _, out _, out _) == 0)
            {
                reason = $"GetProcessTimes failed ({Marshal.GetLastPInvokeError()})";
                return false;
            }

            // Converts FILETIME to DateTime ticks, the same form TryReadCreationTicks produces, so
            // the two values compare directly.
            creationTicks = DateTime.FromFileTimeUtc(created).Ticks;
            char* buffer = stackalloc char[1024];
            // Capacity in characters on input; on output, the count written without the
            // terminator, which then serves as the string length.
            uint length = 1024;
            if (QueryFullProcessImageNameW(handle, 0, buffer, &length) == 0)
            {
                reason = $"QueryFullProcessImageName failed ({Marshal.GetLastPInvokeError()})";
                return false;
            }

            path = new string(buffer, 0, (int)length);
            reason = string.Empty;
            return true;
        }
        finally
        {
            // Closes the handle on every path once OpenProcess has succeeded.
            CloseHandle(handle);
        }
    }

    /// <summary>Reads the creation time of a live process handle, in UTC ticks.</summary>
    internal static bool TryReadCreationTicks(SafeWaitHandle handle, out long creationTicks)
    {
        creationTicks = 0;
        if (GetProcessTimes(handle.DangerousGetHandle(), out long created, out _, out _, out _) == 0)
            return false;
        // Same conversion as in TryReadProcess, so a binding can match the snapshot's value
        // exactly.
        creationTicks = DateTime.FromFileTimeUtc(created).Ticks;
        return true;
    }

    /// <summary>
    /// Mirrors the Win32 PROCESSENTRY32W layout. Field order, the pointer-sized heap field and the
    /// 260-character name must stay as they are for the size to match.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessEntry32
    {
        public uint Size;
        public uint Usage;
        public uint ProcessId;
        public nuint DefaultHeapId;
        public uint ModuleId;
        public uint Threads;
        public uint ParentProcessId;
        public int PriClassBase;
        public uint Flags;
        public fixed char ExeFile[260];
    }

    [LibraryImport("kernel32.dll", SetLastError = true)]
    private static partial nint CreateToolhelp32Snapshot(uint flags, uint processId);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    private static partial int Process32FirstW(nint snapshot, ProcessEntry32* entry);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    private static partial int Process32NextW(nint snapshot, ProcessEntry32* entry);

    /// <summary>
    /// Internal so that ApplicationAudioProcessBinding can open processes with its own access
    /// rights.
    /// </summary>
    [LibraryImport("kernel32.dll", SetLastError = true)]
    internal static partial nint OpenProcess(uint access, int inheritHandle, uint processId);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    private static partial int GetProcessTimes(nint process, out long creation, out long exit, out long kernel, out long user);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    private static partial int QueryFullProcessImageNameW(nint process, uint flags, char* name, uint* size);

    [LibraryImport("kernel32.dll")]
    private static partial int CloseHandle(nint handle);
}

/// <summary>Lists the PIDs that own an audio session on any active render endpoint.</summary>
internal static class ApplicationAudioSessionCatalog
{
    internal static ApplicationAudioSessionSnapshot ReadSnapshot()
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Application audio discovery requires Windows.");
        var ids = new HashSet<int>();
        var issues = new List<ApplicationAudioSessionIssue>();
        using var enumerator = new MMDeviceEnumerator();
        MMDeviceCollection devices;
        try
        {
            // If enumeration fails outright, the snapshot holds no PIDs and only this issue.
            devices = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
        }
        catch (COMException ex)
        {
            issues.Add(new ApplicationAudioSessionIssue("EnumerateAudioEndPoints", ex.HResult));
            return new ApplicationAudioSessionSnapshot([], issues);
        }

        foreach (var device in devices)
        {
            // One endpoint that fails is reported and skipped; the others still count.
            try
            {
                var sessions = device.AudioSessionManager.Sessions;
                for (int i = 0; i < sessions.Count; i++)
                {
                    var session = sessions[i];
                    // The system sounds session is skipped as not belonging to one application.
                    if (session.IsSystemSoundsSession) continue;
                    int pid = (int)session.GetProcessID;
                    // Only positive PIDs are kept, and the set merges a process that has sessions
                    // on several endpoints.
                    if (pid > 0) ids.Add(pid);
                }
            }
            catch (COMException ex)
            {
                issues.Add(new ApplicationAudioSessionIssue("EnumerateSessions", ex.HResult));
            }
            finally
            {
                // Each endpoint is disposed whether or not reading its sessions failed.
                device.Dispose();
            }
        }

        // Sorted ascending to give callers a stable order.
        return new ApplicationAudioSessionSnapshot(ids.Order().ToArray(), issues);
    }
}

/// <summary>Maps a watched executable path to the one process lifetime that runs it.</summary>
internal static class ApplicationAudioProcessResolver
{
    internal static ApplicationAudioProcessResolution Resolve(string path, ApplicationAudioProcessSnapshot snapshot)
    {
        var ids = snapshot.Processes.Select(p => p.ProcessId)
            .Concat(snapshot.UnreadableProcesses.Select(p => p.ProcessId));
        // A PID that appears twice, in one list or across both, makes the whole snapshot invalid.
        if (ids.Count() != ids.Distinct().Count())
            return new(ApplicationAudioResolutionStatus.InvalidSnapshot, null);

        // Paths are compared ignoring case, as Windows file paths are.
        var matches = snapshot.Processes
            .Where(p => string.Equals(p.ExecutablePath, path, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (matches.Length == 0)
        {
            // A process of that name that could not be read may be the one watched.
            var name = Path.GetFileName(path);
            // An unreadable process has no known full path, so only its file name is compared. A
            // match gives MetadataUnavailable rather than NotRunning.
            return snapshot.UnreadableProcesses.Any(p => string.Equals(p.ExecutableName, name, StringComparison.OrdinalIgnoreCase))
                ? new(ApplicationAudioResolutionStatus.MetadataUnavailable, null)
                : new(ApplicationAudioResolutionStatus.NotRunning, null);
        }

        // Several processes of one program (a browser and its helpers) resolve to the single one
        // whose parent is not itself a match; two such roots are ambiguous.
        var matchIds = matches.Select(p => p.ProcessId).ToHashSet();
        // Example: matches with PID 10 (parent 4), 11 (parent 10) and 12 (parent 10) give match
        // IDs {10, 11, 12}. Only PID 10 has a parent outside that set, so it resolves. Two
        // separate launches, each under a non-matching parent, give two roots and Ambiguous.
        var roots = matches.Where(p => !matchIds.Contains(p.ParentProcessId)).ToArray();
        return roots.Length == 1
            ? new(ApplicationAudioResolutionStatus.Resolved, roots[0])
            : new(ApplicationAudioResolutionStatus.Ambiguous, null);
    }
}

/// <summary>
/// A wait handle on one process lifetime; it is signaled when that process exits. Opening fails
/// when the PID now belongs to another process.
/// </summary>
internal sealed class ApplicationAudioProcessBinding : WaitHandle
{
    /// <summary>
    /// The synchronize right lets the handle be waited on; the query right is what GetProcessTimes
    /// needs.
    /// </summary>
    private const uint Synchronize = 0x00100000;
    private const uint ProcessQueryLimitedInformation = 0x1000;

    /// <summary>
    /// The base WaitHandle takes over the SafeWaitHandle and waits on it.
    /// </summary>
    private ApplicationAudioProcessBinding(SafeWaitHandle handle) => SafeWaitHandle = handle;

    internal static ApplicationAudioProcessBinding Open(ApplicationAudioProcess process)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Application audio capture requires Windows.");
        nint raw = ApplicationAudioProcessCatalog.OpenProcess(Synchronize | ProcessQueryLimitedInformation, 0, (uint)process.ProcessId);
        if (raw == 0)
            throw new InvalidOperationException($"Process {process.ProcessId} cannot be opened ({Marshal.GetLastPInvokeError()}).");
        var handle = new SafeWaitHandle(raw, ownsHandle: true);
        // A different creation time means the PID now belongs to another process. The handle is
        // released before throwing.
        if (!ApplicationAudioProcessCatalog.TryReadCreationTicks(handle, out long created) || created != process.CreationTimeUtcTicks)
        {
            handle.Dispose();
            throw new InvalidOperationException($"Process {process.ProcessId} is no longer the observed lifetime.");
        }

        return new ApplicationAudioProcessBinding(handle);
    }
}
