/*
 * Exposes two read-only MCP tools that render a detached MotionDeckSpec at one phase-local time
 * without touching the open project. Both tools forward every argument unchanged to PreviewCore
 * and differ only in the guide flag, which selects the presenter-reservation overlay. The primary
 * constructor captures a host bridge and a McpPreviewAdmission gate for the rendering path. Error
 * builds a one-finding rejection payload in the same JSON shape the authoring tools return.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using CallaVia.Studio.Domain.Slides.Motion;

namespace CallaVia.Studio.Mcp.Tools;

[McpServerToolType]
public sealed partial class MotionPreviewTools(IMcpHostBridge bridge, McpPreviewAdmission gate)
{
    /// <summary>
    /// Plain content preview: guide is false, so no presenter overlay is drawn; the range checks
    /// listed in the descriptions are left to PreviewCore.
    /// </summary>
    [McpServerTool(Name = "motion_preview", ReadOnly = true, OpenWorld = false), Description("Compile detached MotionDeckSpec and render one phase-local time through the native CPU compositor. Returns PNG plus native layout inspection and repair findings without applying changes. Supports text/shapes/templates and imported image assetRefs. Use motion_preview_transition for slide boundaries. One render at a time; busy returns PREVIEW_BUSY. Preserve explicit click state; font fallback, factuality and full motion quality remain unassessed.")]
    public Task<CallToolResult> Preview([Description("MotionDeckSpec 2.0 JSON, maximum 131072 characters.")] string specJson, [Description("Local authored slide ID from spec.slides[].id.")] string slideId, [Description("Phase-local milliseconds from zero to the authored durationMs.")] double timeMs, [Description("entry, exit or emphasis.")] string phase = "entry", [Description("Output width 16..1920; height follows canvas aspect and must fit 16..1080.")] int width = 960, [Description("Number of released click steps, 0..1000. Zero leaves click-triggered tracks waiting.")] int releasedClickOrdinal = 0, CancellationToken cancellationToken = default) => PreviewCore(specJson, slideId, timeMs, phase, width, releasedClickOrdinal, guide: false, cancellationToken);

    /// <summary>
    /// Same pipeline as Preview with guide set to true; its parameters carry no Description
    /// attributes, so clients see only the bare names and defaults.
    /// </summary>
    [McpServerTool(Name = "composition_preview", ReadOnly = true, OpenWorld = false), Description("Render detached content with a diagnostic presenter reservation overlay. Uses the same native compositor and inspection as motion_preview. Requires slide.presenter. This is a guide, without live camera pixels or detected person position; the overlay is never added to the project or exported video. Inspect composition_get_context and a real Program snapshot for the final camera composition.")]
    public Task<CallToolResult> PreviewComposition(string specJson, string slideId, double timeMs, string phase = "entry", int width = 960, int releasedClickOrdinal = 0, CancellationToken cancellationToken = default) => PreviewCore(specJson, slideId, timeMs, phase, width, releasedClickOrdinal, guide: true, cancellationToken);

    /// <summary>
    /// Wraps a single "error"-severity MotionFinding in { success = false, findings = [...] } and
    /// flags the result as an error; the remedy text is derived from expected, so expected "width
    /// 16..1920" yields "Use width 16..1920.".
    /// </summary>
    private static CallToolResult Error(string code, string path, string message, string expected) => MotionAuthoringTools.Result(JsonSerializer.SerializeToElement(new { success = false, findings = new[] { new MotionFinding(code, "error", path, message, expected, "request rejected", $"Use {expected}.") } }, JsonOptions), isError: true);
    /// <summary>
    /// Web defaults give camelCase property names on output, matching the other tool classes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
}
