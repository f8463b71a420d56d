/*
 * Exposes UI inspection and control as tools that each pack their arguments into one
 * McpUiDiagnosticsRequest and hand it to the diagnostics bridge through the shared ExecuteAsync.
 * The request's first string names the operation, such as "begin_control", "action", "input",
 * "set_property", "set_pseudo_class", "reset_changes", "resolve_resource" or "operation", and the
 * bridge decides from it how to read the generic fields. No argument is checked or parsed here;
 * consent, session, node and operation-ID rules all live behind the bridge. The class keeps no
 * state beyond the bridge reference, so the order the tool texts describe (take a controlSession
 * from ui_begin_control_session, then use fresh operationIds) is enforced only by the bridge.
 */
using System.ComponentModel;

namespace CallaVia.Studio.Mcp.Tools;

#pragma warning disable LL0003
[ModelContextProtocol.Server.McpServerToolType]
public sealed class UiControlTools(CallaVia.Studio.Mcp.UiDiagnostics.IMcpUiDiagnosticsBridge bridge)
{
    /// <summary>
    /// The single dependency; every tool call, including the read-only receipt lookup, goes through
    /// it.
    /// </summary>
    private readonly CallaVia.Studio.Mcp.UiDiagnostics.IMcpUiDiagnosticsBridge _bridge = bridge;

    /// <summary>
    /// Only the expected session is sent, in the ControlSession field, with no node or operation
    /// ID, so repeating a begin call is keyed solely by that session value.
    /// </summary>
    [ModelContextProtocol.Server.McpServerTool(Name = "ui_begin_control_session", ReadOnly = false, Destructive = true, OpenWorld = false), Description("Begin UI control against the exact current controlSession returned by ui_get_info. Requires separate runtime control consent; this tool cannot enable it. Returns a new controlSession for subsequent operations and retires previous receipts and owned temporary changes. Repeating the same expectedSession returns the same result. Expired sessions or stale node IDs must be refreshed explicitly, never silently retargeted or replayed.")]
    public Task<ModelContextProtocol.Protocol.CallToolResult> BeginControlSession(
        [Description("Exact controlSession from the latest ui_get_info result. The separate session field identifies inspection and must not be passed here.")] string expectedSession,
        CancellationToken cancellationToken = default)
        => ExecuteAsync(new CallaVia.Studio.Mcp.UiDiagnostics.McpUiDiagnosticsRequest("begin_control", ControlSession: expectedSession), cancellationToken);

    /// <summary>
    /// The action name travels in the Mode field and the node ID as the second positional argument;
    /// whether the name is on the allowlist is decided by the bridge, not here.
    /// </summary>
    [ModelContextProtocol.Server.McpServerTool(Name = "ui_action", ReadOnly = false, Destructive = true, OpenWorld = false), Description("Request one allowlisted native Avalonia action: Focus, Enable, Disable, BringIntoView, Invoke, Toggle, Expand, Collapse, Select, CloseWindow, CloseContextMenu, RestoreWindow, MaximizeWindow, MinimizeWindow or FullScreenWindow. Window state actions use the native SDK Window setter and report version-qualified cached before/after state without claiming completed layout; generic DirectProperty access remains forbidden. CloseWindow is available only for Window targets and calls cancellable Avalonia Window.Close(), preserving the application's normal closing/save flow; its receipt does not confirm physical process exit, and closing the main window may interrupt the response. CloseContextMenu is available only for ContextMenu targets and calls that menu's native Close(); inspect isOpenAfterDispatch without assuming unrelated cleanup. Requires current node/control session and a unique operationId. Acceptance does not certify asynchronous command completion. After uncertainty read ui_get_operation; never replay with a new ID. No OS input is injected.")]
    public Task<ModelContextProtocol.Protocol.CallToolResult> Action(string nodeId, string action, string controlSession, string operationId, CancellationToken cancellationToken = default)
        => ExecuteAsync(new CallaVia.Studio.Mcp.UiDiagnostics.McpUiDiagnosticsRequest("action", nodeId, Mode: action, ControlSession: controlSession, OperationId: operationId), cancellationToken);

    /// <summary>
    /// The event name goes in Mode and arg is forwarded as the raw string in Argument; the JSON
    /// limits in the description (256 characters, fraction and step ranges) are not checked in this
    /// method.
    /// </summary>
    [ModelContextProtocol.Server.McpServerTool(Name = "ui_input", ReadOnly = false, Destructive = true, OpenWorld = false), Description("Request bounded native UI input: Click, Drag, Wheel, KeyDown, KeyUp or Text. Click accepts the existing null/left/right/middle button argument or strict JSON with button and modifiers, for example {\"button\":\"left\",\"modifiers\":\"Ctrl\"}; keyboard modifiers apply to both raw press and release without holding keyboard keys. Drag requires strict JSON with numeric fromX,fromY,toX,toY target-local fractions in [0,1] and integer steps in [1,32], distinct endpoints; optional finish is release (default), escape or captureLoss. Drag is one atomic gesture, maximum 38 raw events including cleanup. Cancel finishes require a live related capture owner, send no button-up and retire the dedicated pointer after capture-release acknowledgement. Escape sends native Escape down/up only to that already-focused capture owner without requesting focus; an unhandled cancellation fails. Wheel requires numeric x,y target-local fractions in [0,1], deltaX,deltaY in [-32,32] with a nonzero vector in Avalonia wheel units, and optional modifiers string None or a combination Ctrl+Shift+Alt+Meta. Pointer JSON is at most 256 characters, with no duplicate/unknown fields. Wheel sends one native raw event and up to 2 cleanup events, without requesting keyboard focus; application callbacks may change focus. Pointer input validates current scene/geometry/hit-test with no duration or sleeps. Requires an exact current node/control session and unique operationId. Dispatch is inside Avalonia, without OS input or foreground activation. Accepted dispatch is not asynchronous work completion. Read ui_get_operation after uncertainty; do not replay or retarget stale IDs.")]
    public Task<ModelContextProtocol.Protocol.CallToolResult> Input(string nodeId, string inputEvent, string controlSession, string operationId, string? arg = null, CancellationToken cancellationToken = default)
        => ExecuteAsync(new CallaVia.Studio.Mcp.UiDiagnostics.McpUiDiagnosticsRequest("input", nodeId, Mode: inputEvent, Argument: arg, ControlSession: controlSession, OperationId: operationId), cancellationToken);

    /// <summary>
    /// Each part of the property write has its own request field; owner stays null unless given,
    /// and mode is "current" unless the caller passes another value.
    /// </summary>
    [ModelContextProtocol.Server.McpServerTool(Name = "ui_set_property", ReadOnly = false, Destructive = true, OpenWorld = false), Description("Set one supported UI property using bounded JSON and native property semantics; owner disambiguates registrations, mode defaults to current. Requires current controlSession and unique operationId. Setters can trigger application side effects; temporary-value reset does not undo commands or document changes. After uncertainty inspect ui_get_operation; never replay under a new ID or retarget a stale node.")]
    public Task<ModelContextProtocol.Protocol.CallToolResult> SetProperty(string nodeId, string property, string valueJson, string controlSession, string operationId, string? owner = null, string mode = "current", CancellationToken cancellationToken = default)
        => ExecuteAsync(new CallaVia.Studio.Mcp.UiDiagnostics.McpUiDiagnosticsRequest("set_property", nodeId, Property: property, ValueJson: valueJson, Owner: owner, Mode: mode, ControlSession: controlSession, OperationId: operationId), cancellationToken);

    /// <summary>
    /// The bool becomes the JSON literal "true" or "false" in ValueJson, while the pseudo-class
    /// name rides in Argument, so Argument carries a different meaning for each operation name.
    /// </summary>
    [ModelContextProtocol.Server.McpServerTool(Name = "ui_set_pseudo_class", ReadOnly = false, Destructive = true, OpenWorld = false), Description("Temporarily set one supported Avalonia pseudo-class for a current node/control session and unique operationId. May change styles and application behavior. Expired IDs are never retargeted. Read ui_get_operation after uncertainty instead of replaying; ui_reset_changes only resets tracked temporary changes.")]
    public Task<ModelContextProtocol.Protocol.CallToolResult> SetPseudoClass(string nodeId, string pseudoClass, bool isActive, string controlSession, string operationId, CancellationToken cancellationToken = default)
        => ExecuteAsync(new CallaVia.Studio.Mcp.UiDiagnostics.McpUiDiagnosticsRequest("set_pseudo_class", nodeId, ValueJson: isActive ? "true" : "false", Argument: pseudoClass, ControlSession: controlSession, OperationId: operationId), cancellationToken);

    /// <summary>
    /// nodeId is optional and forwarded as null when omitted, leaving the bridge to apply the reset
    /// to everything the session tracks.
    /// </summary>
    [ModelContextProtocol.Server.McpServerTool(Name = "ui_reset_changes", ReadOnly = false, Destructive = true, OpenWorld = false), Description("Reset changes tracked by the current UI control session, optionally for one current node. Requires unique operationId. This is not document undo and cannot reverse commands, external effects or arbitrary property side effects. Read ui_get_operation after uncertainty; do not replay with a new ID.")]
    public Task<ModelContextProtocol.Protocol.CallToolResult> ResetChanges(string controlSession, string operationId, string? nodeId = null, CancellationToken cancellationToken = default)
        => ExecuteAsync(new CallaVia.Studio.Mcp.UiDiagnostics.McpUiDiagnosticsRequest("reset_changes", nodeId, ControlSession: controlSession, OperationId: operationId), cancellationToken);

    /// <summary>
    /// The generic fields are reused: theme goes in Mode, keyKind in Argument and key in
    /// ResourceKey; for a style-key lookup a caller passes keyKind "styleKey" with key left null,
    /// which is sent as is.
    /// </summary>
    [ModelContextProtocol.Server.McpServerTool(Name = "ui_resolve_resource", ReadOnly = false, Destructive = true, OpenWorld = false), Description("Resolve a resource in one bounded, Avalonia-version-qualified controlled lookup with actual/Light/Dark/Default theme. Returns ordered request-local scopes and the winning dictionary, or an explicit opaque-provider boundary; this is not historical provenance. keyKind=string requires key; styleKey reads the node's style key with key=null. Deferred factories, custom equality, include loading and application callbacks may run and change caches. Requires control consent/current session/unique operationId. No undo/reset of effects. After uncertainty inspect ui_get_operation; never replay under a new ID.")]
    public Task<ModelContextProtocol.Protocol.CallToolResult> ResolveResource(
        string nodeId,
        string controlSession,
        string operationId,
        string? key = null,
        string keyKind = "string",
        string theme = "actual",
        CancellationToken cancellationToken = default)
        => ExecuteAsync(new CallaVia.Studio.Mcp.UiDiagnostics.McpUiDiagnosticsRequest(
                "resolve_resource",
                nodeId,
                Mode: theme,
                ResourceKey: key,
                Argument: keyKind,
                ControlSession: controlSession,
                OperationId: operationId), cancellationToken);

    /// <summary>
    /// The lookup names only the session and operation ID, with no node, and still flows through
    /// the same ExecuteAsync as the mutating tools.
    /// </summary>
    [ModelContextProtocol.Server.McpServerTool(Name = "ui_get_operation", ReadOnly = true, OpenWorld = false), Description("Read a UI operation receipt by its exact controlSession and operationId without dispatching it again or waiting for the UI thread. Available while another UI request is active, subject to inspection consent. Distinguishes accepted/dispatched/failed-or-partial/unknown operations; acceptance alone does not prove asynchronous command completion. Expired sessions are explicit errors, not permission to replay or retarget.")]
    public Task<ModelContextProtocol.Protocol.CallToolResult> GetOperation(string controlSession, string operationId, CancellationToken cancellationToken = default)
        => ExecuteAsync(new CallaVia.Studio.Mcp.UiDiagnostics.McpUiDiagnosticsRequest(
                "operation", ControlSession: controlSession, OperationId: operationId), cancellationToken);

    /// <summary>
    /// Shared by every tool, so any change to the reply shape here alters all of the UI tools at
    /// once.
    /// </summary>
    private async Task<ModelContextProtocol.Protocol.CallToolResult> ExecuteAsync(
        CallaVia.Studio.Mcp.UiDiagnostics.McpUiDiagnosticsRequest request,
        CancellationToken cancellationToken)
    {
        // Bridge exceptions are not caught here and propagate to the MCP server; failures the
        // bridge reports come back through result.IsError instead.
        var result = await _bridge.ExecuteAsync(request, cancellationToken).ConfigureAwait(false);
        // The JSON text block always comes first; capacity 1 fits the text-only case, and the list
        // grows if a PNG is added.
        var content = new List<ModelContextProtocol.Protocol.ContentBlock>(capacity: 1)
        {
            new ModelContextProtocol.Protocol.TextContentBlock { Text = result.Data.GetRawText() }
        };
        // A PNG in the result is appended as a second block tagged image/png, so a reply holds
        // either one text block or text followed by one image.
        if (result.Png is { } png)
            content.Add(ModelContextProtocol.Protocol.ImageContentBlock.FromBytes(png, "image/png"));
        // StructuredContent carries the same JsonElement as the text block, and IsError is copied
        // from the bridge without reinterpretation.
        return new ModelContextProtocol.Protocol.CallToolResult
        {
            Content = content,
            StructuredContent = result.Data,
            IsError = result.IsError
        };
    }
}
