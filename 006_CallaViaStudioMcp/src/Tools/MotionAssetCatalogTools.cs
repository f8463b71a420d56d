/*
 * Exposes two MCP tools over the host's asset catalog. One lists admitted images, either from the
 * temporary cache or from the open document. The other re-admits a document image into the
 * temporary cache. Both reach the host through the Catalog property and serialize the bridge's
 * answer with web JSON defaults into a non-error result. Neither catches exceptions, so bridge
 * failures propagate from the tool methods.
 */
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace CallaVia.Studio.Mcp.Tools;

/// <summary>Temporary and document-scoped admitted still-image discovery/reuse.</summary>
[McpServerToolType]
public sealed class MotionAssetCatalogTools(IMcpHostBridge bridge)
{
    private readonly IMcpHostBridge _bridge = bridge;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The cast is evaluated on every access. A bridge lacking the catalog interface causes a
    /// NotSupportedException, not a structured error result.
    /// </summary>
    private IMcpAssetCatalogHostBridge Catalog =>
        _bridge as IMcpAssetCatalogHostBridge ??
        throw new NotSupportedException("The Studio host does not support asset discovery.");

    [McpServerTool(Name = "motion_list_assets", ReadOnly = true, OpenWorld = false)]
    [Description("Discover temporary admitted handles (scope=temporary), or bound images in the active saved/reopened presentation (scope=document). Document scope requires token/revision and reads actual owned PNG/JPEG bytes, not untrusted metadata. SHA describes normalized admitted bytes; rejection marks unavailable/unsupported resources. Pagination uses offset/limit 1..16 with the same revision. Document resources have no cache expiry; reuse imports a fresh temporary handle. Attribution is unverified.")]
    public async Task<CallToolResult> List(string scope = "temporary", string? documentToken = null,
        long? expectedRevision = null, int offset = 0, int limit = 16,
        CancellationToken cancellationToken = default)
    {
        // scope is matched exactly and case-sensitively. "temporary" ignores the token, revision,
        // offset and limit. "document" needs both documentToken and expectedRevision to be
        // non-null; for example, "document" without a revision falls to the default arm and throws
        // ArgumentException. offset and limit are passed to the bridge as given.
        object value = scope switch
        {
            "temporary" => new { assets = Catalog.ListTemporaryAssets() },
            "document" when documentToken is not null && expectedRevision is { } revision =>
                await Catalog.ListDocumentAssetsAsync(documentToken, revision, offset, limit, cancellationToken).ConfigureAwait(false),
            _ => throw new ArgumentException("Use temporary or document scope; document requires documentToken and expectedRevision."),
        };
        // Temporary results are wrapped in an object under "assets". Document results are
        // serialized exactly as the bridge returns them.
        return MotionAuthoringTools.Result(JsonSerializer.SerializeToElement(value, JsonOptions));
    }

    /// <summary>
    /// Token, revision and resourceId go to the bridge unchanged, and the bridge's result is
    /// serialized as the tool output.
    /// </summary>
    [McpServerTool(Name = "motion_reuse_asset", Destructive = false, OpenWorld = false)]
    [Description("Re-admit a document resourceId from motion_list_assets(document) into the 30-minute temporary cache. Verifies real owned bytes and current document token/revision after I/O. Returns an assetRef usable in a new Motion spec. No document changes. Exact content/provenance retries reuse the same handle until expiry.")]
    public async Task<CallToolResult> Reuse(string documentToken, long expectedRevision, string resourceId, CancellationToken cancellationToken = default) =>
        MotionAuthoringTools.Result(JsonSerializer.SerializeToElement(
            await Catalog.ReuseDocumentAssetAsync(documentToken, expectedRevision, resourceId, cancellationToken).ConfigureAwait(false), JsonOptions));
}
