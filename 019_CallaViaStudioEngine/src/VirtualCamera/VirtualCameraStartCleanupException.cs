namespace CallaVia.Studio.Engine.VirtualCamera;

/// <summary>
/// Reports the rare compound failure where both startup and its internal
/// rollback fail. Startup remains fail-closed, while the callback/kernel
/// artifacts stay retained and tracked for the caller to verify or stop.
/// </summary>
public sealed class VirtualCameraStartCleanupException : AggregateException
{
    /// <summary>
    /// The start failure comes first and the cleanup failure second in InnerExceptions, so callers
    /// can tell the two apart by position.
    /// </summary>
    public VirtualCameraStartCleanupException(
        string channelId,
        Exception startFailure,
        Exception cleanupFailure)
        : base("Virtual-camera startup and cleanup failed. Stop the retained channel before changing its settings.",
            startFailure,
            cleanupFailure)
    {
        // The check runs after the base constructor, so a blank id throws ArgumentException in
        // place of this exception.
        ArgumentException.ThrowIfNullOrWhiteSpace(channelId);
        ChannelId = channelId;
    }

    public string ChannelId { get; }
}
