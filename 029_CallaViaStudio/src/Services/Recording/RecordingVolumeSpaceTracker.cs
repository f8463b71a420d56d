/*
 * Keeps a time window of free-space samples and estimates how fast free space is shrinking, using
 * a least-squares line fitted over the window.
 */
namespace CallaVia.Studio.Services.Recording;

internal sealed class RecordingVolumeSpaceTracker
{
    private readonly Queue<(long At, long Free)> _samples = new();

    internal long FreeBytes { get; private set; }

    internal double? BytesPerSecond { get; private set; }

    internal void Add(long atMs, long freeBytes)
    {
        // If the clock goes backwards, front samples newer than the new one are dropped. Only the
        // front is checked.
        while (_samples.Count > 0 && _samples.Peek().At > atMs)
        {
            _samples.Dequeue();
        }

        _samples.Enqueue((atMs, freeBytes));

        var tailMs = (long)RecordingDiskSpacePolicy.RateWindow.TotalMilliseconds;
        // The queue cannot be empty here, and the new sample, whose age is zero, is never removed.
        while (atMs - _samples.Peek().At > tailMs)
        {
            _samples.Dequeue();
        }

        FreeBytes = freeBytes;
        BytesPerSecond = FitRate();
    }

    private double? FitRate()
    {
        var head = _samples.Peek().At;
        long span = 0;
        double timeSum = 0, freeSum = 0;
        foreach (var (at, free) in _samples)
        {
            // After this loop, span holds the age of the last sample relative to the head, which
            // is the window's width.
            span = at - head;
            timeSum += span / 1000.0;
            freeSum += free;
        }

        // The result stays null until the window spans MinimumRateSpan. This also covers a single
        // sample, which gives zero variance.
        if (span < (long)RecordingDiskSpacePolicy.MinimumRateSpan.TotalMilliseconds)
        {
            return null;
        }

        timeSum /= _samples.Count;
        freeSum /= _samples.Count;
        double covariance = 0, variance = 0;
        foreach (var (at, free) in _samples)
        {
            var time = at - head;
            var timeDelta = time / 1000.0 - timeSum;
            covariance += timeDelta * (free - freeSum);
            variance += timeDelta * timeDelta;
        }

        var slope = covariance / variance;
        // For example, free space falling 1000 bytes each second gives a slope of -1000 and a rate
        // of 1000. Rising space gives 0.
        return slope < 0 ? -slope : 0;
    }
}
