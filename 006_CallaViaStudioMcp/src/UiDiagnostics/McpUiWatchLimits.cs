/*
 * Sets the caps for UI watches: counts, name lengths, duration and capacity. Each default is half
 * its maximum: 30000 of 60000 ms, and 128 of 256.
 */
namespace CallaVia.Studio.Mcp.UiDiagnostics;

public static class McpUiWatchLimits
{
    public const int MaximumActiveWatches = 8;
    public const int MaximumCompletedWatches = 16;
    public const int MaximumTargets = 8;
    public const int MaximumAncestorGuards = 32;
    public const int MaximumScopeNameLength = 256;
    public const int MaximumProperties = 16;
    public const int MaximumPropertyNameLength = 64;
    public const int MaximumDurationMs = 60_000;
    public const int DefaultDurationMs = 30_000;
    public const int MaximumCapacity = 256;
    public const int DefaultCapacity = 128;
    public const int MaximumPollEvents = 200;
}
