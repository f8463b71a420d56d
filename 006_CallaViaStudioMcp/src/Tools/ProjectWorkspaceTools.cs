/*
 * Exposes the native presentation workspace as MCP tools for listing, creating, opening,
 * activating, saving, saving as and renaming. `List` reads a workspace snapshot through a
 * UI-thread dispatch. Each mutating tool packs its arguments into an `McpWorkspaceRequest` tagged
 * with an operation string and hands it to `Execute`. `Execute` holds the injected semaphore while
 * the host runs that request, so mutations that share that semaphore run one at a time. Every tool
 * requires the bridge to also implement `IMcpWorkspaceHostBridge`; otherwise the call throws
 * `NotSupportedException`. Both snapshots and receipts are returned as JSON elements using web
 * serializer defaults.
 */
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace CallaVia.Studio.Mcp.Tools;

[McpServerToolType]
public sealed class ProjectWorkspaceTools
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private IMcpHostBridge bridge;
    /// <summary>
    /// Injected rather than created here, so mutations are serialized only against other callers
    /// that hold the same semaphore instance.
    /// </summary>
    private SemaphoreSlim mutationLock;
    public ProjectWorkspaceTools(IMcpHostBridge bridge, SemaphoreSlim mutationLock) => (this.bridge, this.mutationLock) = (bridge, mutationLock);

    [McpServerTool(Name = "project_list", ReadOnly = true, OpenWorld = false), Description("List open native presentations, active document token, workspace revision, content and saved revisions. Workspace revisions guard create/open/activate; content revisions guard rename/save. Paths are local to Studio.")]
    public async Task<CallToolResult> List(CancellationToken cancellationToken = default)
    {
        // The capability check runs first, so an unsupported host fails before anything is
        // dispatched to the UI thread.
        var workspace = RequireWorkspace();
        var snapshot = await bridge.InvokeOnUiThreadAsync(workspace.GetProjectWorkspace, cancellationToken).ConfigureAwait(false);
        // A read is never reported as a tool error; `false` is the error flag.
        return MotionAuthoringTools.Result(JsonSerializer.SerializeToElement(snapshot, JsonOptions), false);
    }
    /// <summary>
    /// Create carries no document token because it targets the workspace, so only the workspace
    /// revision guards it.
    /// </summary>
    [McpServerTool(Name = "project_create", Destructive = true, OpenWorld = false), Description("Create and activate a native presentation without closing existing documents. Rejects active text drafts and stale workspace revision. Exact retries return the original receipt.")]
    public Task<CallToolResult> Create(string title, long expectedWorkspaceRevision, string idempotencyKey, CancellationToken cancellationToken = default)
        => Execute(new McpWorkspaceRequest("create", idempotencyKey, ExpectedWorkspaceRevision: expectedWorkspaceRevision, Title: title), cancellationToken);
    [McpServerTool(Name = "project_open", Destructive = true, OpenWorld = false), Description("Open an existing absolute local .vlsp path and activate it, preserving other unsaved documents. Already-open paths activate their existing document. No dialogs.")]
    public Task<CallToolResult> Open(string path, long expectedWorkspaceRevision, string idempotencyKey, CancellationToken cancellationToken = default)
        => Execute(new McpWorkspaceRequest("open", idempotencyKey, ExpectedWorkspaceRevision: expectedWorkspaceRevision, Path: path), cancellationToken);
    /// <summary>
    /// The document token is passed positionally as the request's third argument, which is the same
    /// slot Save, SaveAs and Rename use.
    /// </summary>
    [McpServerTool(Name = "project_activate", Destructive = true, OpenWorld = false), Description("Activate an open native document by its current lifetime token. Requires workspace revision; preserves unsaved documents and rejects active text drafts.")]
    public Task<CallToolResult> Activate(string documentToken, long expectedWorkspaceRevision, string idempotencyKey, CancellationToken cancellationToken = default)
        => Execute(new McpWorkspaceRequest("activate", idempotencyKey, documentToken, ExpectedWorkspaceRevision: expectedWorkspaceRevision), cancellationToken);
    /// <summary>
    /// Save always sends `Overwrite: true` together with the caller's expected file hash, because
    /// it replaces the document's existing file.
    /// </summary>
    [McpServerTool(Name = "project_save", Destructive = true, OpenWorld = false), Description("Save the active native document to its existing .vlsp path. Requires expected file SHA-256 from the prior save receipt or trusted local inspection, and current content revision. Unsaved documents require project_save_as. No dialogs.")]
    public Task<CallToolResult> Save(string documentToken, long expectedRevision, string idempotencyKey, string expectedFileSha256, CancellationToken cancellationToken = default)
        => Execute(new McpWorkspaceRequest("save", idempotencyKey, documentToken, ExpectedRevision: expectedRevision, Overwrite: true, ExpectedFileSha256: expectedFileSha256), cancellationToken);
    /// <summary>
    /// With the defaults, `overwrite` is false and `expectedFileSha256` is null, so a plain save-as
    /// request asks not to replace an existing file.
    /// </summary>
    [McpServerTool(Name = "project_save_as", Destructive = true, OpenWorld = false), Description("Save a portable native .vlsp using staged atomic installation. Default never overwrites. overwrite=true requires expectedFileSha256 and checks it under the native writer lock before installation. Local absolute path only; directory must exist. External programs must cooperate with the writer lock for replacement CAS guarantees.")]
    public Task<CallToolResult> SaveAs(string documentToken, long expectedRevision, string idempotencyKey, string path, bool overwrite = false, string expectedFileSha256 = null, CancellationToken cancellationToken = default)
        => Execute(new McpWorkspaceRequest("save_as", idempotencyKey, documentToken, ExpectedRevision: expectedRevision, Path: path, Overwrite: overwrite, ExpectedFileSha256: expectedFileSha256), cancellationToken);
    /// <summary>
    /// Rename is guarded by the content revision (`ExpectedRevision`), not by the workspace
    /// revision.
    /// </summary>
    [McpServerTool(Name = "project_rename", Destructive = true, OpenWorld = false), Description("Rename the active presentation title as one undo command. Does not rename its file. Requires current document token/revision. Exact retries replay their original receipt, including after undo.")]
    public Task<CallToolResult> Rename(string documentToken, long expectedRevision, string idempotencyKey, string title, CancellationToken cancellationToken = default)
        => Execute(new McpWorkspaceRequest("rename", idempotencyKey, documentToken, ExpectedRevision: expectedRevision, Title: title), cancellationToken);
    /// <summary>
    /// The cast is re-evaluated on every call and throws `NotSupportedException` when the host
    /// lacks workspace support.
    /// </summary>
    private IMcpWorkspaceHostBridge RequireWorkspace() => bridge as IMcpWorkspaceHostBridge ?? throw new NotSupportedException("The Studio host does not support native workspace operations.");
    private async Task<CallToolResult> Execute(McpWorkspaceRequest request, CancellationToken cancellationToken)
    {
        // Serialize mutations without occupying dispatcher pump for lock wait.
        await mutationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The capability check sits inside the try block, so a `NotSupportedException` or a
            // failed host call still releases the semaphore in the finally block.
            var result = await RequireWorkspace().ExecuteProjectWorkspaceAsync(request, cancellationToken).ConfigureAwait(false);
            // A request the host rejects, for example one with a stale revision, comes back with
            // `Applied` false. The receipt is still returned, but it is marked as a tool error.
            return MotionAuthoringTools.Result(JsonSerializer.SerializeToElement(result, JsonOptions), !result.Applied);
        }
        finally { mutationLock.Release(); }
    }
}
