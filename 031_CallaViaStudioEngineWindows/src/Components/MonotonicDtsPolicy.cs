namespace CallaVia.Studio.Engine.Windows.Components;

/// <summary>
/// Improperly interleaved packets are outrun by allowed MP4 edit-list slack.
/// Public-exit video DTS must be strictly monotonic; later packets are dropped before presentation muxing.
/// </summary>
public static class MonotonicDtsPolicy
{
    /// <summary>
    /// A sentinel meaning no video packet has been written yet, so the first packet is never
    /// dropped.
    /// </summary>
    public const long NothingWritten = long.MinValue;

    /// <summary>
    /// Equal timestamps are dropped too, because DTS must strictly increase. For example, with last
    /// written 100, a DTS of 100 or 99 is dropped and 101 is kept.
    /// </summary>
    public static bool ShouldDropVideo(long dts, long lastWrittenVideoDts) =>
        lastWrittenVideoDts != NothingWritten && dts <= lastWrittenVideoDts;
}
