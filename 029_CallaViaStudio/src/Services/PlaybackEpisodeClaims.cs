namespace CallaVia.Studio.Services;

/// <summary>
/// Episode bookkeeping for the player/element audio hand-off in FrameSourceService.
/// sourceEpisode counts source URL changes; lastReportedEpisode is the player episode last claimed (-1: none).
/// </summary>
internal static class PlaybackEpisodeClaims
{
    /// <summary>True when a claimed episode still stands, so the element baseline may be restored.</summary>
    public static bool AcceptRetainedBaseline(ref long sourceEpisode, ref long lastReportedEpisode, Lock gate)
    {
        lock (gate)
            return sourceEpisode >= 0 && lastReportedEpisode >= 0;
    }

    /// <summary>True when the player's current episode was already claimed, so a URL change is already counted.</summary>
    public static bool RetainsClaimedSourceEpisode(long lastReportedEpisode, long playerEpisode) =>
        lastReportedEpisode >= 0 && lastReportedEpisode == playerEpisode;

    /// <summary>Claims the player's current episode for a failure; false when it was claimed before.</summary>
    public static bool RestoreCurrentEpisodeIfUnclaimed(ref long sourceEpisode, ref long lastReportedEpisode, long playerEpisode)
    {
        if (lastReportedEpisode == playerEpisode)
            return false;
        lastReportedEpisode = playerEpisode;
        return sourceEpisode >= 0;
    }
}
