using CallaVia.Studio.Ndi;
using CallaVia.Studio.Audio;

namespace CallaVia.Studio.Engine.Providers;

/// <summary>
/// Exposes the audio side of an <see cref="CallaVia.Studio.Ndi.NdiReceiver"/> to the
/// project's audio pipeline.
/// </summary>
public sealed class NdiAudioProvider : IAudioProvider, IAudioReadDiscontinuitySource
{
    private volatile NdiReceiver? _receiver;
    private int _pendingReadDiscontinuity;

    public NdiAudioProvider(NdiReceiver receiver)
    {
        _receiver = receiver;
    }

    /// <summary>
    /// Drops the underlying NDI receiver reference when we tear this provider down.
    /// </summary>
    public void Unbind() => _receiver = null;

    public bool IsActive => _receiver?.IsAudioActive == true;

    public int ReadSamples(Span<float> buffer, int sampleRate, int channels)
    {
        var receiver = _receiver;
        if (receiver is null)
            return 0;

        int read = receiver.TryReadAudio(buffer, out bool discontinuity);
        // The flag stays set until it is consumed, even across reads that report no discontinuity.
        if (discontinuity) Interlocked.Exchange(ref _pendingReadDiscontinuity, 1);
        return read;
    }

    /// <summary>
    /// Both the read flag and the receiver's own flag are cleared. The receiver is not consulted
    /// when the local flag was already set.
    /// </summary>
    public bool TryConsumeReadDiscontinuity()
        => Interlocked.Exchange(ref _pendingReadDiscontinuity, 0) != 0
            || _receiver?.TryConsumeAudioDiscontinuity() == true;
}
