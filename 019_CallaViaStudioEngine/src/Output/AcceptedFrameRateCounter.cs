namespace CallaVia.Studio.Engine.Output;

/// <summary>Accepted video frames per second over the last second.</summary>
internal sealed class AcceptedFrameRateCounter
{
    private const long WindowNs = 1_000_000_000L;
    private readonly Lock _gate = new();
    private readonly Queue<(long TimestampNs, long Count)> _entries = new();
    private long _windowCount;
    private long _firstTimestampNs = -1;

    internal void Record(long count, long nowNs)
    {
        using var scope = _gate.EnterScope();
        if (_firstTimestampNs < 0) _firstTimestampNs = nowNs;
        _entries.Enqueue((nowNs, count));
        _windowCount += count;
        Prune(nowNs);
    }

    internal double Sample(long nowNs)
    {
        using var scope = _gate.EnterScope();
        Prune(nowNs);
        if (_firstTimestampNs < 0) return 0.0;
        // Before a full second has passed since the first frame the rate is taken over the time
        // elapsed so far.
        var spanNs = Math.Min(WindowNs, nowNs - _firstTimestampNs);
        return spanNs <= 0 ? 0.0 : _windowCount * 1e9 / spanNs;
    }

    private void Prune(long nowNs)
    {
        while (_entries.Count > 0 && nowNs - _entries.Peek().TimestampNs >= WindowNs)
            _windowCount -= _entries.Dequeue().Count;
    }
}
