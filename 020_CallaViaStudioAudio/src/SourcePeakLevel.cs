using System;

namespace CallaVia.Studio.Audio;

/// <summary>
/// One per-source monitor sample: the PER-CHANNEL values (PeakL/PeakR/MagnitudeL/MagnitudeR) plus the MONO signal
/// (MixedPeak/MixedMagnitude) of the 0.5/0.5 L+R downmix.
/// </summary>
/// <param name="PeakL">Per-buffer peak on the LEFT channel: max |sample| over the buffer.</param>
/// <param name="PeakR">Per-buffer peak on the RIGHT channel (0 for a mono source).</param>
/// <param name="MagnitudeL">Root-mean-square magnitude of the LEFT channel over the buffer.</param>
/// <param name="MagnitudeR">Root-mean-square magnitude of the RIGHT channel (0 for mono).</param>
/// <param name="CaptureTsNs">Capture timestamp of the buffer, in nanoseconds.</param>
public readonly record struct SourcePeakLevel(float PeakL, float PeakR, float MagnitudeL, float MagnitudeR, long CaptureTsNs)
{
    /// <summary>MONO signal: max |sample| per buffer of the 0.5/0.5 L+R downmix (not max(PeakL,PeakR)).</summary>
    public float MixedPeak { get; init; }
    /// <summary>MONO signal: root-mean-square of the 0.5/0.5 L+R downmix.</summary>
    public float MixedMagnitude { get; init; }

    /// <summary>Reduces one captured buffer to its PeakL/PeakR/MagnitudeL/MagnitudeR plus the MONO downmix values
    /// MixedPeak/MixedMagnitude. <paramref name="interleaved"/> is the buffer's samples (interleaved when
    /// <paramref name="channels"/> &gt; 1).
    /// <para/>Returns default when channels ≤ 0, and zeros with the timestamp for a buffer without a whole frame.
    /// <para/>Mono (channels == 1): PeakL = max |s|, MagnitudeL = RMS(s), PeakR = MagnitudeR = 0;
    /// MixedPeak = PeakL*0.5, MixedMagnitude = MagnitudeL*0.5.
    /// <para/>Two or more channels (only the first two are read): PeakL = max |s_L|, PeakR = max |s_R|, MagnitudeL/R = RMS per side;
    /// MixedPeak = max over frames of |s_L+s_R|*0.5; MixedMagnitude = RMS(s_L/2+s_R/2) over frames.</summary>
    public static SourcePeakLevel Compute(ReadOnlySpan<float> interleaved, int channels, long captureTsNs)
    {
        if (channels <= 0) return default;
        // Trailing samples that do not fill a whole frame are ignored; for example, 7 samples at 2
        // channels give 3 frames.
        int frames = interleaved.Length / channels;
        // Returns zeros rather than dividing by zero in the RMS step.
        if (frames == 0) return new SourcePeakLevel(0f, 0f, 0f, 0f, captureTsNs);
        float pl = 0f, pr = 0f, mixedPeak = 0f;
        float ssL = 0f, ssR = 0f, ssM = 0f;

        if (channels == 1)
        {
            for (int f = 0; f < frames; f++)
            {
                float v = interleaved[f];
                float a = v < 0f ? -v : v;
                if (a > pl) pl = a;
                ssL += v * v;
            }
            float rms = MathF.Sqrt(ssL / frames);
            // The mono downmix is taken as half the signal, so a full-scale mono sample of 1.0
            // gives a MixedPeak of 0.5.
            return new SourcePeakLevel(pl, 0f, rms, 0f, captureTsNs) { MixedPeak = pl * 0.5f, MixedMagnitude = rms * 0.5f };
        }

        for (int f = 0; f < frames; f++)
        {
            float l = interleaved[f * channels];
            // Only channels 0 and 1 of each frame are read; any further channels are skipped.
            float r = interleaved[f * channels + 1];
            float al = l < 0f ? -l : l;
            float ar = r < 0f ? -r : r;
            if (al > pl) pl = al;
            if (ar > pr) pr = ar;
            ssL += l * l;
            ssR += r * r;
            // Opposite-phase channels cancel: l=0.8 and r=-0.8 give mix 0, though PeakL and PeakR
            // are 0.8.
            float mix = (l + r) * 0.5f;
            mixedPeak = MathF.Max(mixedPeak, MathF.Abs(mix));
            // Sums are float over the whole buffer, so very long buffers lose precision in the
            // RMS.
            ssM += mix * mix;
        }
        return new SourcePeakLevel(pl, pr, MathF.Sqrt(ssL / frames), MathF.Sqrt(ssR / frames), captureTsNs)
        { MixedPeak = mixedPeak, MixedMagnitude = MathF.Sqrt(ssM / frames) };
    }
}
