/*
 * Renders one native preview frame from a detached motion deck spec, either of a single slide or
 * part way through a transition between two slides, without applying changes. Each request first
 * takes the shared preview gate, then compiles the spec and checks phase, click count, output
 * size, slide IDs and times. The first failed check returns a coded error result. Only after all
 * checks pass does it call the bridge, and Rendered packages the PNG with a JSON payload of the
 * compiled deck, inspection and findings.
 */
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Slides.Motion;

namespace CallaVia.Studio.Mcp.Tools;

public sealed partial class MotionPreviewTools
{
    [McpServerTool(Name = "motion_preview_transition", ReadOnly = true, OpenWorld = false), Description("Compile detached MotionDeckSpec and render one frame of the resolved native transition from one authored slide to another. timeMs is transition-local (0..resolved durationMs); fromTimeMs/fromPhase/fromReleasedClickOrdinal freeze the outgoing pose, the incoming entry is at zero. Returns PNG plus native inspection without applying changes. One render at a time; busy returns PREVIEW_BUSY.")]
    public async Task<CallToolResult> PreviewTransition(string specJson, string fromSlideId, string toSlideId, double timeMs, double fromTimeMs = 0, string fromPhase = "entry", int width = 960, int fromReleasedClickOrdinal = 0, CancellationToken cancellationToken = default)
    {
        // TryEnter returns null while another preview holds the gate; the using disposes the
        // admission when the method returns, including on every error result.
        using var admission = gate.TryEnter();
        if (admission is null) return Error("PREVIEW_BUSY", "$", "Another native preview is active.", "one preview at a time");
        var compilation = MotionDeckCompiler.Compile(specJson, cancellationToken);
        if (!compilation.Success) return Rejected(compilation);
        if (!TryPhase(fromPhase, out var phase)) return Error("INVALID_PHASE", "$.fromPhase", "Unknown phase.", "entry, exit or emphasis");
        if (fromReleasedClickOrdinal is < 0 or > 1000) return Error("INVALID_CLICK_STATE", "$.fromReleasedClickOrdinal", "Released click count is out of range.", "0..1000");
        if (!TryHeight(compilation, width, out var height)) return Error("INVALID_SIZE", "$.width", "Output size is outside the preview budget.", "width 16..1920 with height 16..1080");
        var from = FindSlide(compilation, fromSlideId);
        var to = FindSlide(compilation, toSlideId);
        // Both IDs must name authored slides of different scenes; a missing ID and a same-slide
        // pair share one error, reported at $.toSlideId.
        if (from is null || to is null || from.SceneId == to.SceneId) return Error("INVALID_SLIDE", "$.toSlideId", "Transition requires two distinct authored slide IDs.", "spec.slides[].id");
        if (!double.IsFinite(fromTimeMs) || fromTimeMs < 0 || fromTimeMs > from.DurationMs) return Error("INVALID_TIME", "$.fromTimeMs", "Outgoing pose time is outside the slide.", $"0..{from.DurationMs}");
        // A throwaway Project holding the compiled scenes lets the transition be resolved for a
        // ManualNext navigation between the two scenes' indices in that project.
        var project = new Project();
        project.AddSlides(compilation.Scenes);
        var scenes = project.Scenes.ToList();
        int fromIndex = scenes.FindIndex(scene => scene.Metadata.Id == from.SceneId), toIndex = scenes.FindIndex(scene => scene.Metadata.Id == to.SceneId);
        var transition = project.ResolveTransition(fromIndex, toIndex, NavigationKind.ManualNext);
        // timeMs can only be checked after resolution, because its upper bound is the resolved
        // transition's duration, not either slide's.
        if (!double.IsFinite(timeMs) || timeMs < 0 || timeMs > transition.DurationMs) return Error("INVALID_TIME", "$.timeMs", "Transition time is outside the resolved duration.", $"0..{transition.DurationMs}");
        try
        {
            var result = await bridge.RenderMotionTransitionPreviewAsync(compilation,
                new McpMotionTransitionPreviewRequest(scenes[fromIndex], scenes[toIndex], transition, timeMs, fromTimeMs, phase, width, height, fromReleasedClickOrdinal),
                cancellationToken).ConfigureAwait(false);
            return Rendered(compilation, result);
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or NotSupportedException)
        {
            return Error("PREVIEW_FAILED", "$", error.Message, "bounded supported native request");
        }
    }

    /// <summary>
    /// Shared path for single-slide previews; guide selects a composition render through the host's
    /// composition bridge instead of the plain motion render.
    /// </summary>
    private async Task<CallToolResult> PreviewCore(string specJson, string slideId, double timeMs, string phase, int width, int releasedClickOrdinal, bool guide, CancellationToken cancellationToken)
    {
        using var admission = gate.TryEnter();
        // Admission comes first so a busy preview is refused before any compilation work.
        if (admission is null) return Error("PREVIEW_BUSY", "$", "Another native preview is active.", "one preview at a time");
        var compilation = MotionDeckCompiler.Compile(specJson, cancellationToken);
        if (!compilation.Success) return Rejected(compilation);
        if (!TryPhase(phase, out var animationPhase)) return Error("INVALID_PHASE", "$.phase", "Unknown phase.", "entry, exit or emphasis");
        if (releasedClickOrdinal is < 0 or > 1000) return Error("INVALID_CLICK_STATE", "$.releasedClickOrdinal", "Released click count is out of range.", "0..1000");
        if (!TryHeight(compilation, width, out var height)) return Error("INVALID_SIZE", "$.width", "Output size is outside the preview budget.", "width 16..1920 with height 16..1080");
        var slide = FindSlide(compilation, slideId);
        if (slide is null) return Error("INVALID_SLIDE", "$.slideId", "Unknown authored slide ID.", "spec.slides[].id");
        if (!double.IsFinite(timeMs) || timeMs < 0 || timeMs > slide.DurationMs) return Error("INVALID_TIME", "$.timeMs", "Time is outside the slide's phase.", $"0..{slide.DurationMs}");
        var scene = compilation.Scenes.First(candidate => candidate.Metadata.Id == slide.SceneId);
        try
        {
            McpMotionPreviewResult result;
            if (guide)
            {
                // A composition preview is refused when the scene declares no presenter region or
                // the bridge does not implement IMcpCompositionHostBridge.
                if (scene.Metadata.Speaker is null) return Error("PRESENTER_REQUIRED", "$.slides[].presenter", "Composition preview needs a declared presenter region.", "slide.presenter");
                if (bridge is not IMcpCompositionHostBridge composition) return Error("COMPOSITION_UNAVAILABLE", "$", "This host does not render composition previews.", "a Studio host with composition support");
                result = await composition.RenderCompositionPreviewAsync(compilation, scene, timeMs, animationPhase, width, height, releasedClickOrdinal, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                result = await bridge.RenderMotionPreviewAsync(compilation, scene, timeMs, animationPhase, width, height, releasedClickOrdinal, cancellationToken).ConfigureAwait(false);
            }
            return Rendered(compilation, result);
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or NotSupportedException)
        {
            return Error("PREVIEW_FAILED", "$", error.Message, "bounded supported native request");
        }
    }

    private static CallToolResult Rendered(MotionCompilation compilation, McpMotionPreviewResult result)
    {
        // The payload is serialized once and used both as the text block and as structured
        // content, so the two never differ.
        var payload = JsonSerializer.SerializeToElement(new { ok = true, native = true, deck = compilation.Deck, inspection = result.Inspection, findings = compilation.Findings }, JsonOptions);
        return new CallToolResult
        {
            Content = [ImageContentBlock.FromBytes(result.Png, "image/png"), new TextContentBlock { Text = payload.GetRawText() }],
            StructuredContent = payload,
        };
    }

    /// <summary>
    /// A failed compilation is returned as an error result carrying success false and the
    /// compiler's findings.
    /// </summary>
    private static CallToolResult Rejected(MotionCompilation compilation) =>
        MotionAuthoringTools.Result(JsonSerializer.SerializeToElement(new { success = false, findings = compilation.Findings }, JsonOptions), isError: true);

    /// <summary>
    /// Returns null when the compilation has no deck or no slide has this exact ID; the comparison
    /// is ordinal and case-sensitive.
    /// </summary>
    private static MotionSlideInfo? FindSlide(MotionCompilation compilation, string slideId) =>
        compilation.Deck?.Slides.FirstOrDefault(slide => slide.Id == slideId);

    private static bool TryPhase(string phase, out AnimationPhase value)
    {
        // Only the exact lowercase names are accepted; anything else maps to None and is refused.
        value = phase switch { "entry" => AnimationPhase.Entry, "exit" => AnimationPhase.Exit, "emphasis" => AnimationPhase.Emphasis, _ => AnimationPhase.None };
        return value != AnimationPhase.None;
    }

    /// <summary>
    /// Height follows the canvas aspect ratio, so a width whose derived height leaves 16..1080 is
    /// refused.
    /// </summary>
    private static bool TryHeight(MotionCompilation compilation, int width, out int height)
    {
        height = 0;
        // A compilation without a deck is refused, with height left at 0.
        if (width is < 16 or > 1920 || compilation.Deck is not { } deck) return false;
        // For a 1920×1080 canvas, width 960 gives 960 × 1080 / 1920 = 540 and passes, while width
        // 16 gives 9 and is refused.
        height = (int)Math.Round(width * deck.Canvas.Height / deck.Canvas.Width);
        return height is >= 16 and <= 1080;
    }
}
