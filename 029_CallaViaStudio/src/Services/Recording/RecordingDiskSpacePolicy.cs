namespace CallaVia.Studio.Services.Recording;

/// <summary>
/// The arithmetic and thresholds of recording disk-space protection. Kept free
/// of filesystem access and the application so its reserve and classification
/// can be checked exactly.
/// </summary>
internal static class RecordingDiskSpacePolicy
{
    /// <summary>
    /// What a recording needs even when its measured rate is unknown: the stop
    /// drain may be at its most idle, so writing never alone decides.
    /// </summary>
    internal const long StopFloorBytesPerFile = 50L * 1024 * 1024;

    /// <summary>
    /// Warning stays well before <see cref="CriticalFreeBytes"/> so an ordinary
    /// short movie does not pass from notice to emergency.
    /// </summary>
    internal const long WarningFreeBytes = 5L * 1024 * 1024 * 1024;
    /// <summary>
    /// Used only when no rate is known; with a rate, the level comes from the time remaining.
    /// </summary>
    internal const long CriticalFreeBytes = 1L * 1024 * 1024 * 1024;
    internal static readonly TimeSpan WarningRemaining = TimeSpan.FromMinutes(15);
    internal static readonly TimeSpan CriticalRemaining = TimeSpan.FromMinutes(3);

    /// <summary>
    /// The periodic read that samples every volume holding a writing recording.
    /// </summary>
    internal static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Room reserved for the recording's own stop drain, measured from its
    /// observed output rate. The drain only transcodes what is already
    /// written, which runs at no more than a few times real time, so two
    /// seconds of written footage bounds it.
    /// </summary>
    internal static readonly TimeSpan StopDrainAllowance = TimeSpan.FromSeconds(2);

    /// <summary>
    /// The rate follows this decaying window rather than the recording's
    /// lifetime, so a quiet opening cannot dilute later writing.
    /// </summary>
    internal static readonly TimeSpan RateWindow = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Below this span of samples the tracker reports no rate.
    /// </summary>
    internal static readonly TimeSpan MinimumRateSpan = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The space a recording must leave on its volume before its own file
    /// growth is stopped, so the stop's drain and the file closing can still
    /// finish. Several recordings on one volume share one reserve.
    /// </summary>
    internal static long StopReserve(int files, double? bytesPerSecond)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(files);

        // 50 MiB per file; checked, so an overflow throws rather than wrapping to a small reserve.
        var reserve = checked(StopFloorBytesPerFile * files);
        if (bytesPerSecond is > 0)
            reserve = checked(reserve + (long)Math.Ceiling(bytesPerSecond.Value * StopDrainAllowance.TotalSeconds));

        return reserve;
    }

    /// <summary>
    /// Useful time before the reserve is reached, or <see langword="null"/>
    /// when no positive write rate is known.
    /// </summary>
    internal static TimeSpan? Remaining(long freeBytes, long reserveBytes, double? bytesPerSecond)
    {
        if (bytesPerSecond is not > 0)
            return null;

        // Free space below the reserve counts as zero: with free 100 MB, reserve 120 MB and 5
        // MB/s, the result is 0 s, not negative.
        var seconds = Math.Max(0L, freeBytes - reserveBytes) / bytesPerSecond.Value;
        // Clamped because TimeSpan.FromSeconds throws above TimeSpan.MaxValue.
        return seconds >= TimeSpan.MaxValue.TotalSeconds ? TimeSpan.MaxValue : TimeSpan.FromSeconds(seconds);
    }

    internal static RecordingDiskSpaceLevel Classify(long freeBytes, long reserveBytes, double? bytesPerSecond)
    {
        // Checked first, so reaching the reserve stops the recordings whatever the rate.
        if (freeBytes <= reserveBytes)
            return RecordingDiskSpaceLevel.Exhausted;

        if (bytesPerSecond is null)
            return freeBytes < CriticalFreeBytes
                ? RecordingDiskSpaceLevel.Critical
                : freeBytes < WarningFreeBytes
                    ? RecordingDiskSpaceLevel.Warning
                    : RecordingDiskSpaceLevel.Normal;

        var remaining = Remaining(freeBytes, reserveBytes, bytesPerSecond);
        if (remaining is null)
            return RecordingDiskSpaceLevel.Normal;
        if (remaining <= CriticalRemaining)
            return RecordingDiskSpaceLevel.Critical;
        return remaining <= WarningRemaining ? RecordingDiskSpaceLevel.Warning : RecordingDiskSpaceLevel.Normal;
    }
}
