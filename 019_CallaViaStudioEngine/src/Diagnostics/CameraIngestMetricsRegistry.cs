namespace CallaVia.Studio.Engine.Diagnostics;

/// <summary>Thread-safe roster of camera GPU-path metrics sources. Capture
/// copies the roster under the lock and reads each source on the caller's
/// thread. Holds sources strongly, so a source must be unregistered when it
/// is no longer in use.</summary>
internal sealed class CameraIngestMetricsRegistry
{
    private readonly Lock _sync = new();
    private readonly Dictionary<int, ICameraIngestMetricsSource> _sources = [];
    private int _nextId;

    /// <summary>Assigns the next registration id under the lock.</summary>
    internal int Register(ICameraIngestMetricsSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        using (_sync.EnterScope())
        {
            // checked turns id exhaustion into an OverflowException instead of wrapping to a
            // negative id that could collide with a live registration.
            var id = checked(++_nextId);
            _sources.Add(id, source);
            return id;
        }
    }

    internal void Unregister(int id)
    {
        // Removing an unknown or already removed id is a no-op, so double unregistration is
        // harmless.
        using (_sync.EnterScope()) _sources.Remove(id);
    }

    /// <summary>Captures every source in registration order, on the caller's
    /// thread. A throwing source yields a Failure row instead of aborting
    /// the capture of the others.</summary>
    internal IReadOnlyList<CameraIngestMetricsEntry> Capture()
    {
        KeyValuePair<int, ICameraIngestMetricsSource>[] pairs;
        // The copy lets sources be read outside the lock, so a slow or reentrant source cannot
        // block Register or Unregister.
        using (_sync.EnterScope()) pairs =
            [.. _sources];
        // Registration order: deterministic without a device-key reader
        // that could throw mid-sort.
        Array.Sort(pairs, (left, right) => left.Key.CompareTo(right.Key));
        var entries = new CameraIngestMetricsEntry[pairs.Length];
        for (var index = 0; index < pairs.Length; index++)
        {
            var source = pairs[index].Value;
            try
            {
                entries[index] = new(
                    source.MetricsDeviceKey,
                    source.MetricsDisplayName,
                    source.GetGpuPathSnapshot(),
                    Failure: null);
            }
            catch (Exception exception)
            {
                // The failure row rereads key and name; if those getters throw, the exception
                // escapes and aborts the whole capture.
                entries[index] = new(
                    source.MetricsDeviceKey,
                    source.MetricsDisplayName,
                    default,
                    exception.GetType().Name + ": " + exception.Message);
            }
        }
        return entries;
    }
}
