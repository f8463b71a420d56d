namespace CallaVia.Studio.Services;

/// <summary>
/// Preserves the engine's native diagnostic snapshot when an Agent-owned recording cannot be created,
/// without hiding the wrapped exception type.
/// </summary>
internal sealed class AgentRecordingStartException : Exception
{
    /// <summary>
    /// The original exception stays the inner exception, and the flag records whether cleanup after
    /// the failed start completed.
    /// </summary>
    public AgentRecordingStartException(Exception failure, bool cleanupConfirmed)
        : base("The owned recording start failed; inspect its native diagnostic metadata.", failure)
    {
        CleanupConfirmed = cleanupConfirmed;
    }

    internal bool CleanupConfirmed { get; }
}
