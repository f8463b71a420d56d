/*
 * Holds at most one render edit handle per stroke element, obtained from BeginRenderEdit, and
 * closes them all on disposal. Disposal tries every handle even when some throw, then reports the
 * failures together in an AggregateException. A second Dispose does nothing.
 */
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Services;

internal sealed class ElementRenderEditLeases : IDisposable
{
    private readonly Dictionary<SceneElement, IDisposable> _leases = [];
    private bool _disposed;

    public void Acquire(SceneElement element)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Elements without StrokeProperties are skipped, and a repeat Acquire for the same element
        // keeps the first handle.
        if (element.Properties is StrokeProperties && !_leases.ContainsKey(element))
            _leases.Add(element, element.BeginRenderEdit());
    }

    public void Release(SceneElement element)
    {
        if (_leases.Remove(element, out var lease)) lease.Dispose();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        var failures = new List<Exception>();
        // The handles are copied and the map cleared before closing, so a throwing handle cannot
        // leave entries behind.
        var leases = new List<IDisposable>(_leases.Values);
        _leases.Clear();
        foreach (var lease in leases)
        {
            try { lease.Dispose(); }
            catch (Exception ex) { failures.Add(ex); }
        }
        if (failures.Count > 0) throw new AggregateException("Render edit leases failed to close.", failures);
    }
}
