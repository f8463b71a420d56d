/*
 * Reports the current process's garbage-collector figures as one successful result: heap size,
 * total allocations, per-generation collection counts, total pause time, GC mode and the last
 * completed collection. The timing bracket uses raw Stopwatch ticks, with the tick frequency
 * reported alongside.
 */
using System;
using System.Diagnostics;
using System.Runtime;
using CallaVia.Studio.Mcp.UiDiagnostics;

namespace CallaVia.Studio.Services.Mcp.UiDiagnostics;

internal static partial class McpRuntimeMemoryDiagnostics
{
    internal static McpUiDiagnosticsResult Capture(System.Threading.CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var started = Stopwatch.GetTimestamp();
        // Structured diagnostics must never force collection. Every value
        // below comes from a passive counter read from this .NET runtime.
        var allocated = GC.GetTotalAllocatedBytes(false);
        // Passing false means neither this call nor the allocation read waits for a collection, so
        // both figures are approximate values for this moment.
        var total = GC.GetTotalMemory(false);
        // GCKind.Any describes the most recent collection of any kind. Its Index is 0 before the
        // first collection, which LastCollection turns into null.
        var info = GC.GetGCMemoryInfo(GCKind.Any);
        // These are cumulative counts since process start. Each read is a separate call, so a
        // collection that happens between them can leave the figures slightly out of step.
        var c0 = GC.CollectionCount(0);
        var c1 = GC.CollectionCount(1);
        var c2 = GC.CollectionCount(2);
        // Total pause time across all collections, converted from a TimeSpan to fractional
        // milliseconds.
        var pause = GC.GetTotalPauseDuration().TotalMilliseconds;
        object? last = LastCollection(info);
        var data = new
        {
            adapterVersion = 1,
            process = Environment.ProcessId,
            clockDomain = "dotnet_stopwatch_ticks",
            startedNs = started,
            completedNs = Stopwatch.GetTimestamp(),
            ticksPerSecond = Stopwatch.Frequency,
            captureCompatibilityTruncated = false,
            captureTruncated = true,
            privacyClassification = false,
            textOriginKnown = false,
            processFreshness = false,
            heapBytes = total,
            allocatedBytesSinceProcessStart = allocated,
            collectionCounts = new { gen0 = c0, gen1 = c1, gen2 = c2 },
            pauseMilliseconds = pause,
            gcServerMode = GCSettings.IsServerGC,
            latencyMode = GCSettings.LatencyMode.ToString(),
            lastCollection = last,
            attribution =
                "current process managed runtime; no native/GPU/process-tree or retained-object attribution",
            freshnessSemantics =
                "approximate process-lifetime counter; includes diagnostics; independent reads can lag",
            heapSemantics =
                "last completed GC, not current heap or window deltas; null before any collection",
        };
        // Checked after all reads, so a cancellation throws instead of returning the result.
        cancellationToken.ThrowIfCancellationRequested();
        return McpUiDiagnosticsResult.Success(data);
    }

    /// <summary>
    /// The figures of the last completed collection; null before any collection.
    /// </summary>
    private static object? LastCollection(GCMemoryInfo info) => info.Index == 0 ? null : new
    {
        index = info.Index,
        generation = info.Generation,
        compacted = info.Compacted,
        concurrent = info.Concurrent,
        heapSizeBytes = info.HeapSizeBytes,
        fragmentedBytes = info.FragmentedBytes,
        promotedBytes = info.PromotedBytes,
        committedBytes = info.TotalCommittedBytes,
        pauseTimePercentage = info.PauseTimePercentage
    };
}
