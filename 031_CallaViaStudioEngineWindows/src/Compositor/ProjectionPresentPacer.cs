using CallaVia.Studio.Engine.Windows.Components;

namespace CallaVia.Studio.Engine.Windows.Compositor;

/// <summary>
/// Present-side governor for <see cref="ProjectionPresenter"/>: classifies each DXGI result
/// and paces retries when the compositing device is busy.
/// </summary>
internal sealed class ProjectionPresentPacer
{
    // The DXGI_ERROR_WASSTILLDRAWING bit pattern; Vortice's DXGI.ResultCode overflows int.
    internal const int DxgiErrorWasStillDrawing = -2005270518;

    internal const int MaxBackoffFrames = 8;

    private int _skipRemaining;
    private int _busyStreak;

    internal long PresentedFrames { get; private set; }
    internal long BusyFrames { get; private set; }
    internal long BackoffSkippedFrames { get; private set; }

    /// <summary>False when this frame must be skipped without touching the device.</summary>
    internal bool TryBeginFrame()
    {
        // Counts down the backoff one frame per call; nothing touches the device while skipping.
        if (_skipRemaining == 0)
        {
            return true;
        }

        _skipRemaining--;
        BackoffSkippedFrames++;
        return false;
    }

    internal void OnPresented()
    {
        // A successful present resets the doubling so the next busy verdict skips one frame again.
        _busyStreak = 0;
        PresentedFrames++;
    }

    /// <summary>
    /// Schedules the next skipped frames, doubling per consecutive busy verdict up to
    /// <see cref="MaxBackoffFrames"/>: 1, 2, 4, 8, 8… — about 7 probes a second at 60 Hz.
    /// </summary>
    internal void OnBusy()
    {
        BusyFrames++;
        // Capped at 4 so the shift yields at most 8 and the streak cannot overflow during long
        // stalls.
        _busyStreak = Math.Min(_busyStreak + 1, 4);
        _skipRemaining = Math.Min(1 << (_busyStreak - 1), MaxBackoffFrames);
    }

    /// <summary>
    /// Splits the HResult from a present attempt into the presenter's terms.
    /// A "still drawing" result with a non-negative device-removed reason is a driver
    /// artifact observed after sustained playback, not real pressure; a real removal reason
    /// classifies normally.
    /// </summary>
    internal static ProjectionPresentResult Classify(
        int hresult,
        int? deviceRemovedReason,
        out GpuFaultKind failureKind)
    {
        failureKind = GpuFaultKind.None;

        if (hresult >= 0)
        {
            return ProjectionPresentResult.Ok;
        }

        // A null reason is treated as not removed, same as a non-negative one.
        if (hresult == DxgiErrorWasStillDrawing
            && (deviceRemovedReason is null or >= 0))
        {
            return ProjectionPresentResult.BusySkipped;
        }

        failureKind = GpuFaultClassifier.Classify(
            GpuFaultOperation.Present,
            hresult,
            deviceRemovedReason).Kind;

        // Every other negative HRESULT is fatal; failureKind says which fault it was.
        return ProjectionPresentResult.Fatal;
    }
}
