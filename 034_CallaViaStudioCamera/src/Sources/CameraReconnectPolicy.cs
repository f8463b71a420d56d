namespace CallaVia.Studio.Camera.Sources;

/// <summary> Retry limit and exponential back-off rules for live camera reconnection. </summary>
public static class CameraReconnectPolicy
{
    /// <summary> Maximum retry attempts for live camera reconnection. </summary>
    public const int DefaultMaxAttempts = 20;

    /// <summary> Returns true while <paramref name="attempt"/> does not exceed <paramref name="maxAttempts"/>, i.e. another reconnection attempt should be made. </summary>
    public static bool ShouldRetry(int attempt, int maxAttempts = DefaultMaxAttempts) =>
        attempt <= maxAttempts;

    /// <summary> Computes the wait before a given reconnection attempt using exponential back-off: the delay doubles with each attempt, starting at <paramref name="baseDelay"/> and capped at <paramref name="maxDelay"/>. </summary>
    public static TimeSpan GetBackoffDelay(int attempt, TimeSpan baseDelay, TimeSpan maxDelay)
    {
        // Attempts below 1 are treated as the first attempt, which gets the base delay.
        if (attempt < 1) attempt = 1;
        const int exponentialBackoffCap = 30;
        // The exponent is capped at 30 so 2^n stays finite; the default 1 s doubles 1, 2, 4, 8 and
        // then holds at the 8 s cap.
        var multiplier = Math.Pow(2, Math.Min(attempt - 1, exponentialBackoffCap));
        var delayMilliseconds = baseDelay.TotalMilliseconds * multiplier;
        var maxDelayMilliseconds = maxDelay.TotalMilliseconds;
        // A NaN delay, such as from an infinite base multiplied by zero, falls back to the maximum
        // delay.
        if (double.IsNaN(delayMilliseconds) || delayMilliseconds > maxDelayMilliseconds)
            delayMilliseconds = maxDelayMilliseconds;
        return TimeSpan.FromMilliseconds(delayMilliseconds);
    }

    /// <summary> Computes the exponential back-off delay for a given reconnection <paramref name="attempt"/> using the default base and maximum delays. </summary>
    public static TimeSpan GetBackoffDelay(int attempt) =>
        GetBackoffDelay(attempt, DefaultBaseDelay, DefaultMaxDelay);

    /// <summary> Initial delay before the first reconnection retry; doubles per attempt up to DefaultMaxDelay. </summary>
    public static readonly TimeSpan DefaultBaseDelay = TimeSpan.FromSeconds(1);

    /// <summary> Upper bound on the reconnection retry delay. </summary>
    public static readonly TimeSpan DefaultMaxDelay = TimeSpan.FromSeconds(8);
}
