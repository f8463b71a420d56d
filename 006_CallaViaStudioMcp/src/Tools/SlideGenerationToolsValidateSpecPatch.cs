/*
 * Dry-runs a slide spec deck by repeating GenerateFromSpec's input checks and compile step, then
 * reporting the outcome instead of publishing it. Malformed or oversized input, an unknown theme,
 * an empty deck and an over-limit deck still throw. A compile failure, by contrast, becomes valid
 * = false with the same finding shape as the apply tool's error payload. No mutation lock is
 * taken, and only the canvas size is read through the bridge's UI-thread invoke.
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

namespace CallaVia.Studio.Mcp.Tools;

public sealed partial class SlideGenerationTools
{
    /// <summary>
    /// Dry-run validation of a SlideSpec deck. Runs the same checks as
    /// <see cref="GenerateFromSpec"/> (parse → compile → anti-slop findings)
    /// but never mutates the project — cheap, idempotent, and
    /// safe during a pre-flight fix/rewrite loop.
    /// </summary>
    [McpServerTool(
        Name = "slide_validate_spec",
        Title = "Validate agent-authored deck without applying",
        ReadOnly = true, Idempotent = true, Destructive = false, OpenWorld = false)]
    [Description("DRY-RUN validation. Runs the same TranslateAndValidate + anti-slop pipeline as slide_generate_from_spec but does NOT add any slide to the project. Use this as a PRE-FLIGHT check on a composed spec before committing — cheap, idempotent, safe to call repeatedly during a fix-rewrite loop. Response shape: { themeId, slideCount, translatedCount, valid: bool, message, findings: [{severity, rule, detail, elementId}] }. valid=true means generate_from_spec would succeed (findings array still may carry P1 warnings worth fixing). valid=false means generate would reject — findings carry the actionable rule + detail per offending slot, same shape as generate_from_spec's error payload. Parse-level errors (malformed JSON, unknown themeId, > 50 slides) still throw McpException rather than returning {valid:false} — those are input errors, not validation findings.")]
    public async Task<string> ValidateSpec(
        [Description("Pre-built JSON in the strict { slides: [...] } shape. Same contract as generate_from_spec.specJson.")]
        string specJson,
        [Description("Theme id from themes_list. Used to resolve layout + palette ids in the JSON.")]
        string themeId,
        [Description("Default zone for slides without a 'zone' field. 'right' (DEFAULT), 'left', 'full', 'right-third', 'center'.")]
        string? zone = null,
        CancellationToken ct = default)
    {
        // These guards match GenerateFromSpec's own guards, message for message, so the two tools
        // reject the same inputs the same way.
        if (string.IsNullOrWhiteSpace(specJson))
        {
            throw new McpException("specJson is required.");
        }

        if (specJson.Length > MaxSpecChars)
        {
            throw new McpException($"specJson exceeds {MaxSpecChars} character limit.");
        }

        var theme = ThemeRegistry.TryGet(themeId)
            ?? throw new McpException($"Unknown themeId '{themeId}'. Call themes.list for valid ids.");

        ImmutableArray<SlideSpec> specs;
        try
        {
            // Only InvalidOperationException and JsonException become McpException; any other
            // exception from the parser propagates.
            specs = SlideSpecJsonParser.Parse(specJson);
        }
        catch (Exception ex) when (ex is InvalidOperationException or JsonException)
        {
            throw new McpException($"specJson parse failed: {ex.Message}");
        }

        if (specs.IsDefaultOrEmpty)
        {
            throw new McpException("specJson parsed but contained no valid slide entries.");
        }

        if (specs.Length > MaxSlideCount)
        {
            throw new McpException($"specJson contains {specs.Length} slides — cap is {MaxSlideCount}.");
        }

        // Snapshot slide dims on the UI thread, same contract as generate_from_spec —
        // compilation itself is pure but the bridge is still the source of truth for
        // the canvas size, and cheap to read.
        var slideSize = await _bridge.InvokeOnUiThreadAsync(() =>
        {
            var project = _bridge.Project;
            // Same rule as the apply path: take the first scene's size, or use 1920×1080 for an
            // empty project.
            return project.Scenes.Count > 0
                ? project.Scenes[0].Metadata.Size
                : new Size2D(1920, 1080);
        }, ct).ConfigureAwait(false);

        var fallbackZone = LayoutZone.Parse(zone);
        // Called with the same arguments as the apply path. For an unchanged canvas size and zone,
        // the findings therefore match what GenerateFromSpec would report.
        var compilation = MotionDeckCompiler.CompileSlideSpecs(
            specs,
            theme,
            slideSize,
            fallbackZone,
            ct);

        // Projected in the same severity/rule/detail/elementId shape as the apply tool's error
        // findings, so a client can handle both tools' findings with one parser.
        var findings = compilation.Findings.Select(f => new
        {
            severity = f.Severity.ToString(),
            rule = f.Rule,
            detail = f.Detail,
            elementId = f.ElementId,
        }).ToArray();

        // valid mirrors compilation.Success, so findings can be non-empty while valid is true.
        // translatedCount reports compiled scenes beside the parsed slideCount.
        var payload = new
        {
            themeId,
            slideCount = specs.Length,
            translatedCount = compilation.Scenes.Length,
            valid = compilation.Success,
            message = compilation.Message,
            findings = findings,
        };
        return JsonSerializer.Serialize(payload, s_jsonOptions);
    }
}
