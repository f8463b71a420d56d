namespace CallaVia.Studio.Engine.Projection;

/// <summary>
/// <see cref="SetTarget"/> and <see cref="Clear"/> run on the caller's thread while
/// <see cref="Frame"/> and <see cref="Version"/> are read by the viewport thread,
/// hence the volatile accesses.
/// </summary>
internal sealed class ProjectionCalibrationOverlayState
{
    private ProjectionCalibrationFrame? _frame;
    private ProjectionCalibrationFrame? _presented;
    private Exception? _failure;
    private int _version;

    public ProjectionCalibrationFrame? Frame => Volatile.Read(ref _frame);
    public int Version => Volatile.Read(ref _version);

    /// <summary>
    /// True once the viewport has successfully composited the current target into a rendered frame.
    /// </summary>
    public bool IsTargetPresented
    {
        get
        {
            var frame = Frame;
            // Reference equality, not record equality: an equal target set again is a new instance
            // only if it differs, so a stale presented frame never counts for a newer target.
            return frame is not null && Failure is null && ReferenceEquals(frame, Volatile.Read(ref _presented));
        }
    }

    public Exception? Failure => Volatile.Read(ref _failure);

    /// <summary>
    /// Fires once when presenting the overlay fails.
    /// </summary>
    internal event Action? PresentationFailed;

    internal void ReportFailure(Exception failure)
    {
        // Only the first failure since the last SetTarget or Clear is kept and raises the event;
        // later failures are dropped until one of those resets it to null.
        if (Interlocked.CompareExchange(ref _failure, failure, null) is null)
        {
            PresentationFailed?.Invoke();
        }
    }

    internal void MarkPresented(ProjectionCalibrationFrame frame) =>
        Volatile.Write(ref _presented, frame);

    public void SetTarget(string heading, double x, double y)
    {
        var frame = new ProjectionCalibrationFrame(heading, x, y);
        // Record value equality skips re-setting an identical target, so Version does not bump and
        // a presentation already marked stays valid.
        if (frame == Frame)
        {
            return;
        }

        // Failure is cleared before the new frame is published so a reader seeing the new frame
        // never pairs it with the previous target's failure.
        Volatile.Write(ref _failure, null);
        Volatile.Write(ref _frame, frame);
        Interlocked.Increment(ref _version);
    }

    public void Clear()
    {
        Volatile.Write(ref _failure, null);
        // Version bumps only when a frame was actually removed, so repeated Clear calls do not
        // force redraws.
        if (Interlocked.Exchange(ref _frame, null) is not null)
        {
            Interlocked.Increment(ref _version);
        }
    }
}

internal sealed record ProjectionCalibrationFrame
{
    public ProjectionCalibrationFrame(string heading, double x, double y)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(heading);
        // Coordinates are fractions of the output size, 0 to 1 inclusive; NaN and infinities are
        // rejected.
        if (!double.IsFinite(x) || x is < 0 or > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(x));
        }

        if (!double.IsFinite(y) || y is < 0 or > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(y));
        }

        Heading = heading;
        X = x;
        Y = y;
    }

    public string Heading { get; }
    public double X { get; }
    public double Y { get; }
}
