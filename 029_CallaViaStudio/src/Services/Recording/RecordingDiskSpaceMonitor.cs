
/*
 * Declares the monitored save target and the free-space state snapshot taken during recording.
 */
namespace CallaVia.Studio.Services.Recording;

/// <summary>監視している保存先。</summary>
internal sealed record RecordingDiskSpaceTarget(int Key, string Path);

/// <summary>録画中の保存先の空き容量の状態。</summary>
internal readonly record struct RecordingDiskSpaceSnapshot(
    bool IsMonitoring,
    RecordingDiskSpaceLevel Level,
    string? Volume,
    long FreeBytes,
    double? BytesPerSecond,
    TimeSpan? Remaining,
    string? UnmonitoredPath)
{
    /// <summary>
    /// Default value: not monitoring, zero bytes, no volume or estimates.
    /// </summary>
    internal static RecordingDiskSpaceSnapshot Idle => default;
}
