/*
 * Returns slide images to MCP clients as PNG content blocks. The thumbnail tool looks up the scene
 * on the UI thread, then renders it off that thread through the bridge. The full tool asks the
 * bridge for a readback of the live preview. Unlike the other tool classes, failures here throw
 * McpException instead of returning an error result.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Mcp.Tools;

/// <summary>
/// Image-returning tools. snapshot_thumbnail rasterizes a slide with
/// the fast CPU thumbnail renderer (text + shapes + ink layer + imported images/PDFs);
/// snapshot_full performs a D3D11 GPU readback of the live preview
/// frame, which additionally composites live frame streams (camera, video, browser,
/// screen capture).
/// </summary>
[McpServerToolType]
public sealed class PreviewTools
{
    private readonly IMcpHostBridge _bridge;

    /// <summary>
    /// Stores the bridge used for scene lookup and for both render paths.
    /// </summary>
    public PreviewTools(IMcpHostBridge bridge)
    {
        _bridge = bridge;
    }

    /// <summary>
    /// Width and height are passed straight to the bridge; this method does not check the ranges
    /// given in the descriptions.
    /// </summary>
    [McpServerTool(Name = "preview_snapshot_thumbnail")]
    [Description("Returns a PNG snapshot of a slide using the fast CPU thumbnail renderer. Covers text/shapes/ink/images/PDF; does NOT include live frame providers (camera/video/browser/screen capture). Use this for visual verification after mutating slides.")]
    public async Task<ImageContentBlock> SnapshotThumbnail(
        [Description("Slide id (Guid). Omit to snapshot the currently active slide.")]
        string? slideId = null,
        [Description("Output width in px (16..4096). Default 1280.")]
        int width = 1280,
        [Description("Output height in px (16..4096). Default 720.")]
        int height = 720,
        CancellationToken ct = default)
    {
        // Resolve the scene under UI thread; render off-thread (pure data path).
        Scene scene = await _bridge.InvokeOnUiThreadAsync<Scene?>(() =>
        {
            // Project is read inside the UI-thread lambda, so scene lookup does not race with
            // edits made in the editor.
            var proj = _bridge.Project;
            // A null slideId means the current scene, which may itself be null and then produces
            // the "No active slide" error.
            if (slideId is null) return proj.CurrentScene;
            // Matching compares against the Guid's default string form, ignoring case:
            // "3F2504E0-4F89-11D3-9A0C-0305E82C3301" matches, but the same ID written in braces or
            // without hyphens does not.
            foreach (var s in proj.Scenes)
                if (string.Equals(s.Metadata.Id.ToString(), slideId, StringComparison.OrdinalIgnoreCase))
                    return s;
            // No match returns null, which the coalescing throw below turns into the "not found"
            // error naming the given ID.
            return null;
        }, ct).ConfigureAwait(false)
            ?? throw new McpException(slideId is null
                ? "No active slide to snapshot."
                : $"Slide id '{slideId}' not found.");

        // A null PNG from the renderer becomes an McpException rather than an empty image block.
        byte[]? png = await _bridge.RenderSlideThumbnailPngAsync(scene, width, height, ct).ConfigureAwait(false)
            ?? throw new McpException("Thumbnail render returned no bytes (scene may have no renderable elements).");
        return ImageContentBlock.FromBytes(png, "image/png");
    }

    [McpServerTool(Name = "preview_snapshot_full")]
    [Description("Returns a PNG snapshot of the live preview render target via full D3D11 GPU readback. Includes everything the user sees: composition + live frame providers (camera, video, browser, screen capture). Heavier than snapshot_thumbnail (~30–100ms at 1080p) but matches the on-screen frame exactly. Windows only; returns an error on macOS/Linux until cross-platform readback is wired.")]
    public async Task<ImageContentBlock> SnapshotFull(
        [Description("Output width in px. 0 = native RT width. Max 7680.")]
        int width = 0,
        [Description("Output height in px. 0 = native RT height. Max 4320.")]
        int height = 0,
        CancellationToken ct = default)
    {
        // Width and height are forwarded as given, 0 included; a null result covers both an
        // unsupported platform and a preview that has not yet rendered, and the message names both
        // causes.
        byte[]? png = await _bridge.CapturePreviewFullPngAsync(width, height, ct).ConfigureAwait(false)
            ?? throw new McpException("Full preview snapshot unavailable. Either the platform lacks D3D11 readback support, or the preview pump has not yet rendered the first frame (open a project and ensure the scene canvas is visible).");
        return ImageContentBlock.FromBytes(png, "image/png");
    }
}
