namespace CallaVia.Studio.Engine.Output;

internal sealed partial class CameraProgramTimingJournal
{
    /// <summary>
    /// Several trace identities can share one camera timing; only the first entry of each
    /// telemetry and timing pair reports it, so a timing is recorded once per frame.
    /// </summary>
    private static bool IsFirstTiming(Contribution[] contributions, int index)
    {
        for (var i = 0; i < index; i++)
        {
            if (ReferenceEquals(contributions[i].Telemetry, contributions[index].Telemetry)
                && contributions[i].Timing == contributions[index].Timing)
                return false;
        }
        return true;
    }
}
