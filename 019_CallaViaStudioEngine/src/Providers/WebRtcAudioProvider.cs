/*
 * Feeds mixed WebRTC audio from a receiver into the audio pipeline until the receiver is unbound.
 * Each read copies samples from the receiver and latches any reported read discontinuity in a
 * flag. The consumer clears that flag through TryConsumeReadDiscontinuity. The first buffer whose
 * peak exceeds a small threshold is logged once per provider.
 */
using CallaVia.Studio.Audio;
using CallaVia.Studio.WebRtc;
using CallaVia.Studio.Engine.Diagnostics;
using System.Runtime.CompilerServices;

namespace CallaVia.Studio.Engine.Providers;

public sealed class WebRtcAudioProvider(WebRtcReceiver receiver) : IAudioProvider, IAudioReadDiscontinuitySource
{
    private WebRtcReceiver? _receiver = receiver;
    private int _nonSilentSignalPublished;
    private int _pendingReadDiscontinuity;

    /// <summary>
    /// Reads a snapshot of the receiver field because Unbind may clear it from another thread.
    /// </summary>
    public bool IsActive => System.Threading.Volatile.Read(ref _receiver)?.IsAudioActive ?? false;

    public int ReadSamples(Span<float> buffer, int sampleRate, int channels)
    {
        var rcv = System.Threading.Volatile.Read(ref _receiver);
        var readDiscontinuity = false;
        var samplesRead = rcv?.ReadAudio(buffer, out readDiscontinuity) ?? 0;
        // Empty reads, including reads after Unbind, return 0 without recording a discontinuity.
        if (samplesRead <= 0)
            return 0;
        if (readDiscontinuity)
            Interlocked.Exchange(ref _pendingReadDiscontinuity, 1);

        // Once the first non-silent buffer has been logged, this check skips scanning for the peak
        // on later reads.
        if (Volatile.Read(ref _nonSilentSignalPublished) == 0)
            PublishFirstNonSilentBuffer(buffer[..samplesRead]);

        return samplesRead;
    }

    private void PublishFirstNonSilentBuffer(ReadOnlySpan<float> samples)
    {
        var peak = 0f;
        foreach (var sample in samples)
            peak = MathF.Max(peak, MathF.Abs(sample));
        // The exchange lets only one caller log, even if two reads pass the earlier check at the
        // same time.
        if (peak > 0.0001f && Interlocked.Exchange(ref _nonSilentSignalPublished, 1) == 0)
            DiagnosticsLogger.Log("WebRTC", FormattableString.Invariant($"First non-silent mixed audio buffer: peak={peak:F6}, samples={samples.Length}"));
    }

    /// <summary>
    /// Returns true at most once for each latched discontinuity, and resets the flag.
    /// </summary>
    public bool TryConsumeReadDiscontinuity() => Interlocked.Exchange(ref _pendingReadDiscontinuity, 0) != 0;

    public void Unbind()
    {
        System.Threading.Volatile.Write(ref _receiver, null);
    }
}
