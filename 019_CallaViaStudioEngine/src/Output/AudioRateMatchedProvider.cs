using CallaVia.Studio.Audio;

namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// Reads a buffered timestamped source once per program tick on behalf of the placement buffer.
/// Reads pass through at the source rate; no drift correction is measured, so
/// <see cref="CurrentCorrectionPpm"/> stays null.
/// </summary>
internal sealed class AudioRateMatchedProvider : IAudioProviderTimestamped, IAudioReadDiscontinuitySource, IDisposable
{
    private readonly IAudioBufferedProviderTimestamped _source;
    private readonly int _sampleRate;
    private readonly int _channels;
    private bool _missedTick;
    private bool _disposed;

    internal AudioRateMatchedProvider(IAudioBufferedProviderTimestamped source, int sampleRate, int channels,
        int framesPerProgramTick)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(channels);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(framesPerProgramTick);
        _sampleRate = sampleRate;
        _channels = channels;
    }

    internal double? CurrentCorrectionPpm => null;

    public bool IsActive => !_disposed && _source.IsActive;

    public int ReadSamples(Span<float> buffer, int sampleRate, int channels) =>
        ReadSamples(buffer, Span<AudioPacketTiming>.Empty, sampleRate, channels).InterleavedSampleCount;

    public AudioReadResult ReadSamples(Span<float> buffer, Span<AudioPacketTiming> packets, int sampleRate, int channels)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (sampleRate != _sampleRate || channels != _channels)
            throw new ArgumentException("The rate-matched reader is bound to its construction format.");
        return _source.ReadSamples(buffer, packets, sampleRate, channels);
    }

    /// <summary>A program tick passed without a read, so the next read does not continue the last one.</summary>
    internal void NotifyProgramTickWithoutSourceRead() => _missedTick = true;

    public bool TryConsumeReadDiscontinuity()
    {
        var source = _source is IAudioReadDiscontinuitySource inner && inner.TryConsumeReadDiscontinuity();
        var missed = _missedTick;
        _missedTick = false;
        return source | missed;
    }

    public void Dispose() => _disposed = true;
}
