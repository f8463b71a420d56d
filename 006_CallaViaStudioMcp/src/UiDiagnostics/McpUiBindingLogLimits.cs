namespace CallaVia.Studio.Mcp.UiDiagnostics;

/// <summary>
/// Caller-visible byte and sampling bounds for the shared binding liveness log.
/// </summary>
public static class McpUiBindingLogLimits
{
    /// <summary>
    /// Defaults sit at half their maximums: 30 s of 60 s and 128 of 256 entries.
    /// </summary>
    public const int DefaultDurationMs = 30_000;
    public const int MaximumDurationMs = 60_000;
    public const int DefaultCapacity = 128;
    public const int MaximumCapacity = 256;
    public const int MaximumActiveCaptures = 8;
    public const int MaximumCompletedCaptures = 16;
    public const int MaximumEventsPerSecond = 256;
    public const int MaximumMetadataLength = 256;
    public const int MaximumPollEvents = 200;
}
