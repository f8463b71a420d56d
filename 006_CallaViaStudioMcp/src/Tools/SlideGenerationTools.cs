/*
 * Exposes MCP tools that read a static theme registry and turn agent-written slide specs into
 * scenes in the open project. The theme catalog is serialized once, when the type is initialized,
 * and returned unchanged on every call. Layout detail converts each slot's proportional bounds
 * into pixels for the requested zone on a 1920×1080 reference canvas. GenerateFromSpec first runs
 * cheap input checks, then takes the shared mutation semaphore. Under the lock it snapshots the
 * motion context and canvas size through the bridge's UI-thread invoke, compiles off that thread,
 * and publishes with the captured document token and revision. Compilation findings come back in
 * the error payload on failure and alongside the result on success.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Slides;
using CallaVia.Studio.Domain.Slides.Generation;
using CallaVia.Studio.Domain.Slides.Motion;
using CallaVia.Studio.Domain.Slides.Registry;
using CallaVia.Studio.Domain.Slides.Validation;
using CallaVia.Studio.Mcp.Exemplars;

namespace CallaVia.Studio.Mcp.Tools;

/// <summary>
/// Slide-themes MCP tools — catalog, per-layout detail with exemplar, the
/// deterministic apply-spec path and its dry-run validation.
///
/// Four tools:
///   • <see cref="ListThemes"/>           — catalog-only, ~2K tokens
///   • <see cref="GetLayout"/>            — slot table + top-1 curated exemplar + themed antipatterns
///   • <see cref="GenerateFromSpec"/>     — apply an agent-authored spec deterministically
///   • <see cref="ValidateSpec"/>         — same checks as GenerateFromSpec without applying
///
/// Project state is read on the UI thread; generated scenes are published
/// through the host bridge.
/// </summary>
[McpServerToolType]
public sealed partial class SlideGenerationTools
{
    /// <summary>
    /// Cap on parsed slide entries per call. It is checked only after parsing, so a deck under the
    /// character cap is fully parsed even when it holds more slides than this.
    /// </summary>
    private const int MaxSlideCount = 50;
    /// <summary>
    /// 128 × 1024 = 131,072 UTF-16 characters, measured as string length rather than bytes. Both
    /// tools check it before the theme lookup or any parsing.
    /// </summary>
    private const int MaxSpecChars = 128 * 1024;

    /// <summary>
    /// Shared by every response. Anonymous payload names are already lowercase, so the camelCase
    /// policy only changes PascalCase properties of nested domain objects, such as publication
    /// findings. Dictionary keys, like exemplar slot roles, are written as-is because no
    /// DictionaryKeyPolicy is set.
    /// </summary>
    private static readonly JsonSerializerOptions s_jsonOptions = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// The bridge is used for project reads, for the motion context and for publishing. Each of
    /// those calls is routed through InvokeOnUiThreadAsync.
    /// </summary>
    private readonly IMcpHostBridge _bridge;
    /// <summary>
    /// Semaphore supplied by the host. GenerateFromSpec holds it from the UI snapshot through
    /// publication; ValidateSpec never takes it.
    /// </summary>
    private readonly SemaphoreSlim _mutationLock;

    public SlideGenerationTools(IMcpHostBridge bridge, SemaphoreSlim mutationLock)
    {
        _bridge = bridge;
        _mutationLock = mutationLock;
    }

    /// <summary>
    /// Lightweight catalog — ~2K tokens. Does NOT return slot tables, exemplars, or
    /// forbidden phrase lists; those are loaded on-demand via theme_get_layout.
    /// This is the agent's first call and is intentionally small so the context
    /// window stays clean for the layout-specific reads.
    /// </summary>
    [McpServerTool(
        Name = "themes_list",
        Title = "List slide themes (catalog only)",
        ReadOnly = true, Idempotent = true, Destructive = false, OpenWorld = false)]
    [Description("List slide themes — CATALOG ONLY (~2K tokens). Call this FIRST to pick theme + palette + layouts. Returns id/name/intent for each theme, palettes:[{id,name,useCase}], and layouts:[{id,name,description,category}]. Does NOT return per-slot details or exemplars — those live in theme_get_layout. After choosing layouts, call theme_get_layout(themeId, layoutId) for each layout you plan to use to fetch slot positions/sizes + a curated exemplar showing real-content cadence.")]
    public Task<string> ListThemes(CancellationToken ct = default)
    {
        // Static catalog — same bytes every call. Pre-rendered once at class init,
        // sent as a constant from here on.
        return Task.FromResult(s_themesListJson);
    }

    /// <summary>
    /// Projects every registered theme into id, name and intent, plus its locked palettes and
    /// layouts. The Category enum is written as lowercase text. Slot tables and exemplars are
    /// deliberately left out; GetLayout serves those.
    /// </summary>
    private static string BuildThemesListJson()
    {
        // The canvas size and the "right" default zone are fixed here to match the 1920×1080
        // reference canvas that GetLayout uses for its pixel math.
        var payload = new
        {
            themes = ThemeRegistry.All.Select(t => new
            {
                id = t.Id,
                name = t.Name,
                intent = t.Intent,
                palettes = t.LockedPalettes.Select(p => new
                {
                    id = p.Id,
                    name = p.Name,
                    useCase = p.UseCase
                }).ToArray(),
                layouts = t.Layouts.Select(l => new
                {
                    id = l.Id,
                    name = l.Name,
                    description = l.Description,
                    category = l.Category.ToString().ToLowerInvariant()
                }).ToArray()
            }).ToArray(),
            canvas = new
            {
                sizePx = new { w = 1920, h = 1080 },
                defaultZone = "right",
                note = "Default canvas at 1920×1080, zone=right (camera-left). Call theme_get_layout(themeId, layoutId, zone?) for per-slot dimensions + the curated exemplar showing real-content cadence."
            },
            nextStep = new[]
            {
                "1. themes_list — pick themeId + paletteId by intent + useCase.",
                "2. theme_get_layout(themeId, layoutId, zone) — for EACH layout you plan to use, fetch the slot table + exemplar.",
                "3. Compose spec — copy the exemplar's cadence (length distribution, voice, italic accents). The renderer word-wraps multi-word slots; no need to count characters.",
                "4. slide_generate_from_spec(specJson, themeId, zone) — apply. Validates against AI-tell rules (indigo/lorem/emoji/fabricated-metric) and commits on success."
            }
        };
        // Serialized once with the shared options; the resulting string is cached in
        // s_themesListJson.
        return JsonSerializer.Serialize(payload, s_jsonOptions);
    }

    /// <summary>
    /// Depends on s_jsonOptions being initialized first, which holds because static fields in one
    /// file initialize in textual order and s_jsonOptions is declared above.
    /// </summary>
    private static readonly string s_themesListJson = BuildThemesListJson();

    [McpServerTool(
        Name = "theme_get_layout",
        Title = "Get layout detail + exemplar",
        ReadOnly = true, Idempotent = true, Destructive = false, OpenWorld = false)]
    [Description("Per-layout detail. Returns the slot table + the top-1 curated exemplar + the theme's antipatterns for the given (themeId, layoutId). Call this AFTER themes_list, once per layout you intend to fill. Each slot includes: role, fontFamily, fontSizePx, slotPx{w,h}, uppercase, align, guidance. These are INFORMATIONAL — use them to estimate how much content fits, but do not treat as hard caps. The renderer word-wraps multi-word slots automatically. For inspiration on cadence and length, follow the exemplar.")]
    public Task<string> GetLayout(
        [Description("Theme id from themes_list (e.g. 'editorial-monocle').")]
        string themeId,
        [Description("Layout id within the theme (e.g. 'L01_HeroCover'). See themes_list response for layout ids per theme.")]
        string layoutId,
        [Description("Slide canvas zone. 'right' (DEFAULT — camera-left), 'left', 'full', 'right-third', 'center'. Affects slot widths.")]
        string? zone = null,
        CancellationToken ct = default)
    {
        // TryGet yields null for an unknown id, which is turned into a client-facing McpException.
        var theme = ThemeRegistry.TryGet(themeId)
            ?? throw new McpException($"Unknown themeId '{themeId}'. Call themes_list for valid ids.");

        // The layout id match is ordinal and case-sensitive, and the first preset with that id
        // wins.
        LayoutPreset? layout = null;
        foreach (var preset in theme.Layouts)
        {
            if (string.Equals(preset.Id, layoutId, StringComparison.Ordinal))
            {
                layout = preset;
                break;
            }
        }
        // An unknown layout is rejected before any geometry or exemplar work is done.
        if (layout is null)
        {
            throw new McpException($"Unknown layoutId '{layoutId}' in theme '{themeId}'. Check layouts[] in themes_list response.");
        }

        // proportional slot widths/heights × zone × 1920×1080 = absolute pixels
        Size2D refSlideSize = new(1920, 1080);
        // The zone text is parsed once and scales every slot; its width and height act as
        // fractions of the reference canvas.
        var refZone = LayoutZone.Parse(zone);
        var slotsPayload = layout.Slots.Select(s =>
        {
            // Example: a slot with proportional width 0.4 in a zone of width 0.5 gives 0.4 × 0.5 ×
            // 1920 = 384 px. Math.Round uses banker's rounding, so 384.5 would become 384.
            var widthPx = (float)(s.BoundsProportional.Width * refZone.Width * refSlideSize.Width);
            var heightPx = (float)(s.BoundsProportional.Height * refZone.Height * refSlideSize.Height);
            // Font size is a fraction of the zone's height, not of the slot's height. For example,
            // 0.1 × 1.0 × 1080 = 108 px on a full-height zone.
            var fSize = (float)(s.FontSizeFraction * refZone.Height * refSlideSize.Height);
            return new
            {
                role = s.Role,
                fontFamily = s.FontFamily,
                fontSizePx = (int)Math.Round(fSize),
                slotPx = new { w = (int)Math.Round(widthPx), h = (int)Math.Round(heightPx) },
                uppercase = s.Uppercase,
                align = s.Align.ToString().ToLowerInvariant(),
                guidance = s.PlaceholderHint ?? string.Empty
            };
        }).ToArray();

        // Asks for at most one exemplar. FirstOrDefault leaves this null when the library has
        // none, and the response then carries "exemplar": null.
        var exemplar = ExemplarLibrary.GetTop(themeId, layoutId, 1)
            .Select(e => new
            {
                language = e.Language,
                paletteId = e.PaletteId,
                zone = e.Zone,
                tags = e.Tags,
                source = e.Source,
                slots = e.Slots,   // ImmutableDictionary<string,string> serializes as JSON object
                notes = e.Notes
            })
            .FirstOrDefault();

        // The zone shown is "full" whenever the parsed zone is full. Otherwise it echoes the
        // caller's raw text, or "right" when none was given, without normalizing the text.
        var payload = new
        {
            themeId = theme.Id,
            layoutId = layout.Id,
            name = layout.Name,
            description = layout.Description,
            zone = refZone.IsFull ? "full" : (zone ?? "right"),
            slideSizePx = new { w = (int)refSlideSize.Width, h = (int)refSlideSize.Height },
            slots = slotsPayload,
            exemplar,
            themeAntipatterns = theme.Antipatterns,
            lengthCalibrationNote = "Slot dimensions are informational — the renderer word-wraps automatically. Copy the exemplar's content-length cadence rather than counting characters. If a display slot (fontSizePx ≥ 60) needs short content, the exemplar will show 1-4 word headlines; mirror that pattern."
        };
        return Task.FromResult(JsonSerializer.Serialize(payload, s_jsonOptions));
    }

    [McpServerTool(
        Name = "slide_generate_from_spec",
        Title = "Apply agent-authored slide spec",
        ReadOnly = false, Idempotent = false, Destructive = true, OpenWorld = false)]
    [Description("PREFERRED path for slide generation. APPLIES an agent-authored deck of slide specs to the project. Deterministic — no server-side sampling, no LLM round-trip. JSON shape: { \"slides\": [{ \"title\": \"...\", \"layoutId\": \"L01_HeroCover\", \"paletteId\": \"monocle-ink\", \"zone\": \"right\", \"slots\": { \"<role>\": \"<content>\" } }] }. Pre-flight: (1) all layoutId/paletteId/slot role names come from theme_get_layout response, (2) follow the exemplar's content cadence (length, voice), (3) no lorem ipsum / placeholder / fabricated metrics / indigo hex / emoji-as-bullet. Validation catches AI-tells: indigo-hex, emoji-icon, invented-metric, lorem-ipsum, placeholder, feature-N → actionable findings, fix flagged slots and retry. Unknown layoutId or paletteId for the theme → P0 finding (drops were silent before). The renderer word-wraps overflowing content automatically — no pre-emit size check. Returns {themeId, addedCount, slideIds, documentToken, revision}. Adds the deck as one undo command. Rejects publication if the active document or its content changed during compilation; retry from the current document.")]
    public async Task<string> GenerateFromSpec(
        [Description("Pre-built JSON in the strict { slides: [...] } shape. Required. Max 50 slides per call. Each slide MUST cite a real layoutId from themes_list — invented or cross-theme ids trigger a P0 finding with the offending slide index. Each slot key MUST be a real role for that layout (see theme_get_layout slots[].role). Slot values: follow the exemplar's cadence; the renderer wraps multi-word content.")]
        string specJson,
        [Description("Theme id from themes_list (e.g. 'editorial-monocle', 'swiss-international', 'keynote-clean', 'brutalist-construction', 'retro-quarterly-review'). Used to validate layout and palette ids in the JSON. Unknown id = error.")]
        string themeId,
        [Description("Default zone for slides whose spec doesn't include a 'zone' field. Camera-aware: 'right' (DEFAULT — camera on left half), 'left' (camera on right), 'full' (no camera), 'right-third' (large camera area), 'center' (camera around edges).")]
        string? zone = null,
        CancellationToken ct = default)
    {
        // Null, empty and whitespace-only specs are all rejected before the length check.
        if (string.IsNullOrWhiteSpace(specJson))
        {
            throw new McpException("specJson is required.");
        }

        if (specJson.Length > MaxSpecChars)
        {
            throw new McpException($"specJson exceeds {MaxSpecChars} character limit.");
        }

        // Validate themeId at top — Registry.TryGet returns null for unknown.
        // Doing this BEFORE parse so we fail fast on a bad call.
        var theme = ThemeRegistry.TryGet(themeId)
            ?? throw new McpException($"Unknown themeId '{themeId}'. Call themes.list for valid ids.");

        // Parse on the MCP thread (no Project access). JsonException/InvalidOperation
        // surface as McpException at the call site.
        ImmutableArray<SlideSpec> specs;
        try
        {
            // Only InvalidOperationException and JsonException are converted into McpException;
            // any other exception thrown by the parser propagates unchanged.
            specs = SlideSpecJsonParser.Parse(specJson);
        }
        catch (Exception ex) when (ex is InvalidOperationException or JsonException)
        {
            throw new McpException($"specJson parse failed: {ex.Message}");
        }

        // IsDefaultOrEmpty also covers an uninitialized ImmutableArray, on which Length would
        // throw.
        if (specs.IsDefaultOrEmpty)
        {
            throw new McpException("specJson parsed but contained no valid slide entries.");
        }

        if (specs.Length > MaxSlideCount)
        {
            throw new McpException($"specJson contains {specs.Length} slides — cap is {MaxSlideCount}.");
        }

        // The lock is taken only after all cheap rejections, so bad input never waits in the
        // queue. WaitAsync sits outside the try block, so a cancelled wait throws without reaching
        // Release.
        await _mutationLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Snapshot the project dims on the UI thread; Project access must NOT
            // happen off-thread. The compile step uses slideSize for
            // measurement only and never mutates Project.
            var (motionContext, slideSize) = await _bridge.InvokeOnUiThreadAsync(() =>
            {
                // The motion context carries the document token and revision that are checked at
                // publication time.
                var context = _bridge.GetMotionContext();
                var project = _bridge.Project;
                // The canvas size comes from the first scene. An empty project falls back to
                // 1920×1080.
                var size = project.Scenes.Count > 0
                    ? project.Scenes[0].Metadata.Size
                    : new Size2D(1920, 1080);
                return (context, size);
            }, ct).ConfigureAwait(false);

            // Used only for slides whose spec has no zone of its own.
            var fallbackZone = LayoutZone.Parse(zone);

            // Compile on this (MCP) thread — pure, no message bus dependency,
            // produces Scene records ready to publish through the bridge.
            var compilation = MotionDeckCompiler.CompileSlideSpecs(
                specs,
                theme,
                slideSize,
                fallbackZone,
                ct);

            // Findings are serialized into the exception message as a JSON string, so the client
            // receives structured errors in the message text.
            if (!compilation.Success)
            {
                var findings = compilation.Findings.Select(f => new
                {
                    severity = f.Severity.ToString(),
                    rule = f.Rule,
                    detail = f.Detail,
                    elementId = f.ElementId,
                }).ToArray();

                throw new McpException(JsonSerializer.Serialize(
                    new
                    {
                        error = "anti_slop_validation_failed",
                        message = compilation.Message,
                        findings = findings,
                    },
                    s_jsonOptions));
            }

            var scenes = compilation.Scenes;
            // Copied into a local so the second UI-thread closure captures the snapshot taken
            // before compilation.
            var motionContextSnapshot = motionContext;

            var motionResult = await _bridge.InvokeOnUiThreadAsync(() =>
            {
                // Passing back the token and revision from the first snapshot lets the bridge
                // detect a document that changed during compilation. In that case it reports
                // Applied = false instead of adding scenes.
                return _bridge.ApplyGeneratedSlides(
                    motionContextSnapshot.DocumentToken,
                    motionContextSnapshot.Revision,
                    scenes,
                    ct);
            }, ct).ConfigureAwait(false);

            // The error payload carries the bridge's current token and revision, so the caller can
            // retry against the current document.
            if (!motionResult.Applied)
            {
                throw new McpException(JsonSerializer.Serialize(
                    new
                    {
                        error = "slide_publication_failed",
                        documentToken = motionResult.DocumentToken,
                        revision = motionResult.Revision,
                        findings = motionResult.Findings
                    },
                    s_jsonOptions));
            }

            // Compilation findings are returned even on success, so warnings that did not block
            // publication are still reported. addedCount is taken from the published slide ids,
            // not from the spec count.
            var payload = new
            {
                themeId,
                addedCount = motionResult.SlideIds.Count,
                slideIds    = motionResult.SlideIds,
                documentToken = motionResult.DocumentToken,
                revision = motionResult.Revision,
                provenance = "agent-spec",
                findings = compilation.Findings.Select(f => new
                {
                    severity = f.Severity.ToString(),
                    rule = f.Rule,
                    detail = f.Detail,
                    elementId = f.ElementId,
                }).ToArray()
            };
            return JsonSerializer.Serialize(payload, s_jsonOptions);
        }
        finally
        {
            // Runs on every path after acquisition, including both validation and publication
            // failures thrown inside the try.
            _mutationLock.Release();
        }
    }
}
