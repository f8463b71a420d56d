/*
 * Options for two kinds of MCP host: one built around a required general bridge with optional UI
 * diagnostics, and a UI host that needs a diagnostics bridge and a JSON path. It also holds a
 * fallback diagnostics bridge that answers every request with the same fixed error result.
 */
namespace CallaVia.Studio.Mcp; public sealed class McpHostOptions { public required IMcpHostBridge Bridge { get; init; } public CallaVia.Studio.Mcp.UiDiagnostics.IMcpUiDiagnosticsBridge? UiDiagnosticsBridge { get; init; } public string? McpJsonPath { get; init; } public int? FixedPort { get; init; } }
/// <summary>
/// Unlike McpHostOptions, both the UI diagnostics bridge and the JSON path are required here, while
/// the preview bridge stays optional.
/// </summary>
public sealed class McpUiHostOptions { public required CallaVia.Studio.Mcp.UiDiagnostics.IMcpUiDiagnosticsBridge UiDiagnosticsBridge { get; init; } public CallaVia.Studio.Mcp.UiDiagnostics.IMcpUiPreviewBridge? PreviewBridge { get; init; } public required string McpJsonPath { get; init; } public int? FixedPort { get; init; } }
internal sealed class DisabledMcpUiDiagnosticsBridge : CallaVia.Studio.Mcp.UiDiagnostics.IMcpUiDiagnosticsBridge
{
    /// <summary>
    /// One shared instance is enough because the type holds no state.
    /// </summary>
    internal static DisabledMcpUiDiagnosticsBridge Instance { get; } = new();
    public Task<CallaVia.Studio.Mcp.UiDiagnostics.McpUiDiagnosticsResult> ExecuteAsync(CallaVia.Studio.Mcp.UiDiagnostics.McpUiDiagnosticsRequest request, CancellationToken cancellationToken)
    {
        // A cancelled token throws before any result is built, so callers see cancellation rather
        // than the disabled error.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(CallaVia.Studio.Mcp.UiDiagnostics.McpUiDiagnosticsResult.Error(
            "UI_DIAGNOSTICS_DISABLED", "UI diagnostics are disabled for this host. Enable UI inspection explicitly in Studio settings."));
    }
}
