/*
 * Provides two MCP tools that compile a motion spec and hand it to the host for native rendering:
 * a labelled contact sheet of sampled frames, and an offline MP4 export. Both first take the
 * shared McpPreviewAdmission slot and hold it through compilation and rendering, so a running
 * preview blocks the other tool, which returns PREVIEW_BUSY. After a successful compile, each tool
 * derives an even output height from the deck canvas aspect ratio, requires batch support from the
 * bridge and awaits it. Expected exception kinds become a single-finding error, while compile
 * failures return the compiler's own findings.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using CallaVia.Studio.Domain.Slides.Motion;

namespace CallaVia.Studio.Mcp.Tools;

/// <summary>Native motion contact sheets and offline video export.</summary>
[McpServerToolType]
public sealed class MotionBatchTools(IMcpHostBridge bridge, McpPreviewAdmission gate)
{
    private readonly IMcpHostBridge _bridge = bridge;
    private readonly McpPreviewAdmission _previewAdmission = gate;
    /// <summary>
    /// Turning off case-insensitive matching overrides the web default, so sample object keys must
    /// match the serialized property names exactly, including case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = false };

    [McpServerTool(Name = "motion_preview_batch", ReadOnly = true, OpenWorld = false)]
    [Description("Compile/admit once and render a labeled native contact sheet with per-frame inspection. samplesJson is an array of 1..32 objects: slideId, integer timeMs, optional phase(entry/exit/emphasis), releasedClickOrdinal. For a transition also set toSlideId and fromTimeMs; phase/click count apply to its frozen outgoing pose, incoming entry remains zero. Up to 2000 selected elements; width<=960; sheet<=4096 per axis and 16 megapixels. Shares native preview admission.")]
    public async Task<CallToolResult> PreviewBatch(
        string specJson,
        string samplesJson,
        int width = 480,
        int columns = 4,
        CancellationToken cancellationToken = default)
    {
        using IDisposable? admission = _previewAdmission.TryEnter();
        // TryEnter returns null when the slot is taken. Otherwise the using declaration holds the
        // slot until the method returns, across compilation and the awaited render.
        if (admission is null) return Error("PREVIEW_BUSY", "Another native preview is active.");
        // Compilation runs before the try block. A failed compile returns its findings without
        // touching the host.
        MotionCompilation compilation = MotionDeckCompiler.Compile(specJson, cancellationToken);
        if (!compilation.Success) return CompilationError(compilation);
        try
        {
            // Width and column bounds are checked before the samples are parsed. Columns also may
            // not exceed the deck canvas width.
            if (width is < 16 or > 960 || columns is < 1 or > 16 || columns > compilation.Deck.Canvas.Width)
                throw new ArgumentException("Use width 16..960, columns 1..16 that fit canvas.");
            // Height is called with even set, so an odd width such as 481 throws ArgumentException
            // and is reported as BATCH_PREVIEW_FAILED.
            int height = Height(compilation, width, even: true);
            using JsonDocument samples = JsonDocument.Parse(samplesJson, new JsonDocumentOptions { MaxDepth = 16, AllowTrailingCommas = false });
            // Malformed JSON, nesting deeper than 16 or a trailing comma makes Parse throw
            // JsonException, which is reported as INVALID_SAMPLES.
            if (samples.RootElement.ValueKind != JsonValueKind.Array) throw new ArgumentException("samplesJson must be an array.");
            // Ceiling division: 10 samples in 4 columns give (10 + 3) / 4 = 3 rows.
            int rows = (samples.RootElement.GetArrayLength() + columns - 1) / columns;
            // The estimate is width × height × (1 + rows), computed in long arithmetic. For
            // example, 480 × 270 with 3 rows gives 518,400 pixels, which is compared against 16384
            // × 16384.
            long sheetPixels = (long)width * height * (2 + (rows * 2)) / 2;
            if (sheetPixels > (long)16_384 * 16_384) throw new ArgumentException("Contact sheet exceeds 16384 pixels per axis or 16 megapixels.");
            List<McpMotionBatchSample> parsed = samples.RootElement.Deserialize<List<McpMotionBatchSample>>(JsonOptions)
                ?? throw new ArgumentException("samplesJson must be an array.");
            // RequireBatch is called inside the try, so an unsupported host's
            // NotSupportedException is reported as BATCH_PREVIEW_FAILED.
            McpMotionBatchResult result = await RequireBatch().RenderMotionBatchAsync(compilation, new McpMotionBatchRequest(parsed, width, height, columns), cancellationToken).ConfigureAwait(false);
            // Compiler findings are returned alongside the batch result even on success.
            return MotionAuthoringTools.Result(JsonSerializer.SerializeToElement(new
            {
                ok = true,
                native = true,
                deck = compilation.Deck,
                batch = result,
                findings = compilation.Findings,
            }, JsonOptions));
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or NotSupportedException or IOException or JsonException)
        {
            // JsonException covers both parsing and sample deserialization. Every other caught
            // exception becomes BATCH_PREVIEW_FAILED carrying the exception's message.
            return Error(error is JsonException ? "INVALID_SAMPLES" : "BATCH_PREVIEW_FAILED", error.Message);
        }
    }

    [McpServerTool(Name = "motion_export_video", Destructive = false, OpenWorld = false)]
    [Description("Render native Motion scenes and transitions offline to a NEW absolute local .mp4 path in an existing approved directory. Never overwrites files; publishes atomically only after encoder EOF/trailer. Entry timelines play for authored durationMs; resolved transitions are inserted between slides with outgoing entry frozen at its end and incoming entry at zero. Click-triggered tracks/interactive branches are rejected; no audio. Integer fps 1..60, even width16..1920, derived even height16..1080; <=120s,3600 frames,2B cumulative pixels,512MiB,2000 elements. H.264/libopenh264, no real-time frame dropping. Shares preview admission.")]
    public async Task<CallToolResult> ExportVideo(
        string specJson,
        string outputPath,
        int width = 960,
        int fps = 30,
        bool includeTransitions = true,
        CancellationToken cancellationToken = default)
    {
        using IDisposable? admission = _previewAdmission.TryEnter();
        if (admission is null) return Error("PREVIEW_BUSY", "Another native preview is active.");
        MotionCompilation compilation = MotionDeckCompiler.Compile(specJson, cancellationToken);
        if (!compilation.Success) return CompilationError(compilation);
        try
        {
            // Height is the only local validation. fps, outputPath and includeTransitions are
            // passed to the bridge as given.
            int height = Height(compilation, width, even: true);
            McpMotionVideoResult value = await RequireBatch().ExportMotionVideoAsync(
                compilation, new McpMotionVideoRequest(outputPath, width, height, fps, includeTransitions), cancellationToken)
                .ConfigureAwait(false);
            // overwrote is always false here; no path reports true.
            return MotionAuthoringTools.Result(JsonSerializer.SerializeToElement(new
            {
                ok = true,
                overwrote = false,
                video = value,
                findings = compilation.Findings,
                supported = true,
            }, JsonOptions));
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or NotSupportedException or IOException or UnauthorizedAccessException)
        {
            // The full exception, including its stack trace, goes to the trace log, while the
            // caller receives only its message.
            Trace.TraceError("[MotionBatchTools] Offline video export failed: {0}", error);
            return Error("VIDEO_EXPORT_FAILED", error.Message);
        }
    }

    /// <summary>
    /// Rejects widths outside 16..1920, and odd widths when even is set. It scales the width by the
    /// canvas height-to-width ratio and rounds to the nearest even number, with midpoints rounded
    /// away from zero. Width 960 on a 1000 × 333 canvas gives 319.68, then 159.84, then 160, so the
    /// height is 320. The result must lie in 16..1080, so width 1920 passes on a 16:9 canvas (1080)
    /// but throws on a 4:3 canvas (1440).
    /// </summary>
    private static int Height(MotionCompilation compilation, int width, bool even)
    {
        if (width is < 16 or > 1920 || even && (width & 1) != 0) throw new ArgumentException("Output width is outside the supported budget.");
        double value = (double)width * compilation.Deck.Canvas.Height / compilation.Deck.Canvas.Width;
        int height = even ? checked(2 * (int)Math.Round(value / 2.0, MidpointRounding.AwayFromZero)) : (int)Math.Round(value);
        if (height is < 16 or > 1080) throw new ArgumentException("Derived output height is outside 16..1080.");
        return height;
    }

    /// <summary>
    /// Batch rendering is an optional bridge capability, and a bridge without it causes
    /// NotSupportedException.
    /// </summary>
    private IMcpMotionBatchHostBridge RequireBatch() =>
        _bridge as IMcpMotionBatchHostBridge ?? throw new NotSupportedException("This host does not support native batch rendering.");

    /// <summary>
    /// Returns ok false with the compiler's findings under a camelCase "findings" key.
    /// </summary>
    private static CallToolResult CompilationError(MotionCompilation compilation) => MotionAuthoringTools.Result(JsonSerializer.SerializeToElement(new { ok = false, compilation.Findings }, JsonOptions), isError: true);
    /// <summary>
    /// Wraps a code and message into one error finding at the root path "$", matching the shape of
    /// compiler findings.
    /// </summary>
    private static CallToolResult Error(string code, string message) => MotionAuthoringTools.Result(JsonSerializer.SerializeToElement(new { ok = false, findings = new[] { new MotionFinding(code, "error", "$", message, "bounded supported native request", "request rejected", "Correct the request using the tool contract and retry.") } }, JsonOptions), isError: true);
}
