/*
 * Feeds each mixed program buffer into a level monitor and forwards the monitor's level updates,
 * tagged with a fixed positive generation, to a publish callback. The constructor subscribes to
 * LevelUpdated, and Dispose unsubscribes. After disposal, Emit stops feeding samples and any late
 * update is dropped rather than published.
 */
using CallaVia.Studio.Audio;

namespace CallaVia.Studio.Engine.Output;

internal sealed class AudioLevelTapSink : IAudioOutputSink, IDisposable
{
    private readonly long _generation;
    private readonly AudioLevelMonitor _monitor;
    private readonly Action<long, double> _publish;
    private int _disposed;

    internal AudioLevelTapSink(
        long generation,
        AudioLevelMonitor monitor,
        Action<long, double> publish)
    {
        if (generation <= 0)
            throw new ArgumentOutOfRangeException(nameof(generation), generation, "Generation must be positive.");
        _generation = generation;
        _monitor = monitor ?? throw new ArgumentNullException(nameof(monitor));
        _publish = publish ?? throw new ArgumentNullException(nameof(publish));
        _monitor.LevelUpdated += OnLevelUpdated;
    }

    public void Emit(AudioMixer mixer, long outputTimestampNs)
    {
        ArgumentNullException.ThrowIfNull(mixer);
        if (Volatile.Read(ref _disposed) != 0)
            return;

        var programSamples = mixer.GetProgramBuffer();
        if (!programSamples.IsEmpty)
            _monitor.ProcessSamples(programSamples);
    }

    private void OnLevelUpdated(double level)
    {
        if (Volatile.Read(ref _disposed) == 0)
            _publish(_generation, level);
    }

    public void Dispose()
    {
        // The exchange makes Dispose run its unsubscribe only once, even across concurrent calls.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        _monitor.LevelUpdated -= OnLevelUpdated;
    }
}
