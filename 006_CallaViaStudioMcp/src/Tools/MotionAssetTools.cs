/*
 * Wraps the host bridge's still-image import and release as two MCP tools. Import forwards the
 * source kind, source and attribution unchanged. It reports either the admitted asset with an
 * empty findings list, or a single ASSET_IMPORT_REJECTED finding. Release reports whether the
 * bridge removed the reference. Both use the ok/findings payload shape of the other motion tools.
 */
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using CallaVia.Studio.Domain.Slides.Motion;

namespace CallaVia.Studio.Mcp.Tools;

/// <summary>Bounded still-image import and release tools.</summary>
[McpServerToolType]
public sealed class MotionAssetTools(IMcpHostBridge bridge)
{
    private readonly IMcpHostBridge _bridge = bridge;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    [McpServerTool(Name = "motion_import_asset", OpenWorld = true, Destructive = false)]
    [Description("Import one still PNG/JPEG from base64 bytes or public HTTPS into a bounded 30-minute cache. Returns an opaque assetRef for Motion assets; no document mutation. JPEG is normalized to PNG. Maximum input/output 8 MiB, side 4096, 8388608 pixels. HTTPS only port 443, no redirects/proxy/private destinations. One import at a time, 64 assets/64 MiB cache. Attribution is caller supplied; rights are not verified.")]
    public async Task<CallToolResult> Import(
        [Description("bytes for plain base64 or https for an absolute public HTTPS URL.")] string sourceKind,
        [Description("Plain base64 image bytes or HTTPS URL according to sourceKind. No local filesystem paths.")] string source,
        [Description("Source/creator/license attribution, 1..2048 characters. Explicitly state unknown information; never invent rights.")] string attribution,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // No argument checks happen here. Limits on size, source kind and attribution are left
            // to the bridge, which signals a rejection by throwing.
            var asset = await _bridge.ImportMotionAssetAsync(sourceKind, source, attribution, cancellationToken).ConfigureAwait(false);
            // findings is included even when empty, so success and failure payloads share the same
            // keys.
            return MotionAuthoringTools.Result(JsonSerializer.SerializeToElement(new
            {
                ok = true,
                asset,
                findings = Array.Empty<MotionFinding>(),
            }, JsonOptions));
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or InvalidDataException or TimeoutException)
        {
            // Only argument, invalid-operation, invalid-data and timeout exceptions become this
            // structured rejection; any other exception propagates. The finding always points at
            // $.source, whichever argument caused it, and its message is the exception's own text.
            return MotionAuthoringTools.Result(JsonSerializer.SerializeToElement(new
            {
                ok = false,
                findings = new[] { new MotionFinding("ASSET_IMPORT_REJECTED", "error", "$.source", error.Message,
                    "bounded PNG/JPEG bytes or public HTTPS image", "import rejected", "Correct the source or retry after the active import completes; release unused cache entries if full.") },
            }, JsonOptions), isError: true);
        }
    }

    /// <summary>
    /// The bridge's boolean is returned as "released". The result is never flagged as an error,
    /// even when it is false.
    /// </summary>
    [McpServerTool(Name = "motion_release_asset", OpenWorld = false, Destructive = false, Idempotent = true)]
    [Description("Release an imported opaque assetRef from the temporary cache. Existing committed document resources and an already captured preview remain valid. Releasing an absent/expired reference is a no-op.")]
    public CallToolResult Release([Description("Opaque assetRef returned by motion_import_asset.")] string assetRef) =>
        MotionAuthoringTools.Result(JsonSerializer.SerializeToElement(new
        {
            released = _bridge.ReleaseMotionAsset(assetRef),
        }, JsonOptions));
}
