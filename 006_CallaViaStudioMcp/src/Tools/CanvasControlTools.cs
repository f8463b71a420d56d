/*
 * Exposes three MCP tools for the main Studio canvas: reading its current state, starting a
 * geometry change, and polling that change by handle. Each tool gets the canvas-capable bridge
 * through Require and passes the bridge's task to Convert, which wraps the result as an MCP tool
 * result. The expected call order is to read the state for the configuration token, apply with
 * that token, and then poll the operation with the returned handle.
 */
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using CallaVia.Studio.Mcp.UiDiagnostics;

namespace CallaVia.Studio.Mcp.Tools;

[McpServerToolType]
public sealed class CanvasControlTools
{
    /// <summary>
    /// Canvas support is checked per call through Require, so construction succeeds on any host.
    /// </summary>
    private readonly IMcpHostBridge _bridge;
    public CanvasControlTools(IMcpHostBridge bridge) => _bridge = bridge;

    [McpServerTool(Name = "studio_get_canvas_state", ReadOnly = true, OpenWorld = false)]
    [Description("Read current main Studio canvas width/height, revision and configuration token with inspection consent. Does not initialize capture. Session output dimensions, FPS, HDR and physical presentation are separate contracts.")]
    public Task<CallToolResult> GetState(CancellationToken cancellationToken = default)
        => Convert(Require().GetCanvasStateAsync(cancellationToken));

    /// <summary>
    /// Width and height are forwarded unchecked; any range or pixel limit is applied by the bridge,
    /// not here.
    /// </summary>
    [McpServerTool(Name = "studio_apply_canvas", ReadOnly = false, Destructive = true, OpenWorld = false)]
    [Description("Accept an awaited native main-canvas geometry transaction using the same path as Studio settings. Requires current controlSession, unique operationId and expectedConfigurationToken from studio_get_canvas_state. Acceptance is not completion: query studio_get_canvas_operation using the issued handle. Retry an uncertain request only with the SAME session/ID/arguments; never generate a new ID. Control revocation cancels precommit work, but does not undo a completed commit. Existing output session formats remain fixed; FPS/HDR are not changed.")]
    public Task<CallToolResult> Apply(string controlSession, string operationId, string expectedConfigurationToken, int width, int height, CancellationToken cancellationToken = default)
        => Convert(Require().ApplyCanvasAsync(new McpCanvasApplyRequest(
            controlSession, operationId, expectedConfigurationToken, width, height), cancellationToken));

    /// <summary>
    /// Only the handle is needed, with no controlSession, which is why the description says this
    /// works after control is revoked.
    /// </summary>
    [McpServerTool(Name = "studio_get_canvas_operation", ReadOnly = true, OpenWorld = false)]
    [Description("Read bounded native canvas transaction metadata for one issued handle with inspection consent, including after control revoke. Distinguishes committed, rolled_back, rejected and failed_or_partial; cleanupConfirmed=false retains capacity. Does not replay or mutate. No physical frame/pixel verification is implied.")]
    public Task<CallToolResult> GetOperation(
        string handle,
        [Description("0 returns immediately; 1..10000 waits off-UI; eight pending waits maximum. Timeout or request cancellation does not cancel the canvas operation.")] int waitForTerminalMs = 0,
        CancellationToken cancellationToken = default)
        => Convert(Require().GetCanvasOperationAsync(handle, waitForTerminalMs, cancellationToken));

    /// <summary>
    /// A bridge without canvas support makes this throw NotSupportedException synchronously from
    /// the calling tool method, before any task is created.
    /// </summary>
    private IMcpCanvasHostBridge Require()
        => _bridge as IMcpCanvasHostBridge
           ?? throw new NotSupportedException("This host has no native canvas control.");

    /// <summary>
    /// This duplicates the result wrapping in the other tool classes. The awaited result's Data
    /// becomes both the raw text and the structured content, and IsError is copied unchanged.
    /// </summary>
    private static async Task<CallToolResult> Convert(Task<McpUiDiagnosticsResult> pending)
    {
        var result = await pending.ConfigureAwait(false);
        return new()
        {
            Content = [new TextContentBlock { Text = result.Data.GetRawText() }],
            StructuredContent = result.Data,
            IsError = result.IsError
        };
    }
}
