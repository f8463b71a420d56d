using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Audio;

/// <summary>Normalizes persisted audio track routing masks to the available track count.</summary>
public static class AudioRoutingPolicy
{
    public const int MaximumTrackCount = 6;

    /// <summary>Clears every bit outside <paramref name="trackCount"/>.</summary>
    public static byte NormalizeForTrackCount(byte mask, int trackCount)
    {
        // Six tracks keep every valid bit inside the byte mask; a higher count would shift past
        // bit 7 and could no longer be represented.
        if (trackCount is < 0 or > MaximumTrackCount)
            throw new ArgumentOutOfRangeException(nameof(trackCount), trackCount, $"Audio track count must be between 0 and {MaximumTrackCount}.");

        if (trackCount == 0)
            return 0;

        // Low bits mark the usable tracks, e.g. trackCount 3 gives validBits 0b111, so mask
        // 0b101101 becomes 0b101.
        int validBits = (1 << trackCount) - 1;
        return (byte)(mask & validBits);
    }

    /// <summary>Reports that no valid track bit is assigned and the monitoring mode does not route the source.</summary>
    public static bool IsOutputUnassigned(byte mask, int trackCount, AudioMonitoring monitoring) =>
        NormalizeForTrackCount(mask, trackCount) == 0 && monitoring != AudioMonitoring.OnLevel;
}
