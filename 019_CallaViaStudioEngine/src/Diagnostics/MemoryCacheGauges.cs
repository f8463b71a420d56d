/*
 * Process-wide static registry that diagnostic readers query for memory figures. It holds a
 * thumbnail cache snapshot replaced under a lock and a GPU memory callback that is swapped
 * atomically and invoked on each read. It also keeps weakly keyed tables of compositor gauges and
 * animated image sources. A registered object that is collected without unregistering simply
 * disappears from later snapshots. Readers enumerate the tables on demand and copy or sum values
 * at that moment.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace CallaVia.Studio.Engine.Diagnostics;

/// <summary>
/// Scoped-interface diagnostic gauges.  This intentionally does not expose an engine root to the application.
/// </summary>
internal static class MemoryCacheGauges
{
    private static readonly Lock Gate = new();
    private static ThumbnailCacheDiagnostics s_thumbnails;
    private static Func<GpuProcessMemoryDiagnostics?>? s_gpuMemory;

    // 处于 dispose 过程中的合成器不在快照中；弱引用在合成器正确 dispose 后自动消失。
    private static readonly ConditionalWeakTable<CompositorCacheGauge, object?> Compositors = new();

    // 弱引用注册：源未 dispose 时随撤销自动退出；忘记撤销不会保住它本来应释放的内存。
    private static readonly ConditionalWeakTable<IAnimatedImageMemorySource, object?> AnimatedImageSources
        = new();

    internal static ThumbnailCacheDiagnostics Thumbnails
    {
        // Reads under the same lock as the publisher, so a read never sees a partly written
        // struct.
        get { lock (Gate) { return s_thumbnails; } }
    }

    internal static void PublishThumbnails(in ThumbnailCacheDiagnostics diagnostics)
    {
        lock (Gate)
        {
            s_thumbnails = diagnostics;
        }
    }

    internal static void SetGpuMemorySource(Func<GpuProcessMemoryDiagnostics?>? source) =>
        Volatile.Write(ref s_gpuMemory, source);

    /// <summary>
    /// Returns null when no source is set; the callback runs on the caller's thread, outside any
    /// lock.
    /// </summary>
    internal static GpuProcessMemoryDiagnostics? GpuMemory =>
        Volatile.Read(ref s_gpuMemory)?.Invoke();

    internal static CompositorCacheGauge RegisterCompositor(string kind)
    {
        var gauge = new CompositorCacheGauge(kind);
        // Add throws on a duplicate key, but each gauge here is newly created.
        Compositors.Add(gauge, null);
        return gauge;
    }

    internal static void UnregisterCompositor(CompositorCacheGauge gauge) => Compositors.Remove(gauge);

    internal static void RegisterAnimatedImage(IAnimatedImageMemorySource source) =>
        AnimatedImageSources.AddOrUpdate(source, null);

    internal static void UnregisterAnimatedImage(IAnimatedImageMemorySource source) =>
        AnimatedImageSources.Remove(source);

    internal static bool IsAnimatedImageRegistered(IAnimatedImageMemorySource source) =>
        AnimatedImageSources.TryGetValue(source, out _);

    internal static AnimatedImageMemoryDiagnostics AnimatedImages
    {
        get
        {
            var total = default(AnimatedImageMemoryDiagnostics);
            foreach (var pair in AnimatedImageSources)
            {
                // Sums each live source's snapshot; an empty table yields the default value.
                AnimatedImageMemoryDiagnostics d = pair.Key.SnapshotMemory();
                total = total.Add(in d);
            }

            return total;
        }
    }

    internal static List<(string Kind, CompositorCacheDiagnostics Diagnostics)> SnapshotCompositors()
    {
        var result = new List<(string, CompositorCacheDiagnostics)>();
        foreach (KeyValuePair<CompositorCacheGauge, object?> pair in Compositors)
        {
            result.Add((pair.Key.Kind, pair.Key.Read()));
        }

        // An ordinal sort by Kind keeps the output independent of table enumeration order; entries
        // with equal kinds have no guaranteed relative order.
        result.Sort(static (left, right) => string.CompareOrdinal(left.Item1, right.Item1));
        return result;
    }
}
