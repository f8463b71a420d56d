namespace CallaVia.Studio.Subtitles;

/// <summary>
/// Pure decision logic for <see cref="SubtitleOverlayService"/>'s "no caption output" watchdog,
/// kept free of timers and UI so its edge cases stay unit-testable.
/// A signal above <see cref="AudioPresenceDbfs"/> separates "nothing is reaching the model"
/// from "audio reaches the model but produces no text".
/// </summary>
public static class SubtitleWatchdogPolicy
{
    /// <summary>Time since capture start without any caption text before the watchdog reports.</summary>
    public const long NoResultTimeoutMs = 30_000;

    /// <summary>Noise-floor threshold between "the microphone isn't delivering anything" and "audio is reaching the model".</summary>
    public const float AudioPresenceDbfs = -45f;

    /// <summary>True when a live microphone tap reports more than the "nothing's connected" floor.</summary>
    public static bool IsAudioSignal(float dbfs) => dbfs > AudioPresenceDbfs;

    /// <summary>
    /// True when the watchdog should report "no caption output received yet".
    /// <paramref name="sawAudioSignal"/> must be true before this can return true.
    /// </summary>
    public static bool ShouldReportNoResult(
        bool isActive,
        SubtitleEngineState state,
        bool sawAudioSignal,
        bool sawAnyText,
        long msSinceCaptureStart,
        long timeoutMs = NoResultTimeoutMs)
    {
        // Checks run in order: inactive, text already seen, and no audio heard each suppress the
        // warning before the time check.
        if (!isActive) return false;
        if (sawAnyText) return false;
        if (!sawAudioSignal) return false;
        // Only loading and ready states are in scope; other engine states are left to other
        // reporting.
        if (state != SubtitleEngineState.LoadingModel && state != SubtitleEngineState.Ready) return false;
        // Inclusive: with the default timeout, exactly 30000 ms since capture start reports.
        return msSinceCaptureStart >= timeoutMs;
    }
}
