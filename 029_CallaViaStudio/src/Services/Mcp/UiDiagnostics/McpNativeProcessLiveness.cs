/*
 * Reports the studio process and, on Linux only, its direct children, found by scanning /proc for
 * numeric entries whose stat file names this process as parent. Each process is reduced by
 * Describe to id, name, alive flag, UTC start time and thread count. On other systems the child
 * list stays empty and childrenEnumerated is false.
 */
using System.Diagnostics;
using CallaVia.Studio.Mcp.UiDiagnostics;

namespace CallaVia.Studio.Services.Mcp.UiDiagnostics;

/// <summary>
/// Whether the studio process and the helper processes it started (brokers, hosts) are alive:
/// identity, start time and thread count only, never command lines or environment.
/// </summary>
internal static class McpNativeProcessLiveness
{
    /// <summary>
    /// Once the list reaches this cap the scan still runs but adds nothing, and childrenTruncated
    /// reports true.
    /// </summary>
    private const int MaximumChildren = 32;

    internal static McpUiDiagnosticsResult Capture(McpUiDiagnosticsRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var self = Process.GetCurrentProcess();
        var children = new List<object>();
        if (OperatingSystem.IsLinux())
        {
            foreach (string directory in Directory.EnumerateDirectories("/proc"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Non-numeric entries are not processes, and ParentOf returns -1 for an unreadable
                // stat file, which never equals a real pid.
                if (children.Count == MaximumChildren || !int.TryParse(Path.GetFileName(directory), out int pid) || ParentOf(directory) != self.Id) continue;
                // If a child exits between the scan and the lookup, the catches below drop it
                // instead of failing the capture.
                try
                {
                    using var child = Process.GetProcessById(pid);
                    children.Add(Describe(child));
                }
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
            }
        }
        // The filter is only echoed back, passed through McpUiSafeValue.Text; it does not narrow
        // the scan.
        return McpUiDiagnosticsResult.Success(new
        {
            process = Describe(self),
            children,
            childrenEnumerated = OperatingSystem.IsLinux(),
            childrenTruncated = children.Count == MaximumChildren,
            filter = request.Filter is null ? null : McpUiSafeValue.Text(request.Filter)
        });
    }

    private static object Describe(Process process) => new
    {
        id = process.Id,
        name = McpUiSafeValue.Text(process.ProcessName),
        alive = !process.HasExited,
        startedUtc = process.StartTime.ToUniversalTime(),
        threads = process.Threads.Count
    };

    /// <summary>
    /// The parent pid from /proc/&lt;pid&gt;/stat, whose fourth field follows the parenthesised name.
    /// </summary>
    private static int ParentOf(string directory)
    {
        try
        {
            string stat = File.ReadAllText(Path.Combine(directory, "stat"));
            // A process name may hold spaces or parentheses, so the fields are split after the
            // last ')'. For example, "1234 (my app) S 1 ..." slices to "S 1 ...", so fields[0] is
            // the state and fields[1] is the parent pid, 1.
            var fields = stat[(stat.LastIndexOf(')') + 2)..].Split(' ');
            return fields.Length > 1 && int.TryParse(fields[1], out int parent) ? parent : -1;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return -1;
        }
    }
}
