/*
 * Holds compositor cache statistics in a record struct and keeps the latest snapshot in a gauge
 * for readers on other threads. A writer passes each new snapshot to Publish, and Read returns a
 * copy of the last one, or the default value before any Publish.
 */
namespace CallaVia.Studio.Engine.Diagnostics;

/// <summary>
/// Because this is a record struct, == in Publish compares all twenty-one fields by value.
/// </summary>
public readonly record struct CompositorCacheDiagnostics(
    int SourceEntries,
    int CanvasEntries,
    long RetainedBytes,
    long BudgetBytes,
    long OverBudgetBytes,
    long MaxRetainedBytes,
    long Evictions,
    int FilterResultEntries,
    long FilterResultBytes,
    long ScratchBytes,
    long ScratchAllocations,
    long ImageUploadBytes,
    long ImageUploadAllocations,
    long ImageUploadReplacements,
    long SvgGpuRasterizations,
    long SvgGpuSurfaceRebuilds,
    long SvgGpuSurfaceBytes,
    long SvgGpuSurfacePeakBytes,
    int PoolRetiredResources,
    long PoolDestroyFailures,
    long PoolIdleTrims);

/// <summary>Live gauge holding the most recently published
/// <see cref="CompositorCacheDiagnostics"/>. Publish skips unchanged values
/// on the writer side; Read returns the last published snapshot under the
/// lock. Disposing unregisters the gauge.</summary>
internal sealed class CompositorCacheGauge : IDisposable
{
    private CompositorCacheDiagnostics _published;
    /// <summary>
    /// This field is read and written only in Publish, outside the lock, as the writer's own copy
    /// for the change test.
    /// </summary>
    private CompositorCacheDiagnostics _lastWritten;
    private readonly Lock _gate = new();

    internal CompositorCacheGauge(string kind) => Kind = kind;

    internal string Kind { get; }

    internal void Publish(in CompositorCacheDiagnostics diagnostics)
    {
        // A snapshot equal in every field to the previous one returns before taking the lock.
        if (diagnostics == _lastWritten) return;
        _lastWritten = diagnostics;
        using (_gate.EnterScope()) _published = diagnostics;
    }

    internal CompositorCacheDiagnostics Read()
    {
        // This returns a struct copy, so a later Publish cannot change what a caller holds.
        using (_gate.EnterScope()) return _published;
    }

    public void Dispose() => MemoryCacheGauges.UnregisterCompositor(this);
}
