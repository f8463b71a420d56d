namespace CallaVia.Studio.Audio;

/// <summary>Removes non-finite float PCM samples before they enter playback or export mixing.</summary>
public static class AudioSampleGuard
{
    /// <summary>Replaces every NaN, positive infinity, and negative infinity with silence.</summary>
    public static int ReplaceNonFinite(Span<float> samples)
    {
        int replaced = 0;
        for (int i = 0; i < samples.Length; i++)
        {
            // float.IsFinite rejects NaN and both infinities in one test, so ordinary values,
            // including zero, are left untouched.
            if (float.IsFinite(samples[i]))
                continue;

            samples[i] = 0f;
            replaced++;
        }

        // The count lets callers see how many samples were silenced; an empty span returns 0.
        return replaced;
    }
}
