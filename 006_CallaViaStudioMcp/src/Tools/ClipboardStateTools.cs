using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using CallaVia.Studio.Mcp.UiDiagnostics;

namespace CallaVia.Studio.Mcp.Tools;

/// <summary>
/// Exposes only the clipboard publication counters through the generic diagnostics action, never
/// clipboard contents.
/// </summary>
[McpServerToolType]
public sealed class ClipboardStateTools
{
    private readonly IMcpUiDiagnosticsBridge _bridge;
    public ClipboardStateTools(IMcpUiDiagnosticsBridge bridge) => _bridge = bridge;

    [McpServerTool(Name = "studio_get_clipboard_state", ReadOnly = true, OpenWorld = false)]
    [Description("Read the Studio-owned element clipboard publication epoch/generation and active operation count. Requires inspection consent. No system clipboard read, text, resource paths or private document contents. A newer generation and zero active operations observe owned payload publication; they do not certify that the OS clipboard still contains it or that all storage retirement completed.")]
    public async Task<CallToolResult> GetState(CancellationToken cancellationToken = default)
    {
        // The scope and depth limits are required by the diagnostics request shape. The
        // clipboard_state action decides what is actually returned, and strings are capped at 64
        // KiB.
        var result = await _bridge.ExecuteAsync(new McpUiDiagnosticsRequest(
            Action: "clipboard_state",
            Scope: "visual",
            MaxDepth: 3,
            MaxNodes: 100,
            WaitForMs: 0,
            MaxStringLength: 64 * 1024), cancellationToken).ConfigureAwait(false);
        return new CallToolResult
        {
            Content = [new TextContentBlock { Text = result.Data.GetRawText() }],
            StructuredContent = result.Data,
            IsError = result.IsError
        };
    }
}
