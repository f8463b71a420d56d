/*
 * Holds one cutoff timestamp that decides which media timestamps are still admitted. long.MaxValue
 * means open, long.MinValue means closed, and any value in between admits only earlier timestamps.
 * The cutoff only ever moves downward, whether set by closing outright or by lowering it. All
 * reads and writes use Volatile or Interlocked, so threads can test admission without a lock.
 */
namespace CallaVia.Studio.Engine.Output;

internal sealed class OutputMediaAdmissionGate
{
    private const long OpenCutoffTimestampNs = long.MaxValue;
    private const long ClosedCutoffTimestampNs = long.MinValue;

    private readonly string _name;
    private long _cutoffTimestampNs = OpenCutoffTimestampNs;

    internal OutputMediaAdmissionGate(string name)
    {
        _name = string.IsNullOrWhiteSpace(name)
            ? throw new ArgumentException("Output media admission name is required.", nameof(name))
            : name;
    }

    internal bool IsAccepting => Volatile.Read(ref _cutoffTimestampNs) == OpenCutoffTimestampNs;

    internal void StopAccepting()
        => Interlocked.Exchange(ref _cutoffTimestampNs, ClosedCutoffTimestampNs);

    internal void StopAcceptingAt(long cutoffTimestampNs)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(cutoffTimestampNs);

        long snapshot;
        do
        {
            snapshot = Volatile.Read(ref _cutoffTimestampNs);
            // This check never raises the cutoff or reopens a closed gate. With a cutoff of 500, a
            // request for 800 returns unchanged, and one for 300 stores 300. A failed
            // compare-exchange retries against the fresh value.
            if (snapshot == ClosedCutoffTimestampNs || snapshot <= cutoffTimestampNs)
            {
                return;
            }
        }
        while (Interlocked.CompareExchange(
            ref _cutoffTimestampNs,
            cutoffTimestampNs,
            snapshot) != snapshot);
    }

    internal bool AcceptsMediaTimestamp(long timestampNs)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(timestampNs);

        var cutoffTimestampNs = Volatile.Read(ref _cutoffTimestampNs);
        // A timestamp equal to the cutoff is refused, so a cutoff of 300 admits 299 but not 300.
        return cutoffTimestampNs == OpenCutoffTimestampNs ||
               (cutoffTimestampNs != ClosedCutoffTimestampNs &&
                timestampNs < cutoffTimestampNs);
    }
}
