/*
 * Exposes one read-only MCP tool that reports the Studio-owned clipboard state. It sends a generic
 * UI diagnostics request named "clipboard_state" through the injected diagnostics bridge and wraps
 * the result in the same text-plus-structured shape as the other tool classes. Unlike them, it
 * depends on IMcpUiDiagnosticsBridge directly, so no capability cast or NotSupportedException path
 * exists.
 */
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using CallaVia.Studio.Mcp.UiDiagnostics;

namespace CallaVia.Studio.Mcp.Tools;

[McpServerToolType]
public sealed class ClipboardStateTools
{
    private readonly IMcpUiDiagnosticsBridge _bridge;
    public ClipboardStateTools(IMcpUiDiagnosticsBridge bridge) => _bridge = bridge;

    [McpServerTool(Name = "studio_get_clipboard_state", ReadOnly = true, OpenWorld = false)]
    [Description("Read the Studio-owned element clipboard publication epoch/generation and active operation count. Requires inspection consent. No system clipboard read, text, resource paths or private document contents. A newer generation and zero active operations observe owned payload publication; they do not certify that the OS clipboard still contains it or that all storage retirement completed.")]
    public async Task<CallToolResult> GetState(CancellationToken cancellationToken = default)
    {
        // The tree and depth limits are the request shape's defaults; the clipboard_state
        // operation decides what is actually returned.
        var result = await _bridge.ExecuteAsync(new McpUiDiagnosticsRequest(
            Operation: "clipboard_state",
            Tree: "visual",
            Depth: 3,
            Limit: 100), cancellationToken).ConfigureAwait(false);
        // The payload appears both as raw JSON text and as structured content, and IsError passes
        // through unchanged, so a failed diagnostics call surfaces as an error result, not an
        // exception.
        return new CallToolResult
        {
            Content = [new TextContentBlock { Text = result.Data.GetRawText() }],
            StructuredContent = result.Data,
            IsError = result.IsError
        };
    }
}
