/*
 * Turns agent recording operations into MCP tools: reading the recording state, starting and
 * stopping an owned recording, and reading one recording's operation receipt or status. Each tool
 * forwards its arguments unchanged to `IMcpRecordingHostBridge` and passes the resulting task to
 * `Convert`. `Convert` maps the `McpUiDiagnosticsResult` onto a `CallToolResult`. The class keeps
 * no state beyond the bridge. The tool descriptions advertise an order: read the state for a
 * configuration token, start a recording to get a handle, stop it by that handle, then poll its
 * operation or status. This class does not itself enforce that order.
 */
using System.Text.Json;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Mcp.UiDiagnostics;

namespace CallaVia.Studio.Mcp.Tools;

/// <summary>MCP facade for owner-dispatched recording start, stop and receipt. Agent owns work only.</summary>
[McpServerToolType]
public sealed class RecordingControlTools(IMcpHostBridge bridge)
{
    /// <summary>
    /// Only the control session is forwarded; the configuration token that `Start` needs comes back
    /// in this result.
    /// </summary>
    [McpServerTool(Name = "studio_get_recording_state", ReadOnly = true, OpenWorld = false),
     System.ComponentModel.Description("Read current native recording configuration token and bounded agent-owned operations from main Studio. Requires current UI inspection/control consent and controlSession. Does not enumerate devices or initialize capture. Configuration is snapshotted at start; existing user/Graph/Mini recordings remain outside this owner.")]
    public Task<CallToolResult> GetState(string controlSession, CancellationToken cancellationToken = default) => Convert(Require().GetRecordingStateAsync(controlSession, cancellationToken));
    /// <summary>
    /// Builds the start request with target-typed `new` in parameter order. `durationMs` is
    /// forwarded as given, defaulting to 5000, and no range check happens in this method.
    /// </summary>
    [McpServerTool(Name = "studio_start_recording", Destructive = true, OpenWorld = false),
     System.ComponentModel.Description("Accept a separate agent-owned live recording using current native configuration. Requires current controlSession, unique operationId, project_list documentToken/revision and configuration token from studio_get_recording_state. Output directory must already exist and be an absolute supported local path; filename is issued, never overwrites. durationMs1000..14400000 (up to four hours), default5000. Returns dispatch receipt/handle, not encoder readiness or physical completion. Query ui_get_operation after a lost response with the SAME session/ID, then studio_get_recording_operation. Never replay uncertain start with a new ID. Revoke/expiry/shutdown stop only this owned output.")]
    public Task<CallToolResult> Start(string controlSession, string operationId, string documentToken, long expectedRevision, string expectedConfigurationToken, string outputDirectory, int durationMs = 5000, CancellationToken cancellationToken = default) => Convert(Require().StartOwnedRecordingAsync(new(controlSession, operationId, documentToken, expectedRevision, expectedConfigurationToken, outputDirectory, durationMs), cancellationToken));
    /// <summary>
    /// Only the opaque handle and the session identify the recording; `operationId` is passed
    /// through for the host to use.
    /// </summary>
    [McpServerTool(Name = "studio_stop_recording", Destructive = true, OpenWorld = false),
     System.ComponentModel.Description("Request stop of one opaque issued agent recording handle with current controlSession and unique operationId. Does not accept arbitrary engine IDs or stop primary/Mini/Graph outputs. Dispatch is not native finalization; query studio_get_recording_operation until committed completion or explicit failure/cleanup uncertainty. No automatic mutation replay.")]
    public Task<CallToolResult> Stop(string controlSession, string operationId, string handle, CancellationToken cancellationToken = default) => Convert(Require().StopOwnedRecordingAsync(controlSession, operationId, handle, cancellationToken));
    /// <summary>
    /// `waitForTerminalMs` defaults to 0 and is forwarded unchanged; its documented range of 0 to
    /// 10000 is not checked here.
    /// </summary>
    [McpServerTool(Name = "studio_get_recording_operation", ReadOnly = true, OpenWorld = false),
     System.ComponentModel.Description("Read one issued agent recording state/terminal receipt with current control consent/session. Completion preserves recorder generation, engine output and runtime session identity plus committed video/audio paths after remux. File bytes/ffprobe/decode/AV-sync remain unverified. Failed cleanup is explicit and retains capacity; unknown/evicted handles never authorize replay or another output's stop.")]
    public Task<CallToolResult> GetOperation(string controlSession, string handle, [System.ComponentModel.Description("0 returns immediately; 1..10000 waits off-UI for completed/failed/cleanup_pending. At most eight pending waits. Timeout/cancellation changes no recording; terminalWaitTimedOut is explicit. Control/inspection/session are rechecked before publication.")] int waitForTerminalMs = 0, CancellationToken cancellationToken = default) => Convert(Require().GetOwnedRecordingAsync(controlSession, handle, waitForTerminalMs, cancellationToken));
    /// <summary>
    /// Unlike the other tools, this one takes no `controlSession`, so it can be called with just a
    /// handle.
    /// </summary>
    [McpServerTool(Name = "studio_get_recording_status", ReadOnly = true, OpenWorld = false),
     System.ComponentModel.Description("Read bounded metadata for one issued MAIN Studio recording handle using inspection consent, including after control is revoked. Returns native identity, state, cleanup/completion flags and error type/HRESULT; excludes document, configuration and artifact paths. No UI dispatch, capture, replay or mutation. Native completion does not validate media bytes; full private receipt still requires current control consent/session.")]
    public Task<CallToolResult> GetStatus(string handle, [System.ComponentModel.Description("0 returns immediately; 1..10000 waits off-UI for completed/failed/cleanup_pending. Eight pending waits maximum. Timeout/cancellation changes no recording; terminalWaitTimedOut is explicit. Inspection epoch is rechecked before publication; a fresh read remains allowed after control revoke.")] int waitForTerminalMs = 0, CancellationToken cancellationToken = default) => Convert(Require().GetOwnedRecordingStatusAsync(handle, waitForTerminalMs, cancellationToken));
    /// <summary>
    /// Because the tool methods are not async, an unsupported host makes this throw directly from
    /// the tool method instead of returning a faulted task.
    /// </summary>
    private IMcpRecordingHostBridge Require() => bridge as IMcpRecordingHostBridge ?? throw new NotSupportedException("This Studio host has no owned recording control.");
    /// <summary>
    /// The same JSON element is sent twice, once as raw text content and once as structured
    /// content, and the host's error flag is copied as is.
    /// </summary>
    private static async Task<CallToolResult> Convert(Task<McpUiDiagnosticsResult> pending) { var r = await pending.ConfigureAwait(false); return new() { Content = [new TextContentBlock { Text = r.Data.GetRawText() }], StructuredContent = r.Data, IsError = r.IsError }; }
}
