namespace CallaVia.Studio.Audio;

/// <summary>Shared validation for the explicit normalized PCM audio contract.</summary>
internal static class AudioValueValidation
{
    private const string AudioTimelineRule = "Audio timeline offset must be finite.";
    private const string LinearGainRule = "Linear audio gain must be finite and between 0 and 1.";

    /// <summary>Returns <paramref name="value"/> when it is finite and inside [0, 1].</summary>
    internal static float RequireLinearGain(float value, string parameterName)
    {
        // The finiteness test must come first because NaN fails both range comparisons and would
        // otherwise pass as valid gain.
        if (!float.IsFinite(value) || value < 0f || value > 1f)
            throw new ArgumentOutOfRangeException(parameterName, value, LinearGainRule);

        return value;
    }

    /// <summary>Returns <paramref name="value"/> when it is finite.</summary>
    internal static float RequireFiniteSeconds(float value, string parameterName)
    {
        // Negative offsets are accepted here; only NaN and infinities are rejected.
        if (!float.IsFinite(value))
            throw new ArgumentOutOfRangeException(parameterName, value, AudioTimelineRule);

        return value;
    }
}
