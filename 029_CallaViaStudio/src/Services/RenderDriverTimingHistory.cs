/*
 * Keeps the most recent frame timing records in a fixed-size ring buffer, overwriting the oldest
 * once it is full. Snapshot copies the retained records oldest first, and Reset empties the
 * history without clearing the array.
 */
namespace CallaVia.Studio.Services;

internal readonly record struct RenderDriverFrameTiming(
    long FrameSequence,
    long CaptureTimestampNs,
    int RegisteredSinkCount,
    int AdmittedSinkCount,
    bool OutputSkippedForWarmup,
    bool CpuReadbackActive,
    bool CanonicalNv12Required,
    double RenderMilliseconds,
    double ProjectionMilliseconds,
    double AdmissionMilliseconds,
    double ConversionMilliseconds,
    double SinkMilliseconds,
    double RecordingSinkMilliseconds,
    double StreamingSinkMilliseconds,
    double VirtualCameraSinkMilliseconds,
    double NdiSinkMilliseconds,
    double EndFrameMilliseconds,
    double TotalMilliseconds);

internal sealed class RenderDriverTimingHistory
{
    internal const int DefaultCapacity = 8192;

    private readonly RenderDriverFrameTiming[] _samples;
    private int _nextIndex;
    private int _count;

    internal RenderDriverTimingHistory(int capacity = DefaultCapacity)
    {
        // A zero capacity would make the modulo in Add divide by zero.
        if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
        _samples = new RenderDriverFrameTiming[capacity];
    }

    internal void Add(in RenderDriverFrameTiming timing)
    {
        _samples[_nextIndex] = timing;
        // With capacity 4, the fourth Add wraps the index to 0, so the fifth Add overwrites the
        // oldest sample.
        _nextIndex = (_nextIndex + 1) % _samples.Length;
        if (_count < _samples.Length) _count++;
    }

    internal RenderDriverFrameTiming[] Snapshot()
    {
        var result = new RenderDriverFrameTiming[_count];
        // When full, the next slot to be overwritten holds the oldest sample; for example,
        // capacity 4 after 6 adds gives first 2, read as slots 2, 3, 0, 1.
        var first = _count == _samples.Length ? _nextIndex : 0;
        for (var index = 0; index < result.Length; index++)
            result[index] = _samples[(first + index) % _samples.Length];
        return result;
    }

    internal void Reset()
    {
        _nextIndex = 0;
        _count = 0;
    }
}
