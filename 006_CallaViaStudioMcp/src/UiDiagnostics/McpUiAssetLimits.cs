namespace CallaVia.Studio.Mcp.UiDiagnostics;

/// <summary>
/// Transfer bounds for the dedicated read-only UI asset verb.
/// </summary>
public static class McpUiAssetLimits
{
    /// <summary>
    /// Default is 65536 bytes; a request may raise it up to MaximumBytes, which is 1048576.
    /// </summary>
    public const int DefaultMaximumBytes = 64 * 1024;
    public const int MaximumBytes = 1024 * 1024;
}
