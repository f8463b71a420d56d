using System.Collections.Immutable;
using System.Linq;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Slides.Motion;
using CallaVia.Studio.Domain.Slides.Registry;
using CallaVia.Studio.Domain.Slides.Validation;

namespace CallaVia.Studio.Domain.Slides.Generation;

/// <summary>Raised when AI-generated or model-supplied slide specs fail layout/anti-slop validation.</summary>
public sealed class SlideGenerationValidationException : Exception
{
    public ImmutableArray<AntiSlopFinding> Findings { get; }

    public SlideGenerationValidationException(string message, ImmutableArray<AntiSlopFinding> findings)
        : base(BuildMessage(message, findings))
    {
        Findings = findings;
    }

    private static string BuildMessage(string prefix, ImmutableArray<AntiSlopFinding> findings)
    {
        // A default ImmutableArray would throw on Length, so a default or empty array keeps the
        // bare prefix.
        if (findings.IsDefaultOrEmpty)
        {
            return prefix;
        }

        // The message lists at most five findings; with eight findings the tail reads " (+3
        // more)".
        const int previewLimit = 5;
        string preview = string.Join("; ", findings.Take(previewLimit).Select(f => $"{f.Rule}: {f.Detail}"));
        string tail = findings.Length > previewLimit ? $" (+{findings.Length - previewLimit} more)" : string.Empty;
        return $"{prefix} [{findings.Length} findings] {preview}{tail}";
    }
}

/// <summary>
/// Application service for AI slide generation: builds the per-call system prompt from a theme + outline and delegates
/// to an <see cref="IGenerationModel"/>. Unknown theme or palette ids are rejected locally before the model is invoked.
/// </summary>
public sealed class SlideGeneratorService
{
    private readonly IGenerationModel _model;

    public SlideGeneratorService(IGenerationModel model)
    {
        _model = model ?? throw new ArgumentNullException(nameof(model));
    }

    /// <summary>Generates slide specs for <paramref name="outline"/> using the named theme and optional palette.</summary>
    public async Task<ImmutableArray<Scene>> GenerateAsync(
        string outline,
        string themeId,
        string? paletteId,
        int? slideCountHint,
        Size2D slideSize,
        CancellationToken ct,
        LayoutZone? defaultZone = null)
    {
        if (string.IsNullOrWhiteSpace(outline))
        {
            throw new ArgumentException("Outline is required (cannot generate slides from empty content).", nameof(outline));
        }

        SlideTheme theme = ThemeRegistry.TryGet(themeId)
                           ?? throw new ArgumentException(
                               $"Unknown themeId '{themeId}'. See ThemeRegistry.All for valid ids.",
                               nameof(themeId));

        // Reject unknown palette ids locally: a non-null palette id the theme doesn't know throws.
        if (paletteId is not null && ThemeRegistry.TryGetPalette(themeId, paletteId) is null)
        {
            throw new ArgumentException(
                $"Unknown paletteId '{paletteId}' for theme '{themeId}'.",
                nameof(paletteId));
        }

        // The prompt is built only after the theme and palette checks, so the model is never
        // called with an unknown id.
        string systemPrompt = SystemPromptBuilder.Build(theme, paletteId);

        ImmutableArray<SlideSpec> specs = await _model
            .GenerateAsync(systemPrompt, outline, theme, slideCountHint, ct)
            .ConfigureAwait(false);

        SlideSpecCompilation compilation = MotionDeckCompiler.CompileSlideSpecs(
            specs,
            theme,
            slideSize,
            defaultZone,
            ct);
        return RequireValid(compilation);
    }

    /// <summary>
    /// Non-AI import path. Runs the same translator as
    /// <see cref="GenerateAsync"/> and rejects any spec list that fails
    /// layout/anti-slop checks. Throws <see cref="SlideGenerationValidationException"/>
    /// with the failing findings exposed for caller diagnostics.
    /// </summary>
    public static ImmutableArray<Scene> TranslateAndValidate(
        ImmutableArray<SlideSpec> specs,
        SlideTheme theme,
        Size2D slideSize,
        LayoutZone? defaultZone = null)
    {
        // No cancellation token is available on this path, so the compile runs with default and
        // cannot be cancelled.
        return RequireValid(MotionDeckCompiler.CompileSlideSpecs(specs, theme, slideSize, defaultZone, default));
    }

    private static ImmutableArray<Scene> RequireValid(SlideSpecCompilation compilation)
    {
        if (!compilation.Success)
        {
            // Only P0 findings are attached to the exception; findings of other severities are
            // dropped from it.
            throw new SlideGenerationValidationException(compilation.Message, compilation.Findings.Where(finding => finding.Severity == AntiSlopSeverity.P0).ToImmutableArray());
        }

        return compilation.Scenes;
    }
}
