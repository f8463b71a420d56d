/*
 * Exposes one MCP tool that asks the host for a native preview PNG tied to the document, revision,
 * slide and playback identity the caller expects, and returns the image together with its frame
 * metadata. Capture first checks that the bridge also offers frame snapshots. It then validates
 * every argument locally and awaits the bridge. A null snapshot, a timeout carrying diagnostics, a
 * plain timeout and a busy error each become a distinct coded error result. Every error payload is
 * built by MotionAuthoringTools.Result, so it has the same response shape as the other motion
 * tools.
 */
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Mcp.Tools;

/// <summary>Identity-checked native preview snapshots.</summary>
[McpServerToolType]
public sealed class FrameSnapshotTools(IMcpHostBridge bridge)
{
    private readonly IMcpHostBridge _bridge = bridge;
    /// <summary>
    /// Web defaults give camelCase property names, so the frame metadata and the error objects
    /// below are emitted with camelCase keys.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    [McpServerTool(Name = "preview_capture", ReadOnly = true, OpenWorld = false)]
    [Description("Capture a live native GPU preview PNG atomically paired with its rendered document/revision/slide, frame ID, playback generation/phase/time, and transition endpoints/progress. Uses render-owned metadata, not current UI state. Requires expected document/revision/slide. Optional generation, exact paused time/phase and afterFrameId constrain matching; transitions excluded unless allowTransition. Wait is bounded to timeoutMs (1..5000). Returns PREVIEW_TIMEOUT instead of a stale or unlabelled image; one capture/encode at a time. Windows native preview must be visible.")]
    public async Task<CallToolResult> Capture(
        string documentToken, long expectedRevision, Guid slideId,
        int width = 960, int height = 540,
        long? expectedPlaybackGeneration = null, string? phase = null, double? timeMs = null,
        bool allowTransition = false, long? afterFrameId = null, int timeoutMs = 2000,
        CancellationToken cancellationToken = default)
    {
        // Snapshots are an optional host capability. A bridge without IMcpFrameSnapshotHostBridge
        // gets a PREVIEW_UNAVAILABLE result instead of an exception.
        if (_bridge is not IMcpFrameSnapshotHostBridge frameSnapshots)
            return Error("PREVIEW_UNAVAILABLE", "This host does not expose frame-identified native snapshots.");
        // Every bound is checked before any host work. Nullable patterns such as
        // expectedPlaybackGeneration is < 0 are false for null, so omitted optional values pass.
        // phase must be null or one of the five literal names. timeMs must be finite, nonnegative
        // and below TimeSpan.MaxValue in milliseconds, so NaN, Infinity or -1 are rejected.
        if (string.IsNullOrWhiteSpace(documentToken) || expectedRevision < 0 || slideId == Guid.Empty ||
            width is < 16 or > 1_920 || height is < 16 or > 1_080 || timeoutMs is < 1 or > 5_000 ||
            expectedPlaybackGeneration is < 0 || afterFrameId is < 0 ||
            phase is not null and not ("none" or "entry" or "hold" or "emphasis" or "exit") ||
            timeMs is { } isolatedTime && (!double.IsFinite(isolatedTime) || isolatedTime < 0 ||
                isolatedTime >= TimeSpan.MaxValue.TotalMilliseconds))
            return Error("PREVIEW_ARGUMENT", "Use current identity, 16..1920 × 16..1080, finite nonnegative time and a 1..5000 ms deadline.");
        try
        {
            // The request record carries the validated arguments unchanged. Matching the expected
            // identity and waiting up to timeoutMs are left to the bridge.
            var snapshot = await frameSnapshots.CapturePreviewFrameAsync(
                new McpFrameSnapshotRequest(documentToken, expectedRevision, slideId, width, height,
                    expectedPlaybackGeneration, phase, timeMs, allowTransition, afterFrameId, timeoutMs),
                cancellationToken).ConfigureAwait(false);
            // A null snapshot is reported as an unavailable renderer, kept separate from the
            // timeout cases below.
            if (snapshot is null) return Error("PREVIEW_UNAVAILABLE", "Native renderer is unavailable or retired.");
            // The frame is serialized once, and that one element feeds both the text block and
            // StructuredContent, so the two views always carry identical JSON.
            JsonElement frame = JsonSerializer.SerializeToElement(snapshot.Frame, JsonOptions);
            return new CallToolResult
            {
                Content = [
                    ImageContentBlock.FromBytes(snapshot.Png, "image/png"),
                    new TextContentBlock { Text = frame.GetRawText() },
                ],
                StructuredContent = frame,
            };
        }
        catch (PreviewSnapshotTimeoutException error)
        {
            // Diagnostics are flattened into plain JSON. Stage and LastMismatch are turned into
            // strings with ToString, so clients see their names.
            PreviewSnapshotTimeoutDiagnostics d = error.Diagnostics;
            return MotionAuthoringTools.Result(JsonSerializer.SerializeToElement(new
            {
                code = "PREVIEW_TIMEOUT",
                message = "No matching completed snapshot within the deadline; inspect diagnostics and refresh playback_get_state.",
                diagnostics = new
                {
                    stage = d.Stage.ToString(),
                    observedFrameBoundaries = d.ObservedFrameBoundaries,
                    lastFrameId = d.LastFrameId,
                    lastMismatch = d.LastMismatch.ToString(),
                },
            }, JsonOptions), isError: true);
        }
        catch (TimeoutException)
        {
            // A plain TimeoutException carries no diagnostics, so it yields the same code with
            // only a message.
            return Error("PREVIEW_TIMEOUT", "No matching completed snapshot within the deadline; refresh playback_get_state before retrying.");
        }
        catch (InvalidOperationException error) when (error.Message.StartsWith("Snapshot already pending;", StringComparison.Ordinal))
        {
            // Busy is recognised only by this exact ordinal message prefix. Any other
            // InvalidOperationException propagates out of Capture, and changing the host's wording
            // would stop this mapping.
            return Error("PREVIEW_BUSY", "Another native snapshot is still capturing or encoding; retry after it completes.");
        }
    }

    /// <summary>
    /// Builds the { code, message } error payload shared by every failure path above and flags it
    /// with isError.
    /// </summary>
    private static CallToolResult Error(string code, string message) =>
        MotionAuthoringTools.Result(JsonSerializer.SerializeToElement(new { code, message }, JsonOptions), isError: true);
}
