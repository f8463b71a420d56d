/*
 * Validates reconnect settings and computes a capped exponential backoff whose growth factor
 * carries caller-supplied jitter. ShouldAttempt bounds the one-based attempt number, and
 * GetDelayMilliseconds maps the same number to a wait in milliseconds.
 */
namespace CallaVia.Studio.Engine.Output.Streaming;

internal static class StreamingReconnectPolicy
{
    /// <summary>
    /// Cap applied to every delay GetDelayMilliseconds returns.
    /// </summary>
    internal const int MaxDelayMilliseconds = 900_000;
    private const double BackoffFactor = 1.5;
    private const double JitterFraction = 0.05;

    internal static void Validate(int maxRetries, int baseDelaySeconds)
    {
        if (maxRetries <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maxRetries),
                maxRetries,
                "Reconnect retry count must be positive when automatic reconnect is enabled.");
        }

        if (baseDelaySeconds <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(baseDelaySeconds),
                baseDelaySeconds,
                "Reconnect delay must be positive.");
        }
    }

    /// <summary>
    /// R7.2 compatibility rule: one failed original send plus the finite
    /// retry state permits exactly <c>MaxRetries</c> reconnect attempts.
    /// </summary>
    internal static bool ShouldAttempt(int attempt, int maxRetries)
    {
        if (attempt <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(attempt),
                attempt,
                "Reconnect attempt numbers are one-based.");
        }

        if (maxRetries <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maxRetries),
                maxRetries,
                "Reconnect retry count must be positive.");
        }

        // With maxRetries 3, attempts 1 to 3 pass and attempt 4 stops.
        return attempt <= maxRetries;
    }

    /// <summary>
    /// Computes C4 backoff once.  The caller owns random sample generation so
    /// production can keep jitter while tests can prove deterministic clamps.
    /// </summary>
    internal static int GetDelayMilliseconds(
        int baseDelaySeconds,
        int attempt,
        double exponentJitterSample)
    {
        if (baseDelaySeconds <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(baseDelaySeconds),
                baseDelaySeconds,
                "Reconnect delay must be positive.");
        }
        if (attempt <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(attempt),
                attempt,
                "Reconnect attempt numbers are one-based.");
        }
        if (!double.IsFinite(exponentJitterSample) ||
            exponentJitterSample < -1d || exponentJitterSample > 1d)
        {
            throw new ArgumentOutOfRangeException(
                nameof(exponentJitterSample),
                exponentJitterSample,
                "Reconnect exponent jitter sample must be finite and within [-1, 1].");
        }

        // Multiplying as long keeps a large seconds value from overflowing int before the cap
        // check.
        var baseMilliseconds = baseDelaySeconds * 1_000L;
        // Jitter shifts the growth factor within [1.45, 1.55] rather than adding to the delay.
        var exponentBase = BackoffFactor +
            JitterFraction * exponentJitterSample;
        // A base already at or above the cap skips Pow. E.g. base 2 s, attempt 3: sample 0 gives
        // 2000 × 1.5² = 4500 ms, sample 1 gives 2000 × 1.55² = 4805 ms.
        var delay = baseMilliseconds >= MaxDelayMilliseconds
            ? (double)MaxDelayMilliseconds
            : baseMilliseconds * Math.Pow(exponentBase, attempt - 1);
        // Min clamps growth, even a Pow result of infinity, to the cap before rounding half away
        // from zero; the result is never below 1 ms.
        return Math.Max(1, (int)Math.Round(
            Math.Min(delay, MaxDelayMilliseconds),
            MidpointRounding.AwayFromZero));
    }
}
