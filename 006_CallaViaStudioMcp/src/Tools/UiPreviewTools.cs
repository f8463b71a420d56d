/*
 * Three MCP tools (AXAML load, state read, shutdown request) forward their arguments unchanged to
 * an injected preview bridge. Each one passes the bridge's pending diagnostics result through
 * ConvertAsync, so every call returns the same shape: JSON text, structured content and an
 * optional PNG.
 */
using System.Text.Json;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using CallaVia.Studio.Mcp.UiDiagnostics;

namespace CallaVia.Studio.Mcp.Tools;

/// <summary>
/// Trusted-only, isolated AXAML preview tools. Each worker accepts a single bounded load attempt;
/// this per-worker rule is not a general UI safety policy.
/// </summary>
[McpServerToolType]
public sealed class UiPreviewTools(IMcpUiPreviewBridge bridge)
{
    private readonly IMcpUiPreviewBridge _bridge = bridge;

    /// <summary>
    /// Every argument, defaults included (960 by 640, "ru", "dark", trusted false), goes into one
    /// McpUiPreviewRequest with no checks here, so any rule on trusted, size or operation ID is
    /// enforced by the bridge.
    /// </summary>
    [McpServerTool(Name = "ui_preview_load",
        ReadOnly = false, Destructive = true, OpenWorld = true)]
    [System.ComponentModel.Description(
        "Execute one trusted AXAML load in an isolated preview worker. " +
        "Markup may run constructors, converters and extensions with the user's privileges; " +
        "the process is not an OS security sandbox. Explicit trusted=true is required. " +
        "One attempt per worker bounds generated code; reload creates a new process/session. " +
        "Preserve the operation ID after uncertainty; never replay code under a fresh ID. " +
        "Source name is a relative label; no document is loaded.")]
    public Task<CallToolResult> Load(
        string operationId,
        string markup,
        bool trusted = false,
        string? sourceName = null,
        int width = 960,
        int height = 640,
        string language = "ru",
        string theme = "dark",
        CancellationToken cancellationToken = default) =>
        ConvertAsync(_bridge.LoadAsync(
            new McpUiPreviewRequest(operationId, markup, trusted, sourceName, width, height, language, theme),
            cancellationToken));

    [McpServerTool(Name = "ui_preview_get_state",
        ReadOnly = true, OpenWorld = false)]
    [System.ComponentModel.Description(
        "Read bounded preview identity/load/lifecycle metadata without UI traversal. " +
        "Loaded means markup was assigned, not that arbitrary async code or media is ready. " +
        "The preview uses a software/headless renderer and no Studio document/business services.")]
    public Task<CallToolResult> GetState(CancellationToken cancellationToken = default) =>
        ConvertAsync(_bridge.GetStateAsync(cancellationToken));

    /// <summary>
    /// The tool is declared idempotent, so clients may repeat the call. The method only forwards
    /// the cancellation token.
    /// </summary>
    [McpServerTool(Name = "ui_preview_request_shutdown",
        ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false)]
    [System.ComponentModel.Description(
        "Request retirement of this owned preview worker. Acceptance does not prove physical exit; " +
        "the caller must await its process, both pipe EOFs and empty ownership group. Does not close " +
        "the user's Studio.")]
    public Task<CallToolResult> RequestShutdown(
        CancellationToken cancellationToken = default) =>
        ConvertAsync(_bridge.RequestShutdownAsync(cancellationToken));

    private static async Task<CallToolResult> ConvertAsync(Task<McpUiDiagnosticsResult> pending)
    {
        // Awaiting rethrows any exception from the bridge task to the MCP server instead of
        // turning it into an error result.
        var result = await pending.ConfigureAwait(false);
        // A capacity of 1 fits the text-only case. A returned PNG grows the list to two blocks,
        // text first.
        var content = new List<ContentBlock>(1)
        {
            new TextContentBlock { Text = result.Data.GetRawText() }
        };
        if (result.Png is { } png)
            content.Add(ImageContentBlock.FromBytes(png, "image/png"));

        // The same JSON element is sent twice, as raw text for content readers and as
        // StructuredContent. IsError is copied, so a failed load still returns its diagnostics.
        return new CallToolResult
        {
            Content = content,
            StructuredContent = result.Data,
            IsError = result.IsError
        };
    }
}
