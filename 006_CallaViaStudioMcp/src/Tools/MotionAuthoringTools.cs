/*
 * Provides the motion tools that need no host bridge, schema retrieval and spec validation, plus
 * the Result helper that every tool in these files uses to build its response. Validate compiles
 * the spec with MotionDeckCompiler. It reports scene and element counts, deck metadata and
 * findings, and flags the result as an error when compilation fails. Result places one JSON
 * payload in both the text content and the structured content.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using CallaVia.Studio.Domain.Slides.Motion;

namespace CallaVia.Studio.Mcp.Tools;

/// <summary>Headless MotionDeckSpec contract and structured validation.</summary>
[McpServerToolType]
public sealed class MotionAuthoringTools
{
    /// <summary>
    /// Web defaults camelCase the anonymous validation payload, including the projected finding
    /// fields.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Both schema tools serialize with null options, so the default serializer settings apply
    /// instead of the web options used elsewhere.
    /// </summary>
    [McpServerTool(Name = "motion_get_schema", ReadOnly = true, OpenWorld = false)]
    [Description("Get the MotionDeckSpec 2.0 JSON Schema for native text/shapes/imported images, template/composed/freeform layouts and animation tracks. No project access. Validate authored JSON with motion_validate; schema alone cannot check references or native timing.")]
    public static CallToolResult GetSchema() =>
        Result(JsonSerializer.SerializeToElement(MotionDeckCompiler.GetSchema(), (JsonSerializerOptions?)null));

    [McpServerTool(Name = "motion_get_patch_schema", ReadOnly = true, OpenWorld = false)]
    [Description("Get the strict native scene patch schema: setText, setBounds, partial setStyle, upsertTrack, removeTrack and setContentEvidence. Use native IDs from motion_get_scene. Patches operate on current editor state; supported targets are unlocked text, images, rectangles and ellipses.")]
    public static CallToolResult GetPatchSchema() =>
        Result(JsonSerializer.SerializeToElement(MotionDeckCompiler.GetPatchSchema(), (JsonSerializerOptions?)null));

    [McpServerTool(Name = "motion_validate", ReadOnly = true, OpenWorld = false)]
    [Description("Validate and compile MotionDeckSpec 2.0 into detached native scenes. Returns structured repair findings and deck metadata; does not apply, save or render. Available with Studio closed. Image bindings are checked structurally; assetRef cache availability is checked only by preview/apply in Studio. Successful validation does not prove visual quality.")]
    public static CallToolResult Validate([Description("MotionDeckSpec 2.0 JSON string, at most 131072 characters. Fetch motion_get_schema for the exact contract.")] string specJson, CancellationToken cancellationToken = default)
    {
        // Compilation observes the caller's cancellation token. A failed compile still returns
        // findings here rather than throwing.
        MotionCompilation compilation = MotionDeckCompiler.Compile(specJson, cancellationToken);
        // elementCount sums element counts across all scenes; two scenes with 3 and 5 elements
        // give 8. Findings are projected to exactly seven named fields, which fixes the emitted
        // property set. isError follows Success, so a failed compile still returns the full
        // payload.
        return Result(JsonSerializer.SerializeToElement(new
        {
            ok = compilation.Success,
            sceneCount = compilation.Scenes.Length,
            elementCount = compilation.Scenes.Sum(scene => scene.Elements.Count),
            deck = compilation.Deck,
            findings = compilation.Findings.Select(finding => new
            {
                finding.Code,
                finding.Severity,
                finding.JsonPath,
                finding.Message,
                finding.Expected,
                finding.Actual,
                finding.RepairHint,
            }),
        }, JsonOptions), isError: !compilation.Success);
    }

    /// <summary>
    /// The payload appears twice: as raw JSON text for clients that read only text content, and as
    /// the same element in StructuredContent. IsError defaults to false for success payloads.
    /// </summary>
    internal static CallToolResult Result(JsonElement payload, bool isError = false) => new()
    {
        Content = [new TextContentBlock { Text = payload.GetRawText() }],
        IsError = isError,
        StructuredContent = payload,
    };
}
