namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// Counts audio-mix ticks so a source exchange can wait for one tick that started after it.
/// </summary>
internal sealed class AudioTickProgress
{
    private readonly object _gate = new();
    private long _started;
    private long _completed;
    private bool _running;

    internal long Started
    {
        get { lock (_gate) return _started; }
    }

    internal void MarkRunning()
    {
        lock (_gate) _running = true;
    }

    internal void MarkStopped()
    {
        lock (_gate)
        {
            _running = false;
            Monitor.PulseAll(_gate);
        }
    }

    internal long BeginTick()
    {
        lock (_gate) return ++_started;
    }

    internal void CompleteTick(long sequence)
    {
        lock (_gate)
        {
            _completed = Math.Max(_completed, sequence);
            Monitor.PulseAll(_gate);
        }
    }

    /// <summary>
    /// Returns once a tick numbered above <paramref name="startedBefore"/> has completed, or at
    /// once while no audio worker runs, since then no tick can still read the old source.
    /// </summary>
    internal void WaitForTickAfter(long startedBefore)
    {
        lock (_gate)
        {
            while (_running && _completed <= startedBefore)
                Monitor.Wait(_gate);
        }
    }
}
