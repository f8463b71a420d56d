/*
 * Holds the worker status snapshot shown in Studio, whose NotStarted default points at page "home"
 * with generation 0. Also holds the timing options for the integration, which Validate checks for
 * sign and ordering.
 */
namespace CallaVia.Studio.Services.StreamDeck;

/// <summary>
/// Snapshot of the Stream Deck worker state exposed to the Studio status widget.
/// </summary>
public sealed record StreamDeckStatus(
    StreamDeckConnectionState State,
    string Message,
    StreamDeckDeviceInfo? Device = null,
    string? SerialNumber = null,
    string? FirmwareVersion = null,
    string ActivePageId = "home",
    long SessionGeneration = 0)
{
    /// <summary>Current status before the CallaVia interaction loop has been started.</summary>
    public static StreamDeckStatus NotStarted { get; } = new(
        StreamDeckConnectionState.NotStarted,
        "Интеграция Stream Deck ещё не запущена.");
}

/// <summary>
/// Public options used by CallaVia to adapt the integration timings to its UI shell.
/// </summary>
public sealed class StreamDeckIntegrationOptions
{
    public TimeSpan StartupRevealDuration { get; set; } = TimeSpan.FromSeconds(2);
    public TimeSpan BrightnessTransitionDuration { get; set; } = TimeSpan.FromMilliseconds(250);
    public TimeSpan ShutdownHideDuration { get; set; } = TimeSpan.FromSeconds(1);
    public TimeSpan InitialRetryDelay { get; set; } = TimeSpan.FromMilliseconds(250);
    public TimeSpan MaximumRetryDelay { get; set; } = TimeSpan.FromSeconds(5);
    public TimeSpan ConnectedHealthCheckInterval { get; set; } = TimeSpan.FromSeconds(2);
    public TimeSpan KeepAliveInterval { get; set; } = TimeSpan.FromSeconds(30);
    public TimeSpan HoldInitialDelay { get; set; } = TimeSpan.FromMilliseconds(500);
    public TimeSpan HoldRepeatInterval { get; set; } = TimeSpan.FromMilliseconds(100);
    public TimeSpan ShutdownTimeout { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Throws ArgumentOutOfRangeException for the first rule that fails. The reveal and brightness
    /// durations may be zero, while the retry, health-check, hold and shutdown timings must be
    /// positive.
    /// </summary>
    internal void Validate()
    {
        // A failure in either the reveal or the brightness duration reports StartupRevealDuration
        // as the parameter name.
        if (StartupRevealDuration < TimeSpan.Zero || BrightnessTransitionDuration < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(StartupRevealDuration));
        // The shutdown hide accepts 0 to 1 second inclusive, and the default sits at the upper
        // bound.
        if (ShutdownHideDuration < TimeSpan.Zero || ShutdownHideDuration > TimeSpan.FromSeconds(1))
            throw new ArgumentOutOfRangeException(nameof(ShutdownHideDuration));
        if (InitialRetryDelay <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(InitialRetryDelay));
        // The retry range must be ordered; with the defaults it runs from 250 ms to 5 s.
        if (MaximumRetryDelay < InitialRetryDelay)
            throw new ArgumentOutOfRangeException(nameof(MaximumRetryDelay));
        if (ConnectedHealthCheckInterval <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(ConnectedHealthCheckInterval));
        // The keep-alive interval may not be shorter than the health check; the defaults are 30 s
        // against 2 s.
        if (KeepAliveInterval < ConnectedHealthCheckInterval)
            throw new ArgumentOutOfRangeException(nameof(KeepAliveInterval));
        if (HoldInitialDelay <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(HoldInitialDelay));
        if (HoldRepeatInterval <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(HoldRepeatInterval));
        if (ShutdownTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(ShutdownTimeout));
    }
}
