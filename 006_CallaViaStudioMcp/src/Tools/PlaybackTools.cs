/*
 * Exposes MCP tools that read and drive the host's native playback transport: state, transport
 * commands and slide navigation. Each tool first checks that the bridge also implements
 * IMcpPlaybackHostBridge and otherwise returns a PLAYBACK_UNAVAILABLE error. Calls run on the UI
 * thread through InvokeOnUiThreadAsync, and command results become tool errors whenever the bridge
 * reports them as not applied.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace CallaVia.Studio.Mcp.Tools;

[McpServerToolType]
public sealed class PlaybackTools(IMcpHostBridge bridge)
{
    [McpServerTool(Name = "playback_get_state", ReadOnly = true, OpenWorld = false)]
    [Description("Read native transport state: document token/revision, active slide ID, phase-local time, click boundary, playing state and playback generation. Use these identities for playback_control and playback_navigate. This is transport state, not proof of a rendered frame.")]
    public async Task<CallToolResult> GetState(CancellationToken cancellationToken = default)
    {
        // Hosts without the playback capability get the shared unavailable error instead of an
        // exception.
        if (bridge is not IMcpPlaybackHostBridge playback) return Unavailable();
        // The state getter is passed as a method group and runs on the UI thread; the snapshot is
        // serialized without an error flag.
        var state = await bridge.InvokeOnUiThreadAsync(playback.GetPlaybackState, cancellationToken).ConfigureAwait(false);
        return MotionAuthoringTools.Result(JsonSerializer.SerializeToElement(state, JsonOptions));
    }

    [McpServerTool(Name = "playback_control", Destructive = false, OpenWorld = false)]
    [Description("Control native Studio playback on the active slide. action: play (start idle or resume; never toggle or release a click), restart (entry from zero), pause, stop (base pose), seek (paused phase-local pose; clears interactive runs), next_step or previous_step. Seek requires phase entry/emphasis/exit, finite timeMs within duration and the next unreleased click boundary, and releasedClickOrdinal. Requests reject stale document/revision/slide; optional expectedPlaybackGeneration rejects changed transport. Accepted commands supersede pending slide navigation. Does not modify document content or history.")]
    public async Task<CallToolResult> Control(
        string documentToken,
        long expectedRevision,
        Guid slideId,
        string action,
        double timeMs = 0d,
        string phase = "entry",
        int releasedClickOrdinal = 0,
        long? expectedPlaybackGeneration = null,
        CancellationToken cancellationToken = default)
    {
        // Same capability check as GetState; no argument validation happens here, it is all left
        // to ExecutePlayback.
        if (bridge is not IMcpPlaybackHostBridge playback) return Unavailable();
        // Every argument is packed unchanged into one request and executed synchronously on the UI
        // thread; stale identities and invalid seek parameters come back as a not-applied result
        // rather than as an exception.
        var result = await bridge.InvokeOnUiThreadAsync(() => playback.ExecutePlayback(new(
            documentToken,
            expectedRevision,
            slideId,
            action,
            timeMs,
            phase,
            releasedClickOrdinal,
            expectedPlaybackGeneration), cancellationToken), cancellationToken).ConfigureAwait(false);
        // Converts the playback receipt, setting the error flag from Applied.
        return Result(result);
    }

    [McpServerTool(Name = "playback_navigate", Destructive = false, OpenWorld = false)]
    [Description("Navigate to a native slide ID through Studio's navigation controller. mode transition preserves configured transitions and waits for outgoing exit for a next-slide move; silent selects a paused editing pose. Optional expectedActiveSlideId/playback generation reject user transport changes. Supersedes pending UI navigation; document changes, cancellation and newer navigation cannot commit stale targets. Completion means selection accepted, not that transition pixels have finished rendering. Does not add undo history.")]
    public async Task<CallToolResult> Navigate(
        string documentToken,
        long expectedRevision,
        Guid slideId,
        string mode = "transition",
        Guid? expectedActiveSlideId = null,
        long? expectedPlaybackGeneration = null,
        CancellationToken cancellationToken = default)
    {
        // Without the playback capability no navigation is attempted.
        if (bridge is not IMcpPlaybackHostBridge playback) return Unavailable();
        // NavigatePlaybackAsync returns a task, so InvokeOnUiThreadAsync yields a task of a task:
        // the outer await waits for the UI-thread dispatch and the inner await waits for the
        // navigation itself to finish.
        var result = await (await bridge.InvokeOnUiThreadAsync(() => playback.NavigatePlaybackAsync(new(
            documentToken,
            expectedRevision,
            slideId,
            mode,
            expectedActiveSlideId,
            expectedPlaybackGeneration), cancellationToken), cancellationToken).ConfigureAwait(false)).ConfigureAwait(false);
        return Result(result);
    }

    /// <summary>
    /// Shared by Control and Navigate: a receipt with Applied = false is still returned in full,
    /// but flagged as an error.
    /// </summary>
    private static CallToolResult Result(McpPlaybackResult result)
        => MotionAuthoringTools.Result(JsonSerializer.SerializeToElement(result, JsonOptions), isError: !result.Applied);

    /// <summary>
    /// The payload carries a findingId and a human-readable message, serialized in camelCase.
    /// </summary>
    private static CallToolResult Unavailable() => MotionAuthoringTools.Result(JsonSerializer.SerializeToElement(
        new { findingId = "PLAYBACK_UNAVAILABLE", message = "This host does not expose native playback control." }, JsonOptions), isError: true);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
}
