/*
 * Exposes MCP tools that read the open document's motion context, composition context and native
 * scene, plus two destructive tools that patch or apply motion content. Reads go through the
 * bridge's UI-thread dispatcher and are wrapped by MotionAuthoringTools.Result. Patch and Apply
 * share one SemaphoreSlim injected through the constructor, so mutations from this class run one
 * at a time; the lock covers only the bridge call. Apply compiles the spec before taking the lock,
 * so invalid input is rejected without waiting behind another mutation.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using CallaVia.Studio.Domain.Slides.Motion;

namespace CallaVia.Studio.Mcp.Tools;

[McpServerToolType]
public sealed class MotionProjectTools(IMcpHostBridge bridge, SemaphoreSlim mutationLock)
{
    /// <summary>
    /// The motion context object is serialized with the Web options, so its property names reach
    /// the client in camelCase.
    /// </summary>
    [McpServerTool(Name = "motion_get_context", ReadOnly = true, OpenWorld = false), Description("Read the active document token, content revision and slide IDs before Motion apply. Tokens identify an open document storage lifetime; re-read after switching documents or revision conflicts.")]
    public async Task<CallToolResult> GetContext(CancellationToken cancellationToken = default) => MotionAuthoringTools.Result(JsonSerializer.SerializeToElement(await bridge.InvokeOnUiThreadAsync(bridge.GetMotionContext, cancellationToken).ConfigureAwait(false), JsonOptions));

    [McpServerTool(Name = "composition_get_context", ReadOnly = true, OpenWorld = false), Description("Read camera viewports, pinned scope, declared person reservation and candidate content rectangles in the current document. Camera viewport and person region are independent: a fullscreen background camera can leave content space on either side. No camera is opened or moved. No face detection, live-pixel or layer-visibility guarantee. Without a person region a fullscreen camera leaves no certified content area. Pass the active slide compositionToken to motion_apply to reject a changed composition.")]
    public async Task<CallToolResult> GetCompositionContext(Guid? slideId = null, CancellationToken cancellationToken = default)
    {
        // Composition support is an optional capability: a bridge that does not also implement
        // IMcpCompositionHostBridge yields an error carrying only a findingId.
        if (bridge is not IMcpCompositionHostBridge composition)
            return MotionAuthoringTools.Result(JsonSerializer.SerializeToElement(new { findingId = "COMPOSITION_UNAVAILABLE" }), isError: true);
        // The bridge's composition result goes straight to Result without serialization here;
        // slideId is forwarded as given, null included.
        return MotionAuthoringTools.Result(await bridge.InvokeOnUiThreadAsync(() => composition.GetCompositionContext(slideId, cancellationToken), cancellationToken).ConfigureAwait(false));
    }

    [McpServerTool(Name = "motion_get_scene", ReadOnly = true, OpenWorld = false), Description("Inspect current native scene IDs, bounds, properties, animation tracks and validated text source evidence with document token/revision. Evidence can be absent, stale or require review; it does not verify factual truth. Resource paths and other opaque element payloads are omitted. Use this snapshot and motion_get_patch_schema before patching.")]
    public async Task<CallToolResult> GetScene(Guid slideId, CancellationToken cancellationToken = default)
    {
        // Only these four exception types become a SCENE_UNAVAILABLE finding on "$.slideId"; any
        // other exception, including cancellation, propagates to the caller.
        try { return MotionAuthoringTools.Result(await bridge.InvokeOnUiThreadAsync(() => bridge.GetMotionScene(slideId, cancellationToken), cancellationToken).ConfigureAwait(false)); }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or JsonException or NotSupportedException)
        { return MotionAuthoringTools.Result(JsonSerializer.SerializeToElement(new { findings = new[] { new MotionFinding("SCENE_UNAVAILABLE", "error", "$.slideId", "Native scene inspection is unavailable", "existing scene within the snapshot budget", "inspection rejected", "Read motion_get_context; select an existing scene with at most 500 elements, 1000 tracks and 4 MiB serialized content.") } }, JsonOptions), isError: true); }
    }

    [McpServerTool(Name = "motion_patch", Destructive = true, OpenWorld = false), Description("Atomically patch the current native scene as one undo command. Preserves edits made in the editor and unchanged live source instances. Requires current document token/revision and a unique idempotency key. Exact retries return the original receipt even after undo. A no-op returns changed=false without adding history or a revision. Fetch motion_get_patch_schema and motion_get_scene first.")]
    public async Task<CallToolResult> Patch(string documentToken, long expectedRevision, string idempotencyKey, Guid slideId, string patchJson, CancellationToken cancellationToken = default)
    {
        // The lock is awaited before the try so that finally releases it only after a successful
        // acquire; a cancellation while waiting throws without releasing a slot this call never
        // held.
        await mutationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The patch request is assembled from the raw arguments and executed on the UI thread
            // while the mutation lock is held.
            var result = await bridge.InvokeOnUiThreadAsync(() => bridge.PatchMotion(new(documentToken, expectedRevision, idempotencyKey, slideId, patchJson), cancellationToken), cancellationToken).ConfigureAwait(false);
            // The error flag follows result.Applied alone, so any receipt reporting Applied =
            // false is returned to the client as a tool error.
            return MotionAuthoringTools.Result(JsonSerializer.SerializeToElement(result, JsonOptions), isError: !result.Applied);
        }
        finally { mutationLock.Release(); }
    }

    /// <summary>
    /// Runs compile, then lock, then bridge apply; each step can end the call early, and the lock
    /// is held only for the apply step.
    /// </summary>
    [McpServerTool(Name = "motion_apply", Destructive = true, OpenWorld = false), Description("Compile and atomically apply MotionDeckSpec as one undo command. Requires current document token/revision and a unique idempotency key. Repeating the exact request/key returns its receipt without reapplying, even after undo or asset-cache release. append requires new IDs; upsert replaces matching slide IDs; replace replaces all slides. Imported image resources are prepared before publication and retained for undo/redo. Receipts are retained for the open storage lifetime (1024 successful keys maximum).")]
    public async Task<CallToolResult> Apply(
        [Description("Exact token from motion_get_context.")] string documentToken,
        [Description("Exact content revision from motion_get_context.")] long expectedRevision,
        [Description("Unique operation key: 1..128 ASCII letters, digits, hyphen or underscore. Reuse only for an exact retry.")] string idempotencyKey,
        [Description("MotionDeckSpec 2.0 JSON, at most 131072 characters.")] string specJson,
        [Description("append, upsert or replace. replace removes all previous slides in one undoable change.")] string mode = "append",
        [Description("Optional active-slide compositionToken from composition_get_context. Rejects stale camera or person layout, including active-slide changes.")] string? compositionToken = null,
        CancellationToken cancellationToken = default)
    {
        // Compilation runs outside the mutation lock and on the calling thread, honouring the
        // cancellation token.
        var compilation = MotionDeckCompiler.Compile(specJson, cancellationToken);
        // A failed compile returns a receipt with both flags false, the caller's own token and
        // revision echoed back, no slide IDs, and the compiler findings.
        if (!compilation.Success) return MotionAuthoringTools.Result(JsonSerializer.SerializeToElement(new McpMotionApplyResult(false, false, documentToken, expectedRevision, Array.Empty<Guid>(), compilation.Findings), JsonOptions), isError: true);
        // Acquired before the try for the same reason as in Patch: the finally must release only a
        // slot this call actually holds.
        await mutationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Unlike the other tools, ApplyMotionAsync is called directly rather than through
            // InvokeOnUiThreadAsync; it receives both the raw specJson and the already compiled
            // result, and the composition token is attached through an init property.
            var result = await bridge.ApplyMotionAsync(new(documentToken, expectedRevision, idempotencyKey, mode, specJson) { CompositionToken = compositionToken }, compilation, cancellationToken).ConfigureAwait(false);
            return MotionAuthoringTools.Result(JsonSerializer.SerializeToElement(result, JsonOptions), isError: !result.Applied);
        }
        finally { mutationLock.Release(); }
    }
    /// <summary>
    /// Shared camelCase serializer options for every payload this class emits.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
}
