namespace CallaVia.Studio.Recording;

/// <summary>
/// Converts authored timeline audio offsets to exact muxer timestamp units.
/// </summary>
internal static class AudioSyncOffsetConverter
{
    private const double NanosecondsPerSecond = 1000000000.0;

    internal static long ToNanoseconds(float syncOffsetSeconds)
    {
        // NaN and infinities are rejected because they have no timestamp value.
        if (!float.IsFinite(syncOffsetSeconds))
        {
            throw new ArgumentOutOfRangeException(
                nameof(syncOffsetSeconds),
                syncOffsetSeconds,
                "Audio timeline offset must be finite.");
        }

        // The checked cast throws OverflowException beyond about ±9.22e9 seconds; 0.25 s becomes
        // 250,000,000 ns.
        return checked((long)(syncOffsetSeconds * NanosecondsPerSecond));
    }
}
