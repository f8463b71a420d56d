/*
 * Keeps a rolling mono copy of the most recent program audio while active: Begin opens the gate,
 * Feed writes into a 2048-sample ring, and Reset closes it and wipes the ring. All three take the
 * same lock, so feeding and resetting from different threads cannot interleave.
 */
namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// Collects the latest program audio, downmixed to mono, for the overlay spectrum while a
/// spectrum tap is registered.
/// </summary>
public sealed class AudioSpectrumAnalyzer
{
    private const int WindowSize = 2048;
    private readonly Lock _gate = new();
    private readonly float[] _window = new float[WindowSize];
    private int _writeIndex;
    private bool _active;

    public static AudioSpectrumAnalyzer Instance { get; } = new();

    public void Begin()
    {
        using var scope = _gate.EnterScope();
        _active = true;
    }

    public void Feed(ReadOnlySpan<float> interleaved, int channels)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(channels);
        using var scope = _gate.EnterScope();
        // Audio fed before Begin or after Reset is dropped, not queued.
        if (!_active) return;
        // Only whole frames are read; a trailing partial frame is ignored. Example: stereo with 5
        // floats gives 2 frames and the fifth float is skipped.
        for (var frame = 0; frame + channels <= interleaved.Length; frame += channels)
        {
            var sum = 0f;
            for (var channel = 0; channel < channels; channel++) sum += interleaved[frame + channel];
            _window[_writeIndex] = sum / channels;
            // Wraps at WindowSize, so past 2048 frames the oldest samples are overwritten.
            _writeIndex = (_writeIndex + 1) % WindowSize;
        }
    }

    public void Reset()
    {
        using var scope = _gate.EnterScope();
        _active = false;
        // Clearing keeps a later Begin from showing audio left over from the previous session.
        Array.Clear(_window);
        _writeIndex = 0;
    }
}
